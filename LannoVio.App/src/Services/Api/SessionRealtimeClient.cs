using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;

namespace LannoVio.App.Services.Api;

/// <summary>
/// Wraps one SignalR hub connection per access token; events fire on SignalR's callback threads, so
/// handlers must marshal to the UI thread themselves.
/// </summary>
public sealed class SessionRealtimeClient
{
    private readonly ApiSettings _settings;
    private readonly IAppLogService _log;

    private HubConnection? _connection;
    private string? _currentHubUri;

    public event EventHandler<ParticipantPresence>? OnParticipantConnected;
    public event EventHandler<ParticipantPresence>? OnParticipantDisconnected;
    public event EventHandler<ParticipantReadyEvent>? OnParticipantReady;
    public event EventHandler<long>? OnEventNew;
    public event EventHandler<Guid?>? OnTurnChanged;
    public event EventHandler<Guid>? OnSessionEnded;
    public event EventHandler<string>? OnKeyExchanged;
    public event EventHandler<bool>? OnPartnerPresenceChanged;
    public event EventHandler<bool>? OnPartnerTtsPlayingChanged;
    public event EventHandler<string>? OnRefreshRequested;
    public event EventHandler? OnReconnected;
    public event EventHandler? OnConnectionClosed;

    public SessionRealtimeClient(ApiSettings settings, IAppLogService log)
    {
        _settings = settings;
        _log = log;
    }

    public bool IsConnected => _connection?.State == HubConnectionState.Connected;

    public async Task ConnectAsync(string accessToken, CancellationToken ct)
    {
        var hubUri = _settings.BuildHubUri(accessToken);
        var hubUriString = hubUri.ToString();

        // A token change yields a different hub URI, so the old connection is torn down and a
        // fresh one built rather than reused.
        if (_connection is not null)
        {
            if (_connection.State == HubConnectionState.Connected && _currentHubUri == hubUriString)
            {
                // Already connected to the correct hub
                return;
            }

            // Disconnect from the wrong hub or in a bad state
            await DisconnectAsync(ct);
        }

        // Recorded before StartAsync, so a failed start still leaves the URI set; the next call
        // then sees a non-connected state and rebuilds.
        _currentHubUri = hubUriString;
        _connection = new HubConnectionBuilder()
            .WithUrl(hubUri)
            .WithAutomaticReconnect(new PersistentRetryPolicy())
            .Build();

        // Fires after automatic reconnection succeeds; subscribers should resync state, since
        // messages sent while disconnected are not replayed.
        _connection.Reconnected += _ =>
        {
            OnReconnected?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        };

        // Raised only once automatic reconnection gives up or on an explicit stop, so
        // DisconnectAsync also triggers it.
        _connection.Closed += _ =>
        {
            OnConnectionClosed?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        };

        _connection.On<JsonElement>("participant:connected", payload =>
        {
            var parsed = ParsePresence(payload);
            if (parsed is not null)
            {
                OnParticipantConnected?.Invoke(this, parsed);
            }
        });

        _connection.On<JsonElement>("participant:disconnected", payload =>
        {
            var parsed = ParsePresence(payload);
            if (parsed is not null)
            {
                OnParticipantDisconnected?.Invoke(this, parsed);
            }
        });

        // A missing, non-numeric or non-positive seq parses to 0 and is dropped, so subscribers
        // only ever see sequence numbers above zero.
        _connection.On<JsonElement>("event:new", payload =>
        {
            var seq = ParseLong(payload, "seq");
            if (seq > 0)
            {
                OnEventNew?.Invoke(this, seq);
            }
        });

        _connection.On<JsonElement>("participant:ready", payload =>
        {
            var parsed = ParseReady(payload);
            if (parsed is not null)
            {
                OnParticipantReady?.Invoke(this, parsed);
            }
        });

        // Raised even when the id is absent or unparsable, with null meaning no participant
        // currently holds the turn.
        _connection.On<JsonElement>("turn:changed", payload =>
        {
            var id = ParseGuidNullable(payload, "activeParticipantId");
            OnTurnChanged?.Invoke(this, id);
        });

        _connection.On<JsonElement>("session:ended", payload =>
        {
            var sessionId = ParseGuidNullable(payload, "sessionId");
            if (sessionId.HasValue)
            {
                OnSessionEnded?.Invoke(this, sessionId.Value);
            }
        });

        _connection.On<JsonElement>("key:exchanged", payload =>
        {
            var key = ParseString(payload, "publicKey");
            if (!string.IsNullOrWhiteSpace(key))
            {
                OnKeyExchanged?.Invoke(this, key!);
            }
        });

        _connection.On<JsonElement>("presence:paused", payload =>
        {
            // Only a JSON true counts; a missing property, a string "true" or any other value
            // reads as not paused.
            var paused = payload.TryGetProperty("paused", out var el) && el.ValueKind == JsonValueKind.True;
            OnPartnerPresenceChanged?.Invoke(this, paused);
        });

        _connection.On<JsonElement>("tts:playing", payload =>
        {
            var playing = payload.TryGetProperty("playing", out var el) && el.ValueKind == JsonValueKind.True;
            OnPartnerTtsPlayingChanged?.Invoke(this, playing);
        });

        _connection.On<JsonElement>("session:refresh", payload =>
        {
            // Always raised; a missing or null reason becomes "unspecified" so subscribers never
            // receive null.
            var reason = ParseString(payload, "reason") ?? "unspecified";
            OnRefreshRequested?.Invoke(this, reason);
        });

        await _connection.StartAsync(ct);
        // Only the scheme, host and path are logged, keeping the query string that carries the
        // token out of the log.
        await _log.LogInfoAsync("SignalR", "Connected to session hub", _settings.BuildHubUri(accessToken).GetLeftPart(UriPartial.Path), ct: ct);
    }

