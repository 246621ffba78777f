/*
 * Runs one-time database setup and device registration at startup. EnsureInitializedAsync starts
 * InitializeCoreAsync at most once per instance and gives every caller the same stored task. That
 * work creates the schema, seeds data, picks the first tenant, adds or updates a Device row for
 * this hardware, and writes an AppInitialized audit entry.
 */
using LannoVio.Core.Domain;
using LannoVio.Core.Services;
using LannoVio.Data;
using LannoVio.Data.Seed;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;

namespace LannoVio.App.Services;

public sealed class AppInitializer
{
    private readonly AppDbContext _db;
    private readonly IClock _clock;
    /// <summary>
    /// Holds the single initialization task. Once set it is never cleared, so a faulted run is what
    /// all later callers see.
    /// </summary>
    private Task? _initTask;
    private readonly object _sync = new();

    public AppInitializer(AppDbContext db, IClock clock)
    {
        _db = db;
        _clock = clock;
    }

    public Task EnsureInitializedAsync(CancellationToken ct)
    {
        var existing = _initTask;
        if (existing is null)
        {
            lock (_sync)
            {
                // Re-read under the lock so two threads that both passed the first check cannot
                // both start initialization.
                existing = _initTask;
                if (existing is null)
                {
                    // Run initialization detached from the caller's token — a cancelled
                    // caller (e.g. the splash page navigating away) must NOT cancel DB setup.
                    existing = InitializeCoreAsync(CancellationToken.None);
                    _initTask = existing;
                }
            }
        }

        // awaiting a running task with a token does not cancel the underlying work
        return existing.WaitAsync(ct);
    }

    private async Task InitializeCoreAsync(CancellationToken ct)
    {
        await _db.Database.EnsureCreatedAsync(ct);
        await DbSeeder.SeedAsync(_db, _clock, ct);

        // FirstAsync throws on an empty table, which faults initialization. With no ordering,
        // which tenant comes first is left to the database.
        var tenant = await _db.Tenants.AsNoTracking().FirstAsync(ct);

        var platform = DeviceInfo.Platform.ToString();
        var model = DeviceInfo.Model;
        var osver = DeviceInfo.VersionString;
        var appver = AppInfo.VersionString;

        // Matches on tenant, platform and model only, so an OS or app upgrade updates the same row
        // instead of adding one.
        var device = await _db.Devices.FirstOrDefaultAsync(
            d => d.TenantId == tenant.TenantId && d.Platform == platform && d.Model == model, ct);

        var isNew = false;
        if (device is null)
        {
            isNew = true;
            device = new LannoVio.Core.Domain.Device
            {
                TenantId = tenant.TenantId,
                Platform = platform,
                Model = model,
                FriendlyName = platform + " " + model,
                OsVersion = osver,
                AppVersion = appver,
                FirstSeenUtc = _clock.UtcNow,
                LastSeenUtc = _clock.UtcNow,
            };
            _db.Devices.Add(device);
        }
        else
        {
            device.LastSeenUtc = _clock.UtcNow;
            device.AppVersion = appver;
            device.OsVersion = osver;
        }

        // Saved before the audit entry so that a new device is persisted before its DeviceId is
        // referenced.
        await _db.SaveChangesAsync(ct);

        _db.AuditLogs.Add(new AuditLog
        {
            TenantId = tenant.TenantId,
            DeviceId = device.DeviceId,
            EventType = AuditEventType.AppInitialized,
            Summary = isNew ? "App initialized (new device)" : "App initialized",
            CreatedUtc = _clock.UtcNow,
        });
        await _db.SaveChangesAsync(ct);
    }
}
