using System.IO;
using System.IO.Compression;
using System.Text.Json;

public class HandTests
{
    // Hero on the button 3-bets C's open from the cutoff; everyone folds.
    const string Gg = "Poker Hand #1001: Tournament #1, Test Hold'em No Limit - Level1(5/10) - 2026/10/25 11:50:09\nTable '1' 4-max Seat #1 is the button\nSeat 1: Hero (1000 in chips)\nSeat 2: A (1000 in chips)\nSeat 3: B (1000 in chips)\nSeat 4: C (1000 in chips)\nA: posts small blind 5\nB: posts big blind 10\n*** HOLE CARDS ***\nDealt to Hero [As Ad]\nC: raises 15 to 25\nHero: raises 50 to 75\nA: folds\nB: folds\nC: folds\nUncalled bet (50) returned to Hero\nHero collected 65 from pot\n*** SUMMARY ***\nTotal pot 65 | Rake 0\nSeat 1: Hero (button) collected (65)";
    // The same hand as CoinPoker writes it, in tether.
    const string Coin = "CoinPoker Hand #1001: Hold'em No Limit (₮5/₮10) - 2026/10/25 11:50:09 UTC\nTable 'Lima' 4-max Seat #1 is the button\nSeat 1: Hero (₮1,000 in chips)\nSeat 2: A (₮1,000 in chips)\nSeat 3: B (₮1,000 in chips)\nSeat 4: C (₮1,000 in chips)\nA: posts small blind ₮5\nB: posts big blind ₮10\n*** HOLE CARDS ***\nDealt to Hero [As Ad]\nC: raises ₮15 to ₮25\nHero: raises ₮50 to ₮75\nA: folds\nB: folds\nC: folds\nUncalled bet (₮50) returned to Hero\nHero collected ₮65 from pot\n*** SUMMARY ***\nTotal pot ₮65 | Rake ₮0\nSeat 1: Hero (button) collected (₮65)";
    const string Omaha = "Poker Hand #1002: Tournament #1, Test Omaha Pot Limit - Level1(5/10) - 2026/10/25 11:51:00\nTable '1' 4-max Seat #1 is the button\n";
    const string NoSummary = "Poker Hand #1003: Tournament #1, Test Hold'em No Limit - Level1(5/10) - 2026/10/25 11:52:00\nTable '1' 4-max Seat #1 is the button\n";

    static string Temp(string name) => Path.Combine(Directory.CreateTempSubdirectory("orbita-hands-").FullName, name);

