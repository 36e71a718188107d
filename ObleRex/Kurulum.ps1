# SOLSANIX ağ izni. Yöneticinin "Ağ iznini kur" düğmesi bu betiği yönetici olarak çalıştırır:
#   powershell.exe -NoProfile -ExecutionPolicy Bypass -File Kurulum.ps1 -UserSid <kullanıcı SID>
# config.json'daki port için servisin dinlediği http://+:PORT/ adresini bu kullanıcıya ayırır ve
# Özel ağ profilinde bu porta gelen TCP bağlantılarına izin verir. Windows gerekir (netsh, NetSecurity).
param([Parameter(Mandatory = $true)][string]$UserSid)

$config = Get-Content -Raw -Encoding UTF8 (Join-Path $PSScriptRoot 'config.json') | ConvertFrom-Json
$port = [int]$config.Port
if ($port -lt 1 -or $port -gt 65535) { throw "config.json portu geçersiz: $port" }
$url = "http://+:$port/"

netsh http delete urlacl url=$url | Out-Null
netsh http add urlacl url=$url "sddl=D:(A;;GX;;;$UserSid)"
if ($LASTEXITCODE -ne 0) { throw "$url adresi için izin verilemedi." }

$rule = "SOLSANIX Yazdırma Servisi (TCP $port)"
Remove-NetFirewallRule -DisplayName $rule -ErrorAction SilentlyContinue
New-NetFirewallRule -DisplayName $rule -Direction Inbound -Protocol TCP -LocalPort $port -Profile Private -Action Allow | Out-Null
Write-Host "Ağ izni kuruldu: $url (Özel ağ, TCP $port)"
