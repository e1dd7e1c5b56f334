public static class ShortcutRules
{
    /// <summary>
    /// Action ids 1 to 9 as listed in the shortcut settings. Modifiers use the RegisterHotKey bits
    /// (1 Alt, 2 Ctrl, 4 Shift, 8 Windows); 3 is Ctrl + Alt. Every call builds new instances, so a
    /// caller can edit the result in place.
    /// </summary>
    public static Dictionary<int, ShortcutBinding> Defaults() => new()
    {
        [1] = new() { Key = 0x41 }, // A: arrange tables
        [2] = new() { Key = 0x5A }, // Z: undo and pause automatic
        [3] = new() { Key = 0x50 }, // P: pause / resume automatic
        [4] = new() { Key = 0x4F }, // O: show Órbita
        [5] = new() { Key = 0x21 }, // Page Up: previous profile
        [6] = new() { Key = 0x22 }, // Page Down: next profile
        [7] = new() { Key = 0x43 }, // C: capture the active table
        [8] = new() { Key = 0x54 }, // T: dictate a reminder
        [9] = new() { Key = 0x4D }, // M: mark a stream moment
    };

    /// <summary>
    /// Always returns ids 1 to 9: a missing or null entry takes its default and unknown ids are
    /// dropped. The bindings are copies, so the stored preferences are never edited through it.
    /// </summary>
    public static Dictionary<int, ShortcutBinding> Normalize(Dictionary<int, ShortcutBinding>? values)
    {
        var result = Defaults();
        foreach (int id in result.Keys.ToArray())
            if (values != null && values.TryGetValue(id, out var value) && value != null) result[id] = value.Copy();
        return result;
    }

    /// <summary>
    /// Throws with a message for the user when a binding is out of range, lacks Ctrl, Alt or
    /// Windows, or repeats another one. Key 0 means no shortcut and is always accepted.
    /// </summary>
    public static void Validate(Dictionary<int, ShortcutBinding> values)
    {
        var used = new HashSet<(uint, uint)>();
        foreach (var value in values.Values)
        {
            if (value.Key == 0) continue;
            if (value.Key > 0xFE || value.Modifiers > 15) throw new ArgumentException("El atajo tiene una tecla o un modificador no válido.");
            // 11 is Alt, Ctrl or Windows; Shift alone would take a key the user types.
            if ((value.Modifiers & 11) == 0) throw new ArgumentException("Cada atajo debe incluir Ctrl, Alt o Windows.");
            if (!used.Add((value.Modifiers, value.Key))) throw new ArgumentException("Dos acciones no pueden usar la misma combinación.");
        }
    }
}
