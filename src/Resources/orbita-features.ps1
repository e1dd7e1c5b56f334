# Table engine: settings, profiles and subprofiles, lobbies, configuration backups and the
# command channel (command-NNNNNNNNNN.json in, state.json and backup-<id>.json out).

# The layout fields that a profile keeps and loadProfile copies back into the preferences.
$script:ProfileFields = 'Slots', 'Subprofiles', 'FixedSubprofile', 'SubprofileAutomatic', 'Monitor', 'Monitors', 'Full', 'Columns', 'FeaturedPercent', 'GraphicLayout', 'KeepPositions', 'LockTableSizes'
$script:ActiveSubprofile = ''; $script:SaveId = ''; $script:SaveError = ''; $script:LastState = ''
$script:LobbySlotOf = @{}; $script:LobbyArranged = @{}; $script:Rescan = $false; $script:Exit = $false

function Set-Field($object, $name, $value) { $object | Add-Member -NotePropertyName $name -NotePropertyValue $value -Force }

function Copy-Json($value) { ConvertTo-Json -InputObject $value -Depth 12 | ConvertFrom-Json }

# Writes a temporary file and moves it over the target, so the window never reads half a file.
function Write-JsonFile($path, $text) {
    $temp = $path + '.tmp'
    [IO.File]::WriteAllText($temp, $text)
    if ([IO.File]::Exists($path)) { [IO.File]::Replace($temp, $path, [NullString]::Value) } else { [IO.File]::Move($temp, $path) }
}

# The settings file: {"Preferences":{...},"Profiles":{"name":{...}},"ActiveProfile":"","ProfileRevision":0}.
# Its top level must hold Preferences, which OrbitaLanguage reads at start.
function Import-Settings($path) {
    $script:SettingsPath = $path; $saved = $null
    if ([IO.File]::Exists($path)) { $saved = [IO.File]::ReadAllText($path) | ConvertFrom-Json }
    $p = [pscustomobject]@{ Slots = @(); Subprofiles = @(); FixedSubprofile = ''; SubprofileAutomatic = $false; Monitor = ''; Monitors = @(); Automatic = $true
        Full = $false; Columns = 0; FeaturedPercent = 40; ExcludedRooms = @(); Language = 'es'; LobbyDesigns = @(); LobbySelectNew = $false
        GraphicLayout = $false; LockTableSizes = $true; KeepPositions = $true; ClickProtection = $true }
    if ($saved.Preferences) { foreach ($x in $saved.Preferences.PSObject.Properties) { Set-Field $p $x.Name $x.Value } }
    $profiles = [ordered]@{}
    if ($saved.Profiles) { foreach ($x in $saved.Profiles.PSObject.Properties) { $profiles[$x.Name] = $x.Value } }
    $script:Settings = [ordered]@{ Preferences = $p; Profiles = $profiles; ActiveProfile = [string]$saved.ActiveProfile; ProfileRevision = [int64]$saved.ProfileRevision }
}

function Save-Settings { Write-JsonFile $script:SettingsPath (ConvertTo-Json -InputObject $script:Settings -Depth 12) }

function Get-ProfileData($p) {
    $data = [ordered]@{}
    foreach ($f in $script:ProfileFields) { $data[$f] = $p.$f }
    Copy-Json $data
}

# The slots in use: the fixed subprofile, or with automatic subprofiles the first one whose table
# range holds the number of selected tables, or else the main layout.
function Get-EffectiveSlots {
    $p = $script:Settings.Preferences; $count = @($script:Tables | Where-Object { $_.Selected }).Count
    $subs = @($p.Subprofiles | Where-Object { $_ }); $sub = $null
    if ($p.FixedSubprofile) { $sub = $subs | Where-Object { $_.Name -eq $p.FixedSubprofile } | Select-Object -First 1 }
    elseif ($p.SubprofileAutomatic) { $sub = $subs | Where-Object { $count -ge $_.Min -and $count -le $_.Max } | Select-Object -First 1 }
    $script:ActiveSubprofile = [string]$sub.Name
    if ($sub) { return @($sub.Slots | Where-Object { $_ }) }
    return @($p.Slots | Where-Object { $_ })
}

# Replaces the preferences as sent; the revision moves only when the layout itself changed, since
# the window resets its layout editor on every new revision.
function Set-Preferences($p) {
    $before = ConvertTo-Json -InputObject (Get-ProfileData $script:Settings.Preferences) -Depth 12 -Compress
    $script:Settings.Preferences = $p
    if ((ConvertTo-Json -InputObject (Get-ProfileData $p) -Depth 12 -Compress) -ne $before) { $script:Settings.ProfileRevision++; $script:SlotOf.Clear() }
    Save-Settings; $script:Rescan = $true
}

