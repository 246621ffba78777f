using System.Buffers.Text;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using LannoVio.App.Services.Api;
using LannoVio.App.Views;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Xunit;

namespace LannoVio.Tests;

/// <summary>
/// Two-device sessions: one side is the app on the phone, the other a second device played through the
/// app's own clients (SessionApiClient, SessionRealtimeClient, AesGcmSessionEncryptor).
/// </summary>
[Collection("Phone")]
public class TwoDeviceTests(PhoneFixture phone)
{
    private static readonly CancellationToken Ct = CancellationToken.None;
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    private T Get<T>() where T : notnull => phone.Services.GetRequiredService<T>();

    /// <summary>The other phone: its hub connection and its own key pair, answering the app's key as the page does.</summary>
    private sealed class OtherDevice
    {
        public readonly SessionRealtimeClient Hub;
        public readonly AesGcmSessionEncryptor Encryptor = new();
        public readonly List<string> KeysHeard = new();
        public readonly TaskCompletionSource<long> NewEvent = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource<bool> TtsPlaying = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Guid SessionId;

        public OtherDevice(PhoneFixture phone)
        {
            Hub = new SessionRealtimeClient(phone.Services.GetRequiredService<ApiSettings>(), phone.Services.GetRequiredService<IAppLogService>());
            Hub.OnEventNew += (_, seq) => NewEvent.TrySetResult(seq);
            Hub.OnPartnerTtsPlayingChanged += (_, playing) => { if (playing) TtsPlaying.TrySetResult(true); };
            Hub.OnKeyExchanged += async (_, key) =>
            {
                bool first;
                lock (KeysHeard) { KeysHeard.Add(key); first = KeysHeard.Count == 1; }
                await Encryptor.DeriveFromPartnerKeyAsync(SessionId, Convert.FromBase64String(key), Ct);
                if (first) await Hub.ExchangeKeyAsync(Convert.ToBase64String(await Encryptor.GetEcdhPublicKeyAsync(SessionId, Ct)), Ct);
            };
        }
    }

    private void GoHome()
    {
        phone.OnUi(() => Application.Current!.Windows[0].Page!.Navigation.PopToRootAsync().ContinueWith(_ => 0));
        phone.WaitFor("== MainPage ==", 30);
    }

    private void PickLanguage(string title)
    {
        if (phone.Screen().Contains($"[LangLabel]: {title}")) return;
        phone.Do("tap LangLabel");
        phone.WaitFor("Your Language");
        phone.Do($"tap {title}");
        phone.WaitFor($"[LangLabel]: {title}");
    }

    [Fact]
    public async Task TheClinicianInvitesThePatientJoinsByCodeAndTheyTakeTurnsEncrypted()
    {
        GoHome();
        phone.Do("tap New Session");
        phone.WaitFor("Two phones, remote");
        phone.Do("tap Two Devices");
        phone.WaitFor("Start Session");
        phone.Do("tap Start Session");
        string code = Regex.Match(phone.WaitFor("Send Invite"), @"\[ResendCodeLabel\]: (\S+)").Groups[1].Value;
        phone.Do("tap ResendCopyCodeLabel");
        Assert.Equal(code, await Clipboard.Default.GetTextAsync());
        phone.Do("tap Done");

        // The patient joins by the code on the other phone, connects and says which language it speaks.
        var api = Get<SessionApiClient>();
        var joined = await api.JoinSessionAsync(code, "Ana", "patient-phone", Ct);
        var patient = new OtherDevice(phone) { SessionId = joined.SessionId };
        try
        {
            await patient.Hub.ConnectAsync(joined.AccessToken, Ct);
            phone.WaitFor("CONNECTED");
            await patient.Hub.NotifyReadyAsync("es", Ct);
            phone.WaitFor("READY");

            PickLanguage("English");
            phone.Do("tap Enter Session");
            phone.WaitFor("== TwoDeviceConversationPage ==");
            // Keys: the page shares its key, derives from the patient's answer and shares once more.
            phone.WaitFor("Tap to speak");
            for (var until = DateTime.UtcNow + Wait; patient.KeysHeard.Count < 2 && DateTime.UtcNow < until;) await Task.Delay(100);
            Assert.Equal(2, patient.KeysHeard.Count);
            Assert.Single(patient.KeysHeard.Distinct());

            // The clinician speaks: the patient reads it decrypted, in its language.
            TestDevice.Hear("Where does it hurt?");
            phone.Do("tap MicEnableButton");
            long seq = await patient.NewEvent.Task.WaitAsync(Wait);
            var sent = (await api.GetEventsAsync(joined.SessionId, joined.AccessToken, seq - 1, 10, Ct)).Single();
            using var heard = JsonDocument.Parse(await patient.Encryptor.DecryptAsync(joined.SessionId,
                new EncryptedPayload(sent.Ciphertext, sent.Nonce, sent.Aad, sent.KeyId, sent.Algorithm), Ct));
            Assert.Equal("[es] Where does it hurt?", heard.RootElement.GetProperty("Translated").GetString());

            // The patient answers: the clinician reads it and hears it played.
            var answer = JsonSerializer.Serialize(new
            {
                Canonical = "[en] Me duele la rodilla.", Translated = "[en] Me duele la rodilla.", Source = "Me duele la rodilla.",
                SourceLang = "es-ES", TargetLang = "en", SpeechLocale = "es-ES", SpeakerRole = SessionRole.Patient,
                SpokeUtc = DateTimeOffset.UtcNow, Confidence = 1.0,
            });
            var cipher = await patient.Encryptor.EncryptAsync(joined.SessionId, answer, $"session={joined.SessionId:D}|role=Patient", Ct);
            long answerSeq = await api.AddEventAsync(joined.SessionId, joined.AccessToken, new SessionEventRequest(
                cipher.Ciphertext, cipher.Nonce, cipher.Aad, cipher.KeyId, cipher.Algorithm, "message", SessionRole.Patient, 2), Ct);
            await patient.Hub.NotifyNewEventAsync(answerSeq, Ct);
            phone.WaitFor("[en] Me duele la rodilla.");
            Assert.True(await patient.TtsPlaying.Task.WaitAsync(Wait));

            // The patient takes the turn: the clinician's mic waits, and a tap records nothing.
            Assert.True(await patient.Hub.BeginSpeakingAsync(Ct));
            phone.WaitFor("Partner is speaking");
            phone.Do("tap MicEnableButton");
            phone.WaitFor("Partner is speaking");
            Assert.Equal(answerSeq, (await api.GetEventsAsync(joined.SessionId, joined.AccessToken, 0, 10, Ct)).Max(e => e.Seq));
            await patient.Hub.EndSpeakingAsync(Ct);
            phone.WaitFor("Tap to speak");
        }
        finally
        {
            await patient.Hub.DisconnectAsync(Ct);
            GoHome();
        }
    }

