/*
 * Runs CoinPoker self-checks and also builds the per-table slot picker and bounds the window's
 * maximize and resize size. The three Verify methods each empty a report file, append a PASS line
 * per passed check and throw on the first failed check. VerifyCoinCapture starts a second process
 * that writes two window handles to a fixture file, then drives OBS table selection through a mock
 * socket. CoinCaptureIdentity and RepairCoinCaptureIdentity share coinCaptureTitles, obsAssigned,
 * obsAssignedWindow and mosaicWatches. The first tags duplicate Coin windows so their OBS identity
 * differs; the second re-points OBS inputs whose stored window string went stale after a title
 * change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

public sealed partial class OrbitaWindow : Window
{
    /// <summary>
    /// Stops both timers so their ticks do not run alongside the scripted steps. The report then
    /// holds passes up to the first failure.
    /// </summary>
    internal void VerifyCoinCapture()
    {
        timer.Stop(); obsTimer.Stop();
        var report = Path.Combine(AppContext.BaseDirectory, "coin-capture-validation.txt");
        File.WriteAllText(report, "");
        void Verify(bool condition, string text) { if (!condition) throw new Exception(text); File.AppendAllText(report, "PASS " + text + Environment.NewLine); }
        void ShowObsNow() => new TableActionTest { window = this, report = report }.WaitForTableAction();
        // The Guid name keeps runs apart; the child process creates this file once its windows
        // exist.
        var fixture = Path.Combine(root, "coin-fixture-" + Guid.NewGuid().ToString("N") + ".json");
        var processInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Orbita.exe"), $"--coin-window-fixture \"{fixture}\"") { UseShellExecute = false, CreateNoWindow = true };
        using var process = Process.Start(processInfo);
        try
        {
            // Polls every 50 ms for up to 10 seconds while the child process writes the fixture.
            for (var end = DateTime.UtcNow.AddSeconds(10); !File.Exists(fixture) && DateTime.UtcNow < end; Thread.Sleep(50)) { }
            if (!File.Exists(fixture)) throw new Exception("Fixture failed to start");
            // Only the first two handles are used, as windows A and B.
            var handles = JsonSerializer.Deserialize<long[]>(File.ReadAllText(fixture));
            var windowA = new IntPtr(handles![0]); var windowB = new IntPtr(handles[1]);
            var original = CoinCaptureTitles.Title(windowA);
            // The two windows must start with equal identity strings, since that ambiguity is what
            // the rest of the test must resolve.
            Verify(WindowObsIdentity(windowA) == WindowObsIdentity(windowB), "Two real windows in a separate process share title, class and executable");
            state.Tables = handles.Select(h => new Table { Handle = h, Title = original, Room = "CoinPoker" }).ToArray();
            // TopCrop starts at 28 so the later check can see it reset to 0, and the provider
            // reports every handle's current identity on each query.
            using var socket = new ObsMockSocket { TopCrop = 28, Window = WindowObsIdentity(windowA),
                WindowPropertyProvider = () => handles.Select(h => WindowObsIdentity(new(h))).ToArray() };
            obs = new ObsConnection(socket); obs.Connect(4455, "secret").GetAwaiter().GetResult();
            obsOptions.Source = "Mesa"; obsOptions.KeepSize = true;
            ShowTableInObs(state.Tables[0]); ShowObsNow();
            var firstId = WindowObsIdentity(windowA);
            // The identity is read after the show because tagging A's title changes it; the tag is
            // what lets OBS tell A from B.
            Verify(socket.Window == firstId && obsShown == handles[0] && CoinCaptureTitles.HasTag(CoinCaptureTitles.Title(windowA)), "Shared Mostrar Mesa action selects duplicate Coin A with native per-window identifier");
            Verify(!socket.ClientArea && socket.TopCrop == 0 && socket.FixedArea, "Full capture includes title and clears only top crop while preserving the display area");
            ShowTableInObs(state.Tables[1]); ShowObsNow();
            Verify(socket.Window == WindowObsIdentity(windowB) && obsShown == handles[1], "Select duplicate Coin B without confusing it with A");
            ShowTableInObs(state.Tables[0]); ShowObsNow();
            Verify(socket.Window == firstId && obsShown == handles[0], "Return to exact Coin A");
            // Changing A's title changes its identity, which RefreshObsSelection must follow for
            // the same handle.
            SendCoinFixtureText(windowA, 12, IntPtr.Zero, "CoinPoker QA · Nuevo título", 34, 400, out _);
            RefreshObsSelection().GetAwaiter().GetResult();
            // The new identity must differ from firstId, because the title is part of the
            // descriptor, while the shown handle stays A.
            Verify(socket.Window == WindowObsIdentity(windowA) && socket.Window != firstId && obsShown == handles[0],
                "Client title refresh re-identifies the same HWND and repairs only its assigned capture");
            coinCaptureTitles.RestoreAll();
            // RestoreAll must keep the title the client set last, not the one captured before
            // tagging.
            Verify(CoinCaptureTitles.Title(windowA) == "CoinPoker QA · Nuevo título", "Restoration preserves latest client title instead of stale original");
            SendCoinFixtureText(windowA, 12, IntPtr.Zero, original, 34, 400, out _);
            // A non-Coin duplicate remains fail-closed.
            state.Tables[0].Room = state.Tables[1].Room = "PokerStars";
            // With a non-Coin room, CoinCaptureIdentity returns the untagged identity, so both
            // windows match and the show must be refused and leave the socket's window unchanged.
            var before = socket.Window; ShowTableInObs(state.Tables[0]); ShowObsNow();
            Verify(socket.Window == before && obsStatus.Text.Contains("misma identidad"), "Ambiguous non-Coin windows remain rejected");
            // Across the whole run the mock must have seen no program or preview scene request.
            Verify(!socket.Requests.Any(x => x is "SetCurrentProgramScene" or "SetCurrentPreviewScene"), "No scene changes");
            DisconnectObs();
        }
        finally { coinCaptureTitles.RestoreAll(); if (!process!.HasExited) { process.Kill(); process.WaitForExit(3000); } }
    }
    /// <summary>
    /// The grid's children are added in a fixed order (combo box, button, label), and
    /// UpdateCardSlotChoice finds them by those indexes. Row 0 holds the combo in the star column
    /// and the button in the auto column; row 1 holds the label spanning both.
    /// </summary>
    private Grid BuildCardSlotChoice(Table table)
    {
        var g = new Grid { Margin = new(0, 10, 0, 0) };
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var choice = new ComboBox { MinHeight = 32, FontSize = 11, Margin = new(0, 0, 6, 0), Tag = "UserText", ToolTip = "Elegí un lugar del perfil activo. Si está ocupado, intercambia las mesas sin superponerlas." };
        g.Children.Add(choice);
        var move = Btn("Mover", () =>
        {
            // Nothing is sent without a selection. The slot is 1-based, so index 0 is sent as slot
            // 1, together with the profile revision and active subprofile read at click time.
            if (choice.SelectedIndex < 0) return;
            Send("moveToSlot", new { table.Handle, slot = choice.SelectedIndex + 1,
                revision = state.ProfileRevision, subprofile = state.ActiveSubprofile });
        }, false);
        move.Height = 32; move.MinHeight = 32; move.FontSize = 11; move.Padding = new(10, 0, 10, 0); move.Margin = new(0); move.ToolTip = "Mover a ese lugar y fijar la mesa. Usá Desfijar para volver al acomodo automático.";
        Grid.SetColumn(move, 1); g.Children.Add(move);
        var current = new TextBlock { FontSize = 10, Foreground = B("#A99DB7"), Margin = new(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
        Grid.SetRow(current, 1); Grid.SetColumnSpan(current, 2); g.Children.Add(current);
        return g;
    }

    /// <summary>
    /// Returns early unless the card body has a Grid at child index 4, which is where the slot
    /// picker is expected.
    /// </summary>
    private void UpdateCardSlotChoice(Preview preview)
    {
        var body = (StackPanel)preview.Card.Child;
        Grid g;
        if (body.Children.Count < 5 || body.Children[4] is not Grid found) return;
        g = found;
        var choice = (ComboBox)g.Children[0];
        var move = (Button)g.Children[1];
        // Builds one label per effective slot, e.g. index 0 on monitor \\.\DISPLAY2 gives "Lugar 1
        // · Pantalla 2".
        var slots = state.EffectiveSlots.Select((slot, index) => $"Lugar {index + 1} · {slot.Monitor.Replace(@"\\.\DISPLAY", "Pantalla ")}").ToArray();
        var key = state.ProfileRevision + "|" + state.ActiveSubprofile + "|" + string.Join(";", slots);
        // Items are reloaded and the selection reset to the first slot only when revision,
        // subprofile or slot labels change, so a user's pick survives repeated refreshes.
        if (g.Tag as string != key) { g.Tag = key; choice.ItemsSource = slots; choice.SelectedIndex = slots.Length > 0 ? 0 : -1; }
        if (g.Children.Count > 2 && g.Children[2] is TextBlock label)
        {
            var current = -1; var handle = new IntPtr(preview.Table.Handle);
            // A closed or minimized window leaves current at -1, which shows the "free or
            // unconfirmed" text.
            if (MesaNative.IsWindow(handle) && !IsIconic(handle))
            {
                var rect = MesaNative.VisibleRect(handle);
                for (var slotIndex = 0; slotIndex < state.EffectiveSlots.Length; slotIndex++)
                {
                    // Slots on monitors not currently attached are skipped.
                    var slot = state.EffectiveSlots[slotIndex]; if (!System.Windows.Forms.Screen.AllScreens.Any(m => m.DeviceName == slot.Monitor)) continue;
                    var s = LayoutBounds(slot.Monitor);
                    // Slot X and Y are fractions of the layout bounds; the window matches if its
                    // left and top are each within 8 px. Example: bounds left 0, width 1920,
                    // slot.X 0.5 gives 960, and a window at left 955 is 5 px off and matches. The
                    // first match wins.
                    if (Math.Abs(rect.Left - (s.Left + slot.X * s.Width)) <= 8 && Math.Abs(rect.Top - (s.Top + slot.Y * s.Height)) <= 8) { current = slotIndex + 1; break; }
                }
            }
            label.Text = OrbitaLanguage.T(current > 0 ? $"Ubicación actual: lugar {current}" : "Ubicación actual: libre o sin confirmar");
        }
        // With no slots, both the combo box and the button are disabled.
        var ready = slots.Length > 0;
        choice.IsEnabled = ready; move.IsEnabled = ready;
        g.ToolTip = ready ? "Ubicación según el perfil activo" : "Cargá un perfil con lugares guardados para elegir una ubicación.";
    }

    // Preserve only native resize behavior and set a DPI-accurate monitor work-area range.
    private bool SetChromeMaxBounds(IntPtr handle, IntPtr pointer)
    {
        // The size field is set before the read, as the structure requires.
        var mi = new ChromeMonitorInfo { Size = Marshal.SizeOf<ChromeMonitorInfo>() };
        // Returns false without touching the structure when there is no pointer or the monitor
        // info cannot be read.
        if (pointer == IntPtr.Zero || !ChromeMonitorInfoRead(ChromeMonitor(handle, 2), ref mi)) return false;
        var info = Marshal.PtrToStructure<ChromeMinMaxInfo>(pointer);
        var dpi = VisualTreeHelper.GetDpi(this);
        // The maximized position is relative to the monitor origin. Example: a 40 px taskbar at
        // the top gives work top 40 and monitor top 0, so Y is 40.
        info.MaximumPosition.X = mi.Work.Left - mi.Monitor.Left;
        info.MaximumPosition.Y = mi.Work.Top - mi.Monitor.Top;
        info.MaximumSize.X = mi.Work.Right - mi.Work.Left;
        info.MaximumSize.Y = mi.Work.Bottom - mi.Work.Top;
        // MinWidth is in device-independent units and is scaled to pixels and rounded up, e.g. 800
        // at scale 1.25 gives 1000. The larger of this and the existing minimum is kept.
        info.MinimumTrack.X = Math.Max(info.MinimumTrack.X, (int)Math.Ceiling(MinWidth * dpi.DpiScaleX));
        info.MinimumTrack.Y = Math.Max(info.MinimumTrack.Y, (int)Math.Ceiling(MinHeight * dpi.DpiScaleY));
        // The edited copy is written back to the same memory the pointer refers to, which is how
        // the new limits take effect.
        Marshal.StructureToPtr(info, pointer, false);
        return true;
    }
    // OBS needs the stable Game/exe/class identity and its current native descriptor together.
    // The descriptor changes whenever a title changes, so exact assignments are refreshed only
    // when this HWND is still in the loaded CoinPoker room list and still has the OBS identity.
    private string CoinCaptureIdentity(Table table)
    {
        var handle = new IntPtr(table.Handle);
        var identity = WindowObsIdentity(handle);
        // Non-Coin rooms get the plain identity and are never tagged.
        if (!table.Room.Contains("Coin", StringComparison.OrdinalIgnoreCase)) return identity;
        // Counts distinct loaded handles whose identity equals this one, so the window itself
        // makes the count 1; a handle that throws counts as no match. When there is a duplicate,
        // or the window is already tagged, Ensure tags it and the identity is read again to
        // include the new title.
        if (state.Tables.Select(t => t.Handle).Distinct().Count(h => { try { return WindowObsIdentity(new IntPtr(h)) == identity; } catch { return false; } }) > 1 ||
            CoinCaptureTitles.HasTag(CoinCaptureTitles.Title(handle)))
        { coinCaptureTitles.Ensure(handle); identity = WindowObsIdentity(handle); }
        return identity;
    }
    private async Task RepairCoinCaptureIdentity()
    {
        // Does nothing unless OBS is connected.
        if (obs is not { Connected: true }) return;
        // Records whether the assigned window was tracked before Sync. If Sync drops it, the
        // assignment is cleared rather than repaired.
        var checkAssigned = obsAssigned != 0 && coinCaptureTitles.Contains(new(obsAssigned));
        coinCaptureTitles.Sync();
        if (checkAssigned && !coinCaptureTitles.Contains(new(obsAssigned))) { obsAssigned = obsShown = 0; obsAssignedWindow = ""; return; }
        // Re-applies the tag to every Coin table whose title already carries it.
        foreach (var t in state.Tables.Where(t => t.Room.Contains("Coin", StringComparison.OrdinalIgnoreCase)))
            if (CoinCaptureTitles.HasTag(CoinCaptureTitles.Title(new(t.Handle)))) coinCaptureTitles.Ensure(new(t.Handle));
        // Loops over a ToArray snapshot of the visible watches for this provider.
        foreach (var watch in mosaicWatches.Where(w => w.Provider == BroadcastName && !w.Hidden).ToArray())
        {
            var handle = new IntPtr(watch.Handle);
            // Skips watches whose window is not tracked or whose slot is beyond the stored window
            // list.
            if (!coinCaptureTitles.Contains(handle) || watch.Slot >= watch.Profile.Windows.Length) continue;
            var identity = WindowObsIdentity(handle); var old = watch.Profile.Windows[watch.Slot];
            if (identity == old) continue;
            var source = await obs.Request("GetInputSettings", new { inputName = watch.Profile.Source(watch.Slot) });
            // Reassigns only when OBS still holds the old stored string, so an input changed in
            // OBS since then is left alone.
            if (source.GetProperty("inputSettings").GetProperty("window").GetString() != old) continue;
            await ObsExactRouting.Assign(obs, watch.Profile.Source(watch.Slot), identity);
            // Settings are saved after each repaired slot.
            watch.Profile.Windows[watch.Slot] = identity; SaveMosaicSettings();
        }
        // Same repair for the single shown-table source, compared against obsAssignedWindow.
        if (obsAssigned == 0 || !coinCaptureTitles.Contains(new(obsAssigned))) return;
        var current = WindowObsIdentity(new(obsAssigned));
        if (current == obsAssignedWindow) return;
        var input = await obs.Request("GetInputSettings", new { inputName = obsOptions.Source });
        if ((input.GetProperty("inputSettings").GetProperty("window").GetString() ?? "") != obsAssignedWindow) return;
        await ObsExactRouting.Assign(obs, obsOptions.Source, current); obsAssignedWindow = current;
    }

    /// <summary>
    /// Reads a stored pot screenshot, runs OCR, rereads regions with EnhanceCoinPotAsync, and
    /// writes the enhanced words to JSON before parsing pot and call. The OCR worker is closed once
    /// the read finishes.
    /// </summary>
    private void VerifyCoinPotRead()
    {
        var image = Path.Combine(root, "coin-pot-fixture.png");
        var result = Task.Run(async () =>
        {
            using var source = System.Drawing.Image.FromFile(image);
            var ocr = await ReadOcrAsync(image);
            using var doc = JsonDocument.Parse(ocr);
            var words = doc.RootElement.EnumerateArray().Select(w => new SharkWord(
                w.GetProperty("Text").GetString() ?? "", w.GetProperty("X").GetDouble(), w.GetProperty("Y").GetDouble(),
                w.GetProperty("Width").GetDouble(), w.GetProperty("Height").GetDouble())).ToArray();
            var enhanced = await EnhanceCoinPotAsync(image, words, source.Width, source.Height);
            File.WriteAllText(Path.Combine(root, "coin-pot-enhanced.json"), JsonSerializer.Serialize(enhanced));
            return PotOddsOcr.Read(enhanced.Select(w => new PotOcrWord(w.Text, w.X, w.Y, w.Width, w.Height)).ToArray(), source.Width, source.Height);
        }).GetAwaiter().GetResult();
        CloseOcrWorker();
        // Expected values: pot 0.85 and call 0.5 give required equity 0.5 / (0.85 + 0.5) = 0.5 /
        // 1.35 = 37.037 %, checked to within 0.001.
        if (result is null || result.DisplayedPot != .85m || result.CallAmount != .5m || Math.Abs(result.RequiredEquityPercent - 37.037m) > .001m)
            throw new Exception("CoinPoker pot/call OCR fixture failed");
        File.WriteAllText(Path.Combine(root, "coin-pot-validation.txt"), "PASS: actual CoinPoker screenshot, pot 0.85, Call 0.5, pot odds 37.0%; raw OCR errors corrected through region rereading, not guessed.");
    }

    /// <summary>
    /// Checks hand import, result reconciliation, cross-room deduplication, cache persistence and
    /// room filters against a Coin text export, a GG cache and a ledger of expected net results.
    /// </summary>
    internal void VerifyCoinHands(string input, string ggCache, string ledger)
    {
        var reportPath = Path.Combine(AppContext.BaseDirectory, "coin-hands-validation.txt");
        void Check(bool ok, string text) { if (!ok) throw new Exception(text); File.AppendAllText(reportPath, "PASS " + text + Environment.NewLine); }
        File.WriteAllText(reportPath, "");
        var import = HandAnalysisStore.Import(input, new HandAnalysisBook());
        var coin = import.Added;
        // Expects exactly 8,597 hands, none discarded and no issues; up to three issues are
        // appended to the message.
        Check(coin.Count == 8597 && import.Discarded == 0 && import.Issues.Count == 0,
            "Coin TXT: all 8,597 NLH hands parsed, originals preserved. " + string.Join(";", import.Issues.Take(3)));
        Check(coin.All(h => h.Room == "CoinPoker" && h.Raw.StartsWith("CoinPoker Hand #")), "Room identities and original text");
        File.AppendAllText(reportPath, "Calculating Coin results and EV…\n");
        var calculated = new HandAnalysisBook { Hands = coin };
        CalculateHandResults(calculated);
        // A null NetBB means the pot did not reconcile; the id and ProfitNote of up to five such
        // hands go into the message.
        var missing = coin.Where(h => h.NetBB is null).ToArray();
        Check(missing.Length == 0, "Every Coin pot reconciles. " + string.Join(";", missing.Take(5).Select(h => h.Id + ": " + h.ProfitNote)));
        using (var doc = JsonDocument.Parse(File.ReadAllText(ledger)))
        {
            // The ledger maps id to net, parsed with the invariant culture. An id missing from the
            // ledger makes the lookup throw; matches must be within 0.000000001.
            var expected = doc.RootElement.EnumerateArray().ToDictionary(x => x.GetProperty("id").GetString()!, x => decimal.Parse(x.GetProperty("net").GetString()!, System.Globalization.CultureInfo.InvariantCulture));
            Check(coin.All(h => Math.Abs(h.NetBB!.Value - expected[h.Id]) < .000000001m), "All 8,597 net BB results match independent ledger");
        }
        // A GG hand carrying the same numeric ID as a Coin hand must not count as a duplicate.
        var gg = HandAnalysisStore.Load(ggCache).Hands;
        // Copies a GG hand and gives it the Coin hand's id from its sixth character on, behind a
        // "GG:" prefix.
        var sameId = gg[0].Copy(); sameId.Id = "GG:" + coin[0].Id[5..];
        var mixedBook = new HandAnalysisBook { Hands = gg.Concat(new[] { sameId }).ToList() };
        var reimported = HandAnalysisStore.Import(input, mixedBook);
        Check(reimported.Added.Count == 8597, "Same numeric ID in two rooms is not a duplicate");
        mixedBook.Hands.AddRange(reimported.Added);
        // Both imports run against the same book, whose hands now include all Coin hands, so every
        // hand must come back as a duplicate.
        Check(HandAnalysisStore.Import(input, mixedBook).Added.Count == 0 && HandAnalysisStore.Import(input, mixedBook).Duplicates == 8597, "Re-import TXT omits duplicates across loads");
        var tempDir = Path.Combine(AppContext.BaseDirectory, "qa-coin-import-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir); var zip = Path.Combine(tempDir, "sample.zip");
        // Builds a zip with one entry holding the first Coin hand's raw text, which must count as
        // one duplicate.
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create)) using (var w = new StreamWriter(z.CreateEntry("coin.txt").Open())) w.Write(coin[0].Raw);
        Check(HandAnalysisStore.Import(zip, mixedBook).Duplicates == 1, "Same hand from TXT and ZIP deduplicates");
        // Round-trips the merged book through a gzip JSON cache and checks the total and Coin
        // counts.
        var cache = Path.Combine(tempDir, "merged.json.gz"); HandAnalysisStore.Save(cache, mixedBook);
        var loaded = HandAnalysisStore.Load(cache);
        Check(loaded.Hands.Count == mixedBook.Hands.Count && loaded.Hands.Count(h => h.Room == "CoinPoker") == 8597, "GG legacy cache and merged book persist without migration loss");
        handsBook = new HandAnalysisBook { Hands = gg.Concat(coin).ToList() };
        // handsSync stays set while the date, room, position and depth filters reset, then is
        // cleared before a single RenderHands.
        handsSync = true; handsFrom.SelectedDate = handsTo.SelectedDate = null; handsRoom.SelectedIndex = handsPosition.SelectedIndex = handsDepth.SelectedIndex = 0; handsSync = false; RenderHands();
        Check(currentHands.Count == gg.Count + coin.Count, "All rooms merge hand samples");
        Check(HandRate(currentHands, "VPIP") == HandRate(gg.Concat(coin), "VPIP"), "Combined stats use pooled cases and opportunities");
        // Per the checks, room index 2 selects CoinPoker, 1 selects GG and 0 shows all rooms.
        handsRoom.SelectedIndex = 2; RenderHands();
        Check(currentHands.Count == 8597 && currentHands.All(h => h.Room == "CoinPoker") && currentHandsImageFilters.Contains("CoinPoker"), "Coin room filter includes image export descriptor");
        handsRoom.SelectedIndex = 1; RenderHands(); Check(currentHands.Count == gg.Count && currentHands.All(h => h.Room == "GG"), "GG-only filter preserves previous sample");
        handsRoom.SelectedIndex = 0; RenderHands();
        HandAnalysisStore.Save(Path.Combine(tempDir, "coin-calculated.json.gz"), calculated);
        // Appends summary totals: net BB, EV-computed versus EV-candidate hands, and short raises.
        File.AppendAllText(reportPath, $"Coin total net BB: {coin.Sum(h => h.NetBB!.Value)}. EV adjusted: {coin.Count(h => h.EVComputed)} / {coin.Count(h => h.EVCandidate)}. Short raises: {coin.Count(h => h.ShortRaise)}.\n");
    }
}
