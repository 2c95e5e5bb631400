/*
 * Fixed ids and names of the three roles that Program seeds at start, and a priority table keyed
 * by role name.
 */
namespace TormeVan.Secuirty
{
    public static class SecurityConstants
    {
        /// <summary>
        /// Seeding matches roles on these ids, so changing one adds a new role row instead of
        /// renaming the old one.
        /// </summary>
        public const string AdministrationRoleId = "0d3f7c2e-3b1a-4c5e-9a61-1f2b3c4d5e01";
        public const string EditorRoleId = "0d3f7c2e-3b1a-4c5e-9a61-1f2b3c4d5e02";
        public const string GuestRoleId = "0d3f7c2e-3b1a-4c5e-9a61-1f2b3c4d5e03";
        public const string AdministrationRoleName = "Admin";
        public const string EditorRoleName = "Editor";
        public const string GuestRoleName = "Guest";

        /// <summary>
        /// Role name to priority: the lowest value is the highest role.
        /// </summary>
        public static readonly Dictionary<string, int> RolePriorities = new()
        {
            { AdministrationRoleName, 0 },
            { EditorRoleName, 1 },
            { GuestRoleName, 2 },
        };
    }
}
