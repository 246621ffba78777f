/*
 * Keeps per-session UI metrics in the platform Preferences store, each under a key built from the
 * session GUID and a fixed suffix. Start and end times are saved as round-trip ("O") strings and
 * read back as null when absent or unparsable. Counters grow by reading the stored value and
 * writing back the sum. An event sequence high-water mark filters repeated events. The transcript
 * is an encrypted JSON list capped in length, and ClearSession deletes every key the other methods
 * write.
 */
using System.Text.Json;

namespace LannoVio.App.Services;

/// <summary>Persists salient UI metrics per session so navigation away/back does not lose them.</summary>
public static class SessionMetricsStore
{
    /// <summary>
    /// Upper bound on stored transcript rows; AppendTranscript drops the oldest rows first to stay
    /// within it.
    /// </summary>
    private const int MaxTranscriptRows = 300;

    public static void SetSessionStarted(Guid sessionId, DateTimeOffset startedUtc)
    {
        Preferences.Set(Key(sessionId, "started_utc"), startedUtc.ToString("O"));
    }

    public static DateTimeOffset? GetSessionStarted(Guid sessionId) =>
        ParseUtc(Preferences.Get(Key(sessionId, "started_utc"), string.Empty));

    public static void SetSessionEnded(Guid sessionId, DateTimeOffset endedUtc)
    {
        Preferences.Set(Key(sessionId, "ended_utc"), endedUtc.ToString("O"));
    }

    public static DateTimeOffset? GetSessionEnded(Guid sessionId) =>
        ParseUtc(Preferences.Get(Key(sessionId, "ended_utc"), string.Empty));

    public static int GetEstimatedTokens(Guid sessionId) =>
        Preferences.Get(Key(sessionId, "estimated_tokens"), 0);

    public static void AddEstimatedTokens(Guid sessionId, int delta)
    {
        // Zero or negative deltas are ignored, so the Add methods never lower a stored total;
        // SetEstimatedTranslateChars is the only way to overwrite one.
        if (delta <= 0) return;
        var cur = GetEstimatedTokens(sessionId);
        Preferences.Set(Key(sessionId, "estimated_tokens"), cur + delta);
    }

    public static int GetEstimatedTranslateChars(Guid sessionId) =>
        Preferences.Get(Key(sessionId, "estimated_translate_chars"), 0);

    public static void AddEstimatedTranslateChars(Guid sessionId, int delta)
    {
        if (delta <= 0) return;
        var cur = GetEstimatedTranslateChars(sessionId);
        Preferences.Set(Key(sessionId, "estimated_translate_chars"), cur + delta);
    }

    /// <summary>Overwrites the cached translated-character total for this session.</summary>
    public static void SetEstimatedTranslateChars(Guid sessionId, int value) =>
        Preferences.Set(Key(sessionId, "estimated_translate_chars"), value);

    public static double GetEstimatedSpeechSeconds(Guid sessionId) =>
        Preferences.Get(Key(sessionId, "estimated_speech_seconds"), 0d);

    public static void AddEstimatedSpeechSeconds(Guid sessionId, double delta)
    {
        if (delta <= 0) return;
        var cur = GetEstimatedSpeechSeconds(sessionId);
        Preferences.Set(Key(sessionId, "estimated_speech_seconds"), cur + delta);
    }

    public static double GetEstimatedTtsSeconds(Guid sessionId) =>
        Preferences.Get(Key(sessionId, "estimated_tts_seconds"), 0d);

    public static void AddEstimatedTtsSeconds(Guid sessionId, double delta)
    {
        if (delta <= 0) return;
        var cur = GetEstimatedTtsSeconds(sessionId);
        Preferences.Set(Key(sessionId, "estimated_tts_seconds"), cur + delta);
    }

    /// <summary>
    /// Keeps only the highest sequence seen, not a set: with a stored max of 5, seq 7 stores 7 and
    /// returns true, and a later seq 6 returns false although it was never marked.
    /// </summary>
    public static bool TryMarkProcessedEvent(Guid sessionId, long seq)
    {
        // Non-positive sequence numbers are rejected and leave the stored max unchanged.
        if (seq <= 0) return false;
        var key = Key(sessionId, "processed_seq_max");
        var max = Preferences.Get(key, 0L);
        if (seq <= max) return false;
        Preferences.Set(key, seq);
        return true;
    }

    public static IReadOnlyList<SessionTranscriptSnapshot> GetTranscript(Guid sessionId)
    {
        try
        {
            var raw = Preferences.Get(Key(sessionId, "transcript_json"), string.Empty);
            if (string.IsNullOrWhiteSpace(raw))
                return Array.Empty<SessionTranscriptSnapshot>();
            // The stored value is ciphertext and must be decrypted before parsing; any decrypt or
            // JSON failure falls to the catch and yields an empty transcript.
            var plain = TranscriptCacheProtector.Decrypt(raw);
            if (string.IsNullOrWhiteSpace(plain))
                return Array.Empty<SessionTranscriptSnapshot>();
            return JsonSerializer.Deserialize<List<SessionTranscriptSnapshot>>(plain) ?? new();
        }
        catch { return Array.Empty<SessionTranscriptSnapshot>(); }
    }

    public static void AppendTranscript(Guid sessionId, SessionTranscriptSnapshot row)
    {
        try
        {
            // Because it goes through GetTranscript, an unreadable cache starts a fresh list and
            // the new row overwrites the old value.
            var list = GetTranscript(sessionId).ToList();
            list.Add(row);
            // Example: 300 stored rows plus the new one gives 301, so Skip(1) removes the oldest.
            if (list.Count > MaxTranscriptRows)
                list = list.Skip(list.Count - MaxTranscriptRows).ToList();
            var json = JsonSerializer.Serialize(list);
            Preferences.Set(Key(sessionId, "transcript_json"),
                TranscriptCacheProtector.Encrypt(json));
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// The empty-string default from Preferences fails to parse, which is how an unset time comes
    /// back as null.
    /// </summary>
    private static DateTimeOffset? ParseUtc(string value) =>
        DateTimeOffset.TryParse(value, out var dto) ? dto : null;

    public static void ClearSession(Guid sessionId)
    {
        // This list must name every suffix used elsewhere in the class, or that value survives the
        // clear.
        foreach (var suffix in new[] {
                     "started_utc", "ended_utc", "estimated_tokens",
                     "estimated_translate_chars", "estimated_speech_seconds",
                     "estimated_tts_seconds",
                     "processed_seq_max", "transcript_json" })
            Preferences.Remove(Key(sessionId, suffix));
    }

    /// <summary>
    /// The "D" format writes the GUID as hyphenated hex digits without braces.
    /// </summary>
    private static string Key(Guid sessionId, string suffix) => $"session-metrics-{sessionId:D}-{suffix}";
}
