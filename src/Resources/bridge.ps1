# Table engine entry, started by the window: powershell.exe -STA -File bridge.ps1 -channel <folder>
# -settings <root>\orbita-settings.json -licensePath <file> -ownerPid <pid>. It re-checks the
# licence, then handles the window's commands, rescans the windows and writes state.json until the
# window is gone or sends exit. The settings path is held as $settingsFile: PowerShell names ignore
# case, and a [string] $settings would be the $script:Settings that the dot-sourced scripts fill.
param([string]$channel, [Alias('settings')][string]$settingsFile, [string]$licensePath, [int]$ownerPid)
$ErrorActionPreference = 'Stop'
$here = $PSScriptRoot

# The local trial is handed over as its state file (LicenseGate.ActivePath = OrbitaTrial.PathName),
# which holds DPAPI-protected "machine|start|end" in the file and in the registry, not a signed
# licence; it is checked as OrbitaTrial does, without creating anything.
function Test-Trial($machine, [ref]$reason) {
    Add-Type -AssemblyName System.Security
    $start = 0; $end = 0; $reason.Value = 'No se pudo validar la prueba en esta PC. Activá una licencia para continuar.'
    foreach ($saved in @([IO.File]::ReadAllText($licensePath), (Get-ItemProperty 'HKCU:\Software\Orbita\Trial' -ErrorAction SilentlyContinue).State)) {
        if (-not $saved) { continue }
        $parts = [Text.Encoding]::UTF8.GetString([Security.Cryptography.ProtectedData]::Unprotect([Convert]::FromBase64String($saved), $null, 'CurrentUser')).Split('|')
        if ($parts.Count -ne 3 -or $parts[0] -ne $machine -or [int64]$parts[1] -le 0 -or [int64]$parts[2] -lt [int64]$parts[1]) { return $false }
        if ($start -eq 0 -or [int64]$parts[1] -lt $start) { $start = [int64]$parts[1] }
        $end = [math]::Max($end, [int64]$parts[2])
    }
    $now = [OrbitaLicensing]::UnixNow()
    if ($now + 300 -lt $end) { $reason.Value = 'Revisá la fecha de Windows para continuar con la prueba.'; return $false }
    $trial = New-Object OrbitaLicenseData -Property @{ Version = 2; Product = 'orbita-desktop'; Id = 'trial'; Machine = $machine; Customer = 'Prueba gratuita'; Issued = $start; Expires = $start + 3 * 86400 }
    $text = ''; $valid = [OrbitaLicensing]::ValidatePeriod($trial, $now, [ref]$text); $reason.Value = $text
    return $valid
}

try {
    Add-Type -Path (Join-Path $here 'LicenseCommon.cs'), (Join-Path $here 'LicensePublicKey.cs') -ReferencedAssemblies System.Core, System.Runtime.Serialization, System.Xml
    $machine = [OrbitaLicensing]::MachineCode(); $licence = $null; $reason = ''
    if ((Split-Path -Leaf $licensePath) -eq 'trial.dat') { $valid = Test-Trial $machine ([ref]$reason) }
    else { $valid = [OrbitaLicensing]::VerifyFile($licensePath, $machine, [ref]$licence, [ref]$reason) }
    if (-not $valid) { throw "Licencia no válida: $reason" }

    Add-Type -AssemblyName System.Windows.Forms
    Add-Type -Path (Join-Path $here 'WindowEvents.cs'), (Join-Path $here 'ClickGuard.cs') -ReferencedAssemblies System.Windows.Forms
    . (Join-Path $here 'engine.ps1')
    . (Join-Path $here 'orbita-features.ps1')
    # Windows PowerShell adds a Count property to arrays that ConvertTo-Json would write as
    # {"value":[...],"Count":n}; the window needs plain arrays.
    Remove-TypeData System.Array -ErrorAction SilentlyContinue
    Initialize-Native
    Import-Settings $settingsFile; $script:Channel = $channel
    [WindowEvents]::Start(); [ClickGuard]::Start()
    $arranged = ''; $nextScan = [DateTime]::MinValue
    while (-not $script:Exit -and (Get-Process -Id $ownerPid -ErrorAction SilentlyContinue)) {
        # A passing fault (a locked file, a window closing mid-move) is reported and the loop goes on.
        try {
            Invoke-Channel
            if ([WindowEvents]::TakeChanged() -or $script:Rescan -or [DateTime]::UtcNow -ge $nextScan) {
                $script:Rescan = $false; $nextScan = [DateTime]::UtcNow.AddSeconds(2)
                $script:Monitors = @(Get-Monitors)
                Update-Windows @(Get-RoomWindows)
                Restore-LockedSizes
            }
            [ClickGuard]::Enabled = [bool]$script:Settings.Preferences.ClickProtection
            # Automatic mode arranges again whenever the set of tables to arrange changed.
            $current = ($script:Tables | Where-Object { $_.Selected -and -not $_.Pinned } | ForEach-Object { $_.Handle }) -join '|'
            if ($current -ne $arranged) { $arranged = $current; if ($current -and $script:Settings.Preferences.Automatic) { Invoke-Arrange } }
            Invoke-LobbyAutomatic
            Write-State
        } catch { $script:Status = 'Error del motor de mesas: ' + $_.Exception.Message }
        Start-Sleep -Milliseconds 250
    }
} catch {
    [IO.File]::WriteAllText((Join-Path (Split-Path -Parent $settingsFile) 'orbita-app-error.txt'), $_.ToString())
    exit 1
}
