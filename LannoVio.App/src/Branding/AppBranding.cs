using LannoVio.App.Services.Api;
using Microsoft.Maui.ApplicationModel;

namespace LannoVio.App.Branding;

/// <summary>
/// Single source of LannoVio.Ai identity for the UI. Keep marketing copy here so Drawer,
/// Profile Settings, and login do not diverge. Version comes from AppInfo (MAUI reads
/// DisplayVersion / ApplicationDisplayVersion from the csproj at runtime) so it always
/// matches the APK/installer version without a manual string.
/// </summary>
public static class AppBranding
{
    /// <summary>Drawer footer: short line under the logo (e.g. v2026.506.2142 · build 36040).</summary>
    public static string DrawerVersionText => $"v{AppInfo.VersionString} · build {AppInfo.BuildString}";

    /// <summary>Login / settings About body line with product context.</summary>
    public static string FooterVersionText => $"LannoVio.Ai · v{AppInfo.VersionString}";

    public static string FooterCopyrightText => $"© {DateTime.UtcNow.Year} Contoso Labs Inc.";

    /// <summary>Two-line login / profile trust footer (version + copyright).</summary>
    public static string FooterLegalText => $"{FooterVersionText}\n{FooterCopyrightText}";

    /// <summary>Profile page: human-readable subscription tier (not role).</summary>
    public static string UserTypeLabel(PortalSession? portal)
    {
        // Matching is exact and case-sensitive; any other or null plan code for a signed-in user
        // falls to "Free Plan", and only a null session shows "Guest".
        return portal?.PlanCode switch
        {
            "practitioner" => "Practitioner",
            "clinic" => "Clinic",
            "enterprise" => "Enterprise",
            _ => portal is null ? "Guest" : "Free Plan",
        };
    }

    /// <summary>Short letter for Drawer avatar (G / F / P / C / E).</summary>
    public static string UserTypeLetter(PortalSession? portal)
    {
        // Keep these cases in step with UserTypeLabel so the avatar letter always agrees with the
        // tier label.
        return portal?.PlanCode switch
        {
            "practitioner" => "P",
            "clinic" => "C",
            "enterprise" => "E",
            _ => portal is null ? "G" : "F",
        };
    }

    /// <summary>
    /// A signed-in session with a null Email also shows "Not signed in".
    /// </summary>
    public static string UserSubtitle(PortalSession? portal) => portal?.Email ?? "Not signed in";
}
