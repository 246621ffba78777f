using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;

namespace LannoVio.App.Services;

/// <summary>
/// Drives the avatar panel of the shared conversation: the remote rendered stream allocated for the
/// session (AvatarSessionClient) shown in the page's WebView, and the bridge script that carries the
/// commands to the renderer (expression, prepare, speak, stop, end). The bridge signals back by
/// navigating to lannovio-avatar:// links, which the page hands to <see cref="TryHandleNavigation"/>.
/// Keeps the state the pages read, fades the panel in over the chrome it covers and out again, ends a
/// speech when the renderer says so or once its estimated length has passed, and raises the lifecycle
/// events the page reports for the avatar session.
/// </summary>
public sealed class AvatarPresenter
{
    private const string SignalScheme = "lannovio-avatar://";
    // About 12 characters a second, as the conversation page budgets speech.
    private const double CharactersPerSecond = 12;
    private const int GreetingIdleFadeMs = 3000;
    private const uint FadeMs = 250;
    private const double ScrimOpacity = 0.6;
    private static readonly TimeSpan PreloadTimeout = TimeSpan.FromSeconds(15);

    private readonly HttpClient _http;
    private WebView? _view;
    private VisualElement? _scrim;
    private VisualElement[] _chrome = [];
    private string? _bridgeUrl;
    private string _expression = "attentive";
    private (string Text, string Voice)? _greeting;
    private TaskCompletionSource? _speechEnd;
    private bool _fadeOnEnd;
    private int _speechId;
    private bool _shown;
    private CancellationTokenSource? _idleCts;

    public AvatarPresenter(IHttpClientFactory httpFactory) => _http = httpFactory.CreateClient(nameof(AvatarPresenter));

    /// <summary>Started is false when no stream is ready; Cached is the prepared greeting played.</summary>
    public sealed record SpeakOutcome(bool Started, bool Cached, double DurationSeconds);

    public event Action? SpeakEnded;

    /// <summary>Event type and metadata, reported for the avatar session.</summary>
    public event Action<string, object?>? Lifecycle;

    /// <summary>The stream plays without a user gesture only in the Android WebView (MauiProgram's AvatarAutoPlay).</summary>
    public bool IsAvailable => DeviceInfo.Current.Platform == DevicePlatform.Android;

    /// <summary>A stream is loaded in the attached view.</summary>
    public bool IsReady { get; private set; }

    public bool IsSpeaking { get; private set; }

    public void Attach(WebView view, VisualElement scrim)
    {
        Detach();
        _view = view;
        _scrim = scrim;
        view.Navigated += View_Navigated;
    }

    /// <summary>The page elements the panel covers: faded out and untouchable while it shows.</summary>
    public void AttachChrome(IEnumerable<VisualElement> chrome) => _chrome = chrome.ToArray();

    public void Detach()
    {
        if (_view is not null) _view.Navigated -= View_Navigated;
        _view = null;
        _scrim = null;
        _chrome = [];
        IsReady = false;
        _shown = false;
    }

    public void SetBridgeUrl(string url) => _bridgeUrl = url;

    /// <summary>Lip sync follows the viseme events that only the Azure neural voices give.</summary>
    public bool SupportsVisemes(string? voice) =>
        !string.IsNullOrWhiteSpace(voice) && voice.EndsWith("Neural", StringComparison.Ordinal);

