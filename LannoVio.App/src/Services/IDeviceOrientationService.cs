/*
 * Contract for locking the screen to portrait and releasing that lock.
 */
namespace LannoVio.App.Services;

public interface IDeviceOrientationService
{
    void LockPortrait();
    void Unlock();
}
