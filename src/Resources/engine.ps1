# Table engine: finds the poker windows, classifies them and places them on the monitors.
# Windows PowerShell 5.1. The Win32 calls sit in the functions marked "Win32", so the rest also
# loads under PowerShell 7 on Linux for the tests. The three scripts are saved as UTF-8 with a BOM,
# which Windows PowerShell needs to read their Spanish text correctly.

$script:Tables = @(); $script:Lobbies = @(); $script:Monitors = @(); $script:Issues = @()
$script:Manual = @{}; $script:SlotOf = @{}; $script:Ratio = @{}; $script:Placed = @{}
$script:Undo = @(); $script:Status = ''

# Process name patterns of the rooms the program lists (Orbita/OrbitaWindow.BuildAndSettings.cs OpenRooms).
$script:RoomPatterns = [ordered]@{
    'GG' = 'ggnet|ggpoker'; 'PokerStars' = 'pokerstars'; 'CoinPoker' = 'coinpoker'; 'ACR' = 'americascardroom|acrpoker'
    '888Poker' = '888poker'; 'Chico' = 'betonline|sportsbetting|tigergaming'; 'iPoker' = 'ipoker'; 'PartyPoker' = 'partypoker|partygaming'
    'WPT Global' = 'wpt'; 'ChampionPoker' = 'championpoker'; 'Ignition' = 'ignition|bodog'; 'KKPoker' = 'kkpoker'; 'BCPoker' = 'bcpoker'
}

function Get-Room($processName) {
    foreach ($room in $script:RoomPatterns.Keys) { if ($processName -match $script:RoomPatterns[$room]) { return $room } }
    return ''
}

# Kind of a room window: Mesa (table), Torneo or Sala (lobbies), Pendiente (unknown) or '' for
# chats, which are ignored. A manual choice holds while the window stays open.
function Get-WindowKind($handle, $title) {
    if ($script:Manual.ContainsKey($handle)) { return $script:Manual[$handle] }
    if ($title -match 'chat') { return '' }
    if ($title -match 'lobby|vest[ií]bulo') { if ($title -match 'tourn|torneo|sng|spin') { return 'Torneo' } return 'Sala' }
    if ($title -match '\d\s*/\s*\d|table|mesa|hold.?em|omaha') { return 'Mesa' }
    return 'Pendiente'
}

# Merges a scan into the table and lobby lists: known windows keep their flags and first-seen
# order, new ones are appended unselected.
function Update-Windows($found) {
    $excluded = @($script:Settings.Preferences.ExcludedRooms)
    $tables = @(); $lobbies = @()
    foreach ($w in $found) {
        if ($excluded -contains $w.Room) { continue }
        $kind = Get-WindowKind $w.Handle $w.Title
        if ($kind -eq 'Mesa') {
            $t = $script:Tables | Where-Object { $_.Handle -eq $w.Handle } | Select-Object -First 1
            if (-not $t) { $t = [pscustomobject]@{ Handle = [int64]$w.Handle; Title = ''; Room = $w.Room; Selected = $false; ManualClassification = $false; Pinned = $false; Featured = $false; ProcessId = [uint32]$w.ProcessId } }
            $t.Title = [string]$w.Title; $t.ManualClassification = $script:Manual.ContainsKey($w.Handle)
            $tables += $t
        } elseif ($kind) {
            $l = $script:Lobbies | Where-Object { $_.Handle -eq $w.Handle } | Select-Object -First 1
            if (-not $l) { $l = [pscustomobject]@{ Handle = [int64]$w.Handle; Title = ''; Room = $w.Room; Kind = $kind; Selected = [bool]$script:Settings.Preferences.LobbySelectNew } }
            $l.Title = [string]$w.Title; $l.Kind = $kind
            $lobbies += $l
        }
    }
    $known = @($tables | ForEach-Object { $_.Handle }); $old = @($script:Tables | ForEach-Object { $_.Handle }); $open = @($found | ForEach-Object { $_.Handle })
    $script:Tables = @($script:Tables | Where-Object { $known -contains $_.Handle }) + @($tables | Where-Object { $old -notcontains $_.Handle })
    $script:Lobbies = $lobbies
    foreach ($h in @($script:Manual.Keys)) { if ($open -notcontains $h) { $script:Manual.Remove($h) } }
}

function Find-Table($handle) { $script:Tables | Where-Object { $_.Handle -eq [int64]$handle } | Select-Object -First 1 }

function Get-Area($monitor, $full) { if ($full) { return $monitor.Bounds } return $monitor.Work }

