/*
 * Turns bottom-navigation choices into page navigation. HandleTabSelectionAsync dispatches on the
 * tab, and ShowMainMenuAsync feeds it a tab picked from an action sheet. Pages come from the
 * application's service provider and are pushed onto the current stack; most tabs do nothing when
 * their page is already showing. Join first collects a token, from MainPage or from a modal entry
 * page.
 */
using LannoVio.App.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;

namespace LannoVio.App.Services;

public static class AppNavigationCoordinator
{
    public static async Task HandleTabSelectionAsync(Page currentPage, BottomNavTab tab)
    {
        switch (tab)
        {
            case BottomNavTab.Home:
                await currentPage.Navigation.PopToRootAsync();
                break;

            case BottomNavTab.Start:
                if (currentPage is Views.SessionSetupPage)
                    break;
                await PushResolvedPageAsync<Views.SessionSetupPage>(currentPage);
                break;

            case BottomNavTab.Join:
                await PromptAndJoinAsync(currentPage);
                break;

            case BottomNavTab.Settings:
                if (currentPage is Views.SettingsPage)
                    break;
                await PushResolvedPageAsync<Views.SettingsPage>(currentPage);
                break;

            case BottomNavTab.Login:
                if (currentPage is Views.AccountPage)
                    break;
                await PushResolvedPageAsync<Views.AccountPage>(currentPage);
                break;
        }
    }

    public static async Task GoHomeToActiveSessionsAsync(Page currentPage)
    {
        // MainPage is captured before popping, because it is found by searching the current stack.
        var mainPage = currentPage as MainPage
            ?? currentPage.Navigation.NavigationStack.OfType<MainPage>().FirstOrDefault();

        await currentPage.Navigation.PopToRootAsync();
        mainPage?.ShowActiveSessions();
    }

    public static async Task ShowMainMenuAsync(Page currentPage)
    {
        var selection = await currentPage.DisplayActionSheet(
            "Menu",
            "Cancel",
            null,
            BottomNavTab.Home.ToString(),
            BottomNavTab.Start.ToString(),
            BottomNavTab.Join.ToString(),
            BottomNavTab.Settings.ToString(),
            BottomNavTab.Login.ToString());

        // Cancel, or a dismissed sheet that yields no text, leaves navigation unchanged.
        if (string.IsNullOrWhiteSpace(selection) || selection.Equals("Cancel", StringComparison.OrdinalIgnoreCase))
            return;

        // The sheet's button labels are the enum names, so parsing maps a choice back to its tab.
        if (!Enum.TryParse<BottomNavTab>(selection, ignoreCase: true, out var tab))
            return;

        await HandleTabSelectionAsync(currentPage, tab);
    }

    private static async Task PromptAndJoinAsync(Page currentPage)
    {
        if (currentPage is Views.TwoDeviceJoinPage)
            return;

        var mainPage = currentPage as MainPage
            ?? currentPage.Navigation.NavigationStack.OfType<MainPage>().FirstOrDefault();

        string? token;
        if (mainPage is not null)
        {
            // Return to MainPage first so that its prompt appears on the visible page.
            if (!ReferenceEquals(mainPage, currentPage))
                await currentPage.Navigation.PopToRootAsync();

            token = await mainPage.PromptJoinTokenAsync();
        }
        else
        {
            // With no MainPage available, a modal entry page reports the token through its
            // callback, which completes this source.
            var tcs = new TaskCompletionSource<string?>();
            var entry = new Views.JoinEntryPage(entered => tcs.TrySetResult(entered));
            await currentPage.Navigation.PushModalAsync(entry);
            token = await tcs.Task;
        }

        // A null or blank token ends the flow without opening the join page.
        if (string.IsNullOrWhiteSpace(token))
            return;

        var services = GetServices();
        // The token is passed as an extra constructor argument; the other parameters come from the
        // container.
        var joinPage = ActivatorUtilities.CreateInstance<Views.TwoDeviceJoinPage>(services, token);
        // Pushes onto MainPage's stack when known, since currentPage may have been popped off
        // above.
        await (mainPage ?? currentPage).Navigation.PushAsync(joinPage);
    }

    private static async Task PushResolvedPageAsync<TPage>(Page currentPage)
        where TPage : Page
    {
        var services = GetServices();
        var page = services.GetRequiredService<TPage>();
        await currentPage.Navigation.PushAsync(page);
    }

    private static IServiceProvider GetServices()
        => IPlatformApplication.Current?.Services
           ?? throw new InvalidOperationException("Application services unavailable for navigation.");
}
