/*
 * Contract for showing an error on a page; the title defaults to "Error".
 */
namespace LannoVio.App.Services;

public interface IUserMessageService
{
    Task ShowLoggedErrorAsync(Page page, string? message = null, string title = "Error");
}
