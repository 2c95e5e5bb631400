/*
 * Shared-link records for sharable objects, PIN records tied to a token id and an email, and
 * role-based assignments of items. The kind of shared or assigned object comes from
 * `ShareObjectTypeEnum`, and `TargetObjectId` or `ItemId` holds its id.
 */
using System.ComponentModel.DataAnnotations.Schema;
using static TormeVan.Enums.ShareObjectType;

namespace TormeVan.Models
{
    public class SharedLinks
    {
        public int Id { get; set; }
        public string FromUserId { get; set; }
        public int? OnboardingId { get; set; }
        public int TargetObjectId { get; set; }
        public ShareObjectTypeEnum ShareObjectType { get; set; }
        public Enums.ShareType.Type ShareType { get; set; }
        public string TargetAudience { get; set; }
        public string Token { get; set; }
        public string Metadata { get; set; }
        public DateTime Date { get; set; }
        public int? SpaceId { get; set; }
        public DateTime? AddedAt { get; set; }
        public bool WasUpdated { get; set; }
        /// <summary>
        /// `NotMapped` keeps this user out of the database. It is null unless code sets it after
        /// loading.
        /// </summary>
        [NotMapped]
        public AspNetUser User { get; set; }
    }

    public class SharedLinkToken
    {
        public int Id { get; set; }
        public string TokenId { get; set; }
        public string Email { get; set; }
        public string PIN { get; set; }
        /// <summary>
        /// The field is not nullable, so every PIN record carries a time.
        /// </summary>
        public DateTime PIN_Timestamp { get; set; }
    }

    public class AssignedItemsByRole
    {
        public int Id { get; set; }
        public int ItemId { get; set; }
        public string RoleId { get; set; }
        public ShareObjectTypeEnum ShareObjectType { get; set; }
        public DateTime? AssignedAt { get; set; }
        public string AssignedByUserId { get; set; }
        public string AspNetUserId { get; set; }
        /// <summary>
        /// The attribute ties `UserRole` to `RoleId`, so loading it fetches the assigned role.
        /// </summary>
        [ForeignKey(nameof(RoleId))]
        public virtual AspNetRole UserRole { get; set; }
    }
}
