namespace LannoVio.App.Services;

public static class ContrastManager
{
    // Each entry: (resourceKey, normalColor, highContrastColor); the normal colours are the ones
    // App.xaml and Colors.xaml define.
    private static readonly (string Key, string Normal, string High)[] _colors =
    [
        ("SubText",    "#8B8FA8", "#4A4E63"),
        ("TextMuted",  "#6B7280", "#374151"),
        ("Border",     "#E4E5EE", "#8B8FA8"),
        ("CardBorder", "#E5E7EB", "#6B7280"),
    ];

    /// <summary>
    /// Overwrites the muted text and border colours in the application resources with darker ones,
    /// or puts the normal ones back; needs Application.Current to be set.
    /// </summary>
    public static void Apply(bool highContrast)
    {
        var r = Microsoft.Maui.Controls.Application.Current!.Resources;
        foreach (var (key, normal, high) in _colors)
            r[key] = Color.FromArgb(highContrast ? high : normal);
    }
}
