/*
 * Checks schedule import from typed lists, tab-separated corrected text and lobby-like word boxes.
 * It then checks the session summary with currency conversion, auto-starting of due rows, the
 * overlay data file Save writes and the overlay's timed phases. The room-layout test runs the
 * script bundled in the assembly on its words, and ReadRoom turns that answer into text for Parse,
 * so both imports meet in Parse.
 */
using System.Text.Json;
using OrbitaSchedule;

public class ScheduleTests
{
    [Fact]
    public void TypedListGivesRowsAndMissingBuyInWarns()
    {
        // The buy-in is the last number: 5,50 reads as 5.50, 9.45 becomes 09:45, and USD is
        // assumed when no currency is given.
        var rows = ScheduleImport.Parse("13:30 Bounty Builder 10\n14:05 Daily Turbo $5,50\n9.45 Mini Main Event 22");
        Assert.Equal(new[] { "13:30|Bounty Builder|10|USD", "14:05|Daily Turbo|5.50|USD", "09:45|Mini Main Event|22|USD" },
            rows.Select(t => $"{t.Time}|{t.Name}|{t.BuyIn}|{t.Currency}"));
        // Corrected reader text keeps its tab columns; an empty buy-in must be flagged, not imported as 0.
        var corrected = ScheduleImport.Parse("18:00\tSunday Storm\t\n\tNight Owl\t7,5\t\tEUR\tChampions");
        Assert.Equal("Revisar buy-in", corrected[0].ImportWarning);
        // In the second line the time is empty, 7,5 reads as 7.5 and the empty fourth column is
        // skipped before currency and room, and no warning is set.
        Assert.Equal((7.5m, "EUR", "Champions", ""), (corrected[1].BuyIn, corrected[1].Currency, corrected[1].Room, corrected[1].ImportWarning));
    }

    [Fact]
    public void RoomLayoutReadsNameBuyInAndOnlyAbsoluteTimes()
    {
        static string W(string text, double x, double y, double width) => $"{{\"Text\":\"{text}\",\"X\":{x},\"Y\":{y},\"Width\":{width},\"Height\":14}}";
        // Three lines at y 100, 140 and 180 sit below a room label: one with a clock time, one
        // with a relative "In 25m", and one with a price of ??.
        var words = "[" + string.Join(",", W("ACR", 20, 20, 40),
            W("Sun", 20, 100, 30), W("18:30", 55, 100, 40), W("Bounty", 230, 100, 60), W("Hunter", 295, 100, 60), W("$22", 600, 100, 30), W("Registering", 700, 100, 90),
            W("In", 20, 140, 15), W("25m", 40, 140, 30), W("Daily", 230, 140, 50), W("Turbo", 285, 140, 50), W("$5.50", 598, 140, 36),
            W("Deep", 230, 180, 45), W("Stack", 280, 180, 50), W("??", 600, 180, 20)) + "]";
        // The room comes from grid-ocr.ps1's own answer for these words, as the screenshot import reads it.
        var script = Path.Combine(Directory.CreateTempSubdirectory("orbita-ocr-").FullName, "answer.ps1");
        // The bundled script is only parsed; just the New-OcrAnswer function text is run, on the
        // words with the argument 1000, and its answer is printed as compact JSON.
        using (var resource = new StreamReader(typeof(ScheduleImport).Assembly.GetManifestResourceStream("Orbita.grid-ocr.ps1")!))
            File.WriteAllText(script, $"""
                $ast = [Management.Automation.Language.Parser]::ParseInput(@'
                {resource.ReadToEnd()}
                '@, [ref]$null, [ref]$null)
                Invoke-Expression $ast.Find({"{"} $args[0].Name -eq 'New-OcrAnswer' {"}"}, $true).Extent.Text
                ConvertTo-Json -InputObject (New-OcrAnswer ('{words}' | ConvertFrom-Json) 1000) -Depth 4 -Compress
                """);
        using var doc = JsonDocument.Parse(EngineTests.PowerShell(script));
        var rows = ScheduleImport.Parse(ScheduleImport.ReadRoom(doc.RootElement, new Settings().ImportRoom));
        // The relative time leaves Time empty instead of being converted, the unreadable price
        // gives 0, and every row takes the room from the top label.
        Assert.Equal(new[] { "18:30|Bounty Hunter|22|USD|ACR", "|Daily Turbo|5.5|USD|ACR", "|Deep Stack|0|USD|ACR" },
            rows.Select(t => $"{t.Time}|{t.Name}|{t.BuyIn}|{t.Currency}|{t.Room}"));
        Assert.Equal("", rows[0].ImportWarning);
        Assert.StartsWith("Sin hora absoluta", rows[1].ImportWarning);
        Assert.Contains("Revisar buy-in", rows[2].ImportWarning);
    }

