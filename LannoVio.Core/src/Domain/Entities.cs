/*
 * Defines the stored records for tenants, devices, users, language preferences, policies,
 * sessions, conversations, utterances, audit entries and device keys, with keys and string length
 * limits marked by data annotations. Every record except Tenant carries a TenantId, and Tenant
 * gathers its devices, users and policies in collections. Sessions hold conversations and
 * conversations hold utterances, each also linked by a plain Guid id. Utterance text is kept only
 * as encrypted byte triples, and each device's data key is kept in wrapped form.
 */
using System.ComponentModel.DataAnnotations;

namespace LannoVio.Core.Domain;

public sealed class Tenant
{
    [Key]
    public Guid TenantId { get; set; } = Guid.NewGuid();

    [MaxLength(120)]
    public string Name { get; set; } = "Default";

    [MaxLength(64)]
    public string? ExternalRef { get; set; }

    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Both stamps take the construction time; nothing in these classes refreshes UpdatedUtc, so a
    /// caller changing a record must set it.
    /// </summary>
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;

    public ICollection<Device> Devices { get; set; } = new List<Device>();
    public ICollection<UserProfile> Users { get; set; } = new List<UserProfile>();
    public ICollection<PolicyProfile> Policies { get; set; } = new List<PolicyProfile>();
}

public sealed class Device
{
    [Key]
    public Guid DeviceId { get; set; } = Guid.NewGuid();

    public Guid TenantId { get; set; }
    /// <summary>
    /// The null! only silences the nullable warning: the property is null on a fresh instance until
    /// assigned, so TenantId is the link to rely on.
    /// </summary>
    public Tenant Tenant { get; set; } = null!;

    [MaxLength(80)]
    public string Platform { get; set; } = "";

    [MaxLength(120)]
    public string Model { get; set; } = "";

    [MaxLength(120)]
    public string FriendlyName { get; set; } = "";

    [MaxLength(80)]
    public string AppVersion { get; set; } = "";

    [MaxLength(80)]
    public string OsVersion { get; set; } = "";

    public DateTimeOffset FirstSeenUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastSeenUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Holds this device's key records; rotated or inactive keys can sit beside the current one.
    /// </summary>
    public ICollection<DeviceKeyMaterial> Keys { get; set; } = new List<DeviceKeyMaterial>();
}

public sealed class UserProfile
{
    [Key]
    public Guid UserId { get; set; } = Guid.NewGuid();

    public Guid TenantId { get; set; }
    public Tenant Tenant { get; set; } = null!;

    [MaxLength(120)]
    public string DisplayName { get; set; } = "";

    [MaxLength(120)]
    public string? Email { get; set; }

    [MaxLength(64)]
    public string? ExternalRef { get; set; }

    public bool IsActive { get; set; } = true;
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;

    public ICollection<LanguagePreference> LanguagePreferences { get; set; } = new List<LanguagePreference>();
}

