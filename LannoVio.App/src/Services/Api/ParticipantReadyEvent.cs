/*
 * Carries the same fields as ParticipantPresence plus a language code, in an immutable record that
 * compares by value.
 */
namespace LannoVio.App.Services.Api;

public sealed record ParticipantReadyEvent(Guid ParticipantId, SessionRole Role, string DisplayName, string LanguageCode);
