using LannoVio.App.Services.Api;

namespace LannoVio.Tests;

/// <summary>Test helper: an IAppLogService that keeps what it is given.</summary>
internal sealed class RecordingLog : IAppLogService
{
    public List<(string Level, string Category, string Message, Exception? Exception)> Entries { get; } = [];

    public Task LogInfoAsync(string category, string message, string? details = null, SessionIdentity? identity = null, CancellationToken ct = default)
        => Add("Info", category, message, null);

    public Task LogWarningAsync(string category, string message, string? details = null, SessionIdentity? identity = null, CancellationToken ct = default)
        => Add("Warning", category, message, null);

    public Task LogErrorAsync(string category, string message, Exception? exception = null, string? details = null, SessionIdentity? identity = null, CancellationToken ct = default)
        => Add("Error", category, message, exception);

    private Task Add(string level, string category, string message, Exception? exception)
    {
        Entries.Add((level, category, message, exception));
        return Task.CompletedTask;
    }
}
