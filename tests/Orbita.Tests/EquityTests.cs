public class EquityTests
{
    static ulong Hole(string a, string b) => HoldemEquity.Mask(new[] { HoldemEquity.Card(a), HoldemEquity.Card(b) });
    static int[] Board(params string[] cards) => cards.Select(HoldemEquity.Card).ToArray();

    [Fact]
    public void RiverSidePotSkipsShortStack()
    {
        // Seat 1 is all-in short with the best hand: it takes the main pot, and the hero's kings
        // take the side pot over queens.
        var holes = new[] { Hole("Kh", "Kd"), Hole("Ah", "Ad"), Hole("Qh", "Qd") };
        var pots = new[] { new HoldemEquity.Pot(150, new[] { 0, 1, 2 }), new HoldemEquity.Pot(90, new[] { 0, 2 }) };
        var river = HoldemEquity.Expected(holes, Board("Ac", "Ks", "Qc", "2s", "3c"), pots, "river");
        Assert.Equal((90d, 1, false), (river.Gross, river.Runs, river.Simulated));
        // When the board plays, the main pot splits three ways and the side pot only two: 50 + 45.
        var split = HoldemEquity.Expected(new[] { Hole("2c", "3d"), Hole("Ah", "Ad"), Hole("4c", "5d") }, Board("Qs", "Ks", "Js", "Ts", "9s"), pots, "split");
        Assert.Equal(95d, split.Gross);
    }
}
