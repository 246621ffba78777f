// Stand-in for what the phone's screen shows of the MAUI app: its window and the dialogs (alert, action sheet, prompt)
// that MAUI's Android platform would show for Page.DisplayAlert and kin.
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;

namespace LannoVio.Stubs.Device;

public sealed class Dialog
{
    public required string Kind { get; init; }
    public string? Title { get; init; }
    public string? Message { get; init; }
    public string? Placeholder { get; init; }
    public string? Text { get; init; }
    public IReadOnlyList<string> Buttons { get; init; } = [];
    public required Action<string?> OnAnswer { get; init; }
}

public static class Screen
{
    private static readonly List<Dialog> Dialogs = new();

    public static Window? Window { get; private set; }

    /// <summary>The dialog on top, if any.</summary>
    public static Dialog? OpenDialog => Dialogs.LastOrDefault();

    /// <summary>Answers the open dialog: a button's text, a prompt's text, or null to cancel it.</summary>
    public static void Answer(Dialog dialog, string? answer)
    {
        Dialogs.Remove(dialog);
        dialog.OnAnswer(answer);
    }

    internal static void Attach(Window window, IMauiContext context)
    {
        Window = window;
        window.Handler = new HostHandler(context);
        // Every page on the window gets a handler, as the platform gives each page a native view.
        void AttachPage(Element? element)
        {
            if (element is Page { Handler: null } page) page.Handler = new HostHandler(context);
            if (element is WebView { Handler: null } web) AttachWebView(web, context);
        }
        foreach (var element in window.GetVisualTreeDescendants()) AttachPage(element as Element);
        window.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Window.Page)) AttachPage(window.Page); };
        window.DescendantAdded += (_, e) => AttachPage(e.Element);
        window.ModalPushing += (_, e) => AttachPage(e.Modal);
    }

    /// <summary>
    /// The phone has no web engine: a web view reports the page it is given as loaded, as the platform's view
    /// would (a page's handler may cancel it); it shows nothing and runs no script.
    /// </summary>
    private static void AttachWebView(WebView web, IMauiContext context)
    {
        web.Handler = new HostHandler(context);
        void Load()
        {
            if (web.Source is not UrlWebViewSource { Url: { Length: > 0 } url }) return;
            MainLooper.Post(() =>
            {
                var navigating = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, web.Source, url);
                ((IWebViewController)web).SendNavigating(navigating);
                if (navigating.Cancel) return;
                Console.WriteLine($"[webview] {url}");
                ((IWebViewController)web).SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, web.Source, url, WebNavigationResult.Success));
            });
        }
        web.PropertyChanged += (_, e) => { if (e.PropertyName == WebView.SourceProperty.PropertyName) Load(); };
        Load();
    }

    private static Task<T> Show<T>(Dialog dialog, TaskCompletionSource<T> result)
    {
        Dialogs.Add(dialog);
        return result.Task;
    }

    internal static object? DialogFor(Type type, object? key)
    {
        if (type == typeof(Func<Page, AlertArguments, Task<bool>>) && Equals(key, "Microsoft.Maui.Controls.DisplayAlert"))
            return (Func<Page, AlertArguments, Task<bool>>)((_, a) =>
            {
                var result = new TaskCompletionSource<bool>();
                return Show(new Dialog
                {
                    Kind = "alert", Title = a.Title, Message = a.Message,
                    Buttons = new[] { a.Accept, a.Cancel }.OfType<string>().ToList(),
                    OnAnswer = answer => result.SetResult(answer is not null && answer == a.Accept),
                }, result);
            });
        if (type == typeof(Func<Page, ActionSheetArguments, Task<string>>) && Equals(key, "Microsoft.Maui.Controls.DisplayActionSheet"))
            return (Func<Page, ActionSheetArguments, Task<string>>)((_, a) =>
            {
                var result = new TaskCompletionSource<string>();
                return Show(new Dialog
                {
                    Kind = "action sheet", Title = a.Title,
                    Buttons = a.Buttons.Prepend(a.Destruction).Append(a.Cancel).OfType<string>().ToList(),
                    OnAnswer = answer => result.SetResult(answer ?? a.Cancel!),
                }, result);
            });
        if (type == typeof(Func<Page, PromptArguments, Task<string>>) && Equals(key, "Microsoft.Maui.Controls.DisplayPrompt"))
            return (Func<Page, PromptArguments, Task<string>>)((_, a) =>
            {
                var result = new TaskCompletionSource<string>();
                return Show(new Dialog
                {
                    Kind = "prompt", Title = a.Title, Message = a.Message, Placeholder = a.Placeholder, Text = a.InitialValue,
                    Buttons = new[] { a.Accept, a.Cancel }.OfType<string>().ToList(),
                    OnAnswer = answer => result.SetResult(answer!),
                }, result);
            });
        return null;
    }
}
