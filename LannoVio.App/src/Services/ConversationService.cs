/*
 * Runs translated conversation sessions on one device: starting, joining, listing and ending
 * sessions, recording spoken utterances and reading them back. Recording captures speech,
 * translates it through English, encrypts the source, English and target texts with AES-GCM under
 * a per-device data key, and stores them alongside audit log rows. Reading rebuilds the same
 * associated data and decrypts those fields. The data key is created when a session starts, stored
 * only in wrapped form, and its unwrapped bytes are kept in a one-entry cache. Speaking turns are
 * tracked per session in memory under their own lock, apart from the database. Each public method
 * that touches the database first awaits the app initializer, then uses the first tenant row and
 * that tenant's most recently seen device.
 */
using LannoVio.Core.Domain;
using LannoVio.Core.Security;
using LannoVio.Core.Services;
using LannoVio.Data;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LannoVio.App.Services;

public sealed class ConversationService
{
    /// <summary>
    /// Tag length used both to size tag buffers and to construct AesGcm, so encryption and
    /// decryption agree on it.
    /// </summary>
    private const int GcmTagSizeInBytes = 16;
    private readonly AppInitializer _init;
    private readonly AppDbContext _db;
    private readonly ICryptoService _crypto;
    private readonly ISpeechToTextService _stt;
    private readonly ITranslateService _translate;
    private readonly ITextToSpeechService _tts;
    private readonly IClock _clock;
    /// <summary>
    /// Guards _dekCache only; turn state has its own lock, so key lookups and turn checks never
    /// block each other.
    /// </summary>
    private readonly object _dekCacheSync = new();
    private readonly object _turnSync = new();
    /// <summary>
    /// Maps a session to the role that holds its speaking turn. A missing entry means the turn is
    /// free. Lives only in this instance and is not stored.
    /// </summary>
    private readonly Dictionary<Guid, ParticipantRole> _activeSpeakerBySession = new();
    /// <summary>
    /// Holds at most one unwrapped key, tagged with its tenant and device. A lookup for another
    /// pair replaces it.
    /// </summary>
    private (Guid TenantId, Guid DeviceId, byte[] Dek)? _dekCache;

    public ConversationService(
        AppInitializer init,
        AppDbContext db,
        ICryptoService crypto,
        ISpeechToTextService stt,
        ITranslateService translate,
        ITextToSpeechService tts,
        IClock clock)
    {
        _init = init;
        _db = db;
        _crypto = crypto;
        _stt = stt;
        _translate = translate;
        _tts = tts;
        _clock = clock;
    }

    /// <summary>
    /// Raised by JoinSessionAsync only after the join audit row has been saved.
    /// </summary>
    public event EventHandler<SessionJoinedEvent>? SessionJoined;

    public async Task<(Session Session, Conversation Conversation)> StartSessionAsync(CancellationToken ct)
    {
        await _init.EnsureInitializedAsync(ct);

        // FirstAsync throws if no tenant row exists.
        var tenant = await _db.Tenants.AsNoTracking().FirstAsync(ct);
        var device = await GetLatestDeviceAsync(tenant.TenantId, ct);

        var session = new Session
        {
            TenantId = tenant.TenantId,
            DeviceId = device.DeviceId,
            SessionCode = ShortCode(),
            IsActive = true,
            StartedUtc = _clock.UtcNow
        };

        // The conversation copies session.SessionId before anything is saved, so it takes whatever
        // value the Session object holds at this point.
        var convo = new Conversation
        {
            TenantId = tenant.TenantId,
            SessionId = session.SessionId,
            Title = "Encounter",
            CreatedUtc = _clock.UtcNow,
            UpdatedUtc = _clock.UtcNow
        };

        // The session, its conversation and the audit row are written together by the single
        // SaveChangesAsync below.
        session.Conversations.Add(convo);
        _db.Sessions.Add(session);
        _db.Conversations.Add(convo);

        _db.AuditLogs.Add(new AuditLog
        {
            TenantId = tenant.TenantId,
            DeviceId = device.DeviceId,
            SessionId = session.SessionId,
            EventType = AuditEventType.SessionStarted,
            Summary = $"Session started ({session.SessionCode})",
            CreatedUtc = _clock.UtcNow
        });

        await _db.SaveChangesAsync(ct);
        // Runs after the session is saved and performs its own save. If key creation fails, the
        // session is already stored.
        await EnsureDeviceDekAsync(tenant.TenantId, device.DeviceId, ct);
        return (session, convo);
    }

