/*
 * Holds a participant's id, session role and display name as an immutable record that compares by
 * value.
 */
namespace LannoVio.App.Services.Api;

public sealed record ParticipantPresence(Guid ParticipantId, SessionRole Role, string DisplayName);
