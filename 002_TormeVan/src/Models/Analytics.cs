using static TormeVan.Enums.OnboardingType;

namespace TormeVan.Models
{
    public class OnboardingAnalytics
    {
        public int Id { get; set; }
        public int OnboardingId { get; set; }
        public string UserID { get; set; }
        public OnboardingTypeEnum? Type { get; set; }
        public DateTime TimeStamp { get; set; }
    }

    public class OnboardingStepAnalytics
    {
        public int Id { get; set; }
        public int OnboardingId { get; set; }
        public string StepId { get; set; }
        public string UserId { get; set; }
        public string Reason { get; set; }
        public Enums.FeedbackType.Type Type { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class OnboardingFeedback
    {
        public int Id { get; set; }
        public int OnboardingId { get; set; }
        public string UserId { get; set; }
        public DateTime Timestamp { get; set; }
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
