/*
 * Adds one rule to the standard Identity user validation: a user fails unless the user name equals
 * the email exactly.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;

namespace TormeVan.BusinessLayer.Identities
{
    public class CustomUserValidator<TUser> : UserValidator<TUser> where TUser : IdentityUser
    {
        public CustomUserValidator(IdentityErrorDescriber errors) : base(errors) { }

        public override async Task<IdentityResult> ValidateAsync(UserManager<TUser> manager, TUser user)
        {
            // Call the base method to validate other fields as usual
            IdentityResult result = await base.ValidateAsync(manager, user);

            // Now check if UserName matches Email.
            if (!string.Equals(user.Email, user.UserName))
            {
                var errors = result.Errors.ToList();
                errors.Add(new IdentityError
                {
                    Code = "InvalidUserName",
                    Description = "User name must match email address."
                });
                return IdentityResult.Failed(errors.ToArray());
            }

            return result;
        }
    }
}
