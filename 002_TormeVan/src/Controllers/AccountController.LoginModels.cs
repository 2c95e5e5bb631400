/*
 * Request body shapes for account actions: one carries a user name, a password and an optional
 * login provider, and the other pairs a user name and new password with a token.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using TormeVan.Data;
using TormeVan.Models;




namespace TormeVan.Controllers
{
    public class LoginModel
    {
        public string User { get; set; }
        public string Pass { get; set; }
        /// <summary>
        /// Nullable, so a body that omits the provider binds with Provider left null.
        /// </summary>
        public LoginProvider? Provider { get; set; }
    }

   
    public class ConfirmNewPasswordModel
    {
        public string User { get; set; }
        public string Pass { get; set; }
        /// <summary>
        /// The token travels with the user name and new password so all three arrive together in
        /// one request.
        /// </summary>
        public string Token { get; set; }
    }
}
