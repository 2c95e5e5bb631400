/*
 * Key-value preferences per user, and key-value settings for the whole application. Also named
 * workflows with their steps, onboarding domains, per-user review schedules that carry a cadence,
 * a type and an optional review date, and webhooks that store their event as an integer and their
 * headers as one string.
 */
using static TormeVan.Enums.OnboardingSchedulePeriod;
using static TormeVan.Enums.OnboardingScheduleType;

namespace TormeVan.Models
{
    public class UserPref
    {
        public int Id { get; set; }
        public string UserId { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class ApplicationSettings
    {
        public int Id { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class Workflow
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class WorkflowStep
    {
        public int Id { get; set; }
        public int WorkflowId { get; set; }
    }

    public class OnboardingDomain
    {
        public int Id { get; set; }
        public string Domain { get; set; }
        public string Label { get; set; }
        public string Version { get; set; }
        public string Icon { get; set; }
    }

    public class OnboardingSchedule
    {
        public int Id { get; set; }
        /// <summary>
        /// The onboarding and user are referenced by plain ids with no navigation properties.
        /// </summary>
        public int OnboardingId { get; set; }
        public string UserId { get; set; }
        public Cadence Cadence { get; set; }
        public ScheduleType Type { get; set; }
        public DateTime? DueForReview { get; set; }
    }

    public class Webhook
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string URL { get; set; }
        public int EventType { get; set; }
        public string Headers { get; set; }
    }
}
