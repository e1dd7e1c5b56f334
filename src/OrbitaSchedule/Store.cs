/*
 * Persists Settings as JSON under local app data and, on every save, exports a JavaScript data
 * file for a streaming overlay; both are written to a temp file and then moved over the target.
 * OverlayCycle works out which overlay panel is showing at a given elapsed time and how far the
 * grid panel has progressed. SessionSummary totals the current session's tournaments in USD and
 * leaves the money fields at zero when any currency lacks a usable rate. RoomImportVerification
 * feeds fixture files through the import parser and the summary math, appending PASS/FAIL lines
 * and stopping at the first failure.
 */
using System.Text;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace OrbitaSchedule;

public static class Store
{
    /// <summary>
    /// Mutable static field; FilePath and OverlayPath are recomputed from it on every access, so
    /// changing it redirects later loads and saves.
    /// </summary>
    public static string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OrbitaGrilla");
    public static string FilePath => Path.Combine(Root, "grid.json");
    public static string OverlayPath => Path.Combine(Root, "overlay-orbita-grid-v1.html");

    public static Settings Load()
    {
        // A missing file or a JSON null yields defaults; malformed JSON throws rather than falling
        // back.
        var value = File.Exists(FilePath) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings() : new Settings();
        NormalizeSessions(value);
        return value;
    }

    public static void NormalizeSessions(Settings value)
    {
        if (string.IsNullOrWhiteSpace(value.CurrentSessionId)) value.CurrentSessionId = Guid.NewGuid().ToString("N");
        // Rows without a session id join the current session only if their date matches
        // SessionStarted's day; older rows go to a per-day bucket such as "history-2024-03-01",
        // which keeps them out of the live summary.
        foreach (var tournament in value.Tournaments)
            if (string.IsNullOrEmpty(tournament.SessionId)) tournament.SessionId = tournament.Date.Date == value.SessionStarted.Date ? value.CurrentSessionId : "history-" + tournament.Date.ToString("yyyy-MM-dd");
    }

    public static void Save(Settings settings)
    {
        // Normalizing before serializing ensures every stored row carries a session id.
        NormalizeSessions(settings);
        Directory.CreateDirectory(Root);
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        // Replacing via a temp file means an interrupted write leaves the previous grid.json
        // intact.
        File.Move(temp, FilePath, true);
        // Every save also refreshes the overlay data, keeping both files in step.
        Export(settings);
    }

    public static void Export(Settings settings)
    {
        Directory.CreateDirectory(Root);
        // OBS can read a partially written file during its polling interval and
        // silently fall back to demo data. A sibling temp file plus an atomic
        // replace keeps the overlay contract valid at every read.
        var tempPath = Path.Combine(Root, "overlay-data.js.tmp");
        // The final table counts as enabled only when its session matches the current one. When
        // FinalTableRemaining is not positive, remaining falls back to the highest prize place, or
        // 0 with no prizes. The time field is local HH:mm at the moment of export.
        File.WriteAllText(tempPath, "window.STREAM_DATA=" + JsonSerializer.Serialize(new
        {
            time = DateTime.Now.ToString("HH:mm"),
            session = settings.CurrentSessionId,
            sessionStarted = settings.SessionStarted,
            finalTable = new
            {
                enabled = settings.FinalTableEnabled && settings.FinalTableSession == settings.CurrentSessionId,
                name = settings.FinalTableName,
                remaining = settings.FinalTableRemaining > 0 ? settings.FinalTableRemaining : settings.FinalTablePrizes.Select(p => p.Place).DefaultIfEmpty().Max(),
                prizes = settings.FinalTablePrizes
            },
            overlay = new
            {
                alternate = settings.OverlayAlternate,
                summarySeconds = OverlayCycle.Seconds(settings.OverlaySummarySeconds),
                gridSeconds = OverlayCycle.Seconds(settings.OverlayGridSeconds)
            },
            summary = SessionSummary.Calculate(settings),
            tournaments = settings.Tournaments
        })

            + ";", Encoding.UTF8);
        // The overwrite flag lets the move replace the previous overlay-data.js in one step.
        File.Move(tempPath, Path.Combine(Root, "overlay-data.js"), true);
    }

    public static string OcrText(JsonElement words) => ScheduleImport.OcrText(words);
    public static List<Tournament> Parse(string text) => ScheduleImport.Parse(text);
}

