using System.Collections.Concurrent;
using LannoVio.App.Services.Api;
using LannoVio.Core.Services;
using Microsoft.Maui.Storage;

namespace LannoVio.App.Services;

/// <summary>
/// The assistant avatar's self-introduction. English is fixed; translations are generated once,
/// cached by <see cref="Version"/> + language, and survive restarts. A failed translation returns
/// empty (the UI falls back to English) and is never cached, so the next call retries.
/// </summary>
public sealed class AvatarIntroService
{
    // Bump to invalidate every cached translated greeting.
    private const int Version = 2;

    public const string SourceEn =
        "Hello, I am your LannoVio 3D assistant, and I will help with translation today. " +
        "The doctor will speak first. When it is your turn, tap the microphone to speak.";

    private readonly ITranslateService _translate;
    private readonly IAppLogService _log;
    private readonly ConcurrentDictionary<string, Task<string>> _inFlight =
        new(StringComparer.OrdinalIgnoreCase);

    public AvatarIntroService(ITranslateService translate, IAppLogService log)
    {
        _translate = translate;
        _log = log;
    }

    /// <summary>Fire-and-forget pre-generation; safe to call when the language changes.</summary>
    public void Warm(LanguageOption lang)
    {
        if (lang is null) return;
        _ = GetAsync(lang);
    }

    public Task<string> GetAsync(LanguageOption lang)
    {
        // Empty and English targets need no translation or cache.
        var target = lang.TranslateLangCode;
        if (string.IsNullOrWhiteSpace(target) ||
            target.Equals("en", StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(SourceEn);

        // The key holds the version and the language code, e.g. "avatar_intro_v2_es", so raising
        // Version makes old entries unreachable.
        var key = $"avatar_intro_v{Version}_{target}";
        var cached = Preferences.Get(key, string.Empty);
        if (!string.IsNullOrWhiteSpace(cached))
            return Task.FromResult(cached);

        // Coalesce concurrent requests for the same language.
        return AwaitThenReleaseAsync(target, _inFlight.GetOrAdd(target, t => TranslateAsync(t, key)));
    }

    /// <summary>
    /// Removing the entry after the task finishes lets a failed language try again on the next call
    /// instead of getting the old empty result.
    /// </summary>
    private async Task<string> AwaitThenReleaseAsync(string target, Task<string> work)
    {
        // Several awaiters can run this finally, and TryRemove on a key that is already gone is
        // harmless.
        try { return await work; }
        finally { _inFlight.TryRemove(target, out _); }
    }

    private async Task<string> TranslateAsync(string target, string key)
    {
        try
        {
            // The 15-second limit ends a stuck call, and the catch below returns empty for it.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var result = await _translate.TranslateAsync(SourceEn, "en", target, cts.Token);
            // Only non-blank results are saved, so an empty reply is never cached.
            if (!string.IsNullOrWhiteSpace(result.TranslatedText))
            {
                Preferences.Set(key, result.TranslatedText);
                return result.TranslatedText;
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so GetAsync and Warm never see an exception from
            // the translation call.
            await _log.LogErrorAsync("AvatarIntro", "Intro translation failed", ex, "To=" + target);
        }

        return string.Empty; // not cached → caller falls back to English, next call retries
    }
}
