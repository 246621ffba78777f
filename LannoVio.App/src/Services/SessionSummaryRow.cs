namespace LannoVio.App.Services;

/// <summary>
/// One stored session with its first conversation and that conversation's undeleted utterance count.
/// </summary>
public sealed record SessionSummaryRow(
    Guid SessionId,
    Guid ConversationId,
    string SessionCode,
    bool IsActive,
    DateTimeOffset StartedUtc,
    DateTimeOffset? EndedUtc,
    int UtteranceCount);
