# Registers this machine's on-premises data gateway with the gateway service, signed in
# interactively with Microsoft's DataGateway module. Run by the Gateway Configurator
# (GatewayConfigurator.ConfigureWithLogin); any failure ends the script with exit code 1.
param(
    [Parameter(Mandatory = $true)][string]$GatewayName,
    [Parameter(Mandatory = $true)][string]$RecoveryKey,
    # Comma-separated object ids that become administrators of the gateway.
    [Parameter(Mandatory = $true)][string]$GatewayPrincipalObjectIds,
    [Parameter(Mandatory = $true)][string]$ExpectedTenantDomain,
    # Replaces a gateway already registered on this machine.
    [switch]$ForceReconfigure
)

$ErrorActionPreference = 'Stop'

try {
    Import-Module DataGateway

    Write-Output "Signing in to the gateway service..."
    $account = Connect-DataGatewayServiceAccount
    # The tenant domain is the part of the signed-in user name after '@' (compared without case).
    $tenantDomain = ($account.UserName -split '@')[-1]
    if ($tenantDomain -ne $ExpectedTenantDomain) {
        throw "The signed-in account '$($account.UserName)' does not belong to the tenant domain '$ExpectedTenantDomain'."
    }
    Write-Output "Signed in as $($account.UserName)."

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
