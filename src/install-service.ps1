# Registers the SysaNix server as a Windows service and starts it. SetupInstaller.cs runs this after
# a fresh main-computer install with -InstallRoot <folder> -AllowPrivateLAN; a non-zero exit code
# fails the setup. InstalledUpdateHost.ServiceFolder/ServiceData read the quoted exe path and the
# quoted --root value back from the service's ImagePath, so both stay quoted.
param([Parameter(Mandatory = $true)][string]$InstallRoot, [switch]$AllowPrivateLAN)
$ErrorActionPreference = 'Stop'
$exe = Join-Path $InstallRoot 'SysaNix-Sunucu.exe'
$data = Join-Path $env:ProgramData 'SysaNix\Server012'
if (-not (Test-Path -LiteralPath $exe)) { throw "SysaNix-Sunucu.exe bulunamadi: $exe" }
# The service waits for provision.ready in the data folder, so it may start before the first
# business setup. LocalService is the account ServiceProvision grants the data folder to.
$account = New-Object System.Management.Automation.PSCredential('NT AUTHORITY\LocalService', (New-Object System.Security.SecureString))
New-Service -Name 'SysaNix' -DisplayName 'SysaNix' -BinaryPathName "`"$exe`" --service --root `"$data`"" -StartupType Automatic -Credential $account | Out-Null
# The service writes start errors to the Application log under its own name; LocalService cannot
# register that source itself.
if (-not [System.Diagnostics.EventLog]::SourceExists('SysaNix')) { New-EventLog -LogName Application -Source 'SysaNix' }
Start-Service -Name 'SysaNix'
if ($AllowPrivateLAN) {
  # 47120 is the server's default port (ServerConfiguration, first setup form); an existing
  # server.json in the data folder gives the port actually used.
  $port = 47120
  $config = Join-Path $data 'server.json'
  if (Test-Path -LiteralPath $config) { $port = (Get-Content -LiteralPath $config -Raw | ConvertFrom-Json).Port }
  Remove-NetFirewallRule -DisplayName 'SysaNix' -ErrorAction SilentlyContinue
  New-NetFirewallRule -DisplayName 'SysaNix' -Direction Inbound -Protocol TCP -LocalPort $port -Profile Private -Action Allow | Out-Null
}
exit 0
