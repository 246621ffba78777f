namespace LannoVio.App.Services;

/// <summary>
/// Shows an error the caller has already logged as an alert on the given page.
/// </summary>
public sealed class UserMessageService : IUserMessageService
{
    private const string DefaultMessage = "Something went wrong. Please try again.";

    public Task ShowLoggedErrorAsync(Page page, string? message = null, string title = "Error") =>
        page.DisplayAlertAsync(title, message ?? DefaultMessage, "OK");
}