    /// <summary>
    /// Loads the stream into the hidden view once its worker answers. False when it does not (no
    /// worker, unreachable host) or when the view was detached meanwhile.
    /// </summary>
    public async Task<bool> PreloadAsync(string streamUrl, string expression, string? workerId)
    {
        IsReady = false;
        _expression = expression;
        try
        {
            using var cts = new CancellationTokenSource(PreloadTimeout);
            using var response = await _http.GetAsync(streamUrl, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            Lifecycle?.Invoke("preload_failed", new { workerId, error = ex.Message });
            return false;
        }

        var view = _view;
        if (view is null) return false;
        await MainThread.InvokeOnMainThreadAsync(() => view.Source = streamUrl);
        if (!ReferenceEquals(view, _view)) return false;
        IsReady = true;
        Lifecycle?.Invoke("ready", new { workerId, expression });
        return true;
    }

    /// <summary>Has the renderer prepare the greeting, so that speaking it plays from its cache.</summary>
    public Task PrepareGreetingAsync(string text, string speechLocale, string voice, bool female)
    {
        _greeting = (text, voice);
        Send(new { type = "prepare", text, locale = speechLocale, voice, female });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Shows the panel and has the renderer speak; a speech in progress is stopped first. With
    /// idleFadeOnEnd the panel fades out on its own once the speech has ended.
    /// </summary>
    public async Task<SpeakOutcome> SpeakAsync(string text, string speechLocale, string voice, bool female, bool idleFadeOnEnd)
    {
        if (!IsReady || string.IsNullOrWhiteSpace(text)) return new SpeakOutcome(false, false, 0);
        await StopAsync();
        var cached = _greeting is { } greeting && greeting.Text == text && greeting.Voice == voice;
        await ShowAsync();
        var seconds = Math.Round(text.Length / CharactersPerSecond, 1);
        var id = ++_speechId;
        _speechEnd = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _fadeOnEnd = idleFadeOnEnd;
        IsSpeaking = true;
        Send(new { type = "speak", text, locale = speechLocale, voice, female, cached });
        Lifecycle?.Invoke("speak_started", new { locale = speechLocale, voice, cached, seconds });
        _ = EndAfterAsync(id, seconds);
        return new SpeakOutcome(true, cached, seconds);
    }

    /// <summary>Returns when the speech in progress ends, or after timeoutMs.</summary>
    public async Task WaitForSpeechEndAsync(int timeoutMs)
    {
        if (!IsSpeaking || _speechEnd is not { } end) return;
        try { await end.Task.WaitAsync(TimeSpan.FromMilliseconds(timeoutMs)); }
        catch (TimeoutException) { }
    }

    public Task StopAsync()
    {
        if (IsSpeaking)
        {
            Send(new { type = "stop" });
            EndSpeech();
        }
        return Task.CompletedTask;
    }

    /// <summary>Fades the panel in over the chrome; nothing while no stream is ready.</summary>
    public async Task ShowAsync()
    {
        CancelIdleTimer();
        if (!IsReady || _shown) return;
        _shown = true;
        await FadeAsync(true);
    }

    public async Task ShowWithExpressionAsync(string expression)
    {
        await SetExpressionAsync(expression);
        await ShowAsync();
    }

    public Task SetExpressionAsync(string expression)
    {
        _expression = expression;
        Send(new { type = "expression", name = expression });
        return Task.CompletedTask;
    }

    /// <summary>Stops any speech and fades the panel out, giving the chrome back.</summary>
    public async Task StandDownAsync()
    {
        CancelIdleTimer();
        await StopAsync();
        if (!_shown) return;
        _shown = false;
        await FadeAsync(false);
    }

    /// <summary>Hides the panel after delayMs unless a speech is in progress by then.</summary>
    public void ArmIdleFadeOut(int delayMs)
    {
        CancelIdleTimer();
        var cts = new CancellationTokenSource();
        _idleCts = cts;
        _ = FadeOutWhenIdleAsync(delayMs, cts.Token);
    }

    public void CancelIdleTimer()
    {
        _idleCts?.Cancel();
        _idleCts = null;
    }

    /// <summary>The bridge's signals: lannovio-avatar://speech-ended ends the speech in progress.</summary>
    public bool TryHandleNavigation(string? url)
    {
        if (url is null || !url.StartsWith(SignalScheme, StringComparison.OrdinalIgnoreCase)) return false;
        if (url[SignalScheme.Length..].StartsWith("speech-ended", StringComparison.OrdinalIgnoreCase)) EndSpeech();
        return true;
    }

    /// <summary>Ends the stream: the renderer is told, the panel hidden at once and the page unloaded.</summary>
    public Task EndSessionAsync()
    {
        var view = _view;
        Send(new { type = "end" });
        ForceReset();
        IsReady = false;
        _greeting = null;
        return view is null ? Task.CompletedTask : MainThread.InvokeOnMainThreadAsync(() => view.Source = null);
    }

    /// <summary>Drops any speech and hides the panel at once, without events; the stream stays loaded.</summary>
    public void ForceReset()
    {
        if (IsSpeaking) Send(new { type = "stop" });
        CancelIdleTimer();
        _speechId++;
        IsSpeaking = false;
        _speechEnd?.TrySetResult();
        _shown = false;
        var panel = new VisualElement?[] { _view, _scrim }.OfType<VisualElement>().ToArray();
        var chrome = _chrome;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            foreach (var element in panel)
            {
                element.CancelAnimations();
                element.Opacity = 0;
                element.IsVisible = false;
            }
            foreach (var element in chrome)
            {
                element.CancelAnimations();
                element.Opacity = 1;
                element.InputTransparent = false;
            }
        });
    }

