namespace LannoVio.App.Services;

/// <summary>
/// Outcome of a device reset.
/// </summary>
/// <param name="DeviceUnlinked">
/// True if the device was unlinked by the reset. False if the device was
/// already unlinked.
/// </param>
public readonly record struct DeviceResetResult(bool DeviceUnlinked);
