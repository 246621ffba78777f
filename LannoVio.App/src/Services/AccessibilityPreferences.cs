/*
 * Bundles seven accessibility settings into one immutable value; change a setting by copying the
 * record with a with-expression.
 */
using System.Text.Json;

namespace LannoVio.App.Services;

public sealed record AccessibilityPreferences(
    bool LargerControls,
    bool HapticTurnAlerts,
    bool ScreenReaderAnnouncements,
    bool HighContrastPanels,
    PulseStyle PulseStyle,
    bool FlipLandscapeSides,
    bool FlipPortraitSides);
