/*
 * Holds the trigger kinds; Default is first, so its value is zero.
 */
namespace TormeVan.Enums;
public class TriggerType{
    public enum TriggerTypeEnum
    {
        Default,
        SpecificDomains,
        PathOnly,
    }

}