    public async Task EndSessionAsync(Guid sessionId, CancellationToken ct)
    {
        await _init.EnsureInitializedAsync(ct);

        // A tracked query, so the changes below are saved. FirstAsync throws for an unknown id.
        // Calling this twice overwrites EndedUtc.
        var session = await _db.Sessions.FirstAsync(s => s.SessionId == sessionId, ct);
        session.IsActive = false;
        session.EndedUtc = _clock.UtcNow;

        var tenantId = session.TenantId;

        // This audit row has no DeviceId, unlike the other session events.
        _db.AuditLogs.Add(new AuditLog
        {
            TenantId = tenantId,
            SessionId = sessionId,
            EventType = AuditEventType.SessionEnded,
            Summary = "Session ended",
            CreatedUtc = _clock.UtcNow
        });

        await _db.SaveChangesAsync(ct);
    }

    public async Task<List<SessionSummaryRow>> GetStoredSessionsAsync(CancellationToken ct)
    {
        await _init.EnsureInitializedAsync(ct);

        // All sessions are loaded and then sorted in memory, newest first.
        var sessions = await _db.Sessions.AsNoTracking().ToListAsync(ct);
        if (sessions.Count == 0)
        {
            return [];
        }

        sessions = sessions.OrderByDescending(s => s.StartedUtc).ToList();

        var sessionIds = sessions.Select(s => s.SessionId).ToList();

        var conversations = await _db.Conversations
            .AsNoTracking()
            .Where(c => sessionIds.Contains(c.SessionId))
            .ToListAsync(ct);

        // Sorting by creation time before grouping makes g.First() below the earliest conversation
        // of each session, because GroupBy keeps source order.
        conversations = conversations.OrderBy(c => c.CreatedUtc).ToList();

        var conversationIds = conversations.Select(c => c.ConversationId).ToList();

        // Counts exclude soft-deleted utterances. A conversation with no live utterances has no
        // entry here.
        var utCounts = await _db.Utterances
            .AsNoTracking()
            .Where(u => conversationIds.Contains(u.ConversationId) && !u.IsDeleted)
            .GroupBy(u => u.ConversationId)
            .Select(g => new { ConversationId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.ConversationId, x => x.Count, ct);

        var firstConvoBySession = conversations
            .GroupBy(c => c.SessionId)
            .ToDictionary(g => g.Key, g => g.First());

        var rows = new List<SessionSummaryRow>();
        foreach (var session in sessions)
        {
            // Sessions without any conversation are left out of the result.
            if (!firstConvoBySession.TryGetValue(session.SessionId, out var convo))
            {
                continue;
            }

            // When the conversation has no entry, TryGetValue leaves count at 0.
            utCounts.TryGetValue(convo.ConversationId, out var count);
            rows.Add(new SessionSummaryRow(
                session.SessionId,
                convo.ConversationId,
                session.SessionCode,
                session.IsActive,
                session.StartedUtc,
                session.EndedUtc,
                count));
        }

        return rows;
    }

    public async Task<(Session Session, Conversation Conversation)> GetSessionWithConversationAsync(
        Guid sessionId,
        CancellationToken ct)
    {
        await _init.EnsureInitializedAsync(ct);

        // FirstAsync throws for an unknown session. A session with no conversation throws the
        // InvalidOperationException below.
        var session = await _db.Sessions.AsNoTracking().FirstAsync(s => s.SessionId == sessionId, ct);
        var convos = await _db.Conversations.AsNoTracking().Where(c => c.SessionId == sessionId).ToListAsync(ct);
        var conversation = convos.OrderBy(c => c.CreatedUtc).FirstOrDefault()
            ?? throw new InvalidOperationException("No conversation found for session.");

        return (session, conversation);
    }

    public async Task<(Session Session, Conversation Conversation)> JoinSessionAsync(string sessionCode, CancellationToken ct)
    {
        await _init.EnsureInitializedAsync(ct);

        // Normalizes the input so it matches the uppercase generated codes. For example, " ab3k9z
        // " becomes "AB3K9Z". Null becomes empty and is rejected below.
        var code = (sessionCode ?? string.Empty).Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(code))
        {
            throw new InvalidOperationException("Session ID is required.");
        }

        var sessionMatches = await _db.Sessions
            .AsNoTracking()
            .Where(s => s.SessionCode == code)
            .ToListAsync(ct);
        // Codes are not checked for uniqueness when created, so if several sessions share a code,
        // the most recently started one wins.
        var session = sessionMatches
            .OrderByDescending(s => s.StartedUtc)
            .FirstOrDefault();

        if (session is null)
        {
            throw new InvalidOperationException($"Session '{code}' was not found on this device.");
        }

        if (!session.IsActive)
        {
            throw new InvalidOperationException($"Session '{code}' is no longer active.");
        }

        var convos = await _db.Conversations
            .AsNoTracking()
            .Where(c => c.SessionId == session.SessionId)
            .ToListAsync(ct);
        var firstConversation = convos
            .OrderBy(c => c.CreatedUtc)
            .FirstOrDefault()
            ?? throw new InvalidOperationException("No conversation found for session.");

        var tenant = await _db.Tenants.AsNoTracking().FirstAsync(ct);
        var device = await GetLatestDeviceAsync(tenant.TenantId, ct);
        // Trim covers an empty Platform or Model. For example, Platform "Android" with an empty
        // Model gives "Android".
        var joinedBy = $"{device.Platform} {device.Model}".Trim();

        _db.AuditLogs.Add(new AuditLog
        {
            TenantId = tenant.TenantId,
            DeviceId = device.DeviceId,
            SessionId = session.SessionId,
            ConversationId = firstConversation.ConversationId,
            EventType = AuditEventType.SessionJoined,
            Summary = $"Session joined ({session.SessionCode})",
            DetailsJson = JsonSerializer.Serialize(new { JoinedBy = joinedBy }),
            CreatedUtc = _clock.UtcNow
        });

        await _db.SaveChangesAsync(ct);

        // Invoked synchronously on the caller's thread after the save, so handlers see the join
        // already recorded.
        SessionJoined?.Invoke(this, new SessionJoinedEvent(session.SessionId, session.SessionCode, joinedBy));

        return (session, firstConversation);
    }

