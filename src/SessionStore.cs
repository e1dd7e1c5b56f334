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
