/*
 * Turns incoming link text into typed app events. HandleUri accepts the LannoVio custom scheme, or
 * http/https links on two fixed hosts. It reads the link type from the custom-scheme host or the
 * first web path segment, then raises at most one of four events: session, auth verify, auth
 * verified or join. GetQueryParam does all query and fragment parsing. DeepLinkBridge holds raw
 * URI strings until a receiver is registered, then passes them on in arrival order, and after that
 * hands each new string straight to the receiver.
 */
namespace LannoVio.App.Services.Api;

public sealed class DeepLinkService
{
    public event EventHandler<JoinLinkData>? JoinLinkReceived;
    public event EventHandler<SessionLinkData>? SessionLinkReceived;
    public event EventHandler<string>? AuthVerifyLinkReceived;
    public event EventHandler? AuthVerifiedReceived;

    public void HandleUri(string uriText)
    {
        // Null, blank or relative text is dropped silently, and no event fires.
        if (string.IsNullOrWhiteSpace(uriText) || !Uri.TryCreate(uriText, UriKind.Absolute, out var uri)) return;

        var isCustomScheme = string.Equals(uri.Scheme, "LannoVio", StringComparison.OrdinalIgnoreCase);
        var isHttpsApp     = (string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(uri.Scheme, "http",  StringComparison.OrdinalIgnoreCase)) &&
                             (string.Equals(uri.Host, "portal.lannovio.example", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(uri.Host, "api.lannovio.example",    StringComparison.OrdinalIgnoreCase));

        if (!isCustomScheme && !isHttpsApp) return;

        var linkType = isCustomScheme ? uri.Host : uri.AbsolutePath.Trim('/').Split('/')[0];

        if (string.Equals(linkType, "session", StringComparison.OrdinalIgnoreCase))
        {
            // A missing or malformed sessionId fails TryParse, so the link is swallowed without an
            // event.
            if (Guid.TryParse(GetQueryParam(uri.Query, "sessionId"), out var sessionId))
                SessionLinkReceived?.Invoke(this, new SessionLinkData(sessionId));
            return;
        }

        if (string.Equals(linkType, "auth", StringComparison.OrdinalIgnoreCase))
        {
            // A web path "/auth/verify" trims to "auth/verify". Cutting linkType.Length (4)
            // characters leaves "/verify", and trimming that gives "verify".
            var authPath = isCustomScheme
                ? uri.AbsolutePath.Trim('/')
                : uri.AbsolutePath.Trim('/')[linkType.Length..].Trim('/');
            if (string.Equals(authPath, "verify", StringComparison.OrdinalIgnoreCase))
            {
                var authToken = GetQueryParam(uri.Query, "token");
                if (!string.IsNullOrWhiteSpace(authToken))
                    AuthVerifyLinkReceived?.Invoke(this, authToken);
            }
            else if (string.Equals(authPath, "verified", StringComparison.OrdinalIgnoreCase))
            {
                AuthVerifiedReceived?.Invoke(this, EventArgs.Empty);
            }
            return;
        }

        if (!string.Equals(linkType, "join", StringComparison.OrdinalIgnoreCase)) return;

        // A join link without a token raises nothing, even if it carries a secret.
        var token = GetQueryParam(uri.Query, "token");
        if (string.IsNullOrWhiteSpace(token)) return;

        // Secret may be encoded in the URL fragment
        string? secret = null;
        // "#secret=abc" is read as "?secret=abc" and gives "abc". A bare "#abc" without '=' is
        // unescaped whole to "abc". "#x=1" leaves secret null, so the query is tried next.
        if (!string.IsNullOrWhiteSpace(uri.Fragment))
        {
            var fragment    = uri.Fragment.TrimStart('#');
            var normalized  = fragment.StartsWith("?") ? fragment : "?" + fragment;
            secret          = GetQueryParam(normalized, "secret") ?? GetQueryParam(normalized, "key");

            if (string.IsNullOrWhiteSpace(secret) && !fragment.Contains('='))
                secret = Uri.UnescapeDataString(fragment);
        }

        // Fallback: secret is in the query string
        if (string.IsNullOrWhiteSpace(secret))
            secret = GetQueryParam(uri.Query, "secret") ?? GetQueryParam(uri.Query, "key");

        // The secret can still be null here when neither the fragment nor the query supplies one.
        JoinLinkReceived?.Invoke(this, new JoinLinkData(token, secret));
    }

    private static string? GetQueryParam(string query, string key)
    {
        if (string.IsNullOrWhiteSpace(query)) return null;
        var pairs = query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries);
        foreach (var pair in pairs)
        {
            // An idx of 0 or less skips pairs with no '=' or an empty name. For "a=1=2", splitting
            // at the first '=' returns the value "1=2".
            var idx = pair.IndexOf('=');
            if (idx <= 0) continue;
            if (!string.Equals(Uri.UnescapeDataString(pair[..idx]), key, StringComparison.OrdinalIgnoreCase)) continue;
            // The first matching name wins, so later duplicates are ignored.
            return Uri.UnescapeDataString(pair[(idx + 1)..]);
        }
        return null;
    }
}

/// <summary>
/// Broker that passes incoming URIs to whatever receiver is currently registered.
/// Queues anything that arrives before the receiver is registered, so cold-start
/// taps aren't lost.
/// </summary>
public static class DeepLinkBridge
{
    /// <summary>
    /// One lock guards both Pending and _receiver, so Handle cannot queue an item after
    /// RegisterReceiver has drained the queue.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly Queue<string> Pending = new();
    private static Action<string>? _receiver;

    public static void RegisterReceiver(Action<string> receiver)
    {
        List<string> drained;
        lock (Sync)
        {
            _receiver = receiver;
            // The queue is copied and cleared under the lock, but the receiver runs outside it, so
            // receiver code never holds Sync.
            drained = Pending.ToList();
            Pending.Clear();
        }
        foreach (var uri in drained) _receiver(uri);
    }

    public static void Handle(string uri)
    {
        Action<string>? receiver;
        lock (Sync)
        {
            receiver = _receiver;
            if (receiver is null)
            {
                Pending.Enqueue(uri);
                return;
            }
        }
        // A registered receiver is called outside the lock and on the caller's thread.
        receiver(uri);
    }
}