    [Fact]
    public async Task ThePatientJoinsByLinkAndSeesTheSessionEndedByTheClinician()
    {
        GoHome();
        var api = Get<SessionApiClient>();
        var host = await api.CreateSessionAsync("Dr. Lee", title: "Follow-up", mode: "TwoDevice", ct: Ct);
        var invite = await api.CreateInviteAsync(host.SessionId, SessionRole.Patient, "Patient", 60, Ct);
        var clinician = new OtherDevice(phone) { SessionId = host.SessionId };
        try
        {
            await clinician.Hub.ConnectAsync(host.AccessToken, Ct);

            phone.Do("open lannovio://join?token=NOPE0000");
            phone.WaitFor("Invite code is invalid or expired");
            phone.Do("answer OK");
            // With a name and a language, Retry runs the join again.
            phone.Do("type DisplayNameEntry Ana");
            PickLanguage("Spanish (Spain)");
            phone.Do("tap Retry");
            phone.WaitFor("Invite code is invalid or expired");
            phone.Do("answer OK");

            // The link carries the host's shared secret: the joined session is keyed by it, not by the token.
            var sharedKey = RandomNumberGenerator.GetBytes(32);
            phone.Do($"open lannovio://join?token={invite.InviteToken}#secret={Base64Url.EncodeToString(sharedKey)}");
            phone.WaitFor("You are joining as Patient");
            Assert.Equal(Convert.ToBase64String(sharedKey), await SecureStorage.Default.GetAsync($"session-key-{host.SessionId:D}"));
            phone.WaitFor("CONNECTED");
            PickLanguage("Spanish (Spain)");
            phone.Do("tap JoinButton");
            phone.WaitFor("== TwoDeviceConversationPage ==");
            phone.WaitFor("Tap to speak");

            // Joined second, the patient heard of the clinician already there: Home's Resume opens the conversation again.
            GoHome();
            // The list shows this session (the newest, so first) once Home has reloaded it.
            phone.WaitFor($"2-Device · {host.SessionId.ToString("N")[..6].ToUpperInvariant()}");
            phone.Do("tap Resume");
            phone.WaitFor("== TwoDeviceConversationPage ==");
            phone.WaitFor($"sid={host.SessionId:D}");
            // The resumed page is on the hub once it shares its key again.
            for (var until = DateTime.UtcNow + Wait; clinician.KeysHeard.Count < 3 && DateTime.UtcNow < until;) await Task.Delay(100);

            await api.EndSessionAsync(host.SessionId, host.ParticipantId, host.AccessToken, Ct);
            phone.WaitFor("-- alert: Session Ended --");
            phone.Do("answer OK");
            // Nothing was said yet, so the conversation closes back to the page it was resumed from.
            phone.WaitFor("== MainPage ==");
        }
        finally
        {
            await clinician.Hub.DisconnectAsync(Ct);
            GoHome();
        }
    }

