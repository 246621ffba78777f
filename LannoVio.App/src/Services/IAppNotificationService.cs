/*
 * Defines how a notification is raised with a title, message, optional session and dedupe key. The
 * implementation here returns a completed task without using its arguments.
 */
namespace LannoVio.App.Services;

public interface IAppNotificationService
{
    Task NotifyAsync(
        string title,
        string message,
        Guid? sessionId,
        string dedupeKey,
        CancellationToken ct);
}

public sealed class AppNotificationService : IAppNotificationService
{
    public Task NotifyAsync(
        string title,
        string message,
        Guid? sessionId,
        string dedupeKey,
        CancellationToken ct)
    {
        return Task.CompletedTask;
    }
}