function Import-Profile($name) {
    $data = $script:Settings.Profiles[[string]$name]
    if (-not $data) { $script:Status = "No existe el perfil «$name»."; return }
    foreach ($x in (Copy-Json $data).PSObject.Properties) { Set-Field $script:Settings.Preferences $x.Name $x.Value }
    $script:Settings.ActiveProfile = [string]$name; $script:Settings.ProfileRevision++; $script:SlotOf.Clear()
    Save-Settings
}

function Save-Profile($c) {
    $script:SaveId = [string]$c.id; $name = ([string]$c.name).Trim()
    if (-not $name) { $script:SaveError = 'Ingresá un nombre para el perfil.'; return }
    $script:Settings.Profiles[$name] = Get-ProfileData $script:Settings.Preferences
    $script:Settings.ActiveProfile = $name; $script:Settings.ProfileRevision++; $script:SaveError = ''
    Save-Settings
}

# Deletes a profile with its subprofiles, or one subprofile. The current layout stays in the
# preferences; a copy of the whole configuration is saved first.
function Remove-Profile($c) {
    $script:SaveId = [string]$c.saveId; $data = $script:Settings.Profiles[[string]$c.profile]
    if (-not $data) { $script:SaveError = 'El perfil ya no existe.'; return }
    $stamp = (Get-Date).ToString('yyyyMMdd-HHmmss-fff')
    $backup = [ordered]@{ Format = 'Orbita.Configuration'; Version = 1; Created = (Get-Date).ToString('o'); Configuration = [ordered]@{ Preferences = $script:Settings.Preferences; Profiles = $script:Settings.Profiles } }
    Write-JsonFile (Join-Path (Split-Path -Parent $script:SettingsPath) "orbita-respaldo-previo-$stamp.orbita.json") (ConvertTo-Json -InputObject $backup -Depth 14)
    $owners = @($data); if ($c.isCurrent) { $owners += $script:Settings.Preferences }
    if (-not $c.subprofile) {
        $script:Settings.Profiles.Remove([string]$c.profile)
        if ($c.isCurrent) { $script:Settings.ActiveProfile = ''; Set-Field $script:Settings.Preferences 'Subprofiles' @(); Set-Field $script:Settings.Preferences 'FixedSubprofile' '' }
    } else {
        foreach ($o in $owners) {
            Set-Field $o 'Subprofiles' @($o.Subprofiles | Where-Object { $_ -and $_.Name -ne $c.subprofile })
            if ($o.FixedSubprofile -eq $c.subprofile) { Set-Field $o 'FixedSubprofile' '' }
        }
    }
    $script:Settings.ProfileRevision++; $script:SaveError = ''
    Save-Settings
}

# Moves one window to slot i, swapping with the window that held it; returns the rectangles still
# to move. A window without a slot is moved at once, and the occupant takes the place it left.
function Get-SwapRects($map, $handle, $i, $slots, $full) {
    $handle = [int64]$handle; $rects = @(Get-SlotRect $handle $slots[$i] $full)
    $other = @($map.Keys) | Where-Object { $_ -ne $handle -and $map[$_] -eq $i } | Select-Object -First 1
    if ($null -ne $other) {
        $map.Remove($other)
        if ($map.ContainsKey($handle)) { $map[$other] = $map[$handle]; $rects += Get-SlotRect $other $slots[$map[$handle]] $full }
        else { $rects = @(Move-Windows $rects | ForEach-Object { New-Rect $other $_.X $_.Y $_.Width $_.Height }) }
    }
    $map[$handle] = $i
    return @($rects | Where-Object { $_ })
}

function Find-LobbyDesign($c) { $script:Settings.Preferences.LobbyDesigns | Where-Object { $_.Name -eq $c.design -and $_.Kind -eq $c.kind } | Select-Object -First 1 }