    [Fact]
    public void SummaryConvertsToUsdAndMissingRateBlocksTotals()
    {
        // Rates are per dollar, and BAD has rate 0, which the second half shows blocks conversion.
        var settings = new Settings { CurrentSessionId = "s", UsdRates = FxConversion.ParseRates("{\"data\":{\"currency\":\"USD\",\"rates\":{\"EUR\":\"0.8\",\"BAD\":\"0\"}}}") };
        // Only session s counts, and its "Por abrir" row of 50 is left out, leaving two
        // tournaments. One of them is in the money, so Itm is 50.
        settings.Tournaments.Add(new() { SessionId = "s", Currency = "EUR", BuyIn = 20, Entries = 2, Cash = 100, PrizeItm = true, Status = "Cobré" });
        settings.Tournaments.Add(new() { SessionId = "s", Currency = "USD", BuyIn = 10, Status = "Afuera" });
        settings.Tournaments.Add(new() { SessionId = "s", Currency = "USD", BuyIn = 50, Status = "Por abrir" });
        settings.Tournaments.Add(new() { SessionId = "old", Currency = "USD", BuyIn = 500, Status = "Afuera" });
        var summary = SessionSummary.Calculate(settings);
        // EUR at 0.8 per dollar is 1.25 USD: invested 20×2×1.25 + 10 = 60, cash 125, net 65.
        Assert.Equal((2, 60m, 125m, 65m, 50m), (summary.Tournaments, summary.Invested, summary.Cash, summary.Net, summary.Itm));
        Assert.False(summary.ConversionPending);
        // One counted row in an unconvertible currency zeroes Invested and Cash and clears ROI
        // rather than giving a partial total.
        settings.Tournaments[1].Currency = "BAD";
        summary = SessionSummary.Calculate(settings);
        Assert.True(summary.ConversionPending);
        Assert.Equal((0m, 0m, (decimal?)null), (summary.Invested, summary.Cash, summary.Roi));
    }

    [Fact]
    public void AutoStartOpensOnlyRowsWhoseTimeHasCome()
    {
        var now = new DateTime(2026, 12, 14, 20, 30, 15);
        var settings = new Settings { AutoStartByTime = true };
        var due = new Tournament { Date = now.Date, Time = "20:30", SessionId = settings.CurrentSessionId, Cash = 5, Place = 3 };
        var ahead = new Tournament { Date = now.Date, Time = "20:31", SessionId = settings.CurrentSessionId };
        settings.Tournaments.AddRange(new[] { due, ahead });
        // At 20:30:15 only the 20:30 row is due. Starting it sets Jugando, stamps the scheduled
        // 20:30 rather than the current second, and clears earlier cash and place.
        Assert.Equal(1, ScheduleAutoStart.Advance(settings, now));
        Assert.Equal(("Jugando", (DateTime?)now.Date.AddHours(20.5), 0m, 0), (due.Status, due.StartedAt, due.Cash, due.Place));
        Assert.Equal("Por abrir", ahead.Status);
        settings.AutoStartByTime = false;
        Assert.Equal(0, ScheduleAutoStart.Advance(settings, now.AddMinutes(5)));
    }

    [Fact]
    public void SaveExportsCurrentSessionForObs()
    {
        var folder = Path.Combine(Path.GetTempPath(), "orbita-grid-" + Guid.NewGuid().ToString("N"));
        var original = Store.Root;
        try
        {
            // Store.Root is static, so it points at a temp folder here and is restored in finally
            // for the tests that follow.
            Store.Root = folder;
            var settings = new Settings { CurrentSessionId = "now" };
            settings.Tournaments.Add(new() { Name = "Bounty Builder", SessionId = "now", Status = "Jugando", BuyIn = 11 });
            settings.Tournaments.Add(new() { Name = "Ayer", SessionId = "history-2026-12-13", Status = "Afuera", BuyIn = 3 });
            Store.Save(settings);
            var text = File.ReadAllText(Path.Combine(folder, "overlay-data.js"));
            Assert.StartsWith("window.STREAM_DATA=", text);
            using var data = JsonDocument.Parse(text["window.STREAM_DATA=".Length..].TrimEnd(';'));
            var root = data.RootElement;
            Assert.Equal("now", root.GetProperty("session").GetString());
            Assert.Contains(root.GetProperty("tournaments").EnumerateArray(), t => t.GetProperty("Name").GetString() == "Bounty Builder" && t.GetProperty("SessionId").GetString() == "now");
            // The summary counts only the current session: one tournament and 11 invested, with
            // the earlier row of 3 left out.
            Assert.Equal((1, 11m), (root.GetProperty("summary").GetProperty("Tournaments").GetInt32(), root.GetProperty("summary").GetProperty("Invested").GetDecimal()));
            Assert.Equal("Bounty Builder", Store.Load().Tournaments[0].Name);
        }
        finally
        {
            Store.Root = original;
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void OverlayCycleSwitchesAtConfiguredSeconds()
    {
        var settings = new Settings { OverlayAlternate = true, OverlaySummarySeconds = 5, OverlayGridSeconds = 8, FinalTableEnabled = true };
        settings.FinalTableSession = settings.CurrentSessionId;
        // With summary 5 s and grid 8 s, phase 0 runs until 5, phase 1 until 13 and the
        // final-table phase until 23, then phase 0 starts again.
        Assert.Equal(new[] { 0, 0, 1, 1, 2, 2, 0 }, new[] { 0, 4.9, 5, 12.9, 13, 22.9, 23 }.Select(s => OverlayCycle.Phase(settings, s)));
        settings.FinalTableSession = "previous";
        // With the final table in another session that phase drops out, so 13 wraps to 0; -1 means
        // alternation is off.
        Assert.Equal(0, OverlayCycle.Phase(settings, 13));
        settings.OverlayAlternate = false;
        Assert.Equal(-1, OverlayCycle.Phase(settings, 6));
    }
}
