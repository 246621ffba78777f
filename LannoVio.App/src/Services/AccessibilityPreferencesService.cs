namespace LannoVio.App.Services;

public sealed class AccessibilityPreferencesService
{
    private const string LargerControlsKey = "accessibility_larger_controls";
    private const string HapticTurnAlertsKey = "accessibility_haptic_turn_alerts";
    private const string ScreenReaderAnnouncementsKey = "accessibility_screen_reader_announcements";
    private const string HighContrastPanelsKey = "accessibility_high_contrast_panels";
    private const string PulseStyleKey = "accessibility_pulse_style";
    private const string FlipLandscapeSidesKey = "accessibility_flip_landscape_sides";
    private const string FlipPortraitSidesKey = "accessibility_flip_portrait_sides";

    /// <summary>
    /// The defaults apply on first run: announcements are on, and everything else is off (the
    /// conversation pages read haptic alerts with the same default).
    /// </summary>
    public AccessibilityPreferences Load() =>
        new(Preferences.Get(LargerControlsKey, false),
            Preferences.Get(HapticTurnAlertsKey, false),
            Preferences.Get(ScreenReaderAnnouncementsKey, true),
            Preferences.Get(HighContrastPanelsKey, false),
            LoadPulseStyle(),
            Preferences.Get(FlipLandscapeSidesKey, false),
            Preferences.Get(FlipPortraitSidesKey, false));

    public void Save(AccessibilityPreferences preferences)
    {
        Preferences.Set(LargerControlsKey, preferences.LargerControls);
        Preferences.Set(HapticTurnAlertsKey, preferences.HapticTurnAlerts);
        Preferences.Set(ScreenReaderAnnouncementsKey, preferences.ScreenReaderAnnouncements);
        Preferences.Set(HighContrastPanelsKey, preferences.HighContrastPanels);
        Preferences.Set(PulseStyleKey, (int)preferences.PulseStyle);
        Preferences.Set(FlipLandscapeSidesKey, preferences.FlipLandscapeSides);
        Preferences.Set(FlipPortraitSidesKey, preferences.FlipPortraitSides);
    }

    private static PulseStyle LoadPulseStyle()
    {
        // Stored as an int. Subtle is the first-run default, and any stored number with no
        // matching enum member falls back to Subtle.
        int stored = Preferences.Get(PulseStyleKey, (int)PulseStyle.Subtle);
        return Enum.IsDefined(typeof(PulseStyle), stored) ? (PulseStyle)stored : PulseStyle.Subtle;
    }
}
