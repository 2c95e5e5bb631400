/*
 * Holds the webhook event kinds as nested enum EventType.
 */
using System.ComponentModel.DataAnnotations;

namespace TormeVan.Enums;

public class WebhookEventType
{
    /// <summary>
    /// Values are implicit, zero through seven, so inserting or reordering members shifts them.
    /// </summary>
    public enum EventType
    {
        STEP_COMPLETED,
        SOP_COMPLETED,
        STEP_FLAGGED,
        REQUEST_FOR_DOCUMENTATION_RECEIVED,
        SOP_SAVED,
        USER_CHANGED,
        USER_DELETED,
        CERTIFICATE_ISSUED
    }
}
