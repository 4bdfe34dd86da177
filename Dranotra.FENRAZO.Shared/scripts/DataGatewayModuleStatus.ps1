# Reports the installed and the newest published version of Microsoft's DataGateway PowerShell
# module as one JSON object (IsInstalled, CurrentVersion, LatestVersion, UpdateAvailable, Message)
# and nothing else. Run by the Admin Center's prerequisite check (StatusViewModel).
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'

$installed = Get-Module -ListAvailable -Name DataGateway | Sort-Object Version -Descending | Select-Object -First 1
$latest = $null
$message = ''

try {
    $latest = Find-Module -Name DataGateway -WarningAction SilentlyContinue
}
catch {
    $message = "Unable to read the newest published version: $($_.Exception.Message)"
}

[pscustomobject]@{
    IsInstalled     = $null -ne $installed
    CurrentVersion  = if ($installed) { $installed.Version.ToString() } else { $null }
    LatestVersion   = if ($latest) { $latest.Version.ToString() } else { $null }
    UpdateAvailable = [bool]($installed -and $latest -and ([version]$latest.Version -gt $installed.Version))
    Message         = $message
} | ConvertTo-Json -Compress
