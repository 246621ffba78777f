/*
 * Formats remaining quota time and builds the current quota state. The signed-in portal account is
 * used when present; otherwise the cached guest entitlement is used.
 */
using LannoVio.App.Services.Api;

namespace LannoVio.App.Services;

public static class QuotaFormat
{
    public static string FormatRemaining(int remainingSecs)
    {
        // Zero or negative remaining time is shown as "0:00".
        if (remainingSecs <= 0)
            return "0:00";

        // At an hour or more, hours and padded minutes are shown: 3725 gives "1h 02m". Otherwise
        // minutes and seconds are shown: 125 gives "2:05".
        if (remainingSecs >= 3600)
            return $"{remainingSecs / 3600}h {(remainingSecs % 3600) / 60:D2}m";
        return $"{remainingSecs / 60}:{remainingSecs % 60:D2}";
    }
}

public sealed class SessionQuotaService
{
    private readonly PortalAuthStore _portalAuth;
    private readonly GuestEntitlementService _guest;

    public SessionQuotaService(PortalAuthStore portalAuth, GuestEntitlementService guest)
    {
        _portalAuth = portalAuth;
        _guest = guest;
    }

    public QuotaState Current()
    {
        var portal = _portalAuth.Current;
        if (portal is not null)
        {
            return new QuotaState(
                portal.MinuteLimit,
                portal.SecondsUsed,
                portal.TelehealthMinuteLimit,
                portal.TelehealthSecondsUsed);
        }

        // Guest limits of zero or less become null, whereas portal limits are passed through
        // unchanged.
        var cached = _guest.GetCachedState();
        return new QuotaState(
            cached.MinuteLimit > 0 ? cached.MinuteLimit : null,
            cached.SecondsUsed,
            cached.TelehealthMinuteLimit > 0 ? cached.TelehealthMinuteLimit : null,
            cached.TelehealthSecondsUsed);
    }
}
