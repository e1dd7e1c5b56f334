/*
 * Checks play-session rules: tournaments detected from window titles, expense and balance amounts
 * and their totals, and table-count usage segments. It also checks shortcut validation and
 * defaults, and reminders typed in Spanish, English or Portuguese. Observe and Record change the
 * PlaySession they are given, and the others take plain values.
 */
using Orbita;

public class SessionTests
{
    [Fact]
    public void ObserveListsATournamentFromTitlesOnce()
    {
        var session = new PlaySession();
        Table[] tables = [new() { Room = "GG", Title = "Bounty Hunters $25 · Tournament #4817263 Table 12" }, new() { Room = "GG", Title = "Rush & Cash NL10" }];
        // Observing the same tables twice lists the tournament once, keyed by room and number. The
        // cash-game window adds no tournament but counts toward the peak of two.
        SessionRules.Observe(session, tables);
        SessionRules.Observe(session, tables);
        Assert.Equal("GG:4817263", Assert.Single(session.Tournaments).Key);
        Assert.Equal(2, session.PeakTables);
        Assert.Null(SessionRules.Tournament(new Table { Room = "GG", Title = "Torneo #12 mesa 3" }));
    }

    [Fact]
    public void ExpensesAreParsedAndTotalledPerCurrency()
    {
        // Zero is refused as an expense, and 7,5 reads as 7.5.
        Assert.False(SessionRules.Amount("0", out _));
        Assert.True(SessionRules.Amount("7,5", out var amount));
        SessionExpense[] expenses = [new() { Amount = 5, Currency = "USD" }, new() { Amount = amount, Currency = "USD" }, new() { Amount = 3, Currency = "EUR" }];
        // 5 + 7.5 = 12.5 USD and 3 EUR, shown in the current culture's two-decimal form.
        Assert.Equal($"{12.5m:0.00} USD · {3m:0.00} EUR", SessionRules.Totals(expenses));
    }

    [Fact]
    public void UsageMergesEqualCountsAndSplitsOnAChange()
    {
        var session = new PlaySession();
        var start = DateTimeOffset.Now;
        // 10 and 5 seconds at two tables merge into 15, and the change to three tables opens a new
        // segment. The last call, passed true, opens another at the same count.
        SessionUsageRules.Record(session, 0, 10, 2, start, true);
        SessionUsageRules.Record(session, 10, 5, 2, start.AddSeconds(10));
        SessionUsageRules.Record(session, 15, 5, 3, start.AddSeconds(15));
        SessionUsageRules.Record(session, 20, 5, 3, start.AddSeconds(20), true);
        Assert.Equal([(2, 15.0), (3, 5.0), (3, 5.0)], session.Usage.Select(u => (u.Tables, u.DurationSeconds)));
    }

    [Fact]
    public void StoryTotalsKeepCurrenciesApartAndSkipPendingBalances()
    {
        var session = new PlaySession();
        session.Balances.Add(new RoomBalance { Room = "GG", Currency = "USD", Initial = 1000, Final = 1207.5m });
        session.Balances.Add(new RoomBalance { Room = "CoinPoker", Currency = "USDT", Initial = 50, Final = 40 });
        session.Balances.Add(new RoomBalance { Room = "PokerStars", Currency = "USD", Initial = 200 });
        // Final minus Initial is summed per currency, giving 207.5 USD and −10 USDT. The balance
        // with no Final is skipped rather than read as a −200 loss.
        Assert.Equal([("USD", 207.5m), ("USDT", -10m)], SessionStoryRules.Totals(session));
    }

    [Fact]
    public void BalanceAmountsAcceptZeroAndRefuseThousandsSeparators()
    {
        // Comma is the decimal mark, so the dotted thousands form is refused, and unlike expenses
        // zero is allowed.
        Assert.True(BalanceRules.Amount("0", out var zero) && zero == 0);
        Assert.True(BalanceRules.Amount("1500,50", out var value) && value == 1500.50m);
        Assert.False(BalanceRules.Amount("1.500,50", out _));
    }

    [Fact]
    public void ShortcutsRefuseRepeatsAndKeysWithoutCtrlAltOrWindows()
    {
        ShortcutRules.Validate(ShortcutRules.Defaults());
        // Two ids with the same Modifiers and key clash, and Modifiers 4 on its own is refused.
        Assert.Throws<ArgumentException>(() => ShortcutRules.Validate(new() { [1] = new() { Modifiers = 3, Key = 0x41 }, [2] = new() { Modifiers = 3, Key = 0x41 } }));
        Assert.Throws<ArgumentException>(() => ShortcutRules.Validate(new() { [1] = new() { Modifiers = 4, Key = 0x41 } }));
    }

    [Fact]
    public void NormalizeFillsMissingIdsWithCopiedDefaults()
    {
        var stored = new Dictionary<int, ShortcutBinding> { [1] = new() { Modifiers = 2, Key = 0x70 }, [42] = new() { Key = 0x42 } };
        // Ids 1 to 9 come back. Id 1 keeps its stored binding as a copy, 42 is dropped, and 9
        // takes its default of Modifiers 3 with key 77.
        var result = ShortcutRules.Normalize(stored);
        Assert.Equal(Enumerable.Range(1, 9), result.Keys.Order());
        Assert.Equal((2u, 0x70u), (result[1].Modifiers, result[1].Key));
        Assert.NotSame(stored[1], result[1]);
        Assert.Equal((3u, 77u), (result[9].Modifiers, result[9].Key));
    }

    [Fact]
    public void RemindersReadNumberWordsInTheThreeLanguages()
    {
        Assert.True(ReminderRules.Parse("Avisame en cincuenta minutos para registrarme en GG", out int minutes, out string note));
        Assert.Equal((50, "registrarme en GG"), (minutes, note));
        // Number words add up, so "una hora y veinte" is 60 + 20 = 80, and the note may come
        // before or after the time.
        Assert.True(ReminderRules.Parse("Registrarme en GG en una hora y veinte minutos", out minutes, out note));
        Assert.Equal((80, "Registrarme en GG"), (minutes, note));
        Assert.True(ReminderRules.Parse("Remind me in twenty-five minutes to join the final", out minutes, out note));
        Assert.Equal((25, "join the final"), (minutes, note));
        Assert.True(ReminderRules.Parse("Me avise em trinta e cinco minutos para jantar", out minutes, out _));
        Assert.Equal(35, minutes);
    }

    [Fact]
    public void RemindersWithoutATimeOrBeyondADayAreRefused()
    {
        Assert.False(ReminderRules.Parse("Avisame para registrarme en GG", out _, out _));
        // 1500 minutes is past a day's 1440.
        Assert.False(ReminderRules.Parse("Avisame en 1500 minutos", out _, out _));
    }
}
