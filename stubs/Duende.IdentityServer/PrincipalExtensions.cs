// Stand-in for Duende.IdentityServer (a paid library): only the one extension this program calls,
// true when the principal carries an authenticated identity.
using System.Security.Principal;

namespace Duende.IdentityServer.Extensions
{
    public static class PrincipalExtensions
    {
        public static bool IsAuthenticated(this IPrincipal principal) => principal?.Identity?.IsAuthenticated == true;
    }
}
