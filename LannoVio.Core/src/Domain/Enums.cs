/*
 * Enumerations for app mode, speaker role, transcript storage and audit events, with no explicit
 * values, so each member's number follows declaration order from 0.
 */
namespace LannoVio.Core.Domain;

public enum AppMode
{
    Personal,
    SharedKiosk,
    LocalTranslateOnline
}

public enum ParticipantRole
{
    Provider,
    Patient,
    Interpreter,
    ClinicUser
}

public enum TranscriptStorageMode
{
    EncryptedLocalOnly,
    EncryptedLocalWithOptionalSync,

    /// <summary>Transcript stays in memory only for the current session; nothing is written to disk.</summary>
    NoLocalPersistence,
    LocalEncrypted
}

public enum AuditEventType
{
    AppLaunched,
    SessionStarted,
    SessionEnded,
    UtteranceCreated,
    UtteranceEdited,
    UtteranceDeleted,
    ExportCreated,
    ExportFailed,
    SettingsChanged,
    KeyRotated,
    MicCaptureStarted,
    MicCaptureCompleted,
    TranslationCompleted,
    PlaybackStarted,
    PlaybackCompleted,
    SessionJoined,
    SyncUploaded,
    AppInitialized,
    /// <summary>
    /// Appending new members at the end keeps the numbers of existing ones unchanged.
    /// </summary>
    UtteranceTranslated
}
