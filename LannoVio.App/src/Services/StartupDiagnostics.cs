/*
 * Leaves breadcrumbs in Preferences so a later launch can tell how far startup got and whether it
 * crashed. MarkStage records the latest stage name with an ISO 8601 round-trip timestamp, and
 * RecordCrashMarker stores one pending crash as JSON, replacing any earlier one. ReadStage returns
 * empty strings for anything never written, and ConsumeCrashMarker hands a marker back once.
 */
using System.Text.Json;

namespace LannoVio.App.Services;

public static class StartupDiagnostics
{
    private const string StartupStageKey = "startup_stage_v1";
    private const string StartupStageUtcKey = "startup_stage_utc_v1";
    private const string PendingCrashKey = "startup_pending_crash_v1";

    public static void MarkStage(string stage)
    {
        try
        {
            Preferences.Set(StartupStageKey, stage);
            Preferences.Set(StartupStageUtcKey, DateTimeOffset.UtcNow.ToString("O"));
        }
        catch
        {
        }
    }

    public static (string Stage, string Utc) ReadStage()
    {
        var stage = Preferences.Get(StartupStageKey, string.Empty);
        var utc = Preferences.Get(StartupStageUtcKey, string.Empty);
        return (stage, utc);
    }

    public static void RecordCrashMarker(string source, string payload)
    {
        try
        {
            var marker = new StartupCrashMarker(source, DateTimeOffset.UtcNow, payload ?? "(null)");
            Preferences.Set(PendingCrashKey, JsonSerializer.Serialize(marker));
        }
        catch
        {
        }
    }

    public static string? ConsumeCrashMarker()
    {
        try
        {
            var raw = Preferences.Get(PendingCrashKey, string.Empty);
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            // Removing the key before parsing means a marker that fails to deserialize is dropped
            // and reported as null instead of coming back next launch; a JSON null returns the raw
            // text.
            Preferences.Remove(PendingCrashKey);
            var marker = JsonSerializer.Deserialize<StartupCrashMarker>(raw);
            if (marker is null)
                return raw;

            return $"{marker.Source} @ {marker.Utc:O} | {marker.Payload}";
        }
        catch
        {
            return null;
        }
    }

    private sealed record StartupCrashMarker(string Source, DateTimeOffset Utc, string Payload);
}
