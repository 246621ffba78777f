/*
 * Switches named font-size resources in the application's resource dictionary between a normal and
 * a larger set, keyed like FS14 (14 or 18).
 */
namespace LannoVio.App.Services;

public static class FontScaleManager
{
    // Each entry: (resourceKey, normalSize, largerSize)
    private static readonly (string Key, double Normal, double Larger)[] _sizes =
    [
        // App-wide scaled tokens
        ("FS8",   8,   10),
        ("FS9",   9,   11),
        ("FS10",  10,  13),
        ("FS11",  11,  14),
        ("FS12",  12,  15),
        ("FS13",  13,  16),
        ("FS14",  14,  18),
        ("FS15",  15,  19),
        ("FS16",  16,  20),
        ("FS17",  17,  21),
        ("FS18",  18,  23),
        ("FS20",  20,  25),
        ("FS22",  22,  28),
        ("FS26",  26,  33),
        ("FS30",  30,  38),
    ];

    /// <summary>
    /// Needs Application.Current set; overwrites every listed key each call, so repeated calls are
    /// harmless.
    /// </summary>
    public static void Apply(bool larger)
    {
        var r = Microsoft.Maui.Controls.Application.Current!.Resources;
        foreach (var (key, normal, big) in _sizes)
            r[key] = larger ? big : normal;
    }
}