    private async Task EndAfterAsync(int speechId, double seconds)
    {
        await Task.Delay(TimeSpan.FromSeconds(seconds));
        if (speechId == _speechId) EndSpeech();
    }

    private void EndSpeech()
    {
        if (!IsSpeaking) return;
        IsSpeaking = false;
        _speechId++;
        _speechEnd?.TrySetResult();
        Lifecycle?.Invoke("speak_ended", null);
        if (_fadeOnEnd) ArmIdleFadeOut(GreetingIdleFadeMs);
        SpeakEnded?.Invoke();
    }

    private async Task FadeOutWhenIdleAsync(int delayMs, CancellationToken ct)
    {
        try { await Task.Delay(delayMs, ct); }
        catch (OperationCanceledException) { return; }
        if (IsSpeaking || !_shown) return;
        _shown = false;
        await FadeAsync(false);
    }

    private Task FadeAsync(bool show)
    {
        var view = _view;
        var scrim = _scrim;
        var chrome = _chrome;
        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var panel = new VisualElement?[] { view, scrim }.OfType<VisualElement>().ToArray();
            if (show) foreach (var element in panel) element.IsVisible = true;
            foreach (var element in chrome) element.InputTransparent = show;
            await Task.WhenAll(
                panel.Select(e => e.FadeTo(!show ? 0 : e == scrim ? ScrimOpacity : 1, FadeMs))
                    .Concat(chrome.Select(e => e.FadeTo(show ? 0 : 1, FadeMs))));
            // A show that came during the fade-out keeps the panel.
            if (!show && !_shown) foreach (var element in panel) element.IsVisible = false;
        });
    }

    // The stream page has loaded: add the bridge script, which takes the current expression once loaded.
    private void View_Navigated(object? sender, WebNavigatedEventArgs e)
    {
        if (e.Result != WebNavigationResult.Success || _bridgeUrl is null) return;
        var start = JsonSerializer.Serialize(new { type = "expression", name = _expression });
        Run("var s=document.createElement('script');s.src=" + JsonSerializer.Serialize(_bridgeUrl)
            + ";s.onload=function(){window.ueBridge.send(" + start + ");};document.head.appendChild(s);");
    }

    // Commands are not awaited: a renderer that does not answer must not hold up a turn.
    private void Send(object command) =>
        Run("window.ueBridge && window.ueBridge.send(" + JsonSerializer.Serialize(command) + ");");

    private void Run(string script)
    {
        if (_view is not { } view) return;
        MainThread.BeginInvokeOnMainThread(() => _ = view.EvaluateJavaScriptAsync(script));
    }
}
