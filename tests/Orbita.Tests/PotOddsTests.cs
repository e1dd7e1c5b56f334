/*
 * Builds OCR words for one table layout and checks how pot and call amounts become the equity
 * needed to call.
 */
using Orbita;

public class PotOddsTests
{
    // A 1000×800 table: pot label mid-table, Fold and Call in the bottom bar, the call amount under Call.
    static PotOddsResult? Read(string pot, string call)
    {
        var words = new List<PotOcrWord> { new("Pot:", 440, 300, 40, 18), new("Fold", 300, 700, 60, 20), new("Call", 500, 700, 60, 20) };
        // Each token of an amount is its own word, spaced to the right on the pot line or under
        // Call.
        words.AddRange(pot.Split(' ').Select((t, i) => new PotOcrWord(t, 490 + i * 40, 302, 35, 18)));
        words.AddRange(call.Split(' ').Select((t, i) => new PotOcrWord(t, 505 + i * 30, 725, 25, 18)));
        return PotOddsOcr.Read(words.ToArray(), 1000, 800);
    }

    [Fact]
    public void ReadsPotAndCallIntoRequiredEquity()
    {
        // Call 10 into pot 30 makes 40, and 10 / 40 = 25 percent.
        Assert.Equal(new PotOddsResult(30, 10, 40, 25, "$"), Read("$30", "$10"));
    }

    [Fact]
    public void MixedUnitsAreRefused()
    {
        Assert.Equal("BB", Read("30 BB", "5 BB")?.Unit);
        Assert.Null(Read("$30", "5 BB"));
        Assert.Null(Read("30", "€10"));
    }
}