    [Fact]
    public async Task TheVideoCallPageShowsEachLineOnceSurvivesAnUnreadableOneAndStopsOnSystemBack()
    {
        GoHome();
        var api = Get<SessionApiClient>();
        var host = await api.CreateSessionAsync("Dr. Lee", title: "Video", mode: "TwoDevice", ct: Ct);
        var invite = await api.CreateInviteAsync(host.SessionId, SessionRole.Patient, "Patient", 60, Ct);
        var joined = await api.JoinSessionAsync(invite.InviteToken, "Ana", "patient-phone", Ct);
        var patient = new OtherDevice(phone) { SessionId = joined.SessionId };
        await patient.Encryptor.SetKeyFromInviteTokenAsync(joined.SessionId, invite.InviteToken, Ct);
        await Get<IEncryptor>().SetKeyFromInviteTokenAsync(host.SessionId, invite.InviteToken, Ct);
        try
        {
            await patient.Hub.ConnectAsync(joined.AccessToken, Ct);
            // The live screen opens as TwoDeviceSetupPage opens it.
            var identity = new SessionIdentity(host.SessionId, host.ParticipantId, SessionRole.Provider, "Dr. Lee", host.AccessToken, host.ExpiresAt);
            var page = phone.OnUi(async () =>
            {
                var live = ActivatorUtilities.CreateInstance<LannoVio.App.TwoDeviceLiveKitTestPage>(phone.Services, identity);
                await Application.Current!.Windows[0].Page!.Navigation.PushAsync(live);
                return live;
            });
            phone.WaitFor("== TwoDeviceLiveKitTestPage ==");

            // Three lines, then several nudges at once: each line is shown once.
            long seq = 0;
            foreach (var line in new[] { "Uno", "Dos", "Tres" })
            {
                var said = JsonSerializer.Serialize(new
                {
                    Canonical = line, Translated = $"[en] {line}", Source = line, SourceLang = "es-ES", TargetLang = "en",
                    SpeechLocale = "es-ES", SpeakerRole = SessionRole.Patient, SpokeUtc = DateTimeOffset.UtcNow,
                });
                var cipher = await patient.Encryptor.EncryptAsync(joined.SessionId, said, $"session={joined.SessionId:D}|role=Patient", Ct);
                seq = await api.AddEventAsync(joined.SessionId, joined.AccessToken, new SessionEventRequest(
                    cipher.Ciphertext, cipher.Nonce, cipher.Aad, cipher.KeyId, cipher.Algorithm, "message", SessionRole.Patient, 2), Ct);
            }
            await Task.WhenAll(Enumerable.Range(0, 5).Select(_ => patient.Hub.NotifyNewEventAsync(seq, Ct)));
            phone.WaitFor("[en] Tres");
            await Task.Delay(1000);
            Assert.Single(Regex.Matches(phone.Screen(), @"\[en\] Tres"));

            // A line this phone cannot read is skipped, and the app goes on.
            seq = await api.AddEventAsync(joined.SessionId, joined.AccessToken, new SessionEventRequest(
                Convert.ToBase64String(new byte[40]), Convert.ToBase64String(new byte[12]), "", "other", "AES-256-GCM", "message", SessionRole.Patient, 2), Ct);
            await patient.Hub.NotifyNewEventAsync(seq, Ct);
            await Task.Delay(1000);

            // The system back button leaves the call as its Back button does: the presence poll stops.
            phone.Do("back");
            phone.WaitFor("== MainPage ==");
            Assert.Null(page.GetType().GetField("_presenceCts", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(page));
        }
        finally
        {
            await patient.Hub.DisconnectAsync(Ct);
            await Get<SessionRealtimeClient>().DisconnectAsync(Ct);
            GoHome();
        }
    }

    [Fact]
    public void AnInviteIsReadFromACodeALinkOrAQueryWithItsSecret()
    {
        var normalize = typeof(TwoDeviceJoinPage).GetMethod("NormalizeJoinInput", BindingFlags.NonPublic | BindingFlags.Static)!;
        (string, string?) Read(string input) => ((string, string?))normalize.Invoke(null, [input])!;

        Assert.Equal(("AB12CD34", null), Read("  ab12cd34 "));
        Assert.Equal(("AB12CD34", "s3cr+t"), Read("https://example.test/join?token=ab12cd34&secret=s3cr%2Bt"));
        Assert.Equal(("AB12CD34", "k3y"), Read("https://example.test/join?token=ab12cd34#k3y"));
        Assert.Equal(("AB12CD34", "Xy"), Read("token=ab12cd34&secret=Xy"));
    }
}
