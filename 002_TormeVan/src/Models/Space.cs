/*
 * Space is one node in a tree of spaces: it links upward through ParentId and RootId, is ordered
 * among its siblings by OrdinalPosition, and carries the title, icon and description of the
 * certificate it can award. OnboardingsInSpace is the join row that puts one onboarding into one
 * space, with its own position and breadcrumb text.
 */
using System.ComponentModel.DataAnnotations.Schema;
using TormeVan.CustomAttributes;
using TormeVan.Interfaces;
using static TormeVan.Enums.ShareObjectType;

namespace TormeVan.Models
{
    [Sharable(ShareObjectTypeEnum.SPACE)]
    public class Space : IIdentification
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Icon { get; set; }
        public string UrlName { get; set; }
        public int? ParentId { get; set; }
        public int? RootId { get; set; }
        public int? OrdinalPosition { get; set; }
        public bool HideFromSidebar { get; set; }
        public string SubscriptionId { get; set; }
        public string PaymentLink { get; set; }
        public string CertificateTitle { get; set; }
        public string CertificateIcon { get; set; }
        public string CertificateDescription { get; set; }
        /// <summary>
        /// EF Core stores no column for the [NotMapped] members, so a freshly loaded object has 0,
        /// null or an empty value here until code in memory sets them.
        /// </summary>
        [NotMapped]
        public int ChildrenCount { get; set; }
        [NotMapped]
        public List<Space> Subspaces { get; set; }
    }

    public class OnboardingsInSpace
    {
        public int Id { get; set; }
        public int OnboardingId { get; set; }
        public virtual Onboarding Onboarding { get; set; }
        public int SpaceId { get; set; }
        public virtual Space Space { get; set; }
        public int? OrdinalPosition { get; set; }
        public int? RootSpaceId { get; set; }
        public string CalculatedBreadCrumb { get; set; }
        [NotMapped]
        public string CurrentUserStats { get; set; }
    }
}