function New-Rect($handle, $x, $y, $width, $height) {
    [pscustomobject]@{ Handle = [int64]$handle; X = [int][math]::Round($x); Y = [int][math]::Round($y); Width = [int][math]::Round($width); Height = [int][math]::Round($height) }
}

# Slot rectangle in visible pixels; slot fractions are of the work area, or of the whole screen
# when Full is on. Null when the slot's monitor is not connected.
function Get-SlotRect($handle, $slot, $full) {
    $m = $script:Monitors | Where-Object { $_.Id -eq $slot.Monitor } | Select-Object -First 1
    if (-not $m) { return $null }
    $a = Get-Area $m $full
    New-Rect $handle ($a.X + $slot.X * $a.Width) ($a.Y + $slot.Y * $a.Height) ($slot.Width * $a.Width) ($slot.Height * $a.Height)
}

# Places the tables in the slots in priority order. With KeepPositions a table keeps its slot and
# new ones take the first free one; otherwise they refill the slots from the first. Pinned tables
# keep theirs. A table without a free slot for its room becomes a layout issue.
function Get-SlotTargets($tables, $slots) {
    $p = $script:Settings.Preferences; $used = @{}; $targets = @(); $waiting = @()
    foreach ($t in $script:Tables) { if ($t.Pinned -and $script:SlotOf.ContainsKey($t.Handle)) { $used[$script:SlotOf[$t.Handle]] = $true } }
    foreach ($t in $tables) {
        $i = $script:SlotOf[$t.Handle]
        if ($p.KeepPositions -and $null -ne $i -and $i -lt $slots.Count -and -not $used[$i]) { $used[$i] = $true } else { $script:SlotOf.Remove($t.Handle); $waiting += $t }
    }
    foreach ($t in $waiting) {
        for ($i = 0; $i -lt $slots.Count; $i++) {
            if (-not $used[$i] -and (-not $slots[$i].Room -or $slots[$i].Room -eq $t.Room) -and (Get-SlotRect 0 $slots[$i] $p.Full)) { $used[$i] = $true; $script:SlotOf[$t.Handle] = $i; break }
        }
        if (-not $script:SlotOf.ContainsKey($t.Handle)) { $script:Issues += [pscustomobject]@{ Handle = [int64]$t.Handle; Reason = 'No hay un lugar libre para esta mesa en la distribución.' } }
    }
    foreach ($t in $tables) { if ($script:SlotOf.ContainsKey($t.Handle)) { $targets += Get-SlotRect $t.Handle $slots[$script:SlotOf[$t.Handle]] $p.Full } }
    return $targets
}

# Automatic grid: the tables are shared out over the chosen monitors in order; a featured table
# takes FeaturedPercent of its monitor's width, the rest fill Columns columns (0 = as square as
# possible). Each table keeps its own proportions inside its cell.
function Get-GridTargets($tables) {
    $p = $script:Settings.Preferences
    $screens = @($script:Monitors | Where-Object { @($p.Monitors) -contains $_.Id })
    if (-not $screens) { $screens = @($script:Monitors | Where-Object { $_.Id -eq $p.Monitor }) }
    if (-not $screens) { $screens = @($script:Monitors | Sort-Object { -not $_.Primary } | Select-Object -First 1) }
    $ordered = @($tables | Where-Object { $_.Featured }) + @($tables | Where-Object { -not $_.Featured })
    $per = [math]::Ceiling($ordered.Count / [math]::Max(1, $screens.Count)); $targets = @()
    for ($k = 0; $k -lt $screens.Count -and $k * $per -lt $ordered.Count; $k++) {
        $chunk = @($ordered[($k * $per)..([math]::Min($ordered.Count, ($k + 1) * $per) - 1)])
        $a = Get-Area $screens[$k] $p.Full; $x = $a.X; $width = $a.Width
        if ($chunk[0].Featured -and $chunk.Count -gt 1) {
            $fw = $a.Width * $p.FeaturedPercent / 100
            $targets += Get-FitRect $chunk[0].Handle $a.X $a.Y $fw $a.Height
            $x += $fw; $width -= $fw; $chunk = @($chunk[1..($chunk.Count - 1)])
        }
        $cols = if ($p.Columns -gt 0) { [math]::Min($p.Columns, $chunk.Count) } else { [math]::Ceiling([math]::Sqrt($chunk.Count)) }
        $rows = [math]::Ceiling($chunk.Count / $cols); $cw = $width / $cols; $ch = $a.Height / $rows
        for ($i = 0; $i -lt $chunk.Count; $i++) { $targets += Get-FitRect $chunk[$i].Handle ($x + ($i % $cols) * $cw) ($a.Y + [math]::Floor($i / $cols) * $ch) $cw $ch }
    }
    return $targets
}