    public ParticipantRole? GetActiveSpeaker(Guid sessionId)
    {
        lock (_turnSync)
        {
            return _activeSpeakerBySession.TryGetValue(sessionId, out var speaker)
                ? speaker
                : null;
        }
    }

    /// <summary>
    /// Claims a free turn for role. A holder asking again gets true, which makes the call
    /// re-entrant. Any other role gets false, with the holder in activeSpeaker. For example, if A
    /// holds the turn, a call for B returns false and activeSpeaker is A.
    /// </summary>
    public bool TryAcquireSpeakTurn(Guid sessionId, ParticipantRole role, out ParticipantRole? activeSpeaker)
    {
        lock (_turnSync)
        {
            if (!_activeSpeakerBySession.TryGetValue(sessionId, out var owner))
            {
                _activeSpeakerBySession[sessionId] = role;
                activeSpeaker = role;
                return true;
            }

            activeSpeaker = owner;
            return owner == role;
        }
    }

    public void ReleaseSpeakTurn(Guid sessionId, ParticipantRole role)
    {
        lock (_turnSync)
        {
            // Only the current holder can free the turn. A release for another role, or for a
            // session with no holder, does nothing.
            if (_activeSpeakerBySession.TryGetValue(sessionId, out var owner) && owner == role)
            {
                _activeSpeakerBySession.Remove(sessionId);
            }
        }
    }

