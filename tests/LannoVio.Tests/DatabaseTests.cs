using System.Security.Cryptography;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using LannoVio.Core.Domain;
using LannoVio.Core.Security;
using LannoVio.Core.Services;
using LannoVio.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.Storage;
using Xunit;

namespace LannoVio.Tests;

[Collection("Phone")]
public class DatabaseTests(PhoneFixture phone)
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    private T Get<T>() where T : notnull => phone.Services.GetRequiredService<T>();

    [Fact]
    public async Task TheFirstStartSeedsAndRecordsTheDeviceAndASecondStartAddsNothingTwice()
    {
        await Get<AppInitializer>().EnsureInitializedAsync(Ct);
        string path = Get<AppDbPathProvider>().DbPath;
        Assert.Equal(Path.Combine(FileSystem.AppDataDirectory, "translator.db"), path);

        // A second start: a new initializer over the same file.
        var options = new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={path}").Options;
        await using var db = new AppDbContext(options);
        await new AppInitializer(db, new SystemClock()).EnsureInitializedAsync(Ct);

        Assert.Equal(1, await db.Tenants.CountAsync());
        Assert.Equal(1, await db.Devices.CountAsync());
        Assert.Equal(1, await db.AuditLogs.CountAsync(a => a.EventType == AuditEventType.SyncUploaded));
        Assert.Equal(2, await db.AuditLogs.CountAsync(a => a.EventType == AuditEventType.AppInitialized));
    }

    [Fact]
    public async Task ASessionIsStartedJoinedSpokenInReadBackAndEnded()
    {
        var conversations = Get<ConversationService>();
        var (session, conversation) = await conversations.StartSessionAsync(Ct);
        var (joined, _) = await conversations.JoinSessionAsync(session.SessionCode.ToLowerInvariant(), Ct);
        Assert.Equal(session.SessionId, joined.SessionId);

        // Speech and translation go through the backend's broker, which takes a session's access token.
        var created = await Get<SessionApiClient>().CreateSessionAsync("Dr. Test", ct: Ct);
        var auth = Get<SessionAuthStore>();
        await auth.SaveAsync(new SessionIdentity(created.SessionId, created.ParticipantId, SessionRole.Host, "Dr. Test", created.AccessToken, created.ExpiresAt));
        try
        {
            TestDevice.Hear("Where does it hurt?");
            await conversations.SpeakAndRecordAsync(conversation.ConversationId, ParticipantRole.Provider, "en-US", "en", "es", "es-ES", speakOutLoud: false, Ct);
        }
        finally
        {
            await auth.ClearAsync();
        }

        var (row, text, translated, _) = Assert.Single(await conversations.GetUtterancesAsync(conversation.ConversationId, Ct));
        Assert.Equal("Where does it hurt?", text);
        Assert.Equal("[es] Where does it hurt?", translated);
        Assert.DoesNotContain("hurt", System.Text.Encoding.UTF8.GetString(row.CipherText));

        // A device whose wrap key is another one cannot read the rows.
        string wrapKeyId = new AesGcmCryptoService(new MauiSecureKeyStore()).WrapKeyId;
        string? wrapKey = await SecureStorage.GetAsync(wrapKeyId);
        await SecureStorage.SetAsync(wrapKeyId, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        try
        {
            var otherDevice = new ConversationService(Get<AppInitializer>(), Get<AppDbContext>(),
                new AesGcmCryptoService(new MauiSecureKeyStore()), Get<ISpeechToTextService>(),
                Get<ITranslateService>(), Get<ITextToSpeechService>(), Get<IClock>());
            await Assert.ThrowsAnyAsync<CryptographicException>(() => otherDevice.GetUtterancesAsync(conversation.ConversationId, Ct));
        }
        finally
        {
            await SecureStorage.SetAsync(wrapKeyId, wrapKey!);
        }

        await conversations.EndSessionAsync(session.SessionId, Ct);
        Assert.False((await conversations.GetStoredSessionsAsync(Ct)).Single(s => s.SessionId == session.SessionId).IsActive);
        await Assert.ThrowsAsync<InvalidOperationException>(() => conversations.JoinSessionAsync(session.SessionCode, Ct));
    }

    [Fact]
    public void OnlyTheRoleHoldingTheTurnSpeaksUntilItReleasesIt()
    {
        var conversations = Get<ConversationService>();
        var session = Guid.NewGuid();

        Assert.True(conversations.TryAcquireSpeakTurn(session, ParticipantRole.Provider, out _));
        Assert.False(conversations.TryAcquireSpeakTurn(session, ParticipantRole.Patient, out var holder));
        Assert.Equal(ParticipantRole.Provider, holder);
        conversations.ReleaseSpeakTurn(session, ParticipantRole.Patient);
        Assert.Equal(ParticipantRole.Provider, conversations.GetActiveSpeaker(session));
        conversations.ReleaseSpeakTurn(session, ParticipantRole.Provider);
        Assert.True(conversations.TryAcquireSpeakTurn(session, ParticipantRole.Patient, out _));
    }
}