function Get-FitRect($handle, $x, $y, $width, $height) {
    $ratio = $script:Ratio[[int64]$handle]; if (-not $ratio) { $ratio = 1.4 }
    $w = [math]::Min($width, $height * $ratio)
    New-Rect $handle $x $y $w ($w / $ratio)
}

function Invoke-Arrange {
    $p = $script:Settings.Preferences; $script:Issues = @()
    $tables = @($script:Tables | Where-Object { $_.Selected -and -not $_.Pinned })
    if (-not $tables) { $script:Status = 'Seleccioná las mesas que querés acomodar.'; return }
    if ($p.GraphicLayout) { $targets = @(Get-SlotTargets $tables @(Get-EffectiveSlots)) } else { $targets = @(Get-GridTargets $tables) }
    $script:Undo = @(Move-Windows $targets)
    $script:Status = "Mesas acomodadas: $($targets.Count)"
}

function Invoke-Undo {
    Move-Windows $script:Undo | Out-Null
    $script:Undo = @()
    Set-Field $script:Settings.Preferences 'Automatic' $false; Save-Settings
    $script:Status = 'Acomodo anterior recuperado. El acomodo automático quedó en pausa.'
}

# Moves a table to a slot of the active layout, swapping with the table there, and pins it. A list
# built for another revision or subprofile is refused.
function Invoke-MoveToSlot($c) {
    $slots = @(Get-EffectiveSlots); $i = [int]$c.slot - 1; $t = Find-Table $c.Handle
    if ([int64]$c.revision -ne $script:Settings.ProfileRevision -or [string]$c.subprofile -ne $script:ActiveSubprofile) { $script:Status = 'La distribución cambió. Elegí el lugar de nuevo.'; return }
    if (-not $t -or $i -lt 0 -or $i -ge $slots.Count) { return }
    if (-not (Get-SlotRect $t.Handle $slots[$i] $script:Settings.Preferences.Full)) { $script:Status = 'La pantalla de ese lugar no está conectada.'; return }
    $rects = @(Get-SwapRects $script:SlotOf $t.Handle $i $slots $script:Settings.Preferences.Full)
    $t.Pinned = $true
    Move-Windows $rects | Out-Null
}

function Invoke-TableCommand($c) {
    $t = Find-Table $c.handle
    switch ($c.Action) {
        'all' { foreach ($x in $script:Tables) { $x.Selected = $true } }
        'select' { if ($t) { $t.Selected = [bool]$c.selected } }
        'pin' { if ($t) { $t.Pinned = [bool]$c.pinned } }
        'feature' { if ($t) { $t.Featured = -not $t.Featured } }
        'restoreTableSize' { if ($t -and $script:Placed.ContainsKey($t.Handle)) { Move-Windows @($script:Placed[$t.Handle]) | Out-Null } }
        'resetWindowRole' { $script:Manual.Remove([int64]$c.handle); $script:Rescan = $true; if ($t) { $t.ManualClassification = $false } }
    }
}

# Win32: the monitors, with Id = Screen.DeviceName as the window expects.
function Get-Monitors {
    @([System.Windows.Forms.Screen]::AllScreens | ForEach-Object {
        [pscustomobject]@{ Id = $_.DeviceName; Width = $_.Bounds.Width; Height = $_.Bounds.Height; Primary = $_.Primary
            Bounds = @{ X = $_.Bounds.X; Y = $_.Bounds.Y; Width = $_.Bounds.Width; Height = $_.Bounds.Height }
            Work = @{ X = $_.WorkingArea.X; Y = $_.WorkingArea.Y; Width = $_.WorkingArea.Width; Height = $_.WorkingArea.Height } } })
}

# Win32: visible, titled top-level windows of the listed rooms' processes.
function Get-RoomWindows {
    $names = @{}
    foreach ($h in [OrbitaNative]::Windows()) {
        $title = [OrbitaNative]::Title($h); $id = [OrbitaNative]::ProcessId($h)
        if (-not $title) { continue }
        if (-not $names.ContainsKey($id)) { $names[$id] = (Get-Process -Id $id -ErrorAction SilentlyContinue).ProcessName }
        $room = Get-Room $names[$id]
        $r = [OrbitaNative]::Visible($h)
        # Small helper windows (tooltips, notifications) are left out: below 200 × 120, the size
        # MesaNative.List asks of untitled windows.
        if (-not $room -or $r[2] - $r[0] -lt 200 -or $r[3] - $r[1] -lt 120) { continue }
        if ($r[3] -gt $r[1]) { $script:Ratio[[int64]$h] = ($r[2] - $r[0]) / ($r[3] - $r[1]) }
        [pscustomobject]@{ Handle = [int64]$h; Title = $title; Room = $room; ProcessId = $id }
    }
}