    public async Task<List<(Utterance Row, string Text, string? TranslatedText, string? SourceText)>> GetUtterancesAsync(Guid conversationId, CancellationToken ct)
    {
        await _init.EnsureInitializedAsync(ct);

        var rows = await _db.Utterances
            .AsNoTracking()
            .Where(u => u.ConversationId == conversationId && !u.IsDeleted)
            .ToListAsync(ct);

        if (rows.Count == 0)
        {
            return [];
        }

        // Ordered by spoken time in memory, oldest first.
        rows = rows.OrderBy(u => u.SpokeUtc).ToList();

        var tenant = await _db.Tenants.AsNoTracking().FirstAsync(ct);
        var device = await GetLatestDeviceAsync(tenant.TenantId, ct);
        // GetDeviceDekAsync throws if no active key exists for the latest device. Rows decrypt
        // only if they were written under that same key.
        var dek = await GetDeviceDekAsync(tenant.TenantId, device.DeviceId, ct);

        var result = new List<(Utterance Row, string Text, string? TranslatedText, string? SourceText)>(rows.Count);

        foreach (var u in rows)
        {
            // The canonical English text is always present. Decrypt throws if the key, nonce, tag,
            // ciphertext or any field feeding the associated data differs from when it was stored.
            var text = DecryptWithDek(dek,
                new EncryptedBlob(u.CipherText, u.Nonce, u.Tag),
                AssociatedDataFor(u),
                "canon");

            string? translated = null;
            // The translated and source fields are decrypted only when all three of their parts
            // are stored. Otherwise they come back null.
            if (u.TranslatedCipherText is not null && u.TranslatedNonce is not null && u.TranslatedTag is not null)
            {
                translated = DecryptWithDek(dek,
                    new EncryptedBlob(u.TranslatedCipherText, u.TranslatedNonce, u.TranslatedTag),
                    AssociatedDataFor(u),
                    "tran");
            }

            string? sourceText = null;
            if (u.SourceCipherText is not null && u.SourceNonce is not null && u.SourceTag is not null)
            {
                sourceText = DecryptWithDek(dek,
                    new EncryptedBlob(u.SourceCipherText, u.SourceNonce, u.SourceTag),
                    AssociatedDataFor(u),
                    "src");
            }

            result.Add((u, text, translated, sourceText));
        }

        return result;
    }

