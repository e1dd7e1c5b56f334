using System.Text.Json.Serialization;

/// <summary>
/// One analysed hand. HandAnalysisStore saves it with System.Text.Json, so every stored value is a
/// public get/set property.
/// </summary>
public sealed class HandAnalysisRecord
{
    public string Id { get; set; } = "";
    public string Raw { get; set; } = "";
    public DateTime Started { get; set; }
    public string Exclusion { get; set; } = "";
    public int Players { get; set; }
    public decimal StackBB { get; set; }
    public string Position { get; set; } = "";
    // A key present means the hero had the opportunity; true means the hero took it.
    public Dictionary<string, bool> Rates { get; set; } = new();
    public bool ShortRaise { get; set; }
    public int ProfitVersion { get; set; }
    public decimal? NetBB { get; set; }
    public decimal? AdjustedBB { get; set; }
    public bool EVCandidate { get; set; }
    public bool EVComputed { get; set; }
    public bool EVSimulated { get; set; }
    public double EVErrorBB { get; set; }
    public string ProfitNote { get; set; } = "";
    public bool AtShowdown { get; set; }

    // Nothing stores the room: the id prefix already tells it, so caches saved before CoinPoker
    // hands existed load as GG without migration.
    [JsonIgnore]
    public string Room => Id.StartsWith("COIN:", StringComparison.Ordinal) ? "CoinPoker" : "GG";

    public HandAnalysisRecord Copy()
    {
        var copy = (HandAnalysisRecord)MemberwiseClone();
        copy.Rates = new Dictionary<string, bool>(Rates);
        return copy;
    }
}

public sealed class HandAnalysisBook
{
    public int Version { get; set; } = 1;
    public List<HandAnalysisRecord> Hands { get; set; } = [];
}

public sealed class HandAnalysisImport
{
    public List<HandAnalysisRecord> Added = [];
    public List<string> Issues = [];
    public int Duplicates;
    public int Discarded;
}