public sealed class LanguagePreference
{
    [Key]
    public Guid LanguagePreferenceId { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Has a TenantId but no Tenant navigation, unlike Device and UserProfile.
    /// </summary>
    public Guid TenantId { get; set; }

    /// <summary>
    /// A null UserId leaves the preference tied to no user, so it applies to a role only.
    /// </summary>
    public Guid? UserId { get; set; }
    public UserProfile? User { get; set; }

    public ParticipantRole Role { get; set; } = ParticipantRole.Patient;

    /// <summary>
    /// A region-qualified locale such as "en-US" drives speech, while TranslateLanguage holds a
    /// bare language code such as "en"; Utterance keeps the same split.
    /// </summary>
    [MaxLength(32)]
    public string SpeechLocale { get; set; } = "en-US";

    [MaxLength(32)]
    public string TranslateLanguage { get; set; } = "en";

    /// <summary>
    /// When true, <see cref="SpeechLocale"/> is detected automatically from the audio
    /// instead of used as a fixed input hint.
    /// </summary>
    public bool AutoDetectSpeechLocale { get; set; }

    /// <summary>
    /// When true, <see cref="TranslateLanguage"/> is determined automatically instead of
    /// used as a fixed target.
    /// </summary>
    public bool AutoDetectTranslateLanguage { get; set; }

    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class PolicyProfile
{
    [Key]
    public Guid PolicyProfileId { get; set; } = Guid.NewGuid();

    public Guid TenantId { get; set; }
    public Tenant Tenant { get; set; } = null!;

    public AppMode AppMode { get; set; } = AppMode.SharedKiosk;

    /// <summary>
    /// Has no initializer, so a new policy gets the first enum member, EncryptedLocalOnly.
    /// </summary>
    public TranscriptStorageMode StorageMode { get; set; }

    /// <summary>
    /// The unit is seconds, so the default 60 means one minute; like RetentionDays and
    /// MaxUtteranceChars, no range is enforced here.
    /// </summary>
    public int AutoLockSeconds { get; set; } = 60;

    public int RetentionDays { get; set; } = 7;

    public bool RequireDeviceBiometricsToOpen { get; set; }

    public bool AllowTranscriptExport { get; set; } = true;

    public bool AllowTranscriptEdit { get; set; }

    public bool StoreRawAudio { get; set; }

    public int MaxUtteranceChars { get; set; } = 2000;

    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class Session
{
    [Key]
    public Guid SessionId { get; set; } = Guid.NewGuid();

    [MaxLength(64)]
    public string SessionCode { get; set; } = "";

    public Guid TenantId { get; set; }
    /// <summary>
    /// Links by scalar ids only, with no navigation properties to Tenant or Device.
    /// </summary>
    public Guid DeviceId { get; set; }

    public Guid? StartedByUserId { get; set; }
    public Guid? EndedByUserId { get; set; }

    /// <summary>
    /// A new session starts active with no EndedUtc; nothing here ties the two together, so each is
    /// set separately.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public DateTimeOffset StartedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? EndedUtc { get; set; }

    public ICollection<Conversation> Conversations { get; set; } = new List<Conversation>();
}

public sealed class Conversation
{
    [Key]
    public Guid ConversationId { get; set; } = Guid.NewGuid();

    public Guid TenantId { get; set; }
    public Guid SessionId { get; set; }

    [MaxLength(120)]
    public string Title { get; set; } = "Conversation";

    [MaxLength(64)]
    public string? EncounterRef { get; set; }

    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;

    public ICollection<Utterance> Utterances { get; set; } = new List<Utterance>();
}

public sealed class Utterance
{
    [Key]
    public Guid UtteranceId { get; set; } = Guid.NewGuid();

    public Guid TenantId { get; set; }
    public Guid ConversationId { get; set; }

    /// <summary>
    /// Has no initializer, so it defaults to Provider, unlike LanguagePreference.Role, which
    /// defaults to Patient.
    /// </summary>
    public ParticipantRole SpeakerRole { get; set; }

    [MaxLength(32)]
    public string SpeechLocale { get; set; } = "en-US";

    [MaxLength(32)]
    public string SourceLang { get; set; } = "en";

    [MaxLength(32)]
    public string TargetLang { get; set; } = "en";

    /// <summary>
    /// The ciphertext, nonce and tag form one encrypted payload and are all needed to decrypt it;
    /// they start as empty arrays, not null.
    /// </summary>
    public byte[] CipherText { get; set; } = Array.Empty<byte>();
    public byte[] Nonce { get; set; } = Array.Empty<byte>();
    public byte[] Tag { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// The source and translated triples are optional and stay null when that form of the text is
    /// absent.
    /// </summary>
    public byte[]? SourceCipherText { get; set; }
    public byte[]? SourceNonce { get; set; }
    public byte[]? SourceTag { get; set; }

    public byte[]? TranslatedCipherText { get; set; }
    public byte[]? TranslatedNonce { get; set; }
    public byte[]? TranslatedTag { get; set; }

    public double? Confidence { get; set; }

    [MaxLength(80)]
    public string? SpeechEngine { get; set; }

    [MaxLength(80)]
    public string? TranslateEngine { get; set; }

    /// <summary>
    /// These flags mark the row; they do not remove it.
    /// </summary>
    public bool IsRedacted { get; set; }
    public bool IsDeleted { get; set; }

    public DateTimeOffset SpokeUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class AuditLog
{
    [Key]
    public long AuditLogId { get; set; }

    public Guid TenantId { get; set; }
    public Guid? UserId { get; set; }
    public Guid? DeviceId { get; set; }
    public Guid? SessionId { get; set; }
    public Guid? ConversationId { get; set; }
    public Guid? UtteranceId { get; set; }

    public AuditEventType EventType { get; set; }

    [MaxLength(400)]
    public string? Summary { get; set; }

    /// <summary>
    /// Has no MaxLength, so its length is unbounded here, unlike Summary's 400.
    /// </summary>
    public string? DetailsJson { get; set; }

    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class DeviceKeyMaterial
{
    [Key]
    public Guid DeviceKeyMaterialId { get; set; } = Guid.NewGuid();

    public Guid TenantId { get; set; }
    public Guid DeviceId { get; set; }

    [MaxLength(64)]
    public string KeyPurpose { get; set; } = "DataEncryptionKey";

    /// <summary>
    /// Starts at 1 for the first key under a given KeyPurpose.
    /// </summary>
    public int KeyVersion { get; set; } = 1;

    /// <summary>The data key, stored only in wrapped (encrypted) form.</summary>
    public byte[] WrappedKey { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// Nonce and tag travel with WrappedKey; all three are needed to unwrap the data key.
    /// </summary>
    public byte[] WrapNonce { get; set; } = Array.Empty<byte>();
    public byte[] WrapTag { get; set; } = Array.Empty<byte>();

    public bool IsActive { get; set; } = true;
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
}