    public async Task SpeakAndRecordAsync(
        Guid conversationId,
        ParticipantRole role,
        string speechLocale,
        string fromLang,
        string toLang,
        string targetSpeechLocale,
        bool speakOutLoud,
        CancellationToken ct)
    {
        await _init.EnsureInitializedAsync(ct);

        // The conversation must exist and its session must be active. Otherwise nothing is
        // recorded.
        var conversation = await _db.Conversations.AsNoTracking().FirstOrDefaultAsync(c => c.ConversationId == conversationId, ct)
            ?? throw new InvalidOperationException("Conversation not found.");

        var session = await _db.Sessions.AsNoTracking().FirstOrDefaultAsync(s => s.SessionId == conversation.SessionId, ct);

        if (session is null || !session.IsActive)
        {
            throw new InvalidOperationException("Session is not active. Start a new session to continue.");
        }

        var tenant = await _db.Tenants.AsNoTracking().FirstAsync(ct);
        var device = await GetLatestDeviceAsync(tenant.TenantId, ct);
        var dek = await GetDeviceDekAsync(tenant.TenantId, device.DeviceId, ct);

        _db.AuditLogs.Add(new AuditLog
        {
            TenantId = tenant.TenantId,
            DeviceId = device.DeviceId,
            SessionId = session.SessionId,
            ConversationId = conversationId,
            EventType = AuditEventType.MicCaptureStarted,
            Summary = $"{role} microphone capture started",
            CreatedUtc = _clock.UtcNow
        });

        // Saved before recognition starts, so the capture start stays logged even if recognition
        // throws or finds no speech.
        await _db.SaveChangesAsync(ct);

        var sttResult = await _stt.RecognizeOnceAsync(speechLocale, ct);
        var sourceText = sttResult.Text.Trim();
        // An empty or whitespace-only result throws after the start row is saved, so no completed
        // row is written.
        if (string.IsNullOrWhiteSpace(sourceText))
        {
            throw new InvalidOperationException("No speech was captured. Please try again.");
        }

        _db.AuditLogs.Add(new AuditLog
        {
            TenantId = tenant.TenantId,
            DeviceId = device.DeviceId,
            SessionId = session.SessionId,
            ConversationId = conversationId,
            EventType = AuditEventType.MicCaptureCompleted,
            Summary = $"{role} microphone capture completed",
            CreatedUtc = _clock.UtcNow
        });

        await _db.SaveChangesAsync(ct);

        // English is the pivot language. With fromLang "es" and toLang "fr", the flow is es→en,
        // then en→fr. With fromLang "en", the first call is skipped. With toLang "en", the
        // translated text equals the canonical text. The comparisons ignore case.
        var canonicalText = fromLang.Equals("en", StringComparison.OrdinalIgnoreCase)
            ? sourceText
            : (await _translate.TranslateAsync(sourceText, fromLang, "en", ct)).TranslatedText;

        var translatedText = toLang.Equals("en", StringComparison.OrdinalIgnoreCase)
            ? canonicalText
            : (await _translate.TranslateAsync(canonicalText, "en", toLang, ct)).TranslatedText;

        // This row is only staged here. It is saved together with the utterance below.
        _db.AuditLogs.Add(new AuditLog
        {
            TenantId = tenant.TenantId,
            DeviceId = device.DeviceId,
            SessionId = session.SessionId,
            ConversationId = conversationId,
            EventType = AuditEventType.UtteranceTranslated,
            Summary = $"{role} utterance translated {fromLang} -> en -> {toLang}",
            CreatedUtc = _clock.UtcNow
        });

        var utter = new Utterance
        {
            TenantId = tenant.TenantId,
            ConversationId = conversationId,
            SpeakerRole = role,
            SpeechLocale = speechLocale,
            SourceLang = fromLang,
            TargetLang = toLang,
            Confidence = sttResult.Confidence,
            SpeechEngine = _stt.GetType().Name,
            TranslateEngine = _translate.GetType().Name,
            SpokeUtc = _clock.UtcNow,
            CreatedUtc = _clock.UtcNow,
            UpdatedUtc = _clock.UtcNow
        };

        // Built from the unsaved object's fields, so the stored values must equal these for
        // GetUtterancesAsync to rebuild the same bytes.
        var aad = AssociatedDataFor(utter);

        // All three fields share the key and the base associated data. Each field adds its own
        // purpose suffix and gets a fresh nonce, so a ciphertext copied into another field fails
        // to decrypt.
        var cipher = EncryptWithDek(dek, Encoding.UTF8.GetBytes(canonicalText), aad, "canon");
        utter.CipherText = cipher.CipherText;
        utter.Nonce = cipher.Nonce;
        utter.Tag = cipher.Tag;

        var sourceCipher = EncryptWithDek(dek, Encoding.UTF8.GetBytes(sourceText), aad, "src");
        utter.SourceCipherText = sourceCipher.CipherText;
        utter.SourceNonce = sourceCipher.Nonce;
        utter.SourceTag = sourceCipher.Tag;

        var trCipher = EncryptWithDek(dek, Encoding.UTF8.GetBytes(translatedText), aad, "tran");
        utter.TranslatedCipherText = trCipher.CipherText;
        utter.TranslatedNonce = trCipher.Nonce;
        utter.TranslatedTag = trCipher.Tag;

        _db.Utterances.Add(utter);

        // The UtteranceCreated row carries no SessionId.
        _db.AuditLogs.Add(new AuditLog
        {
            TenantId = tenant.TenantId,
            DeviceId = device.DeviceId,
            ConversationId = conversationId,
            UtteranceId = utter.UtteranceId,
            EventType = AuditEventType.UtteranceCreated,
            Summary = $"Utterance created ({role})",
            CreatedUtc = _clock.UtcNow
        });

        // The utterance and its translated and created audit rows are saved in one call.
        await _db.SaveChangesAsync(ct);

        // Without playback, the method ends here with the utterance already stored.
        if (!speakOutLoud)
        {
            return;
        }

        _db.AuditLogs.Add(new AuditLog
        {
            TenantId = tenant.TenantId,
            DeviceId = device.DeviceId,
            SessionId = session.SessionId,
            ConversationId = conversationId,
            UtteranceId = utter.UtteranceId,
            EventType = AuditEventType.PlaybackStarted,
            Summary = $"{role} playback started",
            CreatedUtc = _clock.UtcNow
        });

        await _db.SaveChangesAsync(ct);

        // Speaks the target-language text. The completed row is written only if SpeakAsync returns
        // without throwing.
        await _tts.SpeakAsync(translatedText, targetSpeechLocale, ct);

        _db.AuditLogs.Add(new AuditLog
        {
            TenantId = tenant.TenantId,
            DeviceId = device.DeviceId,
            SessionId = session.SessionId,
            ConversationId = conversationId,
            UtteranceId = utter.UtteranceId,
            EventType = AuditEventType.PlaybackCompleted,
            Summary = $"{role} playback completed",
            CreatedUtc = _clock.UtcNow
        });

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Returns six characters from a 32-symbol alphabet. Because 256 is a multiple of 32, each
    /// random byte maps evenly onto the alphabet. For example, byte 200 gives 200 % 32 = 8, which
    /// is 'J'.
    /// </summary>
    private static string ShortCode()
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        Span<byte> bytes = stackalloc byte[6];
        RandomNumberGenerator.Fill(bytes);
        var sb = new StringBuilder(6);
        foreach (var b in bytes)
        {
            sb.Append(alphabet[b % alphabet.Length]);
        }

        return sb.ToString();
    }

