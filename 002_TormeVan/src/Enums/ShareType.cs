/*
 * Holds the ways an item can be shared, from email to role.
 */
namespace TormeVan.Enums;

public class ShareType
{
    public enum Type
    {
        Email,
        SpecificDomains,
        Link,
        MagicLink,
        Role,
    }
}
