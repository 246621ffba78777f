/*
 * Wipes local app state while keeping the device's identity. ResetAsync reads the device ID first
 * and asks the portal to unlink it within 20 seconds. It then clears both auth stores, secure
 * storage, preferences and the database files, and writes the ID back. Each step has its own
 * try/catch, so a failure is logged through SafeLogAsync and the rest still run. The result
 * reports only whether the unlink call returned true.
 */
using LannoVio.App.Services.Api;
using Microsoft.Maui.Storage;

namespace LannoVio.App.Services;

/// <summary>
/// Wipes all locally stored data on this device: SQLite DB, secure storage tokens,
/// and user preferences. The device always keeps its unique device ID so it can
/// rebind cleanly after a reset.
/// </summary>
public sealed class DeviceResetService
{
    private readonly PortalAuthStore        _portalAuth;
    private readonly SessionAuthStore       _sessionAuth;
    private readonly AppDbPathProvider      _dbPath;
    private readonly DeviceRegistrationService _deviceReg;
    private readonly PortalApiClient        _portalApi;
    private readonly IAppLogService         _log;

    public DeviceResetService(
        PortalAuthStore          portalAuth,
        SessionAuthStore         sessionAuth,
        AppDbPathProvider        dbPath,
        DeviceRegistrationService deviceReg,
        PortalApiClient          portalApi,
        IAppLogService           log)
    {
        _portalAuth  = portalAuth;
        _sessionAuth = sessionAuth;
        _dbPath      = dbPath;
        _deviceReg   = deviceReg;
        _portalApi   = portalApi;
        _log         = log;
    }

    /// <summary>
    /// The device ID is read before any clearing step and written back after the last one; moving
    /// the capture below the SecureStorage or Preferences wipes could lose it.
    /// </summary>
    public async Task<DeviceResetResult> ResetAsync()
    {
        await _log.LogInfoAsync("DeviceReset", "Full local reset requested");

        // Capture the device ID before we wipe so we can restore it afterwards.
        string? deviceId = null;
        try { deviceId = await _deviceReg.GetOrCreateDeviceIdAsync(); }
        catch (Exception ex) { await SafeLogAsync("capture device id", ex); }

        // Stays false when no ID was captured or when the unlink call throws; otherwise it holds
        // whatever bool the portal call returned.
        bool deviceUnlinked = false;
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            try
            {
                // Caps the portal call at 20 seconds; a timeout ends up in the catch below, so a
                // slow or unreachable server never blocks the local wipe.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                deviceUnlinked = await _portalApi.UnlinkDeviceAsync(deviceId, "erase_app_data", cts.Token);
                await _log.LogInfoAsync("DeviceReset", "Device unlinked from account", $"DeviceId={deviceId}");
            }
            catch (Exception ex)
            {
                await SafeLogAsync("unlink device from account", ex);
            }
        }

        // Ordered as independent steps: a throw in one clear is logged and the next still runs, so
        // a partial failure leaves as little behind as possible.
        try { await _portalAuth.ClearAsync();  } catch (Exception ex) { await SafeLogAsync("portal auth", ex); }
        try { await _sessionAuth.ClearAsync(); } catch (Exception ex) { await SafeLogAsync("session auth", ex); }

        try { SecureStorage.RemoveAll(); } catch (Exception ex) { await SafeLogAsync("secure storage", ex); }
        try { Preferences.Clear();        } catch (Exception ex) { await SafeLogAsync("preferences", ex); }
        try { DeleteDatabaseFiles();      } catch (Exception ex) { await SafeLogAsync("local database", ex); }

        // Re-seed device ID so the next sign-in reuses the same identity.
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            try { await _deviceReg.RestoreDeviceIdAsync(deviceId); }
            catch (Exception ex) { await SafeLogAsync("restore device id", ex); }
        }

        await _log.LogInfoAsync("DeviceReset", "Full local reset complete", $"DeviceIdRetained={!string.IsNullOrWhiteSpace(deviceId)}; DeviceUnlinked={deviceUnlinked}");
        return new DeviceResetResult(deviceUnlinked);
    }

    /// <summary>
    /// Removes the main SQLite file plus its sidecar files (for example "app.db3-wal"), which share
    /// the same base path; missing files are skipped.
    /// </summary>
    private void DeleteDatabaseFiles()
    {
        foreach (var suffix in new[] { "", "-wal", "-shm", "-journal" })
        {
            var path = _dbPath.DbPath + suffix;
            if (File.Exists(path))
                File.Delete(path);
        }
    }

    /// <summary>
    /// Swallows any exception from the logger itself, so a failed log write inside a catch block
    /// cannot abort the remaining reset steps.
    /// </summary>
    private async Task SafeLogAsync(string step, Exception ex)
    {
        try { await _log.LogErrorAsync("DeviceReset", $"Reset step failed: {step}", ex); }
        catch { /* log write must never propagate */ }
    }
}
