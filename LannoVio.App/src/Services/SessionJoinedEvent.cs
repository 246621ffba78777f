namespace LannoVio.App.Services;

/// <summary>
/// Raised after a join is audited; JoinedBy is the joining device's platform and model.
/// </summary>
public sealed record SessionJoinedEvent(Guid SessionId, string SessionCode, string JoinedBy);