public static class OverlayCycle
{
    /// <summary>
    /// Keeps each panel duration within 1–600 seconds: 0 becomes 1 and 900 becomes 600.
    /// </summary>
    public static int Seconds(int value) => Math.Clamp(value, 1, 600);
    /// <summary>-1 sin alternar, 0 resumen, 1 grilla y 2 mesa final.</summary>
    public static int Phase(Settings settings, double elapsed)
    {
        if (!settings.OverlayAlternate) return -1;
        var summary = Seconds(settings.OverlaySummarySeconds);
        var grid = Seconds(settings.OverlayGridSeconds);
        const double FinalSeconds = 10;
        // The cycle is summary + grid, plus 10 seconds when the current session's final table is
        // enabled. With 10/10 and a final table the cycle is 30: elapsed 47 maps to 17, phase 1,
        // and 25 gives phase 2. Negative elapsed is treated as 0.
        var position = Math.Max(0, elapsed) % (summary + grid + (settings.FinalTableEnabled && settings.FinalTableSession == settings.CurrentSessionId ? FinalSeconds : 0));
        return position < summary ? 0 : position < summary + grid ? 1 : 2;
    }
    public static double GridProgress(Settings settings, double elapsed)
    {
        var summary = Seconds(settings.OverlaySummarySeconds);
        var grid = Seconds(settings.OverlayGridSeconds);
        const double FinalSeconds = 10;
        // Shifts the position so that 0 is the start of the grid panel; the summary time gives a
        // negative value and therefore progress 0, while the final table time clamps to 1.
        var position = Math.Max(0, elapsed) % (summary + grid + (settings.FinalTableEnabled && settings.FinalTableSession == settings.CurrentSessionId ? FinalSeconds : 0)) - summary;
        if (position < 0) return 0;
        var stop = Math.Min(1, grid * .15);
        // Holds still for min(1, 15% of grid) seconds at each end. With a 10-second grid the stop
        // is 1, so position 5 gives (5-1)/8 = 0.5.
        return Math.Clamp((position - stop) / Math.Max(.1, grid - stop * 2), 0, 1);
    }
}

/// <summary>
/// Checks the room import fixtures and the session currency math, writing a PASS/FAIL report.
/// </summary>
public static class RoomImportVerification
{
    public static void Run()
    {
        // The report sits next to the binaries and is truncated first, while fixtures are read
        // relative to the current working directory.
        var report = Path.Combine(AppContext.BaseDirectory, "orbita-grid-formats-validation.txt");
        File.WriteAllText(report, "");
        // Expected parsed row counts per room; every room except ACR must also produce rows with
        // an empty Time.
        foreach (var sample in new[] {(Name:"acr",Label:"ACR",Rows:23),(Name:"coin",Label:"CoinPoker",Rows:9),(Name:"pokerstars",Label:"PokerStars",Rows:15),(Name:"champions",Label:"Champions",Rows:12)})
        {
            using var columns = JsonDocument.Parse(File.ReadAllText(Path.Combine(Environment.CurrentDirectory,"work","grid-room-fixtures",sample.Name+"-columns.json")));
            var text = ScheduleImport.ReadRoom(columns.RootElement,"Automático"); var rows = Store.Parse(text);
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"grid-import-"+sample.Name+".txt"),text);
            Assert(rows.Count==sample.Rows,sample.Label+" actual screenshot rows "+rows.Count,report);
            Assert(rows.All(t=>!Regex.IsMatch(t.Name,@"Reg:Lvl|Starts in|Comienza|Late Reg|^LR \d|^In \d",RegexOptions.IgnoreCase)),sample.Label+" status and countdown columns excluded",report);
            Assert(rows.All(t=>t.Currency==(sample.Label=="Champions"?"EUR":sample.Label=="CoinPoker"?"USDT":"USD")),sample.Label+" native currency retained",report);
            if (sample.Label!="ACR") Assert(rows.All(t=>t.Time==""),sample.Label+" no invented absolute start time",report);
        }
        // Inverted rates give 1.25 USD per EUR and about 0.9999 USD per USDT.
        var settings = new Settings { CurrentSessionId = "test", UsdRates = FxConversion.ParseRates("{\"data\":{\"currency\":\"USD\",\"rates\":{\"USD\":\"1\",\"EUR\":\"0.8\",\"USDT\":\"1.0001\"}}}"), FxUpdatedUtc = DateTime.UtcNow };
        settings.Tournaments.Add(new() { SessionId = "test", Currency = "EUR", BuyIn = 10, Cash = 30, Entries = 2, Status = "Cobré" });
        settings.Tournaments.Add(new() { SessionId = "test", Currency = "USD", BuyIn = 5, Status = "Afuera" });
        settings.Tournaments.Add(new() { SessionId = "test", Currency = "EUR", BuyIn = 50, Status = "Jugando" });
        var summary = SessionSummary.Calculate(settings);
        // Invested is EUR 20→25, plus 5, plus EUR 50→62.5, totalling 92.5. The finished rows put
        // in 25+5=30, and cash EUR 30→37.5 gives a net of 7.5, so the live 50 EUR stake does not
        // affect net.
        Assert(summary.Invested == 92.5m && summary.Cash == 37.5m && summary.Net == 7.5m && summary.BestCash == 37.5m, "summary converts EUR buy-ins, entries, payouts and graph to USD while live stakes do not lower net", report);
        Assert(settings.Tournaments[0].BuyIn == 10m && settings.Tournaments[0].Cash == 30m && settings.Tournaments[0].Currency == "EUR", "conversion does not mutate native tournament amounts", report);
        // Removing EUR leaves two EUR session rows without a rate, which must set
        // ConversionPending.
        settings.UsdRates.Remove("EUR"); summary = SessionSummary.Calculate(settings);
        Assert(summary.ConversionPending && summary.Roi == null, "missing rate blocks misleading mixed-currency total", report);
        Assert(JsonSerializer.Deserialize<Tournament>("{\"Name\":\"Legacy\",\"BuyIn\":12}")!.Currency == "USD", "legacy tournaments keep USD default", report);
        Assert(!FxConversion.Rate(settings, "ZZZ", out _), "unknown currencies do not silently convert at one-to-one", report);
    }
    /// <summary>
    /// Appends before throwing, so the report ends at the first failing check.
    /// </summary>
    static void Assert(bool ok, string label, string report) { File.AppendAllText(report,(ok?"PASS ":"FAIL ")+label+Environment.NewLine); if (!ok) throw new Exception(label); }
}

