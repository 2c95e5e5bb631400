using System;
using static TormeVan.Enums.ShareObjectType;

namespace TormeVan.CustomAttributes
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class SharableAttribute : Attribute
    {
        public ShareObjectTypeEnum ShrarableObjectId { get; }

        public SharableAttribute(ShareObjectTypeEnum sharableObjectId)
        {
            ShrarableObjectId = sharableObjectId;
        }
    }
}
