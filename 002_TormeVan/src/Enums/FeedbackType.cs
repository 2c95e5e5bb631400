/*
 * Holds the feedback kinds as the nested enum FeedbackType.Type.
 */
using HotChocolate;

namespace TormeVan.Enums;

public class FeedbackType
{
    public enum Type
    {
        COMPLETED,
        BLOCKED,
        VIEW
    }
}