/// <summary>Live info bar state for the current session.</summary>
public sealed class SessionSummary
{
    public string Currency { get; set; } = "USD";
    public bool ConversionPending { get; set; }
    public DateTime? FxUpdatedUtc { get; set; }
    public int Tournaments { get; set; }
    public int Finished { get; set; }
    public int Paid { get; set; }
    public int UnconfirmedItm { get; set; }
    public decimal Invested { get; set; }
    public decimal Cash { get; set; }
    public decimal BestCash { get; set; }
    public decimal FinishedInvested { get; set; }
    /// <summary>
    /// Only finished buy-ins count against cash, so running tournaments do not lower Net.
    /// </summary>
    public decimal Net => Cash - FinishedInvested;
    public decimal? Roi => FinishedInvested > 0 ? Net / FinishedInvested * 100 : null;
    /// <summary>
    /// Null while any finished row with cash still has PrizeItm unset; otherwise, for example, 1
    /// paid of 4 finished gives 25.
    /// </summary>
    public decimal? Itm => Finished > 0 && UnconfirmedItm == 0 ? (decimal)Paid / Finished * 100 : null;
    public bool Partial { get; set; }
    /// <summary>
    /// Starts at 0 so the graph begins at the origin before any result.
    /// </summary>
    public List<decimal> Curve { get; set; } = [0];

    public static SessionSummary Calculate(Settings settings)
    {
        // Rows from other sessions and those still in "Por abrir" are excluded.
        var session = settings.Tournaments.Where(t => t.SessionId == settings.CurrentSessionId && t.Status != "Por abrir").ToList();
        // Only the exact statuses "Cobré" and "Afuera" count as finished; others, such as
        // "Jugando", add to Invested only.
        var finished = session.Where(t => t.Status == "Cobré" || t.Status == "Afuera").ToList();
        // A single session row, finished or not, with an unusable rate blocks every money total.
        var pending = session.Any(t => !FxConversion.Rate(settings, t.Currency, out _));
        var result = new SessionSummary
        {
            Tournaments = session.Count,
            Finished = finished.Count,
            Paid = finished.Count(t => t.PrizeItm == true),
            UnconfirmedItm = finished.Count(t => t.Cash > 0 && t.PrizeItm == null),
            Partial = session.Any(t => t.Status == "Jugando"),
            ConversionPending = pending,
            FxUpdatedUtc = settings.FxUpdatedUtc
        };
        // The early return leaves money fields at 0, Curve at [0] and Roi null.
        if (pending) return result;
        decimal Usd(Tournament t, decimal amount) => FxConversion.Rate(settings, t.Currency, out var rate) ? amount * rate : 0;
        result.Invested = session.Sum(t=>Usd(t,t.BuyIn*t.Entries));
        result.FinishedInvested = finished.Sum(t=>Usd(t,t.BuyIn*t.Entries));
        result.Cash = finished.Sum(t=>Usd(t,t.Cash));
        // DefaultIfEmpty makes this 0 when nothing has finished.
        result.BestCash = finished.Select(t => Usd(t, t.Cash)).DefaultIfEmpty().Max();
        decimal curve = 0;
        // Rows without FinishedAt sort as if finished at session start. Each step adds that row's
        // net in USD; in the verification data the curve is [0, 12.5, 7.5].
        foreach (var t in finished.OrderBy(t => t.FinishedAt ?? settings.SessionStarted)) { curve += Usd(t, t.Cash - t.BuyIn * t.Entries); result.Curve.Add(curve); }
        return result;
    }
}
