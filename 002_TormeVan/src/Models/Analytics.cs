/*
 * Entity types for analytics records: onboarding-level events, step flags and completions with
 * resolution fields, ratings feedback, role-based onboarding assignments, saved analytics filters
 * and documentation requests. `OnboardingAnalytics` rows are linked to users only through the
 * `User` navigation on `UserID`. The other user columns here are plain strings with no navigation.
 */
using System.ComponentModel.DataAnnotations.Schema;
using static TormeVan.Enums.OnboardingType;

namespace TormeVan.Models
{
    public class OnboardingAnalytics
    {
        public int Id { get; set; }
        public int OnboardingId { get; set; }
        /// <summary>
        /// `SqliteSchemaGenerator` creates no foreign key on this column. `GetUserActivity`
        /// compares it in lowercase against the signed-in user's lowercased email.
        /// </summary>
        public string UserID { get; set; }
        /// <summary>
        /// `SelectOnboardingMonth` casts its integer parameter to this enum and compares. A row
        /// with a null `Type` matches no such filter.
        /// </summary>
        public OnboardingTypeEnum? Type { get; set; }
        public DateTime TimeStamp { get; set; }
        public int Rating { get; set; }
        public string Comment { get; set; }
        public int? TimeSaved { get; set; }
        // Parts of TimeStamp, computed by the database (see ApplicationDbContext).
        public int Timestamp_year { get; private set; }
        /// <summary>
        /// The private setters stop app code from assigning these values. The database computes
        /// them from `TimeStamp`, and Entity Framework reads them back.
        /// </summary>
        public int Timestamp_month { get; private set; }
        public int Timestamp_week { get; private set; }
        public virtual Onboarding Onboarding { get; set; }
        [ForeignKey(nameof(UserID))]
        public virtual AspNetUser User { get; set; }
    }

    public class OnboardingStepAnalytics
    {
        public int Id { get; set; }
        public int OnboardingId { get; set; }
        public string StepId { get; set; }
        /// <summary>
        /// `GetUserActivity` matches this column the same way as `OnboardingAnalytics.UserID`, by
        /// lowercased email.
        /// </summary>
        public string UserId { get; set; }
        public string Reason { get; set; }
        public Enums.FeedbackType.Type Type { get; set; }
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// In the activity timeline, a resolved flag shows green with a check, and an unresolved
        /// one shows red.
        /// </summary>
        public bool Resolved { get; set; }
        public string ResolvedBy { get; set; }
        public string ResolvedComment { get; set; }
    }

    public class OnboardingFeedback
    {
        public int Id { get; set; }
        public int OnboardingId { get; set; }
        /// <summary>
        /// Unlike the two tables above, feedback is matched directly against the "id" claim, not
        /// the email.
        /// </summary>
        public string UserId { get; set; }
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// The timeline shows this as "n/5 stars" and colours 4 and up green, 3 yellow, and
        /// anything lower red.
        /// </summary>
        public int Rating { get; set; }
        public string Comment { get; set; }
        public int? TimeSaved { get; set; }
        public bool? WasArticleHelpful { get; set; }
        public bool? WasAlreadyKnown { get; set; }
        public bool? DidArticleSaveTime { get; set; }
    }

    /// <summary>
    /// A user's assignment to an onboarding under a role, with the dates of its progress.
    /// </summary>
    public class UserRoleOnboarding
    {
        public int Id { get; set; }
        public int OnboardingId { get; set; }
        public string UserId { get; set; }
        public string RoleId { get; set; }
        [ForeignKey(nameof(RoleId))]
        public virtual AspNetRole Role { get; set; }
        public DateTime? InvitedAt { get; set; }
        public DateTime? OpenedAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        public DateTime? DueDate { get; set; }
        public DateTime? StatusUpdatedAt { get; set; }
    }

    public class SavedAnalyticsQuery
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public List<string> RoleIds { get; set; }
        public List<int> OnboardingIds { get; set; }
        public List<int> SpaceIds { get; set; }
        public int? DateRange { get; set; }
    }

    public class DocumentationRequest
    {
        public int Id { get; set; }
        public string From { get; set; }
        public string Comment { get; set; }
        public string Domain { get; set; }
        public string Path { get; set; }
        public DateTime Date { get; set; }
        public bool Resolved { get; set; }
    }
}
