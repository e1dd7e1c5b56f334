/*
 * Exercises the tournament-history rules on three summary texts packed into temporary zip
 * archives. Import parses the entries into the Added rows it returns, along with duplicate and
 * issue counts, and leaves the given book unchanged. The tests add those rows to the book
 * themselves, and later imports compare against the book's rows. Save, Load and the estimate and
 * streak helpers are checked too.
 */
using System.IO.Compression;
using Orbita;

public class HistoryTests
{
    /// <summary>
    /// With two re-entries, BuyIn is the two 4.6 parts (10) and Fee is 0.8. Cost is 30, three
    /// entries of 10 with the fee left out.
    /// </summary>
    const string Rebuy = "Tournament #101, Bounty Hunters $10, Hold'em No Limit\nBuy-in: $4.6+$0.8+$4.6\n1,200 Players\nTotal Prize Pool: $11,040\nTournament started 2026/10/25 13:00:00\n12th : Hero, $85.20\nYou finished the tournament in 12th place.\nYou made 2 re-entries and received a total of $85.20.";
    const string Ticket = "Tournament #102, Satellite Turbo, Hold'em No Limit\nBuy-in: $2.2+$0.3\n90 Players\nTournament started 2026/10/26 20:30:00\nYou finished the tournament in 3rd place.\nYou received a total of $1.50 and a $10.80 ticket.";
    /// <summary>
    /// This two-part buy-in keeps the fee inside BuyIn (1100 with Fee 100), unlike the three-part
    /// dollar one.
    /// </summary>
    const string Yen = "Tournament #103, Daily Hyper, Hold'em No Limit\nBuy-in: ¥1,000+¥100\n40 Players\nTournament started 2026/10/27 09:00:00\nYou finished the tournament in 30th place.\nYou received a total of ¥0.";

    /// <summary>
    /// The using declaration closes the archive as the method returns, so the file is complete
    /// before Import opens it.
    /// </summary>
    static string Zip(params (string Name, string Text)[] entries)
    {
        string path = Path.Combine(Path.GetTempPath(), "history-" + Guid.NewGuid().ToString("N") + ".zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
        return path;
    }

    [Fact]
    public void ImportReadsSummariesWithoutChangingTheBook()
    {
        var book = new HistoryBook();
        var import = TournamentHistoryRules.Import(Zip(("a.txt", Rebuy), ("b.txt", Ticket), ("c.txt", Yen)), book);
        Assert.Empty(book.Tournaments);
        Assert.Empty(import.Issues);
        var (rebuy, ticket, yen) = (import.Added[0], import.Added[1], import.Added[2]);
        // Keys are a room prefix joined to the tournament number, in the order the entries were
        // written.
        Assert.Equal(["GG:101", "GG:102", "GG:103"], import.Added.Select(t => t.Key));
        Assert.Equal((10m, 0.8m, 2, 30m, 85.20m, 12, 1200), (rebuy.BuyIn, rebuy.Fee, rebuy.Reentries, rebuy.Cost, rebuy.Cash, rebuy.Position, rebuy.Players));
        Assert.Equal(("Bounty Hunters $10", new DateTime(2026, 10, 25, 13, 0, 0), "$", "2026-10-25"), (rebuy.Name, rebuy.Started, rebuy.Currency, rebuy.DateKey));
        Assert.Null(rebuy.Itm);
        Assert.Equal((1.50m, 10.80m, true), (ticket.Cash, ticket.Tickets, ticket.Turbo));
        Assert.Equal(("¥", 1100m, 100m), (yen.Currency, yen.BuyIn, yen.Fee));
    }

    [Fact]
    public void ImportCountsDuplicatesAndKeepsTheOldRowOnConflict()
    {
        var book = new HistoryBook();
        book.Tournaments.AddRange(TournamentHistoryRules.Import(Zip(("a.txt", Rebuy)), book).Added);
        // The book already holds 101, so the repeated a.txt and the second 102 in this same
        // archive count as duplicates. One 102 is added, and the text that is no summary becomes
        // the single issue.
        var again = TournamentHistoryRules.Import(Zip(("a.txt", Rebuy), ("copy.txt", Ticket), ("same.txt", Ticket), ("bad.txt", "Not a tournament")), book);
        Assert.Equal((1, 2, 1), (again.Added.Count, again.Duplicates, again.Issues.Count));
        // Same key but different text counts as a duplicate and also as an issue, and the stored
        // row keeps its first raw text.
        var changed = TournamentHistoryRules.Import(Zip(("a.txt", Rebuy + "\nChanged summary")), book);
        Assert.Equal((0, 1, 1), (changed.Added.Count, changed.Duplicates, changed.Issues.Count));
        Assert.Equal(Rebuy, book.Tournaments.Single().Raw);
    }

    [Fact]
    public void SaveLoadRoundTripsAndUnreadableFilesThrow()
    {
        // The subfolder does not exist yet, so Save has to create it.
        string path = Path.Combine(Path.GetTempPath(), "history-" + Guid.NewGuid().ToString("N"), "historial.json");
        var book = new HistoryBook();
        book.Tournaments.AddRange(TournamentHistoryRules.Import(Zip(("a.txt", Rebuy), ("c.txt", Yen)), book).Added);
        TournamentHistoryRules.Save(path, book);
        TournamentHistoryRules.Save(path, book);
        var loaded = TournamentHistoryRules.Load(path);
        Assert.Equal(book.Tournaments.Select(t => (t.Key, t.Cost, t.Raw)), loaded.Tournaments.Select(t => (t.Key, t.Cost, t.Raw)));
        Assert.True(File.Exists(path + ".bak"));
        File.WriteAllText(path, "{ not json");
        Assert.ThrowsAny<Exception>(() => TournamentHistoryRules.Load(path));
        // Repeated rows still save, but Load refuses them with InvalidDataException.
        book.Tournaments.Add(book.Tournaments[0]);
        TournamentHistoryRules.Save(path, book);
        Assert.Throws<InvalidDataException>(() => TournamentHistoryRules.Load(path));
    }

    [Fact]
    public void EstimatedItmStopsAtFifteenPercentAndSkipsAdvancedStages()
    {
        var t = new HistoryTournament { Players = 100, Position = 15 };
        Assert.True(TournamentHistoryRules.EstimatedItm(t));
        t.Position = 16;
        Assert.False(TournamentHistoryRules.EstimatedItm(t));
        t.Position = 1; t.Advanced = true;
        Assert.False(TournamentHistoryRules.EstimatedItm(t));
    }

    [Fact]
    public void StreaksFollowCalendarDaysAndAMissingDayBreaksThem()
    {
        // Cash of 20, 10 and 0 against a buy-in of 10 gives winning, level and losing days. With
        // day 3 absent no run is longer than two days, and all four returned values are 2.
        var days = new[] { (1, 20m), (2, 20m), (4, 20m), (5, 10m), (6, 10m), (7, 0m), (8, 0m) }
            .Select(d => new HistoryTournament { Started = new DateTime(2026, 1, d.Item1), BuyIn = 10, Cash = d.Item2 }).ToList();
        Assert.Equal((2, 2, 2, 2), TournamentHistoryRules.Streaks(days));
    }
}