    private async Task EnsureDeviceDekAsync(Guid tenantId, Guid deviceId, CancellationToken ct)
    {
        // A tracked query for the active data key of this tenant and device.
        var existing = await _db.DeviceKeys.FirstOrDefaultAsync(
            k => k.TenantId == tenantId
                 && k.DeviceId == deviceId
                 && k.KeyPurpose == "DataEncryptionKey"
                 && k.IsActive,
            ct);

        // When a key already exists, the cache is left as it is. GetDeviceDekAsync loads the key
        // on demand.
        if (existing is not null)
        {
            return;
        }

        // Creates 32 random bytes, which makes an AES-256 key. Only the wrapped form from the
        // crypto service is stored.
        var rawDek = RandomNumberGenerator.GetBytes(32);
        var wrapped = await _crypto.WrapKeyAsync(rawDek, ct);

        _db.DeviceKeys.Add(new DeviceKeyMaterial
        {
            TenantId = tenantId,
            DeviceId = deviceId,
            KeyPurpose = "DataEncryptionKey",
            KeyVersion = 1,
            WrappedKey = wrapped.CipherText,
            WrapNonce = wrapped.Nonce,
            WrapTag = wrapped.Tag,
            IsActive = true,
            CreatedUtc = _clock.UtcNow
        });

        _db.AuditLogs.Add(new AuditLog
        {
            TenantId = tenantId,
            DeviceId = deviceId,
            EventType = AuditEventType.KeyRotated,
            Summary = "Device DEK created",
            CreatedUtc = _clock.UtcNow
        });

        await _db.SaveChangesAsync(ct);

        // The raw key is cached only after the save succeeds, so the cache never holds a key that
        // was not persisted.
        lock (_dekCacheSync)
        {
            _dekCache = (tenantId, deviceId, rawDek);
        }
    }

