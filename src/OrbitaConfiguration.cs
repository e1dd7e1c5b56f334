using System.IO;

/// <summary>
/// Limits the study panel checks before it saves or applies the replay-buffer duration. The
/// ranges are the ones ReplayPreferences.Validate enforces.
/// </summary>
public sealed class OrbitaConfiguration
{
    public static OrbitaConfiguration Current { get; } = new();
    public ReplaySecondsUnit ReplayHistoryUnit { get; } = new("segundos anteriores", 15, 600);
    public ReplaySecondsUnit ReplayReactionUnit { get; } = new("segundos de reacción", 0, 60);

    /// <summary>
    /// Reads whole seconds within the unit's range. A blank field counts as 0 only where
    /// allowBlank says so (the reaction); anything else out of range throws with a message for
    /// the user.
    /// </summary>
    public int ValidateReplaySeconds(ReplaySecondsUnit unit, string text, bool allowBlank = false)
    {
        if (allowBlank && string.IsNullOrWhiteSpace(text)) return 0;
        if (!int.TryParse(text.Trim(), out int seconds) || seconds < unit.Minimum || seconds > unit.Maximum)
            throw new IOException($"Usá entre {unit.Minimum} y {unit.Maximum} {unit.Name}.");
        return seconds;
    }
}

public sealed record ReplaySecondsUnit(string Name, int Minimum, int Maximum);
