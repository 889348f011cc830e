# obdeto payload, plainest working form: reports what the launcher handed on.
param([switch]$Silent, [switch]$Space, [Parameter(ValueFromRemainingArguments = $true)][string[]]$Rest)
"Zero.ps1 Silent=$Silent Space=$Space Args=[$($Rest -join '][')] Root=$env:ZY_APP_ROOT"
