# Configures Windows for the installed backup server; WindowsIntegration.ConfigureServer runs it
# elevated after setup has written server.json. It binds a certificate to the HTTPS port for HTTP.sys
# under the application ID that RemoveIntegration looks for, opens the port in the firewall, records
# the certificate's SHA-256 in server.json for the client pin, and installs and starts the
# FenroVikBackupServer service. StorageDirectory is already server.json's DataRoot, prepared by setup.
param(
    [Parameter(Mandatory = $true)][string]$PublicIP,
    [Parameter(Mandatory = $true)][int]$Port,
    [Parameter(Mandatory = $true)][string]$InstallDirectory,
    [Parameter(Mandatory = $true)][string]$StateDirectory,
    [Parameter(Mandatory = $true)][string]$StorageDirectory,
    [switch]$SkipMailPrompt
)
$ErrorActionPreference = 'Stop'
$appId = '{3d71a1a2-1427-46b0-a0cb-7713752f1b45}'
$serviceName = 'FenroVikBackupServer'
$exe = Join-Path $InstallDirectory 'FenroVik.BackupServer.exe'
$configPath = Join-Path $StateDirectory 'server.json'

# The certificate names the public address, is kept in the machine store, and is bound to every
# address on the port.
$certificate = New-SelfSignedCertificate -Subject "CN=$PublicIP" -TextExtension @("2.5.29.17={text}IPAddress=$PublicIP") `
    -CertStoreLocation 'Cert:\LocalMachine\My' -KeyAlgorithm RSA -KeyLength 2048 -KeyExportPolicy NonExportable -NotAfter (Get-Date).AddYears(5)
& netsh.exe http delete sslcert "ipport=0.0.0.0:$Port" 2>&1 | Out-Null
& netsh.exe http add sslcert "ipport=0.0.0.0:$Port" "certhash=$($certificate.Thumbprint)" "appid=$appId" certstorename=MY
if ($LASTEXITCODE -ne 0) { throw "The certificate could not be bound to port $Port." }

$rule = "FenroVik Backup HTTPS $Port"
Get-NetFirewallRule -DisplayName $rule -ErrorAction SilentlyContinue | Remove-NetFirewallRule
New-NetFirewallRule -DisplayName $rule -Direction Inbound -Protocol TCP -LocalPort $Port -Action Allow | Out-Null

# The pin is the lowercase SHA-256 of the certificate's raw bytes.
$sha = [System.Security.Cryptography.SHA256]::Create()
$pin = (($sha.ComputeHash($certificate.RawData) | ForEach-Object { $_.ToString('x2') }) -join '')
$config = Get-Content -LiteralPath $configPath -Raw -Encoding UTF8 | ConvertFrom-Json
$config.CertificateSha256 = $pin
[System.IO.File]::WriteAllText($configPath, ($config | ConvertTo-Json -Compress), (New-Object System.Text.UTF8Encoding $false))

if (-not $SkipMailPrompt) {
    & $exe --mail --root $StateDirectory
    if ($LASTEXITCODE -ne 0) { throw 'The mail settings were not saved.' }
}

$binary = '"' + $exe + '" --service --root "' + $StateDirectory + '"'
if (Get-Service -Name $serviceName -ErrorAction SilentlyContinue) {
    & sc.exe config $serviceName binPath= $binary start= auto | Out-Null
    if ($LASTEXITCODE -ne 0) { throw 'The backup service could not be updated.' }
} else {
    New-Service -Name $serviceName -BinaryPathName $binary -DisplayName 'FenroVik Backup Server' -StartupType Automatic | Out-Null
}
Start-Service -Name $serviceName
Write-Output "Backup server listening on https://$($PublicIP):$Port/ with certificate SHA-256 $pin"
