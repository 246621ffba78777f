using System;

namespace LannoVio.App.Services.Api
{
    /// <summary>
    /// Represents metadata required for joining a session via a shared link.
    /// </summary>
    public sealed record SessionLinkData(Guid SessionId);
}
