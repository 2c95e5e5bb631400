/*
 * Entity Framework Core context for onboarding version records. Its model configuration makes Id
 * database-generated on insert and gives MajorVersion and MinorVersion database defaults of 0 and
 * 1.
 */
using Microsoft.EntityFrameworkCore;
using TormeVan.Models;

namespace TormeVan.Data
{
    public class VersionHistoryDbContext : DbContext
    {
        public VersionHistoryDbContext(DbContextOptions<VersionHistoryDbContext> options)
            : base(options) { }

        public DbSet<OnboardingVersion> OnboardingVersions { get; set; } = null!;

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<OnboardingVersion>(entity =>
            {
                entity.Property(c => c.Id).ValueGeneratedOnAdd();
                entity.Property(c => c.MajorVersion).HasDefaultValue(0);
                // Used only when an inserted row leaves MinorVersion unset, so a new record starts
                // at version 0.1.
                entity.Property(c => c.MinorVersion).HasDefaultValue(1);
            });

            // The base call comes after this entity's configuration, so later model conventions
            // still run.
            base.OnModelCreating(modelBuilder);
        }
    }
}
