using System;
using System.Threading.Tasks;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using LannoVio.Azure;
using LannoVio.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace LannoVio.App
{
    public static class MauiProgram
    {
        public static Microsoft.Maui.Hosting.MauiApp CreateMauiApp()
        {
            Microsoft.Maui.Hosting.MauiAppBuilder builder = Microsoft.Maui.Hosting.MauiApp.CreateBuilder();
            builder.UseMauiApp<App>()
                .ConfigureFonts(fonts =>
                {
                    fonts.AddFont("DMSans-SemiBold.ttf", "OpenSansSemibold");
                    fonts.AddFont("MaterialIcons-Regular.ttf", "MaterialSymbolsRounded");
                    fonts.AddFont("DMSans-Regular.ttf", "DMSansRegular");
                    fonts.AddFont("DMSans-Medium.ttf", "DMSansMedium");
                    fonts.AddFont("DMSans-SemiBold.ttf", "DMSansSemiBold");
                    fonts.AddFont("DMSans-Bold.ttf", "DMSansBold");
                    fonts.AddFont("DMSans-ExtraBold.ttf", "DMSansExtraBold");
                    fonts.AddFont("JetBrainsMono-Medium.ttf", "JetBrainsMonoMedium");
                });

            WebViewHandler.Mapper.AppendToMapping("AgoraPermissions",
                (handler, view) =>
                {
#if ANDROID
                    handler.PlatformView.Settings.JavaScriptEnabled = true;
                    handler.PlatformView.Settings.DomStorageEnabled = true;
                    handler.PlatformView.Settings.MediaPlaybackRequiresUserGesture = false;
                    bool isAvatar = view is Microsoft.Maui.Controls.Element e && string.Equals(e.StyleId, "AvatarWebView", StringComparison.Ordinal);
                    handler.PlatformView.Settings.CacheMode = isAvatar
                        ? Android.Webkit.CacheModes.Default
                        : Android.Webkit.CacheModes.NoCache;
                    handler.PlatformView.SetWebChromeClient(new AgoraWebChromeClient());
#endif
                });

            AzureServiceOptions azureOptions = AzureOptionsLoader.LoadAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            azureOptions.SpeechRateProvider = () => Microsoft.Maui.Storage.Preferences.Get("settings_speech_rate", 1.0);
            azureOptions.VoiceGenderProvider = () => Microsoft.Maui.Storage.Preferences.Get("settings_voice_gender", "random");
            azureOptions.SpeechAuthProvider = ct => IPlatformApplication.Current!.Services.GetRequiredService<AzureBrokerClient>().GetSpeechAuthAsync(ct);
            azureOptions.TranslateViaApi = (text, from, to, ct) => IPlatformApplication.Current!.Services.GetRequiredService<AzureBrokerClient>().TranslateAsync(text, from, to, ct);
            builder.Services.AddSingleton(azureOptions);
            builder.Services.AddHttpClient();
            builder.Services.AddSingleton<AzureBrokerClient>();

            if (ShouldBypassAzureSpeechOnThisDevice())
            {
                builder.Services.AddSingleton<ISpeechToTextService, StubSpeechToTextService>();
            }
            else if (azureOptions.HasSpeechConfiguration())
            {
                builder.Services.AddSingleton<ISpeechToTextService, AzureSpeechToTextService>();
            }
            else
            {
                builder.Services.AddSingleton<ISpeechToTextService, StubSpeechToTextService>();
            }

            if (azureOptions.HasTranslatorConfiguration())
            {
                builder.Services.AddHttpClient("AzureTranslateService");
                builder.Services.AddSingleton<ITranslateService, AzureTranslateService>();
            }
            else
            {
                builder.Services.AddSingleton<ITranslateService, StubTranslateService>();
            }

            builder.Services.AddSingleton<DeviceTextToSpeechService>();
            builder.Services.AddSingleton<AzureTextToSpeechService>();
            builder.Services.AddSingleton<ITextToSpeechService, PreferredTextToSpeechService>();
            builder.Services.AddSingleton<IAppNotificationService, AppNotificationService>();
            builder.Services.AddSingleton<IUserMessageService, UserMessageService>();
            builder.Services.AddSingleton<AppActivityState>();
            builder.Services.AddSingleton<UserProfileService>();
            builder.Services.AddSingleton<AccessibilityPreferencesService>();

            WebViewHandler.Mapper.AppendToMapping("AvatarAutoPlay",
                (handler, view) =>
                {
#if ANDROID
                    handler.PlatformView.Settings.MediaPlaybackRequiresUserGesture = false;
#endif
                });
            builder.Services.AddSingleton<DeviceAudioStatusService>();
            builder.Services.AddSingleton<AvatarPresenter>();
            builder.Services.AddSingleton<AvatarIntroService>();
            builder.Services.AddSingleton<SessionRosterStore>();
            builder.Services.AddSingleton<SessionFlowStore>();

            builder.Services.AddSingleton<ApiSettings>();
            builder.Services.AddSingleton<IAppLogService, AppLogService>();
            builder.Services.AddHttpClient("AppLogService");
            builder.Services.AddTransient<ApiLoggingHandler>();
            builder.Services.AddHttpClient<SessionApiClient>()
                .AddHttpMessageHandler<ApiLoggingHandler>();
            builder.Services.AddHttpClient<AvatarSessionClient>();
            builder.Services.AddSingleton<SessionRealtimeClient>();
            builder.Services.AddSingleton<SessionAuthStore>();
            builder.Services.AddSingleton<IEncryptor, AesGcmSessionEncryptor>();
            builder.Services.AddSingleton<DeepLinkService>();
            builder.Services.AddSingleton<SessionScreenState>();
            builder.Services.AddSingleton<DeviceRegistrationService>();
            builder.Services.AddSingleton<GuestEntitlementService>();
            builder.Services.AddSingleton<PortalAuthStore>();
            builder.Services.AddHttpClient<PortalApiClient>()
                .AddHttpMessageHandler<ApiLoggingHandler>();
            builder.Services.AddSingleton<PortalSyncService>();
            builder.Services.AddHttpClient<AppUpdateService>();
            builder.Services.AddSingleton<IDeviceOrientationService, DeviceOrientationService>();
            builder.Services.AddSingleton<IOngoingSessionNotifier, OngoingSessionNotifier>();
            builder.Services.AddSingleton<SessionQuotaService>();
            builder.Services.AddSingleton<IKeyboardInsetService, KeyboardInsetService>();
            builder.Services.AddSingleton<AppDbPathProvider>();
            builder.Services.AddDbContext<LannoVio.Data.AppDbContext>(
                (sp, options) => options.UseSqlite($"Data Source={sp.GetRequiredService<AppDbPathProvider>().DbPath}"),
                ServiceLifetime.Singleton, ServiceLifetime.Singleton);
            builder.Services.AddSingleton<IClock, SystemClock>();
            builder.Services.AddSingleton<LannoVio.Core.Security.ISecureKeyStore, MauiSecureKeyStore>();
            builder.Services.AddSingleton<LannoVio.Core.Security.ICryptoService, AesGcmCryptoService>();
            builder.Services.AddSingleton<AppInitializer>();
            builder.Services.AddSingleton<ConversationService>();
            builder.Services.AddSingleton<DeviceResetService>();

            builder.Services.AddSingleton<MainPage>();
            builder.Services.AddTransient<Views.SessionSetupPage>();
            builder.Services.AddTransient<Views.LanguageSelectionPage>();
            builder.Services.AddTransient<Views.SharedConversationPage>();
            builder.Services.AddTransient<Views.TwoDeviceJoinPage>();
            builder.Services.AddTransient<Views.TwoDeviceConversationPage>();
            builder.Services.AddTransient<Views.SettingsPage>();
            builder.Services.AddTransient<Views.SessionDetailsPage>();
            builder.Services.AddTransient<Views.AccountPage>();
            builder.Services.AddTransient<Views.InAppBrowserPage>();
            builder.Services.AddTransient<StartSessionPage>();
            builder.Services.AddTransient<TwoDeviceSetupPage>();
            builder.Services.AddTransient<TwoDeviceLiveKitTestPage>();
            builder.Services.AddTransient<SessionPage>();
            builder.Services.AddTransient<ConversationPage>();
            builder.Services.AddTransient<SharedLanguageSetupPage>();
            builder.Services.AddTransient<JoinSessionPage>();
            builder.Services.AddTransient<SettingsPage>();
            builder.Services.AddTransient<SessionTranscriptPage>();
            builder.Services.AddTransient<SessionDetailsPage>();

            return builder.Build();
        }

        private static bool ShouldBypassAzureSpeechOnThisDevice()
        {
            IDeviceInfo info = DeviceInfo.Current;
            return info.Platform == DevicePlatform.iOS && info.DeviceType == DeviceType.Virtual;
        }
    }
}
