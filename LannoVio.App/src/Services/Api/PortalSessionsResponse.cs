using System.Collections.Generic;

namespace LannoVio.App.Services.Api;

/// <summary>
/// Response containing a collection of portal sessions.
/// </summary>
internal sealed record PortalSessionsResponse(List<PortalSessionSummary> Sessions);
