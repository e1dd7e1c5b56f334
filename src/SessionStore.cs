using System.Text.Json;

public sealed class SessionStore
{
    /// <summary>
    /// Null when no session is running.
    /// </summary>
    public PlaySession? Current { get; set; }
    public List<PlaySession> History { get; set; } = [];
}

public sealed class PlaySession
{
    /// <summary>
    /// A 32-character hex id with no dashes, new for each session.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset Started { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset? Ended { get; set; }
    public List<RoomBalance> Balances { get; set; } = [];
    public List<SessionUsageSegment> Usage { get; set; } = [];
    public string Comfort { get; set; } = "";
    public int? StoryTournamentCount { get; set; }
    /// <summary>
    /// Seconds played in this session.
    /// </summary>
    public double PlayedSeconds { get; set; }
    /// <summary>
    /// Highest number of tables seen at once; Observe only ever raises it.
    /// </summary>
    public int PeakTables { get; set; }
    public List<SessionTournament> Tournaments { get; set; } = [];
    public List<SessionExpense> Expenses { get; set; } = [];
}

public sealed class SessionTournament
{
    /// <summary>
    /// Room and id joined as "room:id", so the same number in two rooms stays two tournaments.
    /// </summary>
    public string Key { get; set; } = "";
    public string Room { get; set; } = "";
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
}

public sealed class SessionExpense
{
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "";
    /// <summary>
    /// The expense type, then " · " and the user's note when one was typed.
    /// </summary>
    public string Description { get; set; } = "";
}

public sealed class RoomBalance
{
    public string Room { get; set; } = "";
    public string Currency { get; set; } = "";
    public decimal Initial { get; set; }
    /// <summary>
    /// Null while the final balance is still pending.
    /// </summary>
    public decimal? Final { get; set; }
    // Derived from the two balances, so it is not written to the session file.
    [System.Text.Json.Serialization.JsonIgnore]
    public decimal? Change => Final - Initial;
}