    /// <summary>
    /// Returns the cached key when tenant and device match. Otherwise it loads the active row,
    /// unwraps it and caches the result. The lock is not held across the awaits, so two concurrent
    /// misses may both unwrap and the last write wins.
    /// </summary>
    private async Task<byte[]> GetDeviceDekAsync(Guid tenantId, Guid deviceId, CancellationToken ct)
    {
        lock (_dekCacheSync)
        {
            if (_dekCache is { } cached
                && cached.TenantId == tenantId
                && cached.DeviceId == deviceId)
            {
                return cached.Dek;
            }
        }

        // FirstAsync throws when no active key exists. The key is created only by
        // EnsureDeviceDekAsync during StartSessionAsync.
        var key = await _db.DeviceKeys.AsNoTracking().FirstAsync(
            k => k.TenantId == tenantId
                 && k.DeviceId == deviceId
                 && k.KeyPurpose == "DataEncryptionKey"
                 && k.IsActive,
            ct);

        var wrapped = new EncryptedBlob(key.WrappedKey, key.WrapNonce, key.WrapTag);
        var raw = await _crypto.UnwrapKeyAsync(wrapped, ct);

        lock (_dekCacheSync)
        {
            _dekCache = (tenantId, deviceId, raw);
        }

        return raw;
    }

    private static byte[] AssociatedDataFor(Utterance u)
    {
        // Joins tenant, conversation and utterance ids in "N" format (32 hex digits, no hyphens)
        // with role and languages, separated by '|'. Changing any of these fields on a stored row
        // makes its decryption fail.
        return Encoding.UTF8.GetBytes($"{u.TenantId:N}|{u.ConversationId:N}|{u.UtteranceId:N}|{u.SpeakerRole}|{u.SourceLang}|{u.TargetLang}");
    }

    private static EncryptedBlob EncryptWithDek(byte[] dek, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> aad, string purpose)
    {
        // Uses a fresh random 12-byte nonce on each call. The ciphertext has the same length as
        // the plaintext.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[GcmTagSizeInBytes];
        var cipher = new byte[plaintext.Length];

        using var gcm = new AesGcm(dek, GcmTagSizeInBytes);
        // Appends "|" plus the purpose to the associated data. For example, "canon" adds "|canon".
        // Decryption must pass the same purpose.
        var aadWithPurpose = Combine(aad, Encoding.UTF8.GetBytes("|" + purpose));
        gcm.Encrypt(nonce, plaintext, cipher, tag, aadWithPurpose);

        return new EncryptedBlob(cipher, nonce, tag);
    }

    private static string DecryptWithDek(byte[] dek, EncryptedBlob blob, ReadOnlySpan<byte> aad, string purpose)
    {
        var plain = new byte[blob.CipherText.Length];

        using var gcm = new AesGcm(dek, GcmTagSizeInBytes);
        var aadWithPurpose = Combine(aad, Encoding.UTF8.GetBytes("|" + purpose));
        // Throws a CryptographicException when authentication fails, so no text is returned for
        // altered data.
        gcm.Decrypt(blob.Nonce, blob.CipherText, blob.Tag, plain, aadWithPurpose);

        return Encoding.UTF8.GetString(plain);
    }

    private static byte[] Combine(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        // Concatenates a then b. For example, 3 bytes followed by 2 bytes gives a 5-byte array.
        var result = new byte[a.Length + b.Length];
        a.CopyTo(result);
        b.CopyTo(result.AsSpan(a.Length));
        return result;
    }

    private async Task<LannoVio.Core.Domain.Device> GetLatestDeviceAsync(Guid tenantId, CancellationToken ct)
    {
        // Loads all of the tenant's devices and picks the one with the latest LastSeenUtc in
        // memory. Throws when the tenant has no device.
        var devices = await _db.Devices
            .AsNoTracking()
            .Where(d => d.TenantId == tenantId)
            .ToListAsync(ct);

        return devices
            .OrderByDescending(d => d.LastSeenUtc)
            .FirstOrDefault()
            ?? throw new InvalidOperationException("No device record found for tenant.");
    }
}
