namespace LannoVio.App.Services;

public interface IAppNotificationService
{
    /// <param name="title">Shown as the notification headline.</param>
    /// <param name="message">Shown as the notification body.</param>
    Task NotifyAsync(string title, string message, Guid? sessionId, string? dedupeKey, CancellationToken ct);
}
