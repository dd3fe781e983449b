param([string]$SelfTestImage, [string]$SelfTestDestination, [string]$SelfTestDesktop,
    [switch]$SelfTestNoShortcut)
$ErrorActionPreference = 'Stop'
$image = $SelfTestImage
$destination = $SelfTestDestination
if (-not $image) {
    Add-Type -AssemblyName System.Windows.Forms
    $file = New-Object System.Windows.Forms.OpenFileDialog
    $file.Title = 'Choose the AMPEDUP! game image'
    if ($file.ShowDialog() -ne 'OK') { exit 0 }
    $folder = New-Object System.Windows.Forms.FolderBrowserDialog
    $folder.Description = 'Choose where to install AMPEDUP!'
    if ($folder.ShowDialog() -ne 'OK') { exit 0 }
    $image = $file.FileName
    $destination = $folder.SelectedPath
}
New-Item -ItemType Directory -Force -Path $destination | Out-Null
Get-ChildItem -LiteralPath $PSScriptRoot | Where-Object Name -ne 'setup-wizard.ps1' |
    Copy-Item -Destination $destination
& (Join-Path $destination 'prepare-for-launcher.ps1') -Game $image
if ($LASTEXITCODE) { exit $LASTEXITCODE }
if (-not $SelfTestNoShortcut) {
    $desktop = $SelfTestDesktop
    if (-not $desktop) { $desktop = [Environment]::GetFolderPath('Desktop') }
    $shortcut = (New-Object -ComObject WScript.Shell).CreateShortcut((Join-Path $desktop 'AMPEDUP!.lnk'))
    $shortcut.TargetPath = Join-Path $destination 'AMPEDUP.exe'
    $shortcut.WorkingDirectory = $destination
    $shortcut.Save()
}
