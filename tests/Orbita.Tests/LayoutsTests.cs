using System.IO;

public class LayoutsTests
{
    // The study panel's replay-buffer fields: the history needs 15–600 s, the reaction may be blank (0).
    [Fact]
    public void ReplaySecondsKeepTheirRangesAndOnlyReactionMayBeBlank()
    {
        var configuration = OrbitaConfiguration.Current;
        Assert.Equal(120, configuration.ValidateReplaySeconds(configuration.ReplayHistoryUnit, " 120 "));
        Assert.Equal(0, configuration.ValidateReplaySeconds(configuration.ReplayReactionUnit, "", allowBlank: true));
        Assert.Throws<IOException>(() => configuration.ValidateReplaySeconds(configuration.ReplayHistoryUnit, ""));
        Assert.Throws<IOException>(() => configuration.ValidateReplaySeconds(configuration.ReplayHistoryUnit, "14"));
        Assert.Throws<IOException>(() => configuration.ValidateReplaySeconds(configuration.ReplayReactionUnit, "61", allowBlank: true));
    }
}
