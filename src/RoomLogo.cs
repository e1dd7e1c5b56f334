/*
 * Maps a room name or alias to a PNG logo embedded as a resource, loading each logo once and
 * caching the frozen bitmap under its canonical key.
 */
using System.Reflection;
using System.Windows.Media.Imaging;

public static class RoomLogo
{
    static readonly Dictionary<string, BitmapImage> Images = new(StringComparer.OrdinalIgnoreCase);

    public static BitmapImage Get(string room)
    {
        // Input is trimmed and lowercased, so " PokerStars " and "ps" both give "pokerstars";
        // unknown rooms return null.
        string? key = room.Trim().ToLowerInvariant() switch
        {
            "gg" or "ggpoker" => "gg",
            "ps" or "pokerstars" => "pokerstars",
            "coin" or "coinpoker" => "coin",
            "acr poker" or "acr" => "acr",
            "champion" or "championpoker" => "champion",
            "wpt global" or "wpt" => "wpt",
            _ => null
        };
        if (key == null) return null;
        if (Images.TryGetValue(key, out var cached)) return cached;
        var assembly = typeof(RoomLogo).Assembly;
        string resource = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith($".RoomLogos.{key}.png", StringComparison.OrdinalIgnoreCase));
        if (resource == null) return null;
        using var stream = assembly.GetManifestResourceStream(resource);
        var logo = new BitmapImage();
        logo.BeginInit();
        // OnLoad reads the whole stream before EndInit returns, which the using disposal requires;
        // Freeze lets the cached image be shared across threads.
        logo.CacheOption = BitmapCacheOption.OnLoad;
        logo.StreamSource = stream;
        logo.EndInit();
        logo.Freeze();
        Images[key] = logo;
        return logo;
    }
}
