param([switch]$Managed, [switch]$Headless)
$ErrorActionPreference = 'Stop'
$record = Join-Path $PSScriptRoot 'game.txt'
if (-not (Test-Path -LiteralPath $record)) {
    $message = 'No game is prepared yet. Start AMPEDUP.exe to choose the game.'
    if ($Managed) { $message = 'No game is prepared yet. Prepare it in RecompLauncher.' }
    if ($Headless) { [Console]::Error.WriteLine($message) }
    else {
        Add-Type -AssemblyName System.Windows.Forms
        [void][System.Windows.Forms.MessageBox]::Show($message, 'AMPEDUP!')
    }
    exit 1
}
$game = Get-Content -LiteralPath $record
$process = Start-Process -FilePath (Join-Path $PSScriptRoot 'AMPEDUP.Game.exe') `
    -ArgumentList "`"$game`"" -NoNewWindow -Wait -PassThru
exit $process.ExitCode