# Win32: moves windows to visible-pixel rectangles and returns where they were. Recently moved
# tables are shielded from clicks when ClickProtection is on.
function Move-Windows($rects) {
    foreach ($r in $rects) {
        $h = [IntPtr][int64]$r.Handle
        if (-not [OrbitaNative]::IsWindow($h)) { continue }
        $v = [OrbitaNative]::Visible($h)
        New-Rect $r.Handle $v[0] $v[1] ($v[2] - $v[0]) ($v[3] - $v[1])
        [OrbitaNative]::Place($h, $r.X, $r.Y, $r.Width, $r.Height)
        $script:Placed[[int64]$r.Handle] = $r
        if ($script:Settings.Preferences.ClickProtection) { [ClickGuard]::Protect($r.X, $r.Y, $r.X + $r.Width, $r.Y + $r.Height, 700) }
    }
}

# Win32: with LockTableSizes, a placed table whose size was changed gets its placed size back.
function Restore-LockedSizes {
    if (-not $script:Settings.Preferences.LockTableSizes) { return }
    foreach ($t in $script:Tables) {
        $r = $script:Placed[[int64]$t.Handle]
        if (-not $r -or -not [OrbitaNative]::IsWindow([IntPtr][int64]$t.Handle) -or [OrbitaNative]::IsIconic([IntPtr][int64]$t.Handle)) { continue }
        $v = [OrbitaNative]::Visible([IntPtr][int64]$t.Handle)
        if ([math]::Abs($v[2] - $v[0] - $r.Width) -gt 4 -or [math]::Abs($v[3] - $v[1] - $r.Height) -gt 4) { [OrbitaNative]::Place([IntPtr][int64]$t.Handle, $v[0], $v[1], $r.Width, $r.Height) }
    }
}

function Initialize-Native {
    Add-Type -TypeDefinition @'
using System; using System.Collections.Generic; using System.Runtime.InteropServices; using System.Text;
public static class OrbitaNative {
    delegate bool EnumProc(IntPtr h, IntPtr p);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr p);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr h);
    [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int height, uint flags);
    [DllImport("user32.dll")] public static extern bool SetProcessDpiAwarenessContext(IntPtr value);
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr h, int attribute, out RECT r, int size);
    struct RECT { public int Left, Top, Right, Bottom; }
    public static IntPtr[] Windows() {
        List<IntPtr> found = new List<IntPtr>();
        EnumWindows(delegate(IntPtr h, IntPtr p) { if (IsWindowVisible(h)) found.Add(h); return true; }, IntPtr.Zero);
        return found.ToArray();
    }
    public static string Title(IntPtr h) { StringBuilder s = new StringBuilder(1024); GetWindowText(h, s, s.Capacity); return s.ToString(); }
    public static uint ProcessId(IntPtr h) { uint pid; GetWindowThreadProcessId(h, out pid); return pid; }
    // DWM's extended frame excludes the invisible resize border, so layouts line up edge to edge.
    public static int[] Visible(IntPtr h) {
        RECT r;
        if (DwmGetWindowAttribute(h, 9, out r, Marshal.SizeOf(typeof(RECT))) != 0 || r.Right <= r.Left) GetWindowRect(h, out r);
        return new int[] { r.Left, r.Top, r.Right, r.Bottom };
    }
    // Takes a visible rectangle and adds the invisible border back before moving the window.
    public static void Place(IntPtr h, int x, int y, int width, int height) {
        if (IsIconic(h)) ShowWindow(h, 9);
        RECT o; GetWindowRect(h, out o); int[] v = Visible(h);
        SetWindowPos(h, IntPtr.Zero, x - (v[0] - o.Left), y - (v[1] - o.Top), width + (o.Right - o.Left) - (v[2] - v[0]), height + (o.Bottom - o.Top) - (v[3] - v[1]), 0x14);
    }
}
'@
    # Per-monitor DPI awareness, so the coordinates are real pixels on every monitor (Windows 10
    # 1703 and later; older systems keep their scaled coordinates).
    try { [OrbitaNative]::SetProcessDpiAwarenessContext([IntPtr](-4)) | Out-Null } catch { }
}