# Lobby rectangles on one monitor: tile (grid), cascade (stepped) or custom (fixed size, columns
# per row and gap, left to right and top to bottom in the order given).
function Get-LobbyRects($c) {
    $m = $script:Monitors | Where-Object { $_.Id -eq $c.monitor } | Select-Object -First 1
    if (-not $m) { $m = $script:Monitors | Sort-Object { -not $_.Primary } | Select-Object -First 1 }
    $a = $m.Work; $handles = @($c.handles); $n = $handles.Count; $cols = [math]::Max(1, [math]::Ceiling([math]::Sqrt($n)))
    for ($i = 0; $i -lt $n; $i++) {
        switch ($c.layout) {
            'cascade' { New-Rect $handles[$i] ($a.X + 32 * $i) ($a.Y + 32 * $i) ($a.Width * .6) ($a.Height * .6) }
            'custom' { $k = [math]::Max(1, [int]$c.size.columns); New-Rect $handles[$i] ($a.X + ($i % $k) * ($c.size.width + $c.size.gap)) ($a.Y + [math]::Floor($i / $k) * ($c.size.height + $c.size.gap)) $c.size.width $c.size.height }
            default { $rows = [math]::Ceiling($n / $cols); New-Rect $handles[$i] ($a.X + ($i % $cols) * $a.Width / $cols) ($a.Y + [math]::Floor($i / $cols) * $a.Height / $rows) ($a.Width / $cols) ($a.Height / $rows) }
        }
    }
}

function Invoke-LobbyCommand($c) {
    $l = $script:Lobbies | Where-Object { $_.Handle -eq [int64]$c.handle } | Select-Object -First 1
    switch ($c.Action) {
        'selectLobby' { if ($l) { $l.Selected = [bool]$c.selected } }
        'classifyLobby' { $script:Manual[[int64]$c.handle] = [string]$c.kind; $script:Rescan = $true }
        'moveLobbySlot' {
            $d = Find-LobbyDesign $c; $i = [int]$c.slot - 1
            if ($d -and $i -ge 0 -and $i -lt @($d.Slots).Count) { Move-Windows @(Get-SwapRects $script:LobbySlotOf $c.handle $i @($d.Slots) $false) | Out-Null }
        }
        'arrangeLobbyDesign' {
            $d = Find-LobbyDesign $c; $handles = @($c.handles); $rects = @()
            if (-not $d) { $script:Status = 'El diseño de lobbys ya no existe.'; return }
            for ($i = 0; $i -lt [math]::Min($handles.Count, @($d.Slots).Count); $i++) { $script:LobbySlotOf[[int64]$handles[$i]] = $i; $rects += Get-SlotRect $handles[$i] $d.Slots[$i] $false }
            Move-Windows @($rects | Where-Object { $_ }) | Out-Null
        }
        'arrangeLobbies' { Move-Windows @(Get-LobbyRects $c) | Out-Null }
    }
}

# With LobbyAutomatic, the bridge's loop calls this on every pass: when the selected lobbies of a
# kind changed, they are arranged as "Organizar lobbys" does, with the stored lobby choices.
function Invoke-LobbyAutomatic {
    $p = $script:Settings.Preferences
    foreach ($kind in 'Torneo', 'Sala') {
        $handles = @($script:Lobbies | Where-Object { $_.Selected -and $_.Kind -eq $kind } | ForEach-Object { $_.Handle })
        if (($handles -join '|') -eq $script:LobbyArranged[$kind]) { continue }
        $script:LobbyArranged[$kind] = $handles -join '|'
        if (-not $handles -or -not $p.LobbyAutomatic) { continue }
        if ($p.LobbyLayout -eq 'profile') { Invoke-LobbyCommand ([pscustomobject]@{ Action = 'arrangeLobbyDesign'; kind = $kind; handles = $handles; design = $(if ($kind -eq 'Torneo') { $p.LobbyTournamentProfile } else { $p.LobbyRoomProfile }) }) }
        else { Invoke-LobbyCommand ([pscustomobject]@{ Action = 'arrangeLobbies'; monitor = $p.LobbyMonitor; layout = $p.LobbyLayout; handles = $handles; size = [pscustomobject]@{ width = $p.LobbyWidth; height = $p.LobbyHeight; columns = $p.LobbyColumns; gap = $p.LobbyGap } }) }
    }
}

# A backup must hold a Preferences object and a Profiles object of named profile objects.
function Test-Configuration($x) {
    if (-not ($x.Preferences -is [Management.Automation.PSCustomObject]) -or -not ($x.Profiles -is [Management.Automation.PSCustomObject])) { return 'El respaldo no contiene preferencias y perfiles válidos.' }
    foreach ($item in $x.Profiles.PSObject.Properties) { if (-not $item.Name.Trim() -or -not ($item.Value -is [Management.Automation.PSCustomObject])) { return 'Perfil inválido.' } }
    foreach ($item in @($x.Preferences) + @($x.Profiles.PSObject.Properties | ForEach-Object { $_.Value })) {
        if ($null -ne $item.Slots -and -not ($item.Slots -is [array])) { return 'El respaldo contiene posiciones de mesas inválidas.' }
    }
    return ''
}

