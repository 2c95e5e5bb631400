/*
 * Holds the schedule cadence enum, whose values match day counts, e.g. WEEKLY is 7.
 */
namespace TormeVan.Enums;

public class OnboardingSchedulePeriod
{
    public enum Cadence
    {
        NOW = 0,
        DAILY = 1,
        WEEKLY = 7,
        MONTHLY = 30,
        QUARTERLY = 90,
        YEARLY = 365,
        /// <summary>
        /// Negative marker, so it cannot clash with any day count.
        /// </summary>
        SPECIFIC_DATE = -1
    }
}
