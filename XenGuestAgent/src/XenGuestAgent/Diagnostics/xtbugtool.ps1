# Collects the agent's logs for a bug report: zips the log folder into the temp folder and prints the zip's path.
$logs = Join-Path $env:ProgramData 'GalviTo\XenGuestAgent'
$zip = Join-Path $env:TEMP ('xtbugtool-' + (Get-Date -Format 'yyyyMMdd-HHmmss') + '.zip')
Compress-Archive -Path (Join-Path $logs '*') -DestinationPath $zip -Force
Write-Output $zip
