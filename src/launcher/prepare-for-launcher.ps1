param([Parameter(Mandatory = $true)][string]$Game)
$ErrorActionPreference = 'Stop'
if (-not (Test-Path -LiteralPath $Game -PathType Leaf)) {
    [Console]::Error.WriteLine("The game was not found: $Game")
    exit 1
}
$path = (Get-Item -LiteralPath $Game).FullName
Set-Content -LiteralPath (Join-Path $PSScriptRoot 'game.txt') -Value $path -Encoding UTF8
Write-Output "AMPEDUP! is ready to play $path."
