/*
 * Listens on a SignalR hub for a session:ended message and raises SessionEnded with a session id.
 * The connection and its handler are set up in the constructor, before StartAsync is called.
 * StartAsync swallows connection failures, so a caller gets no error if the hub is unreachable.
 * DisposeAsync stops and then disposes the connection.
 */
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using Microsoft.AspNetCore.SignalR.Client;
using System.Text.Json;

namespace LannoVio.App.Services;

public sealed class SessionEndMonitor : IAsyncDisposable
{
    private readonly Guid _sessionId;
    private readonly HubConnection _connection;

    public event Action<Guid>? SessionEnded;

    public SessionEndMonitor(Guid sessionId, Uri hubUri)
    {
        _sessionId = sessionId;
        _connection = new HubConnectionBuilder()
            .WithUrl(hubUri)
            .WithAutomaticReconnect(new PersistentRetryPolicy())
            .Build();

        // The event always fires. A parseable string id is passed on, while an object-valued id,
        // an unparseable string or a missing property all fall back to this monitor's own session
        // id.
        _connection.On<JsonElement>("session:ended", payload =>
        {
            Guid? sessionId = null;

            if (payload.TryGetProperty("sessionId", out var sessionIdElement))
            {
                if (sessionIdElement.ValueKind == JsonValueKind.String
                    && Guid.TryParse(sessionIdElement.GetString(), out var parsed))
                {
                    sessionId = parsed;
                }
                else if (sessionIdElement.ValueKind == JsonValueKind.Object)
                {
                    sessionId = _sessionId;
                }
            }

            SessionEnded?.Invoke(sessionId ?? _sessionId);
        });
    }

    public async Task StartAsync(CancellationToken ct)
    {
        try
        {
            await _connection.StartAsync(ct);
        }
        catch
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Stop failures are ignored so that DisposeAsync still reaches the dispose call.
            await _connection.StopAsync();
        }
        catch
        {
        }

        await _connection.DisposeAsync();
    }
}