    public async Task DisconnectAsync(CancellationToken ct)
    {
        if (_connection is null)
        {
            return;
        }

        // Stop precedes dispose so the hub sees a clean close; fields are cleared only after both
        // succeed, so a throw leaves the old connection in place.
        await _connection.StopAsync(ct);
        await _connection.DisposeAsync();
        await _log.LogInfoAsync("SignalR", "Disconnected from session hub", ct: ct);
        _connection = null;
        _currentHubUri = null;
    }

    /// <summary>
    /// Returns false when not connected, so callers cannot tell a refused turn from a missing
    /// connection.
    /// </summary>
    public async Task<bool> BeginSpeakingAsync(CancellationToken ct)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected)
        {
            return false;
        }

        try
        {
            // The hub answers whether the speaking turn was granted.
            return await _connection.InvokeAsync<bool>("BeginSpeaking", ct);
        }
        catch (InvalidOperationException)
        {
            // Connection may have been disposed during disconnect/teardown.
            return false;
        }
    }

    /// <summary>
    /// Unlike the presence, TTS and refresh senders, this and the next three let
    /// InvalidOperationException from a concurrent teardown reach the caller.
    /// </summary>
    public async Task EndSpeakingAsync(CancellationToken ct)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected)
        {
            return;
        }

        await _connection.InvokeAsync("EndSpeaking", ct);
    }

    public async Task NotifyReadyAsync(string? languageCode, CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected)
        {
            return;
        }

        await _connection.InvokeAsync("NotifyReady", languageCode, ct);
    }

    public async Task NotifyNewEventAsync(long seq, CancellationToken ct)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected)
        {
            return;
        }

        await _connection.InvokeAsync("NotifyNewEvent", seq, ct);
    }

    public async Task ExchangeKeyAsync(string publicKeyBase64, CancellationToken ct)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected)
        {
            return;
        }

        await _connection.InvokeAsync("ExchangeKey", publicKeyBase64, ct);
    }

    public async Task NotifyPresenceAsync(bool paused, CancellationToken ct)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected)
            return;
        try
        {
            await _connection.InvokeAsync("NotifyPresence", paused, ct);
        }
        catch (InvalidOperationException)
        {
            // Connection torn down mid-flight.
        }
    }

    public async Task NotifyTtsPlayingAsync(bool playing, CancellationToken ct)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected)
            return;
        try
        {
            await _connection.InvokeAsync("NotifyTtsPlaying", playing, ct);
        }
        catch (InvalidOperationException)
        {
            // Connection torn down mid-flight.
        }
    }

    public async Task RequestRefreshAsync(string reason, CancellationToken ct)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected)
            return;
        try
        {
            await _connection.InvokeAsync("RequestRefresh", reason, ct);
        }
        catch (InvalidOperationException)
        {
            // Connection torn down mid-flight.
        }
    }

    private static ParticipantReadyEvent? ParseReady(JsonElement payload)
    {
        var id = ParseGuidNullable(payload, "participantId");
        if (id is null)
        {
            return null;
        }

        // An unknown role leaves the default enum value and a missing role becomes Provider; the
        // parse result is deliberately ignored.
        _ = Enum.TryParse<SessionRole>(ParseString(payload, "role") ?? "Provider", true, out var role);
        // Falls back to the role name so there is always a non-null label to show.
        var displayName = ParseString(payload, "displayName") ?? role.ToString();
        var languageCode = ParseString(payload, "languageCode");

        return new ParticipantReadyEvent(id.Value, role, displayName, languageCode);
    }

    private static ParticipantPresence? ParsePresence(JsonElement payload)
    {
        var id = ParseGuidNullable(payload, "participantId");
        if (id is null)
        {
            return null;
        }

        _ = Enum.TryParse<SessionRole>(ParseString(payload, "role") ?? "Provider", true, out var role);
        var displayName = ParseString(payload, "displayName") ?? role.ToString();

        return new ParticipantPresence(id.Value, role, displayName);
    }

    private static long ParseLong(JsonElement payload, string key)
        => long.TryParse(ParseString(payload, key), out var parsed) ? parsed : 0;

    private static Guid? ParseGuidNullable(JsonElement payload, string key)
        => Guid.TryParse(ParseString(payload, key), out var parsed) ? parsed : null;

    /// <summary>
    /// Numbers, booleans and objects come back as their raw JSON text, letting ids and seq arrive
    /// either quoted or unquoted; a non-object payload throws from TryGetProperty.
    /// </summary>
    private static string? ParseString(JsonElement payload, string key)
        => payload.TryGetProperty(key, out var value)
            ? value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Null => null,
                _ => value.ToString()
            }
            : null;
}
