# Registers this machine's on-premises data gateway with the gateway service, signed in as the
# service principal with Microsoft's DataGateway module. Run by the Gateway Configurator
# (GatewayConfigurator.ConfigureWithCertificate), which puts the certificate into CurrentUser\My
# first; any failure ends the script with exit code 1.
param(
    [Parameter(Mandatory = $true)][string]$GatewayName,
    [Parameter(Mandatory = $true)][string]$RecoveryKey,
    [Parameter(Mandatory = $true)][string]$ApplicationId,
    [Parameter(Mandatory = $true)][string]$CertificateThumbprint,
    [Parameter(Mandatory = $true)][string]$TenantId,
    # Comma-separated object ids that become administrators of the gateway.
    [Parameter(Mandatory = $true)][string]$GatewayPrincipalObjectIds,
    # Replaces a gateway already registered on this machine.
    [switch]$ForceReconfigure
)

$ErrorActionPreference = 'Stop'

try {
    Import-Module DataGateway

    Write-Output "Signing in to the gateway service as application $ApplicationId..."
    Connect-DataGatewayServiceAccount -ApplicationId $ApplicationId -CertificateThumbprint $CertificateThumbprint -Tenant $TenantId | Out-Null

    Write-Output "Registering the gateway '$GatewayName'..."
    $secureRecoveryKey = ConvertTo-SecureString -String $RecoveryKey -AsPlainText -Force
    $cluster = Add-DataGatewayCluster -GatewayName $GatewayName -RecoveryKey $secureRecoveryKey -OverwriteExistingGateway:$ForceReconfigure
    $clusterId = $cluster.GatewayObjectId
    Write-Output "Gateway registered with id $clusterId."

    foreach ($principalId in $GatewayPrincipalObjectIds.Split(',', [System.StringSplitOptions]::RemoveEmptyEntries)) {
        Write-Output "Granting administrator rights to $($principalId.Trim())..."
        Add-DataGatewayClusterUser -GatewayClusterId $clusterId -PrincipalObjectId ([guid]$principalId.Trim()) -AllowedDataSourceTypes $null -Role Admin
    }

    Write-Output "Gateway '$GatewayName' associated."
    exit 0
}
catch {
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}
