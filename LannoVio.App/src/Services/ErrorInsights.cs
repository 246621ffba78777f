/*
 * Turns exceptions into a pair of a user-facing message and a diagnostic string.
 * HttpRequestException is classified by status code first, then by keywords in its message. Other
 * exceptions fall back to a caller-supplied message, with the type name and message as
 * diagnostics.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace LannoVio.App.Services;

public static class ErrorInsights
{
    public static (string Friendly, string Diagnostics) ForStartSession(Exception ex)
    {
        return Describe(ex, "Unable to start session. Please try again.");
    }

    public static (string Friendly, string Diagnostics) ForJoinSession(Exception ex)
    {
        var baseInfo = Describe(ex, "Unable to join session. Please try again.");
        // Only 400 or 401 responses whose message mentions an invite or token problem get the
        // invite-specific text; for example a 401 saying "token expired" does, while a 403 keeps
        // the generic access message.
        if (ex is HttpRequestException http && http.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized
            && ContainsAny(ex.Message, "invite", "token", "invalid", "expired", "not active"))
        {
            return ("Invite code is invalid or expired. Ask for a fresh invite and try again.",
                "JoinTokenInvalidOrExpired; " + baseInfo.Diagnostics);
        }
        return baseInfo;
    }

    private static (string Friendly, string Diagnostics) Describe(Exception ex, string fallback)
    {
        if (ex is HttpRequestException http)
        {
            var status = http.StatusCode;
            var body = ExtractBody(http.Message);
            // StatusCode is null when no response arrived, so Status prints empty.
            var diag = $"HttpRequestException; Status={(int?)status}; Body={body}";

            if (status == HttpStatusCode.BadRequest)
                return ("Request is invalid. Please check inputs and try again.", diag);
            if (status == HttpStatusCode.Unauthorized || status == HttpStatusCode.Forbidden)
                return ("Access was rejected. Please retry with a fresh session/invite.", diag);
            if (status == HttpStatusCode.NotFound)
                return ("Session or endpoint was not found.", diag);
            // Catches every 5xx code; a null status fails this relational test and falls through
            // to the message checks.
            if (status is >= HttpStatusCode.InternalServerError)
                return ("Server error occurred. Please wait a moment and retry.", diag);

            var message = http.Message;
            // Keyword checks are reached only when no listed status matched, typically transport
            // failures with no status; SSL wording wins over name-resolution wording.
            if (ContainsAny(message, "ssl", "certificate", "authentication failed"))
                return ("Secure connection failed (SSL/certificate). Please update app or retry shortly.", diag);
            if (ContainsAny(message, "name or service not known", "no such host", "name resolution", "could not resolve", "connection refused"))
                return ("Cannot reach server. Please check internet connection and try again.", diag);

            return (fallback, diag);
        }

        // Every TaskCanceledException is reported as a timeout, whatever cancelled it.
        if (ex is TaskCanceledException)
            return ("Request timed out. Please check connection and try again.", "Timeout/TaskCanceledException");

        return (fallback, $"{ex.GetType().Name}: {ex.Message}");
    }

    /// <summary>
    /// Returns the text after the first "Body:" (case-insensitive), trimmed and cut to 220
    /// characters, so "Status 400 Body: {...}" yields "{...}"; "(none)" when absent.
    /// </summary>
    private static string ExtractBody(string message)
    {
        const string marker = "Body:";
        var idx = message.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
            return "(none)";
        var tail = message[(idx + marker.Length)..].Trim();
        if (tail.Length > 220)
            tail = tail.Substring(0, 220);
        return tail;
    }

    /// <summary>
    /// Case-insensitive substring test that stops at the first hit; an empty needle list returns
    /// false.
    /// </summary>
    private static bool ContainsAny(string source, params string[] needles)
    {
        foreach (var needle in needles)
        {
            if (source.Contains(needle, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
