# Installs Microsoft's DataGateway PowerShell module for all users, or updates it to the newest
# published version, writing progress lines. Run by the Admin Center from the module's
# prerequisite row (StatusViewModel.InstallPowerShellModule); any failure ends with exit code 1.
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'

try {
    $installed = Get-Module -ListAvailable -Name DataGateway | Sort-Object Version -Descending | Select-Object -First 1
    if ($installed) {
        Write-Output "DataGateway $($installed.Version) is installed: updating it to the newest version..."
    }
    else {
        Write-Output "DataGateway is not installed: installing it for all users..."
    }

    # -Force installs the newest version beside an older one and trusts the gallery without a prompt.
    Install-Module -Name DataGateway -Scope AllUsers -Force -AllowClobber

    $current = Get-Module -ListAvailable -Name DataGateway | Sort-Object Version -Descending | Select-Object -First 1
    if (-not $current) {
        throw "The DataGateway module is not available after the installation."
    }

    Write-Output "DataGateway $($current.Version) installed."
    exit 0
}
catch {
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}
