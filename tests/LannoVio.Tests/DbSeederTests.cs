using LannoVio.Core.Domain;
using LannoVio.Core.Services;
using LannoVio.Data;
using LannoVio.Data.Seed;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace LannoVio.Tests;

public class DbSeederTests
{
    [Fact]
    public async Task SeedsSqliteDatabaseOnceAndNotTwice()
    {
        string path = Path.Combine(Path.GetTempPath(), $"lannovio-seed-{Guid.NewGuid():N}.db");
        var options = new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={path};Pooling=False").Options;
        try
        {
            await using (var db = new AppDbContext(options))
            {
                await db.Database.EnsureCreatedAsync();
                await DbSeeder.SeedAsync(db, new SystemClock(), CancellationToken.None);
                await DbSeeder.SeedAsync(db, new SystemClock(), CancellationToken.None);
            }

            await using var check = new AppDbContext(options);
            Tenant tenant = await check.Tenants.SingleAsync();
            Assert.Equal("Demo Clinic", tenant.Name);
            Assert.Equal(AppMode.LocalTranslateOnline, (await check.Policies.SingleAsync()).AppMode);
            Assert.Equal(2, await check.LanguagePreferences.CountAsync());
            Assert.Equal(AuditEventType.SyncUploaded, (await check.AuditLogs.SingleAsync()).EventType);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
