/*
 * Contract for a running-session notice: start it, update its status, stop it.
 */
namespace LannoVio.App.Services;

public interface IOngoingSessionNotifier
{
    void Start(Guid sessionId, string title, string statusText, DateTimeOffset startedUtc);
    void UpdateStatus(string statusText);
    void Stop();
}
