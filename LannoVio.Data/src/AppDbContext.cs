/*
 * Maps the domain entities to tables and adds tenant-first composite indexes and ownership
 * relationships. Tenants own devices, users and policies. Sessions own conversations, and
 * conversations own utterances, so deleting a session also removes its conversations and, through
 * them, their utterances.
 */
using Microsoft.EntityFrameworkCore;

using LannoVio.Core.Domain;

namespace LannoVio.Data;

/// <summary>
/// Entity Framework Core database context for LannoVio, managing relational schema.
/// </summary>
/// <remarks>
/// This context includes indices on tenant and composite identity properties for 
/// efficient lookups in session, conversation, and device-related queries, along 
/// with cascading delete relationships to maintain referential integrity. Deleting 
/// a user sets the user reference of its language preferences to null.
/// </remarks>
public sealed class AppDbContext(DbContextOptions<AppDbContext> options) : DbContext(options)
{
   /// <summary>
   /// Each property calls Set&lt;T&gt;() when it is read, so every query goes through the context's
   /// own set rather than a stored field.
   /// </summary>
   public DbSet<Tenant> Tenants => Set<Tenant>();
   public DbSet<Device> Devices => Set<Device>();
   public DbSet<UserProfile> Users => Set<UserProfile>();
   public DbSet<LanguagePreference> LanguagePreferences => Set<LanguagePreference>();
   public DbSet<PolicyProfile> Policies => Set<PolicyProfile>();
   public DbSet<Session> Sessions => Set<Session>();
   public DbSet<Conversation> Conversations => Set<Conversation>();
   public DbSet<Utterance> Utterances => Set<Utterance>();
   public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
   public DbSet<DeviceKeyMaterial> DeviceKeys => Set<DeviceKeyMaterial>();

   protected override void OnModelCreating(ModelBuilder b)
   {
      base.OnModelCreating(b);

      // No IsUnique call is made, so several tenants may share the same ExternalRef value.
      b.Entity<Tenant>().HasIndex(x => x.ExternalRef);
      // Column order matters. This index helps filters on TenantId alone or on TenantId plus
      // Platform, but not filters on Model alone.
      b.Entity<Device>().HasIndex(x => new { x.TenantId, x.Platform, x.Model });

      b.Entity<UserProfile>().HasIndex(x => new { x.TenantId, x.Email });
      // IsActive is last, so finding a device's active session within a tenant can use all three
      // columns.
      b.Entity<Session>().HasIndex(x => new { x.TenantId, x.DeviceId, x.IsActive });
      b.Entity<Conversation>().HasIndex(x => new { x.TenantId, x.SessionId, x.CreatedUtc });
      b.Entity<Utterance>().HasIndex(x => new { x.TenantId, x.ConversationId, x.SpokeUtc });
      b.Entity<AuditLog>().HasIndex(x => new { x.TenantId, x.CreatedUtc });
      b.Entity<DeviceKeyMaterial>().HasIndex(x => new { x.TenantId, x.DeviceId, x.KeyPurpose, x.IsActive });

      b.Entity<Device>()
         .HasOne<Tenant>(x => x.Tenant)
         .WithMany(t => t.Devices)
         .HasForeignKey(x => x.TenantId)
         .OnDelete(DeleteBehavior.Cascade);

      b.Entity<UserProfile>()
         .HasOne<Tenant>(x => x.Tenant)
         .WithMany(t => t.Users)
         .HasForeignKey(x => x.TenantId)
         .OnDelete(DeleteBehavior.Cascade);

      b.Entity<PolicyProfile>()
         .HasOne<Tenant>(x => x.Tenant)
         .WithMany(t => t.Policies)
         .HasForeignKey(x => x.TenantId)
         .OnDelete(DeleteBehavior.Cascade);

      // SetNull requires that UserId can hold null. Preferences with no UserId, like the seeder's
      // per-role defaults, still load and keep their tenant.
      b.Entity<LanguagePreference>()
         .HasOne<UserProfile>(x => x.User)
         .WithMany(u => u.LanguagePreferences)
         .HasForeignKey(x => x.UserId)
         .OnDelete(DeleteBehavior.SetNull);

      // WithOne() takes no argument, so Conversation has no navigation back to Session. Only the
      // SessionId foreign key links them.
      b.Entity<Session>()
         .HasMany(x => x.Conversations)
         .WithOne()
         .HasForeignKey(c => c.SessionId)
         .OnDelete(DeleteBehavior.Cascade);

      b.Entity<Conversation>()
         .HasMany(x => x.Utterances)
         .WithOne()
         .HasForeignKey(u => u.ConversationId)
         .OnDelete(DeleteBehavior.Cascade);
   }
}
