/*
 * Searches an LDAP directory for person entries that have a mail attribute and turns each one into
 * an unsaved AspNetUser. GetUserByEmail escapes the address and narrows the search filter to it.
 * EnsureUserInDB then returns a user already stored under that user name or e-mail, or else
 * creates the directory user through UserManager. Each search opens, binds and disposes its own
 * connection.
 */
using System.DirectoryServices.Protocols;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Identity;
using TormeVan.Data;
using TormeVan.Models;

namespace TormeVan.Secuirty.LDAP
{
    /// <summary>
    /// Reads users from the directory named by the "Ldap" settings (Server, Port, BindDn, BindPassword, BaseDn).
    /// With no server set it finds no users. A user's Id is derived from its DN, so it stays the same between reads.
    /// </summary>
    public class LdapAuthentication
    {
        private readonly IConfiguration _config;

        public LdapAuthentication(IConfiguration config)
        {
            _config = config;
        }

        public List<AspNetUser> GetUsers() => GetUsers("(&(objectClass=person)(mail=*))");

        public List<AspNetUser> GetUsers(string filter)
        {
            var settings = _config.GetSection("Ldap");
            if (string.IsNullOrWhiteSpace(settings["Server"]))
                return new List<AspNetUser>();

            // The port defaults to 389 when the setting is absent.
            using var connection = new LdapConnection(new LdapDirectoryIdentifier(settings["Server"], settings.GetValue("Port", 389)));
            connection.SessionOptions.ProtocolVersion = 3;
            // An empty BindDn binds anonymously; otherwise a simple bind is made with BindDn and
            // BindPassword.
            connection.AuthType = string.IsNullOrEmpty(settings["BindDn"]) ? AuthType.Anonymous : AuthType.Basic;
            connection.Bind(new NetworkCredential(settings["BindDn"], settings["BindPassword"]));

            // The search covers BaseDn and every level below it, and fetches only these four
            // attributes.
            var request = new SearchRequest(settings["BaseDn"], filter, SearchScope.Subtree, "mail", "givenName", "sn", "displayName");
            var response = (SearchResponse)connection.SendRequest(request);
            return response.Entries.Cast<SearchResultEntry>()
                .Where(e => e.Attributes.Contains("mail"))
                .Select(e => new AspNetUser
                {
                    Id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(e.DistinguishedName.ToLowerInvariant()))).ToString(),
                    UserName = Value(e, "mail"),
                    Email = Value(e, "mail"),
                    FirstName = Value(e, "givenName"),
                    LastName = Value(e, "sn"),
                    DisplayName = Value(e, "displayName"),
                })
                .ToList();
        }

        public AspNetUser GetUserByEmail(string email)
        {
            // Backslash, asterisk, parentheses and NUL each become a backslash and two hex digits,
            // as RFC 4515 filter values require; for example, a*b@x becomes a\2ab@x.
            var escaped = string.Concat(email.Select(c => "\\*()\0".Contains(c) ? $"\\{(int)c:x2}" : c.ToString()));
            return GetUsers($"(&(objectClass=person)(mail={escaped}))").FirstOrDefault();
        }

        /// <summary>
        /// Adds the directory user to the database unless a user of that name is there; returns the stored user.
        /// </summary>
        public AspNetUser EnsureUserInDB(string username, AspNetUser user, UserManager<AspNetUser> userManager, ApplicationDbContext context)
        {
            if (user == null)
                return null;
            // A stored user matching either the given username or the directory e-mail is returned
            // unchanged.
            var existing = context.Users.FirstOrDefault(u => u.UserName == username || u.Email == user.Email);
            if (existing != null)
                return existing;

            user.Created = DateTime.Now;
            // This blocks until Identity has created the user; on failure, Identity's error
            // descriptions are joined into the exception message.
            var result = userManager.CreateAsync(user).GetAwaiter().GetResult();
            if (!result.Succeeded)
                throw new InvalidOperationException(string.Join(", ", result.Errors.Select(e => e.Description)));
            return user;
        }

        /// <summary>
        /// Takes the attribute's first value, or null when the entry has no such attribute.
        /// </summary>
        private static string Value(SearchResultEntry entry, string name) =>
            entry.Attributes.Contains(name) ? entry.Attributes[name][0]?.ToString() : null;
    }
}
