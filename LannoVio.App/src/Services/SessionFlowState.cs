
/*
 * Two immutable records hold session data: one with the session's mode, language settings and
 * display name, the other with one transcript entry.
 */
namespace LannoVio.App.Services;

public sealed record SessionFlowState(
   Guid SessionId,
   Guid ParticipantId,
   SessionMode Mode,
   bool LanguageLocked,
   string ProviderLanguage,
   string PatientLanguage,
   string LocalDisplayName,
   DateTimeOffset UpdatedUtc);

/// <summary>
/// Confidence is optional and stays null when the caller omits it.
/// </summary>
public sealed record SessionTranscriptSnapshot(
   long Seq,
   DateTimeOffset TimestampUtc,
   string Speaker,
   string Original,
   string Translated,
   string SourceLang,
   string TargetLang,
   double? Confidence = null);
