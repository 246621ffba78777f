namespace LannoVio.App.Services.Api;

/// <summary>
/// Logs each backend call that fails: a non-success status as a warning, a thrown error as an
/// error. Only the method and path are logged, never the query, headers or body.
/// </summary>
public sealed class ApiLoggingHandler : DelegatingHandler
{
    private readonly IAppLogService _log;

    public ApiLoggingHandler(IAppLogService log)
    {
        _log = log;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var call = $"{request.Method} {request.RequestUri?.AbsolutePath}";
        try
        {
            var response = await base.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                await _log.LogWarningAsync("Api", $"{call} returned {(int)response.StatusCode}");
            }
            return response;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // A call the caller cancelled is not a failure; a timeout or network error is.
            await _log.LogErrorAsync("Api", $"{call} failed", ex);
            throw;
        }
    }
}
