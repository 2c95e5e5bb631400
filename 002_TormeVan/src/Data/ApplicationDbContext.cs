/*
 * Entity Framework context over the Identity schema, using the app's own user, role and user-role
 * types, plus the app's tables. Migration SQL for each created table goes through
 * `SqliteSchemaGenerator`, which drops the foreign key on `OnboardingAnalytics.UserID`. Model
 * creation maps users to roles through `AspNetUserRole` and has the database compute three date
 * parts of each analytics timestamp. It also makes two analytics navigations load with every query
 * and cascades deletes from onboardings to steps to criteria.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using TormeVan.Models;

namespace TormeVan.Data
{
    public class ApplicationDbContext : IdentityDbContext<AspNetUser, AspNetRole, string, IdentityUserClaim<string>, AspNetUserRole,
        IdentityUserLogin<string>, IdentityRoleClaim<string>, IdentityUserToken<string>>
    {
        public readonly IHttpContextAccessor _httpContextAccessor;

        public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options, IHttpContextAccessor httpContextAccessor)
            : base(options)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// These three sets are aliases of the Identity base sets `Users`, `Roles` and `UserRoles`.
        /// Both names query the same tables, and the aliases add none.
        /// </summary>
        public DbSet<AspNetUser> AspNetUsers => Users;
        public DbSet<AspNetRole> AspNetRoles => Roles;
        public DbSet<AspNetUserRole> AspNetUserRoles => UserRoles;
        public DbSet<Onboarding> Onboardings { get; set; }
        public DbSet<OnboardingStep> OnboardingSteps { get; set; }
        public DbSet<OnboardingStepCriteria> OnboardingStepCriteria { get; set; }
        public DbSet<Space> Spaces { get; set; }
        public DbSet<OnboardingsInSpace> OnboardingsInSpaces { get; set; }
        public DbSet<OnboardingAnalytics> OnboardingAnalytics { get; set; }
        public DbSet<OnboardingStepAnalytics> OnboardingStepAnalytics { get; set; }
        public DbSet<OnboardingFeedback> OnboardingFeedbacks { get; set; }
        public DbSet<DocumentationRequest> DocumentationRequests { get; set; }
        public DbSet<SharedLinks> SharedLinks { get; set; }
        public DbSet<SharedLinkToken> SharedLinksTokens { get; set; }
        public DbSet<AssignedItemsByRole> AssignedItemsByRoles { get; set; }
        public DbSet<UserPref> UserPrefs { get; set; }
        public DbSet<SavedAnalyticsQuery> SavedAnalyticsQueries { get; set; }
        public DbSet<Workflow> Workflows { get; set; }
        public DbSet<WorkflowStep> WorkflowSteps { get; set; }
        public DbSet<ApplicationSettings> ApplicationSettings { get; set; }
        public DbSet<OnboardingDomain> OnboardingDomains { get; set; }
        public DbSet<OnboardingSchedule> OnboardingSchedules { get; set; }
        public DbSet<Webhook> Webhooks { get; set; }
        public DbSet<UserRoleOnboarding> UserRoleOnboardings { get; set; }

        /// <summary>
        /// `ReplaceService` swaps the migrations SQL generator only. Queries and saves use the
        /// provider's normal services.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
            => optionsBuilder.ReplaceService<Microsoft.EntityFrameworkCore.Migrations.IMigrationsSqlGenerator, SqliteSchemaGenerator>();

        protected override void OnModelCreating(ModelBuilder builder)
        {
            // The base call sets up the Identity tables and keys. The user-role mapping below
            // builds on those entities, so it has to come after.
            base.OnModelCreating(builder);
            // The join entity is the Identity user-role row, so `user.Roles` and `role.Users` read
            // the same rows that the `UserRoles` set holds.
            builder.Entity<AspNetUser>().HasMany(u => u.Roles).WithMany(r => r.Users)
                .UsingEntity<AspNetUserRole>(
                    j => j.HasOne<AspNetRole>().WithMany().HasForeignKey(ur => ur.RoleId),
                    j => j.HasOne<AspNetUser>().WithMany().HasForeignKey(ur => ur.UserId));
            // These SQLite expressions run in the database. For a timestamp in March,
            // `strftime('%m')` gives "03", and the cast turns it into 3.
            builder.Entity<OnboardingAnalytics>().Property(a => a.Timestamp_year).HasComputedColumnSql("CAST(strftime('%Y', TimeStamp) AS INTEGER)");
            builder.Entity<OnboardingAnalytics>().Property(a => a.Timestamp_month).HasComputedColumnSql("CAST(strftime('%m', TimeStamp) AS INTEGER)");
            // `%W` numbers weeks from 00, and week 01 starts on the year's first Monday. It can
            // differ from the culture week numbers that `SelectOnboardingMonth` groups by.
            builder.Entity<OnboardingAnalytics>().Property(a => a.Timestamp_week).HasComputedColumnSql("CAST(strftime('%W', TimeStamp) AS INTEGER)");
            // the analytics reports read these two navigations after their queries
            builder.Entity<OnboardingAnalytics>().Navigation(a => a.User).AutoInclude();
            builder.Entity<OnboardingAnalytics>().Navigation(a => a.Onboarding).AutoInclude();
            // deleteOnboarding removes the onboarding alone: its steps and their criteria go with it
            builder.Entity<OnboardingStep>().HasOne(s => s.Onboarding).WithMany(o => o.OnboardingSteps).OnDelete(DeleteBehavior.Cascade);
            // `WithMany()` with no argument leaves steps without a criteria collection, but
            // deleting a step still deletes its criteria.
            builder.Entity<OnboardingStepCriteria>().HasOne(c => c.OnboardingStep).WithMany().OnDelete(DeleteBehavior.Cascade);
        }
    }
}
