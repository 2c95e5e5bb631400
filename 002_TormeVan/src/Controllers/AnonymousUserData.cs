/*
 * Describes a visitor who has no account, and builds a fixed guest profile, account and role list
 * from that visitor's id. Each expression-bodied member creates a new object on every read.
 */
using System;
using System.Collections.Generic;

namespace TormeVan.Controllers
{
    /// <summary>
    /// Data transfer object for anonymous user data
    /// </summary>
    public class AnonymousUserData
    {
        public string AnonymousId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime LastSeen { get; set; }
        public string UserAgent { get; set; }
        public string IpAddress { get; set; }

        public object User => new
        {
            userName = $"anonymous-{AnonymousId}@users.example",
            firstName = "Anonymous User",
            lastName = (string)null,
            email = "anonymous",
            firstName1 = "Anonymous",
            LastName = "User",
            Id = AnonymousId,
            VerifiedUser = true
        };

        public object Account => new
        {
            Name = "Syridor"
        };

        /// <summary>
        /// Lower-casing the guest role name keeps it matching CoreRole, which applies the same
        /// conversion.
        /// </summary>
        public List<string> Roles => new List<string>
        {
            TormeVan.Secuirty.SecurityConstants.GuestRoleName.ToLower()
        };

        public string CoreRole => TormeVan.Secuirty.SecurityConstants.GuestRoleName.ToLower();

        public bool VerifiedUser => true;

        public object UserPrefs => new { };

        public bool IsAnonymous => true;
    }
}
