param([switch]$Managed)
$ErrorActionPreference = 'Stop'
if (-not $Managed -and -not (Test-Path -LiteralPath (Join-Path $PSScriptRoot 'game.txt'))) {
    Add-Type -AssemblyName System.Windows.Forms
    $dialog = New-Object System.Windows.Forms.OpenFileDialog
    $dialog.Title = 'Choose the AMPEDUP! game image'
    if ($dialog.ShowDialog() -ne 'OK') { exit 0 }
    & (Join-Path $PSScriptRoot 'prepare-for-launcher.ps1') -Game $dialog.FileName
    if ($LASTEXITCODE) { exit $LASTEXITCODE }
}
& (Join-Path $PSScriptRoot 'launch.ps1') -Managed:$Managed
exit $LASTEXITCODE
