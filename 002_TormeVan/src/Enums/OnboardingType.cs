/*
 * Holds the onboarding states, numbered implicitly from zero in declaration order.
 */
namespace TormeVan.Enums;

public class OnboardingType
{
    public enum OnboardingTypeEnum
    {
        OPEN,
        COMPLETED,
        CERTIFICATE_ISSUED,
        ASSIGNED
    }
}
