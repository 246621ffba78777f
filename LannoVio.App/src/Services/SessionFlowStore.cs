/*
 * Keeps per-session, per-participant setup state (mode, language lock, both languages and the
 * local display name) as one JSON list under a single Preferences key. Every public method reloads
 * the whole list from Preferences, so there is no in-memory copy and separate instances see the
 * same data. Each save method starts from Load, which returns a stored record or a fresh default.
 * It applies its changes with a record with-expression and stamps UpdatedUtc. Save then replaces
 * or appends the record by session and participant and keeps at most the 500 newest records.
 * Separate boolean keys track whether a first translation was sent.
 */
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using System.Text.Json;

namespace LannoVio.App.Services;

public sealed class SessionFlowStore
{
    /// <summary>
    /// This key holds the whole list, and the stored JSON must deserialize as a list of
    /// SessionFlowState.
    /// </summary>
    private const string SessionFlowKey = "session_flow_v2";

    public SessionFlowState Load(Guid sessionId, Guid participantId, SessionMode fallbackMode)
    {
        var all = LoadAll();
        // A missing record yields an unsaved default with empty languages and the caller's
        // fallback mode; nothing is written here.
        return all.FirstOrDefault(x => x.SessionId == sessionId && x.ParticipantId == participantId)
               ?? new SessionFlowState(
                   SessionId: sessionId,
                   ParticipantId: participantId,
                   Mode: fallbackMode,
                   LanguageLocked: false,
                   ProviderLanguage: string.Empty,
                   PatientLanguage: string.Empty,
                   LocalDisplayName: string.Empty,
                   UpdatedUtc: DateTimeOffset.UtcNow);
    }

    public bool TryLoadExisting(Guid sessionId, Guid participantId, out SessionFlowState state)
    {
        var all = LoadAll();
        var existing = all.FirstOrDefault(x => x.SessionId == sessionId && x.ParticipantId == participantId);
        if (existing is null)
        {
            // The default mode here is SharedDevice, unlike Load, which takes the mode from its
            // caller.
            state = new SessionFlowState(
                SessionId: sessionId,
                ParticipantId: participantId,
                Mode: SessionMode.SharedDevice,
                LanguageLocked: false,
                ProviderLanguage: string.Empty,
                PatientLanguage: string.Empty,
                LocalDisplayName: string.Empty,
                UpdatedUtc: DateTimeOffset.UtcNow);

            return false;
        }

        state = existing;
        return true;
    }

    public void UpsertMode(Guid sessionId, Guid participantId, SessionMode mode)
    {
        // Passing mode as the fallback means a new record starts in the requested mode, while an
        // existing record keeps its languages and lock.
        var state = Load(sessionId, participantId, mode) with
        {
            Mode = mode,
            UpdatedUtc = DateTimeOffset.UtcNow
        };

        Save(state);
    }

    public void SaveSharedLanguageLock(
        Guid sessionId,
        Guid participantId,
        string providerLanguage,
        string patientLanguage,
        string providerName)
    {
        var state = Load(sessionId, participantId, SessionMode.SharedDevice);

        // Blank inputs become en, es and Provider; non-blank inputs are trimmed.
        Save(state with
        {
            Mode = SessionMode.SharedDevice,
            LanguageLocked = true,
            ProviderLanguage = string.IsNullOrWhiteSpace(providerLanguage) ? "en" : providerLanguage.Trim(),
            PatientLanguage = string.IsNullOrWhiteSpace(patientLanguage) ? "es" : patientLanguage.Trim(),
            LocalDisplayName = string.IsNullOrWhiteSpace(providerName) ? "Provider" : providerName.Trim(),
            UpdatedUtc = DateTimeOffset.UtcNow
        });
    }

    public void SavePartnerLanguage(
        Guid sessionId,
        Guid participantId,
        SessionRole myRole,
        string partnerLanguage)
    {
        var state = Load(sessionId, participantId, SessionMode.TwoDevice);
        var requested = string.IsNullOrWhiteSpace(partnerLanguage) ? "en" : partnerLanguage.Trim();

        // The partner holds the other role, so a Patient saving sets ProviderLanguage and a
        // Provider saving sets PatientLanguage. Mode and LanguageLocked are left as loaded, so a
        // new record gets TwoDevice mode but stays unlocked.
        Save(state with
        {
            ProviderLanguage = myRole == SessionRole.Patient ? requested : state.ProviderLanguage,
            PatientLanguage = myRole == SessionRole.Provider ? requested : state.PatientLanguage,
            UpdatedUtc = DateTimeOffset.UtcNow
        });
    }

    public void SaveTwoDeviceSetup(
        Guid sessionId,
        Guid participantId,
        SessionRole role,
        string ownLanguage,
        string ownDisplayName)
    {
        var state = Load(sessionId, participantId, SessionMode.TwoDevice);

        var normalizedOwnLanguage = string.IsNullOrWhiteSpace(ownLanguage) ? "en" : ownLanguage.Trim();
        var normalizedOwnDisplayName = string.IsNullOrWhiteSpace(ownDisplayName)
            ? (role == SessionRole.Provider ? "Provider" : "Patient")
            : ownDisplayName.Trim();

        Save(state with
        {
            Mode = SessionMode.TwoDevice,
            LanguageLocked = true,
            ProviderLanguage = role == SessionRole.Provider ? normalizedOwnLanguage : state.ProviderLanguage,
            PatientLanguage = role == SessionRole.Patient ? normalizedOwnLanguage : state.PatientLanguage,
            LocalDisplayName = normalizedOwnDisplayName,
            UpdatedUtc = DateTimeOffset.UtcNow
        });
    }

    private void Save(SessionFlowState state)
    {
        var all = LoadAll();

        // Matching on both ids keeps one record per session and participant.
        var index = all.FindIndex(x => x.SessionId == state.SessionId && x.ParticipantId == state.ParticipantId);
        if (index >= 0)
        {
            all[index] = state;
        }
        else
        {
            all.Add(state);
        }

        try
        {
            // The list is sorted oldest first so that TakeLast(500) drops the oldest records: with
            // 501 records, the one with the earliest UpdatedUtc is lost.
            var trimmed = all
                .OrderBy(x => x.UpdatedUtc)
                .TakeLast(500)
                .ToList();

            // Any serialization or storage failure here is dropped without notice.
            Preferences.Set(SessionFlowKey, JsonSerializer.Serialize(trimmed));
        }
        catch
        {
        }
    }

    private static List<SessionFlowState> LoadAll()
    {
        try
        {
            var json = Preferences.Get(SessionFlowKey, string.Empty);
            if (string.IsNullOrWhiteSpace(json))
            {
                return [];
            }

            // Unreadable or null JSON yields an empty list, so the next Save writes a list holding
            // only the state it saves.
            return JsonSerializer.Deserialize<List<SessionFlowState>>(json) ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// There is one boolean key per session and participant, outside the trimmed list, so these
    /// flags are never pruned.
    /// </summary>
    private static string FirstTranslationKey(Guid sessionId, Guid participantId)
        => $"first-translation-sent-{sessionId:D}-{participantId:D}";

    public bool HasSentFirstTranslation(Guid sessionId, Guid participantId)
    {
        try
        {
            // Returns false when the key is unset or when reading fails.
            return Preferences.Get(FirstTranslationKey(sessionId, participantId), false);
        }
        catch
        {
            return false;
        }
    }

    public void MarkFirstTranslationSent(Guid sessionId, Guid participantId)
    {
        try
        {
            Preferences.Set(FirstTranslationKey(sessionId, participantId), true);
        }
        catch
        {
        }
    }
}