    [Fact]
    public void ImportDiscardsDeduplicatesAndPersists()
    {
        var txt = Temp("manos.txt");
        File.WriteAllText(txt, Gg + "\n\n" + Omaha + "\n" + NoSummary);
        var book = new HandAnalysisBook();
        var first = HandAnalysisStore.Import(txt, book);
        Assert.Equal(["GG:1001"], first.Added.Select(h => h.Id));
        Assert.Equal(2, first.Discarded);
        Assert.Equal(["GG:1003: Mano incompleta: falta el resumen."], first.Issues);

        var zip = Temp("manos.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var name in new[] { "a.txt", "b.txt", "notas.csv" })
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(Gg);
        var twice = HandAnalysisStore.Import(zip, new HandAnalysisBook());
        Assert.Equal((1, 1, 1), (twice.Added.Count, twice.Duplicates, twice.Issues.Count));

        book.Hands.AddRange(first.Added);
        var path = Temp("manos.json.gz");
        HandAnalysisStore.Save(path, book);
        HandAnalysisStore.Save(path, book);
        var loaded = HandAnalysisStore.Load(path);
        Assert.True(File.Exists(path + ".bak") && !File.Exists(path + ".tmp"));
        Assert.Equal(JsonSerializer.Serialize(book), JsonSerializer.Serialize(loaded));
    }

    [Fact]
    public void OpenRaiseAndThreeBetGoToTheirPositions()
    {
        var hero = HandAnalysisEngine.Parse(Gg);
        Assert.Equal("BTN", hero.Position);
        Assert.True(hero.Rates["VPIP"] && hero.Rates["PFR"] && hero.Rates["3bet"] && hero.Rates["3bet.BTN"]);
        Assert.False(hero.Rates.ContainsKey("RFI"));
        var opener = HandAnalysisEngine.Parse(Gg.Replace("Dealt to Hero", "Dealt to C"));
        Assert.Equal("CO", opener.Position);
        Assert.True(opener.Rates["VPIP"] && opener.Rates["PFR"] && opener.Rates["RFI.CO"] && opener.Rates["Fold3bet"]);
        Assert.False(opener.Rates.ContainsKey("3bet"));
    }

    [Fact]
    public void CoinPokerHandMatchesItsTwin()
    {
        var txt = Temp("coin.txt");
        File.WriteAllText(txt, Coin + "\n\n" + Gg);
        var import = HandAnalysisStore.Import(txt, new HandAnalysisBook());
        Assert.Empty(import.Issues);
        var coin = import.Added[0]; var gg = import.Added[1];
        Assert.Equal(("COIN:1001", "CoinPoker", Coin), (coin.Id, coin.Room, coin.Raw));
        Assert.Equal((gg.Position, gg.StackBB, gg.Started), (coin.Position, coin.StackBB, coin.Started));
        Assert.Equal(gg.Rates, coin.Rates);
        HandProfitEngine.Compute(coin);
        Assert.Equal(4m, coin.NetBB);
        Assert.Throws<InvalidDataException>(() => HandAnalysisEngine.Parse("CoinPoker Hand #7: sin encabezado"));
    }

    [Fact]
    public void ResultsUseRefundsSidePotsAndAllInEquity()
    {
        // A is all-in preflop for the main pot; Hero's river bet is only called for 200 of 400.
        var side = new HandAnalysisRecord { AtShowdown = true, Raw = "Poker Hand #2001: Tournament #1, Test Hold'em No Limit - Level1(5/10) - 2026/10/25 12:00:00\nTable '1' 3-max Seat #1 is the button\nSeat 1: Hero (500 in chips)\nSeat 2: A (100 in chips)\nSeat 3: B (300 in chips)\nA: posts small blind 5\nB: posts big blind 10\n*** HOLE CARDS ***\nDealt to Hero [Ks Kd]\nHero: raises 20 to 30\nA: raises 70 to 100 and is all-in\nB: calls 90\nHero: calls 70\n*** FLOP *** [2c 7d 9h]\nB: checks\nHero: checks\n*** TURN *** [2c 7d 9h] [Jc]\nB: checks\nHero: checks\n*** RIVER *** [2c 7d 9h Jc] [4s]\nB: checks\nHero: bets 400 and is all-in\nB: calls 200 and is all-in\nUncalled bet (200) returned to Hero\nA collected 300 from pot\nHero collected 400 from pot\n*** SUMMARY ***\nTotal pot 700 | Rake 0\nSeat 1: Hero (button) showed [Ks Kd] and won (400)\nSeat 2: A (small blind) showed [Ah Ac] and won (300)\nSeat 3: B (big blind) showed [Qh Qc] and lost" };
        HandProfitEngine.Compute(side);
        Assert.Equal(10m, side.NetBB);
        Assert.True(side.AtShowdown && side.EVCandidate && !side.EVComputed && side.AdjustedBB == side.NetBB);

        // Aces against kings all-in on the turn: only the last king (1 of 44 rivers) loses.
        var turn = new HandAnalysisRecord { Id = "GG:2002", Raw = "Poker Hand #2002: Tournament #1, Test Hold'em No Limit - Level1(5/10) - 2026/10/25 12:05:00\nTable '1' 2-max Seat #1 is the button\nSeat 1: Hero (100 in chips)\nSeat 2: B (100 in chips)\nHero: posts small blind 5\nB: posts big blind 10\n*** HOLE CARDS ***\nDealt to Hero [Ah Ad]\nHero: calls 5\nB: checks\n*** FLOP *** [Ac Ks 2c]\nB: checks\nHero: checks\n*** TURN *** [Ac Ks 2c] [3d]\nB: checks\nHero: bets 90 and is all-in\nB: calls 90 and is all-in\nB: shows [Kh Kd]\n*** RIVER *** [Ac Ks 2c 3d] [7h]\n*** SHOWDOWN ***\nHero collected 200 from pot\n*** SUMMARY ***\nTotal pot 200 | Rake 0\nSeat 1: Hero (button) showed [Ah Ad] and won (200)\nSeat 2: B (big blind) showed [Kh Kd] and lost" };
        HandProfitEngine.Compute(turn);
        Assert.Equal(10m, turn.NetBB);
        Assert.True(turn.EVComputed && !turn.EVSimulated, turn.ProfitNote);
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
        long duration = 31000; var saves = 0; var polls = 0;
        Task<JsonElement> Request(string type, object? data)
        {
            requests.Add(type);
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
            return Task.FromResult(JsonSerializer.SerializeToElement(answer));
        }
        var replay = new HandReplay(Request, (_, _) => Task.CompletedTask, _ => true, 30, 0);
        Assert.Equal(fresh, await replay.Save());
        Assert.Equal(1, requests.Count(r => r == "SaveReplayBuffer"));
        Assert.Contains("GetOutputSettings", requests);

        duration = 29000;
        await Assert.ThrowsAsync<IOException>(() => replay.Save());
        Assert.Equal(1, saves);
    }
}
