/*
 * Keeps the current SessionIdentity as JSON, preferring SecureStorage and falling back to plain
 * Preferences when a secure write or read throws. The session and participant ids are also written
 * to Preferences on their own.
 */
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace LannoVio.App.Services.Api;

public sealed class SessionAuthStore
{
    private const string CurrentSessionKey = "current_session_identity";
    private const string CurrentSessionFallbackKey = "current_session_identity_fallback";

    public async Task SaveAsync(SessionIdentity identity)
    {
        var json = JsonSerializer.Serialize(identity);
        try
        {
            await SecureStorage.SetAsync(CurrentSessionKey, json);
            // Dropping the fallback copy after a secure write stops LoadAsync from later returning
            // an older identity from Preferences.
            Preferences.Remove(CurrentSessionFallbackKey);
        }
        catch
        {
            // On this path the identity JSON is stored in Preferences without encryption.
            Preferences.Set(CurrentSessionFallbackKey, json);
        }

        Preferences.Set("current_session_id", identity.SessionId.ToString("D"));
        Preferences.Set("current_participant_id", identity.ParticipantId.ToString("D"));
    }

    public async Task<SessionIdentity?> LoadAsync()
    {
        string? json;
        try
        {
            json = await SecureStorage.GetAsync(CurrentSessionKey);
        }
        catch
        {
            json = Preferences.Get(CurrentSessionFallbackKey, null);
        }

        // This also covers secure storage reading fine but holding nothing, as happens after
        // SaveAsync fell back.
        if (string.IsNullOrWhiteSpace(json))
        {
            json = Preferences.Get(CurrentSessionFallbackKey, null);
        }

        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        // Malformed stored JSON makes Deserialize throw JsonException. This is not caught here.
        return JsonSerializer.Deserialize<SessionIdentity>(json);
    }

    public async Task ClearAsync()
    {
        try
        {
            SecureStorage.Remove(CurrentSessionKey);
        }
        catch
        {
        }

        Preferences.Remove(CurrentSessionFallbackKey);
        Preferences.Remove("current_session_id");
        Preferences.Remove("current_participant_id");
        // No awaited work remains; the await only completes an already finished task.
        await Task.CompletedTask;
    }
}
