/*
 * Marks a class with one ShareObjectTypeEnum value, readable through SharableObjectId. Because
 * Inherited is false, subclasses do not carry their parent's tag.
 */
using System;
using static TormeVan.Enums.ShareObjectType;

namespace TormeVan.CustomAttributes
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class SharableAttribute : Attribute
    {
        public ShareObjectTypeEnum SharableObjectId { get; }

        public SharableAttribute(ShareObjectTypeEnum sharableObjectId)
        {
            SharableObjectId = sharableObjectId;
        }
    }
}
