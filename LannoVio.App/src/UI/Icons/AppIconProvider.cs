/*
 * Sets a button's font family and text to an icon glyph looked up in AppIconRegistry for the
 * running platform. Android uses the Material Symbols Rounded font with the icon's Android name as
 * text. WinUI uses a Segoe Fluent Icons glyph of the requested variant. Any other platform gets no
 * font family and an emoji or symbol picked by the Android name. If lookup or assignment throws,
 * the button shows "?".
 */
using LannoVio.App.Services;
using LannoVio.Core.Security;
using LannoVio.Core.Services;

namespace LannoVio.App.UI.Icons;

public static class AppIconProvider
{
    private const string AndroidFontFamily = "MaterialSymbolsRounded";
    private const string WindowsFontFamily = "Segoe Fluent Icons";

    public static void Apply(Microsoft.Maui.Controls.Button button, AppIcon icon, AppIconVariant variant = AppIconVariant.Filled)
    {
        try
        {
            var (fontFamily, glyph) = ResolveCurrentPlatformGlyph(AppIconRegistry.Map[icon], variant);
            button.FontFamily = fontFamily;
            // Keeps any text transform from recasing the name or glyph set below.
            button.TextTransform = Microsoft.Maui.TextTransform.None;
            button.Text = glyph;
        }
        catch
        {
            button.FontFamily = null;
            button.Text = "?";
        }
    }

    public static PlatformIconDescriptor Describe(AppIcon icon)
    {
        // Unlike Apply, an AppIcon with no registry entry throws KeyNotFoundException here.
        return AppIconRegistry.Map[icon];
    }

    private static (string? FontFamily, string Glyph) ResolveCurrentPlatformGlyph(PlatformIconDescriptor descriptor, AppIconVariant variant)
    {
        if (Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.Android)
        {
            return (AndroidFontFamily, descriptor.AndroidName);
        }

        if (Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.WinUI)
        {
            var glyph = variant == AppIconVariant.Filled ? descriptor.WindowsFilledGlyph : descriptor.WindowsRegularGlyph;
            return (WindowsFontFamily, glyph);
        }

        return (null, ResolveAndroidFallbackGlyph(descriptor, variant));
    }

    private static string ResolveAndroidFallbackGlyph(PlatformIconDescriptor descriptor, AppIconVariant variant)
    {
        // For example, "stop_circle" maps to ⏹; a name missing from this list falls back to the
        // Android glyph string for the requested variant.
        return descriptor.AndroidName switch
        {
            "chat_bubble" => "💬",
            "send" => "➤",
            "attach_file" => "📎",
            "mood" => "😊",
            "more_vert" => "⋮",
            "search" => "🔍",
            "account_circle" => "👤",
            "settings" => "⚙",
            "mic" => "🎤",
            "stop" => "⏹",
            "stop_circle" => "⏹",
            "volume_up" => "🔊",
            "refresh" => "↻",
            "translate" => "文A",
            "save" => "💾",
            "call_end" => "⏻",
            _ => variant == AppIconVariant.Filled ? descriptor.AndroidFilledGlyph : descriptor.AndroidRegularGlyph
        };
    }
}
