/*
 * Declares three login provider values numbered from 1, so zero matches none.
 */
namespace TormeVan.Controllers
{
    public enum LoginProvider
    {
        MelvoVel = 1,
        LDAP = 2,
        LinkedIn = 3,
    }
}
