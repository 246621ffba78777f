namespace LannoVio.App.Services.Api;

/// <summary>The payload was sealed under a key other than this session's current key, or was altered.</summary>
public sealed class SessionKeyMismatchException(string? keyId, Exception? inner = null)
    : Exception($"The payload's key ({keyId ?? "<none>"}) is not this session's key.", inner);

/// <summary>The payload is in an older format this encryptor no longer reads.</summary>
public sealed class LegacySessionPayloadException(string? keyId, string? algorithm)
    : Exception($"Legacy session payload (KeyId={keyId ?? "<none>"}; Algorithm={algorithm ?? "<none>"}).");