function Invoke-Backup($c) {
    $path = Join-Path $script:Channel ('backup-' + $c.id + '.json')
    if ($c.Action -eq 'exportConfiguration') { return Write-JsonFile $path (ConvertTo-Json -InputObject ([ordered]@{ Preferences = $script:Settings.Preferences; Profiles = $script:Settings.Profiles }) -Depth 12) }
    $problem = Test-Configuration $c.configuration
    if (-not $problem) {
        $profiles = [ordered]@{}
        foreach ($x in $c.configuration.Profiles.PSObject.Properties) { $profiles[$x.Name] = $x.Value }
        $script:Settings.Preferences = $c.configuration.Preferences; $script:Settings.Profiles = $profiles
        $script:Settings.ActiveProfile = ''; $script:Settings.ProfileRevision++; $script:SlotOf.Clear()
        Save-Settings
    }
    Write-JsonFile $path (ConvertTo-Json -InputObject @{ Error = [string]$problem })
}

function Invoke-OrbitaCommand($c) {
    switch ($c.Action) {
        'arrange' { Invoke-Arrange }
        'undo' { Invoke-Undo }
        'moveToSlot' { Invoke-MoveToSlot $c }
        'preferences' { Set-Preferences $c.Preferences }
        'room' {
            $p = $script:Settings.Preferences; $rooms = @($p.ExcludedRooms | Where-Object { $_ -and $_ -ne $c.Room })
            if (-not $c.Enabled) { $rooms += [string]$c.Room }
            Set-Field $p 'ExcludedRooms' $rooms; Save-Settings; $script:Rescan = $true
        }
        'loadProfile' { Import-Profile $c.Name }
        'saveProfile' { Save-Profile $c }
        'deleteProfile' { Remove-Profile $c }
        'exit' { $script:Exit = $true }
        { $_ -in 'all', 'select', 'pin', 'feature', 'restoreTableSize', 'resetWindowRole' } { Invoke-TableCommand $c }
        { $_ -in 'selectLobby', 'classifyLobby', 'moveLobbySlot', 'arrangeLobbyDesign', 'arrangeLobbies' } { Invoke-LobbyCommand $c }
        { $_ -in 'exportConfiguration', 'importConfiguration' } { Invoke-Backup $c }
    }
}

# Handles the command files in name order (the window numbers them in send order) and deletes
# each one; a failing command reports its error and the rest still run.
function Invoke-Channel {
    foreach ($file in @(Get-ChildItem -LiteralPath $script:Channel -Filter 'command-*.json' | Where-Object { $_.Name -match '^command-\d+\.json$' } | Sort-Object Name)) {
        $c = $null
        try { $c = [IO.File]::ReadAllText($file.FullName) | ConvertFrom-Json; Invoke-OrbitaCommand $c }
        catch {
            $script:Status = 'No se pudo completar la acción: ' + $_.Exception.Message
            if ($c.Action -in 'saveProfile', 'deleteProfile') { $script:SaveError = $_.Exception.Message }
        }
        Remove-Item -LiteralPath $file.FullName -Force
        if ($script:Exit) { break }
    }
}

# state.json in the shape of the window's State class: arrays always arrays, numbers as numbers.
# Written only when it changed.
function Write-State {
    $slots = @(Get-EffectiveSlots)
    $state = [ordered]@{
        ActiveProfile = [string]$script:Settings.ActiveProfile; ProfileRevision = [int64]$script:Settings.ProfileRevision; ActiveSubprofile = $script:ActiveSubprofile
        ProfileSaveId = $script:SaveId; ProfileSaveError = $script:SaveError; Status = [string]$script:Status; Profiles = @($script:Settings.Profiles.Keys)
        Monitors = @($script:Monitors | ForEach-Object { [ordered]@{ Id = $_.Id; Width = [int]$_.Width; Height = [int]$_.Height; Primary = [bool]$_.Primary } })
        Tables = @($script:Tables); Lobbies = @($script:Lobbies); LayoutIssues = @($script:Issues); EffectiveSlots = $slots; Preferences = $script:Settings.Preferences
    }
    $json = ConvertTo-Json -InputObject $state -Depth 12
    if ($json -ne $script:LastState) { Write-JsonFile (Join-Path $script:Channel 'state.json') $json; $script:LastState = $json }
}
