using LannoVio.App.Services.Api;
using Xunit;

namespace LannoVio.Tests;

// The session keys live in SecureStorage, which the device stand-in provides once installed (process wide).
public class SessionEncryptionTests
{
    static SessionEncryptionTests() => TestDevice.Install();

    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task HostAndJoinerWithTheSameInviteTokenReadEachOther()
    {
        var session = Guid.NewGuid();
        var host = new AesGcmSessionEncryptor();
        var joiner = new AesGcmSessionEncryptor();

        await host.SetKeyFromInviteTokenAsync(session, "ab12cd34", Ct);
        var fromHost = await host.EncryptAsync(session, "hello", "role=Provider", Ct);
        // The joiner derives again (the join page upper-cases the token) and replaces the stored key.
        await joiner.SetKeyFromInviteTokenAsync(session, "AB12CD34", Ct);

        Assert.Equal("hello", await joiner.DecryptAsync(session, fromHost, Ct));
        var fromJoiner = await joiner.EncryptAsync(session, "hola", "role=Patient", Ct);
        Assert.Equal("hola", await host.DecryptAsync(session, fromJoiner, Ct));
        Assert.False(fromHost.KeyId.EndsWith(":v1"));
        Assert.Equal(fromHost.KeyId, fromJoiner.KeyId);
    }

    [Fact]
    public async Task BothSidesAgreeAfterTheEcdhExchange()
    {
        var session = Guid.NewGuid();
        var host = new AesGcmSessionEncryptor();
        var joiner = new AesGcmSessionEncryptor();
        var hostPublic = await host.GetEcdhPublicKeyAsync(session, Ct);
        var joinerPublic = await joiner.GetEcdhPublicKeyAsync(session, Ct);

        await host.DeriveFromPartnerKeyAsync(session, joinerPublic, Ct);
        var fromHost = await host.EncryptAsync(session, "hello", "role=Provider", Ct);
        await joiner.DeriveFromPartnerKeyAsync(session, hostPublic, Ct);

        Assert.Equal("hello", await joiner.DecryptAsync(session, fromHost, Ct));
    }

    [Fact]
    public async Task AnotherSessionsKeyOrChangedAssociatedDataIsAMismatch()
    {
        var (mine, other) = (Guid.NewGuid(), Guid.NewGuid());
        var encryptor = new AesGcmSessionEncryptor();
        await encryptor.SetKeyFromInviteTokenAsync(mine, "token-one", Ct);
        await encryptor.SetKeyFromInviteTokenAsync(other, "token-two", Ct);
        var payload = await encryptor.EncryptAsync(other, "hello", "role=Provider", Ct);

        await Assert.ThrowsAsync<SessionKeyMismatchException>(() => encryptor.DecryptAsync(mine, payload, Ct));
        await Assert.ThrowsAsync<SessionKeyMismatchException>(() => encryptor.DecryptAsync(other, payload with { Aad = "role=Patient" }, Ct));
    }
}
