/*
 * Holds the kinds of object that can be shared.
 */
using HotChocolate;

namespace TormeVan.Enums;

public class ShareObjectType
{
    /// <summary>
    /// The GraphQL schema shows this enum as SharedObjectTypeEnum, not its C# name.
    /// </summary>
    [GraphQLName("SharedObjectTypeEnum")]
    public enum ShareObjectTypeEnum
    {
        ONBOARDING,
        SPACE,
    }
}
