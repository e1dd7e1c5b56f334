/*
 * Exercises the hand-history pipeline. HandAnalysisStore.Import reads text or zip files into
 * records, discarding other games and reporting incomplete hands. HandAnalysisEngine.Parse gives
 * each record a position and rate flags. HandProfitEngine.Compute then fills in results in big
 * blinds and all-in equity, and HandStatsImage.Build turns the records into a report. Compute has
 * to run before the report can show money, and a book of records round-trips through a gzip JSON
 * file with Save and Load; a replay saver is tested on its own against a fake request function.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Orbita.Overlay.Hand;

public class HandTests
{
    // Hero on the button 3-bets C's open from the cutoff; everyone folds.
    const string Gg = "Poker Hand #1001: Tournament #1, Test Hold'em No Limit - Level1(5/10) - 2026/10/25 11:50:09\nTable '1' 4-max Seat #1 is the button\nSeat 1: Hero (1000 in chips)\nSeat 2: A (1000 in chips)\nSeat 3: B (1000 in chips)\nSeat 4: C (1000 in chips)\nA: posts small blind 5\nB: posts big blind 10\n*** HOLE CARDS ***\nDealt to Hero [As Ad]\nC: raises 15 to 25\nHero: raises 50 to 75\nA: folds\nB: folds\nC: folds\nUncalled bet (50) returned to Hero\nHero collected 65 from pot\n*** SUMMARY ***\nTotal pot 65 | Rake 0\nSeat 1: Hero (button) collected (65)";
    // CoinPoker's own export, in tether: Hero on the button goes all-in over an all-in and gets the
    // uncalled part back.
    const string Coin = "CoinPoker Hand #70000001: NLH (₮0.05/₮0.10) 2026/11/02 21:14:05 CET\nTable '305114' 6-max Seat #4 is the button\nSeat 1: k9x2 (₮10 in chips)\nSeat 2: pqr7 (₮4 in chips)\nSeat 3: zed5 (₮12.40 in chips)\nSeat 4: Hero (₮9.50 in chips)\nSeat 5: mono3 (₮8 in chips)\nSeat 6: lua8 (₮15 in chips)\nmono3: posts small blind ₮0.05\nlua8: posts big blind ₮0.10\n*** HOLE CARDS ***\nDealt to k9x2\nDealt to pqr7\nDealt to zed5\nDealt to Hero [Ac Kc]\nDealt to mono3\nDealt to lua8\nk9x2: folds\npqr7: ALLIN ₮4\nzed5: folds\nHero: ALLIN ₮9.50\nmono3: folds\nlua8: folds\nHero: RETURN ₮5.50\n*** FLOP *** [7h 2d Qs]\n*** TURN *** [7h 2d Qs] [5c]\n*** RIVER *** [7h 2d Qs 5c] [Kd]\n*** SHOWDOWN ***\npqr7: shows [Jh Jd] (One Pair)\nHero: shows [Ac Kc] (One Pair)\nHero collected ₮7.69 from pot\n*** SUMMARY ***\nTotal pot ₮8.15 | Rake ₮0.41 | Splash Fee ₮0.05\nHand was run once\nBoard [ 7h 2d Qs 5c Kd ]\nGame ended: 2026/11/02 21:14:40 CET\nSeat 1: k9x2 folded before Flop (didn't bet)\nSeat 2: pqr7 showed [Jh Jd] and lost with One Pair\nSeat 4: Hero showed [Ac Kc] and won (₮7.69) with One Pair";
    /// <summary>
    /// A pot-limit Omaha header with nothing after it, which counts as discarded without an issue.
    /// </summary>
    const string Omaha = "Poker Hand #1002: Tournament #1, Test Omaha Pot Limit - Level1(5/10) - 2026/10/25 11:51:00\nTable '1' 4-max Seat #1 is the button\n";
    /// <summary>
    /// A Hold'em header with no summary, which is discarded and also reported as an incomplete
    /// hand.
    /// </summary>
    const string NoSummary = "Poker Hand #1003: Tournament #1, Test Hold'em No Limit - Level1(5/10) - 2026/10/25 11:52:00\nTable '1' 4-max Seat #1 is the button\n";

    /// <summary>
    /// Each call creates its own temporary folder, so files written by different tests never share
    /// a path.
    /// </summary>
    static string Temp(string name) => Path.Combine(Directory.CreateTempSubdirectory("orbita-hands-").FullName, name);

    [Fact]
    public void ImportDiscardsDeduplicatesAndPersists()
    {
        var txt = Temp("manos.txt");
        File.WriteAllText(txt, Gg + "\n\n" + Omaha + "\n" + NoSummary);
        var book = new HandAnalysisBook();
        // Three hands, one kept: the Omaha hand and the summary-less hand both count towards
        // Discarded. Only the summary-less hand appears in Issues, prefixed with its room code and
        // hand number.
        var first = HandAnalysisStore.Import(txt, book);
        Assert.Equal(["GG:1001"], first.Added.Select(h => h.Id));
        Assert.Equal(2, first.Discarded);
        Assert.Equal(["GG:1003: Mano incompleta: falta el resumen."], first.Issues);

        var zip = Temp("manos.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var name in new[] { "a.txt", "b.txt", "notas.csv" })
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(Gg);
        // With a fresh book, the duplicate is found among the archive's own entries: three copies
        // of one hand give one added, one duplicate and one issue.
        var twice = HandAnalysisStore.Import(zip, new HandAnalysisBook());
        Assert.Equal((1, 1, 1), (twice.Added.Count, twice.Duplicates, twice.Issues.Count));

        book.Hands.AddRange(first.Added);
        var path = Temp("manos.json.gz");
        // The second save writes over an existing file. Afterwards a .bak must sit beside it and
        // no .tmp may be left.
        HandAnalysisStore.Save(path, book);
        HandAnalysisStore.Save(path, book);
        var loaded = HandAnalysisStore.Load(path);
        Assert.True(File.Exists(path + ".bak") && !File.Exists(path + ".tmp"));
        // Comparing the serialised forms checks the whole gzip round trip without needing equality
        // on the record types.
        Assert.Equal(JsonSerializer.Serialize(book), JsonSerializer.Serialize(loaded));
    }

    [Fact]
    public void OpenRaiseAndThreeBetGoToTheirPositions()
    {
        // Hero re-raises C's open from the button, so 3bet and 3bet.BTN are set. RFI is absent
        // because someone had already raised.
        var hero = HandAnalysisEngine.Parse(Gg);
        Assert.Equal("BTN", hero.Position);
        Assert.True(hero.Rates["VPIP"] && hero.Rates["PFR"] && hero.Rates["3bet"] && hero.Rates["3bet.BTN"]);
        Assert.False(hero.Rates.ContainsKey("RFI"));
        // Changing only the Dealt to line makes C, in seat 4, the analysed player. With the button
        // on seat 1 of this 4-max table, seat 4 is the cutoff. C opened first and folded to the
        // 3-bet, so RFI.CO and Fold3bet are set and no 3bet key exists.
        var opener = HandAnalysisEngine.Parse(Gg.Replace("Dealt to Hero", "Dealt to C"));
        Assert.Equal("CO", opener.Position);
        Assert.True(opener.Rates["VPIP"] && opener.Rates["PFR"] && opener.Rates["RFI.CO"] && opener.Rates["Fold3bet"]);
        Assert.False(opener.Rates.ContainsKey("3bet"));
    }

    [Fact]
    public void CoinPokerHandsImportAndReconcile()
    {
        // Antes, a straddle that Hero's raise is measured from, and two flop all-ins: a bet and a
        // call. Other games are discarded.
        const string straddle = "CoinPoker Hand #70000003: NLH (₮0.05/₮0.10/₮0.01) 2026/11/02 21:16:00 +08\nTable '305114' 6-max Seat #1 is the button\nSeat 1: Hero (₮2 in chips)\nSeat 2: A (₮10 in chips)\nSeat 3: B (₮10 in chips)\nHero: posts ante ₮0.01\nA: posts ante ₮0.01\nB: posts ante ₮0.01\nA: posts small blind ₮0.05\nB: posts big blind ₮0.10\nHero: STRADDLE ₮0.20\n*** HOLE CARDS ***\nDealt to Hero [Ah Ad]\nA: folds\nB: calls ₮0.10\nHero: raises ₮0.40 to ₮0.60\nB: calls ₮0.40\n*** FLOP *** [7h 2d Qs]\nB: ALLIN ₮9.39\nHero: ALLIN ₮1.39\nB: RETURN ₮8\n*** TURN *** [7h 2d Qs] [5c]\n*** RIVER *** [7h 2d Qs 5c] [Kd]\n*** SHOWDOWN ***\nB: shows [Jh Jd] (One Pair)\nHero: shows [Ah Ad] (One Pair)\nHero collected ₮3.86 from pot\n*** SUMMARY ***\nTotal pot ₮4.06 | Rake ₮0.15 | Splash Fee ₮0.05\nSeat 1: Hero showed [Ah Ad] and won (₮3.86) with One Pair\nSeat 3: B showed [Jh Jd] and lost with One Pair";
        var txt = Temp("coin.txt");
        File.WriteAllText(txt, Coin + "\n\n" + straddle + "\n\nCoinPoker Hand #70000002: PLO 4 (₮0.05/₮0.10) 2026/11/02 21:15:00 CET\nTable '305114' 6-max Seat #4 is the button\n");
        var import = HandAnalysisStore.Import(txt, new HandAnalysisBook());
        // No issues are reported, and the PLO hand is the one discard.
        Assert.Equal((0, 1), (import.Issues.Count, import.Discarded));
        var coin = import.Added[0];
        // The raw text is kept verbatim. Seat 4 holds the button, so Hero is BTN.
        Assert.Equal(("COIN:70000001", "CoinPoker", Coin, "BTN"), (coin.Id, coin.Room, coin.Raw, coin.Position));
        Assert.True(coin.Rates["VPIP"] && coin.Rates["PFR"]);
        foreach (var hand in import.Added) HandProfitEngine.Compute(hand);
        // First hand: Hero moves in 9.50 and gets 5.50 back, so 4.00 is risked; collecting 7.69
        // nets 3.69, or 36.9 big blinds of 0.10. Straddle hand: Hero pays the 0.01 ante, reaches
        // 0.60 preflop and adds 1.39 on the flop, 2.00 in all; collecting 3.86 nets 1.86, or 18.6
        // big blinds.
        Assert.Equal((36.9m, 18.6m), (coin.NetBB, import.Added[1].NetBB));
        // A header that cannot be read throws instead of yielding a partial record.
        Assert.Throws<InvalidDataException>(() => HandAnalysisEngine.Parse("CoinPoker Hand #7: sin encabezado"));
    }

    [Fact]
    public void StatsImageReportsImportedHands()
    {
        var txt = Temp("stats.txt");
        File.WriteAllText(txt, Gg + "\n\n" + Coin);
        var hands = HandAnalysisStore.Import(txt, new HandAnalysisBook()).Added;
        // Looks up the single section with that title across all columns, then the first row with
        // that label, and returns its second cell.
        string Cell(HandStatsImage.Report report, string section, string label) => report.Columns.SelectMany(c => c).Single(s => s.Title == section).Rows.First(r => r[0] == label)[1];
        // Money waits until every hand of the sample has its result.
        Assert.Equal("Pendiente", Cell(HandStatsImage.Build(hands, ""), "Resultados en BB", "Ganado · BB"));
        foreach (var hand in hands) HandProfitEngine.Compute(hand);
        var stats = HandStatsImage.Build(hands, "Todas las salas");
        // Both hands put Hero on the button with VPIP, giving 2 / 2 and a BTN sample of 2. The
        // first hand nets 4 big blinds (65 collected against the 25 left in after 50 returned),
        // and 4 plus 36.9 is written with a decimal comma as 40,90.
        Assert.Equal(("40,90", "100,0 %\n2 / 2", "2"), (Cell(stats, "Resultados en BB", "Ganado · BB"), Cell(stats, "Preflop", "VPIP"), Cell(stats, "Muestra por posición", "BTN")));
        // Every rate key the parser produced for these hands must be among the report's keys.
        Assert.DoesNotContain(hands.SelectMany(h => h.Rates.Keys), k => !stats.Keys.Contains(k));
    }

    [Fact]
    public void ResultsUseRefundsSidePotsAndAllInEquity()
    {
        // A is all-in preflop for the main pot; Hero's river bet is only called for 200 of 400.
        var side = new HandAnalysisRecord { AtShowdown = true, Raw = "Poker Hand #2001: Tournament #1, Test Hold'em No Limit - Level1(5/10) - 2026/10/25 12:00:00\nTable '1' 3-max Seat #1 is the button\nSeat 1: Hero (500 in chips)\nSeat 2: A (100 in chips)\nSeat 3: B (300 in chips)\nA: posts small blind 5\nB: posts big blind 10\n*** HOLE CARDS ***\nDealt to Hero [Ks Kd]\nHero: raises 20 to 30\nA: raises 70 to 100 and is all-in\nB: calls 90\nHero: calls 70\n*** FLOP *** [2c 7d 9h]\nB: checks\nHero: checks\n*** TURN *** [2c 7d 9h] [Jc]\nB: checks\nHero: checks\n*** RIVER *** [2c 7d 9h Jc] [4s]\nB: checks\nHero: bets 400 and is all-in\nB: calls 200 and is all-in\nUncalled bet (200) returned to Hero\nA collected 300 from pot\nHero collected 400 from pot\n*** SUMMARY ***\nTotal pot 700 | Rake 0\nSeat 1: Hero (button) showed [Ks Kd] and won (400)\nSeat 2: A (small blind) showed [Ah Ac] and won (300)\nSeat 3: B (big blind) showed [Qh Qc] and lost" };
        // Hero puts in 500, gets 200 back and collects 400, so 400 − 300 = 100 chips, or 10 big
        // blinds.
        HandProfitEngine.Compute(side);
        Assert.Equal(10m, side.NetBB);
        // AtShowdown comes from the initializer. The hand counts as an equity candidate but no
        // equity is computed, so the adjusted result equals the net one.
        Assert.True(side.AtShowdown && side.EVCandidate && !side.EVComputed && side.AdjustedBB == side.NetBB);

        // Aces against kings all-in on the turn: only the last king (1 of 44 rivers) loses.
        var turn = new HandAnalysisRecord { Id = "GG:2002", Raw = "Poker Hand #2002: Tournament #1, Test Hold'em No Limit - Level1(5/10) - 2026/10/25 12:05:00\nTable '1' 2-max Seat #1 is the button\nSeat 1: Hero (100 in chips)\nSeat 2: B (100 in chips)\nHero: posts small blind 5\nB: posts big blind 10\n*** HOLE CARDS ***\nDealt to Hero [Ah Ad]\nHero: calls 5\nB: checks\n*** FLOP *** [Ac Ks 2c]\nB: checks\nHero: checks\n*** TURN *** [Ac Ks 2c] [3d]\nB: checks\nHero: bets 90 and is all-in\nB: calls 90 and is all-in\nB: shows [Kh Kd]\n*** RIVER *** [Ac Ks 2c 3d] [7h]\n*** SHOWDOWN ***\nHero collected 200 from pot\n*** SUMMARY ***\nTotal pot 200 | Rake 0\nSeat 1: Hero (button) showed [Ah Ad] and won (200)\nSeat 2: B (big blind) showed [Kh Kd] and lost" };
        // Hero risks 100 (5 + 5 preflop, then 90 on the turn) and collects 200, netting 10 big
        // blinds.
        HandProfitEngine.Compute(turn);
        Assert.Equal(10m, turn.NetBB);
        Assert.True(turn.EVComputed && !turn.EVSimulated, turn.ProfitNote);
        // There are 44 unseen cards (52 less four hole and four board cards), and only the king of
        // clubs loses, so equity is 43/44: 200 × 43/44 − 100 ≈ 95.45 chips, about 9.545 big
        // blinds, checked to nine decimal places by exact enumeration.
        Assert.Equal((200 * 43 / 44.0 - 100) / 10, (double)turn.AdjustedBB!.Value, 9);

        // A failed recalculation clears every earlier output, AtShowdown included.
        side.Raw = "Poker Hand #2001: sin datos";
        HandProfitEngine.Compute(side);
        Assert.False(side.AtShowdown || side.NetBB.HasValue);
    }

    [Fact]
    public async Task ReplaySavesOnceAndRefusesAShortBuffer()
    {
        string old = Temp("old.mkv"), fresh = Temp("new.mkv");
        var requests = new List<string>();
        // duration is what GetOutputStatus reports. saves and polls count calls so the fake can
        // change its answers.
        long duration = 31000; var saves = 0; var polls = 0;
        Task<JsonElement> Request(string type, object? data)
        {
            requests.Add(type);
            // Answers every request type the saver uses and throws on any other, so an unexpected
            // request fails the test.
            object answer = type switch
            {
                "GetOutputList" => new { outputs = new[] { new { outputName = "Replay", outputKind = "replay_buffer" } } },
                "GetOutputStatus" => new { outputActive = true, outputDuration = duration },
                "GetOutputSettings" => new { outputSettings = new { max_time_sec = 30 } },
                "SaveReplayBuffer" => new { saved = ++saves },
                // OBS names the new clip only after a couple of polls.
                "GetLastReplayBufferReplay" => new { savedReplayPath = saves > 0 && ++polls > 2 ? fresh : old },
                _ => throw new InvalidOperationException(type),
            };
            // Each answer comes back as a JsonElement in an already completed task.
            return Task.FromResult(JsonSerializer.SerializeToElement(answer));
        }
        var replay = new HandReplay(Request, (_, _) => Task.CompletedTask, _ => true, 30, 0);
        // The fake names the new clip only from the third poll after a save, so Save must keep
        // asking after saving to return the new path.
        Assert.Equal(fresh, await replay.Save());
        // Polling repeats GetLastReplayBufferReplay and never asks for a second save.
        Assert.Equal(1, requests.Count(r => r == "SaveReplayBuffer"));
        Assert.Contains("GetOutputSettings", requests);

        // With the duration in milliseconds, 29000 is below the 30-second max_time_sec. Save must
        // then throw before asking to save, which leaves saves at 1.
        duration = 29000;
        await Assert.ThrowsAsync<IOException>(() => replay.Save());
        Assert.Equal(1, saves);
    }
}
