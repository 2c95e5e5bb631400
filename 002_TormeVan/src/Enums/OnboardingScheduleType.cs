/*
 * Holds the two schedule kinds: completing an onboarding or reviewing it.
 */
namespace TormeVan.Enums;

public class OnboardingScheduleType
{
    public enum ScheduleType
    {
        COMPLETE,
        REVIEW
    }
}
