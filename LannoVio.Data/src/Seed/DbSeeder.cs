using Microsoft.EntityFrameworkCore;

using LannoVio.Core.Domain;
using LannoVio.Core.Services;

namespace LannoVio.Data.Seed;

/// <summary>
/// Provides methods for seeding the database with initial tenant and audit data.
/// </summary>
public static class DbSeeder
{
   /// <summary>
   /// Seeds the database with a default demo tenant, policy, language preferences, and audit log entry if no tenants exist.
   /// </summary>
   /// <param name="db">The application database context used to access and modify the database.</param>
   /// <param name="clock">The clock service used to obtain the current date and time.</param>
   /// <param name="ct">A cancellation token to observe while waiting for the task to complete.</param>
   public static async Task SeedAsync(AppDbContext db, IClock clock, CancellationToken ct)
   {
      // Seeding runs only while the tenant table is empty; any existing tenant, even a non-demo
      // one, skips the whole seed.
      var exists = await db.Tenants.AnyAsync(ct);
      if (exists)
      {
         return;
      }

      var tenant = new Tenant
      {
         Name = "Demo Clinic",
         CreatedUtc = clock.UtcNow,
         UpdatedUtc = clock.UtcNow
      };

      var policy = new PolicyProfile
      {
         TenantId = tenant.TenantId,
         AppMode = AppMode.LocalTranslateOnline,
         StorageMode = TranscriptStorageMode.LocalEncrypted,
         RetentionDays = 7,
         AllowTranscriptExport = true,
         AllowTranscriptEdit = false,
         AutoLockSeconds = 60,
         CreatedUtc = clock.UtcNow,
         UpdatedUtc = clock.UtcNow
      };

      // No UserId is set, so these preferences belong to the tenant by role rather than to a user.
      var defaultClinicUserLanguages = new LanguagePreference
      {
         TenantId = tenant.TenantId,
         Role = ParticipantRole.ClinicUser,
         SpeechLocale = "en-US",
         TranslateLanguage = "en",
         AutoDetectSpeechLocale = false,
         AutoDetectTranslateLanguage = false,
         UpdatedUtc = clock.UtcNow
      };

      var defaultPatientLanguages = new LanguagePreference
      {
         TenantId = tenant.TenantId,
         Role = ParticipantRole.Patient,
         SpeechLocale = "es-MX",
         TranslateLanguage = "es",
         AutoDetectSpeechLocale = false,
         AutoDetectTranslateLanguage = false,
         UpdatedUtc = clock.UtcNow
      };

      db.Tenants.Add(tenant);
      db.Policies.Add(policy);
      db.LanguagePreferences.AddRange(defaultClinicUserLanguages, defaultPatientLanguages);
      // The seed is logged under the SyncUploaded event type.
      db.AuditLogs.Add(new AuditLog
      {
         TenantId = tenant.TenantId,
         EventType = AuditEventType.SyncUploaded,
         Summary = "Initial seed created",
         CreatedUtc = clock.UtcNow
      });

      // One SaveChanges call, so the tenant and all its seeded rows are written together or not at
      // all.
      await db.SaveChangesAsync(ct);
   }
}
