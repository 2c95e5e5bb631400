/*
 * Extends the Identity user with profile, key and tenant fields, and the Identity role with a
 * `Users` collection. The `Roles`/`Users` pair is the many-to-many that `ApplicationDbContext`
 * maps through `AspNetUserRole`.
 */
using Microsoft.AspNetCore.Identity;

namespace TormeVan.Models
{
    public class AspNetUser : IdentityUser
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string DisplayName { get; set; }
        public string AvatarUrl { get; set; }
        public string Image { get; set; }
        public string ApiKey { get; set; }
        public DateTime? LastLoginDate { get; set; }
        public DateTime? Created { get; set; }
        public string TenantId { get; set; }
        public string CompanyId { get; set; }
        /// <summary>
        /// The collection starts empty, so a new user can take roles without a null check.
        /// </summary>
        public virtual ICollection<AspNetRole> Roles { get; set; } = new List<AspNetRole>();
    }

    public class AspNetRole : IdentityRole
    {
        public virtual ICollection<AspNetUser> Users { get; set; } = new List<AspNetUser>();
    }

    public class AspNetUserRole : IdentityUserRole<string>
    {
    }
}
