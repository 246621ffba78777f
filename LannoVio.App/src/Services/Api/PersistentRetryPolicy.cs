using Microsoft.AspNetCore.SignalR.Client;

namespace LannoVio.App.Services.Api;

/// <summary>
/// Retry policy that never gives up: it backs off to a 30 second cap and
/// keeps retrying.
/// </summary>
public sealed class PersistentRetryPolicy : IRetryPolicy
{
    /// <summary>
    /// PreviousRetryCount starts at 0, so the first reconnect is immediate. From the sixth attempt
    /// on, the delay stays at 30 seconds, and null, which would stop retrying, is never returned.
    /// </summary>
    public TimeSpan? NextRetryDelay(RetryContext retryContext)
    {
        // 0s → 2s → 5s → 10s → 20s → 30s (capped)
        return retryContext.PreviousRetryCount switch
        {
            0 => TimeSpan.Zero,
            1 => TimeSpan.FromSeconds(2),
            2 => TimeSpan.FromSeconds(5),
            3 => TimeSpan.FromSeconds(10),
            4 => TimeSpan.FromSeconds(20),
            _ => TimeSpan.FromSeconds(30)
        };
    }
}
