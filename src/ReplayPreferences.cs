/*
 * Holds replay timing in seconds and rejects out-of-range values with an IOException.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

public sealed class ReplayPreferences
{
    public int Before { get; set; } = 120;
    public int Reaction { get; set; } = 10;
    public void Validate()
    {
        // Bounds are inclusive: 15 and 600 pass, 14 fails.
        if (Before < 15 || Before > 600 || Reaction < 0 || Reaction > 60)
            throw new IOException("Usá entre 15 y 600 segundos anteriores y entre 0 y 60 de reacción.");
    }
}
