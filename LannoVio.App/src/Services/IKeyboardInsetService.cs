/*
 * Contract for tracking on-screen keyboard height between Start and Stop calls.
 */
namespace LannoVio.App.Services;

public interface IKeyboardInsetService
{
    event EventHandler<double> KeyboardHeightChanged;

    double CurrentHeight { get; }

    void Start();

    void Stop();
}
