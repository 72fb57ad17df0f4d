# Stand-in: the final assistant belongs to RALVANO PLD itself, which this installer's code does not hold.
Write-Host "RALVANO PLD esta instalado en $((Get-Location).Path)"
