/*
 * Filters the entities a request may see by the current user's roles and shares, and offers a
 * stack-inspection check for code run inside an elevated wrapper. Both ApplyCurrentUserPermissions
 * overloads read the user's id and email claims and load their role ids. Admins and editors get
 * the input back unfiltered. For other users, the methods merge email shares, recent link shares
 * and role-assigned items into sets of permitted space and onboarding ids, widen space grants to
 * subspaces through BuildPermissionTree or BuildAccessForSubspaces, and keep only rows whose Id is
 * in the result. Space, onboarding-in-space, role and share lookups are cached through
 * CacheManager, so database changes can take until the cached entries expire to show up.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using TormeVan.Data;
using TormeVan.Interfaces;
using System.Diagnostics;
using System.Reflection;
using System.Security.Claims;
using System.Reflection.Metadata.Ecma335;
using TormeVan.CustomAttributes;
using static TormeVan.Enums.ShareObjectType;
using Type = TormeVan.Enums.ShareType.Type;
using TormeVan.Models;


namespace TormeVan.Secuirty
{
    /// <summary>
    /// Static holder for the extension methods; the only state it declares is the key strings
    /// below, and all caching goes through CacheManager.
    /// </summary>
    public static class PermissionsManager
    {
        public static string ONBOARDING_PERMISSIONS_KEY = "_ONBOARING_PERMISSIONS_KEY";
        public static string SPACE_PERMISSIONS_KEY = "_SPACE_PERMISSIONS_KEY";
        public static string ONBOARDING_IN_SPACES_KEY = "_ONBOARING_IN_SPACES_KEY";
        public static string ALL_PERMISSABLE_OBJECTS_KEY = "_ALL_PERMISSABLE_OBJECTS";
        public static string ALL_SPACES_KEY = "_ALL_PERMISSABLE_OBJECTS";


        /// <summary>
        /// Just runs an action wrapped in this method
        /// </summary>
        /// <param name="a"></param>
        public static void RunInElevatedMode(Action a)
        {
            // Nothing but the call happens here: IsInElevatedMode detects elevation by finding
            // this method's frame on the stack, so only code running inside the action sees
            // elevated mode, and nothing does once it returns.
            a.Invoke();
        }

        /// <summary>
        /// Checks whether we are in a method wrapped in an elevated service or not
        /// </summary>
        public static bool IsInElevatedMode() => IsMethodInCurrentStackFrame("RunInElevatedMode");

        /// <summary>
        /// checks whether a method's name is in the current stackframe
        /// </summary>
        /// <param name="methodName"></param>
        /// <returns></returns>
        public static bool IsMethodInCurrentStackFrame(string methodName)
        {
            // Captures the whole stack of the calling thread on each call, so each check costs a
            // full stack walk.
            StackTrace stackTrace = new StackTrace(true);
            foreach (var stackFrame in stackTrace.GetFrames())
            {
                MethodBase currentMethodInfo = stackFrame.GetMethod();
                // Matching uses the simple method name only, so a method with the same name in any
                // type counts as a match; GetMethod can return null, which the null-conditional
                // treats as no match.
                if (methodName == currentMethodInfo?.Name)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// This extension method is the guy that filters objects with the permissions of the current user
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="set"></param>
        /// <param name="context"></param>
        /// <param name="memoryCache"></param>
        /// <returns></returns>
        public static IQueryable<T> ApplyCurrentUserPermissions<T>(this DbSet<T> set, ApplicationDbContext context, IMemoryCache memoryCache) where T : class, IIdentification
        {
            // The user is identified by a custom "id" claim and the email claim; both stay null
            // when there is no HttpContext.
            var userId = context._httpContextAccessor.HttpContext?.User.FindFirst("id")?.Value;
            var userEmail = context._httpContextAccessor.HttpContext?.User.FindFirst(ClaimTypes.Email)?.Value;
            //get the user roles and check whether the current user is admin or editor
            var user = context.AspNetUsers.FirstOrDefault(x => x.Id == userId);
            // An unknown user inside a request sees nothing. With no HttpContext at all, the
            // method carries on with a null user id and so finds no roles.
            if ((user == null) && context._httpContextAccessor.HttpContext != null)
                return Enumerable.Empty<T>().AsQueryable();

            // Only an attribute declared directly on T is read; the non-admin path below
            // dereferences it, so T must carry SharableAttribute whenever a non-admin user reaches
            // this method.
            var sharableAttribute = typeof(T).GetCustomAttributes(typeof(SharableAttribute), false).FirstOrDefault() as SharableAttribute;

            // Role ids are lowercased on both sides, so the admin and editor checks below do not
            // depend on case.
            List<string> userRoles = context.AspNetUserRoles.Where(x => x.UserId.ToLower() == (userId ?? "").ToLower()).Select(x => x.RoleId.ToLower()).ToList();
            // Admins and editors skip all filtering and get the original set.
            if (!userRoles.Contains(SecurityConstants.AdministrationRoleId.ToLower()) &&
                !userRoles.Contains(SecurityConstants.EditorRoleId.ToLower()))
            {
                // The projection keeps only the ids and the space's ParentId, so the cached
                // objects are partial entities and must not be attached or saved.
                List<OnboardingsInSpace>? spaceOnboardings = CacheManager.GetOrSetCache("OnboardingsInSpaces", () =>
                {
                    return context.OnboardingsInSpaces.Select(item => new OnboardingsInSpace
                    {
                        SpaceId = item.SpaceId,
                        OnboardingId = item.OnboardingId,
                        Space = new Space { ParentId = item.Space.ParentId }
                    }).ToList();
                }, TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(5));

                // The cached space list holds just Id, ParentId and RootId, which is all the tree
                // walks below need.
                List<Space> allSpaces = CacheManager.GetOrSetCache("Spaces", () =>
                {
                    return context.Spaces.Select(item => new Space
                    {
                        Id = item.Id,
                        ParentId = item.ParentId,
                        RootId = item.RootId
                    }).ToList();
                }, TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(5));

                //get all assigned items by roles - grant access to them by default
                List<AssignedItemsByRole>? allPermissionsFromRoles = CacheManager.GetOrSetCache("AssignedItemsByRoles_" + string.Join("|", userRoles.OrderBy(r => r)), () =>
                {
                    // The cache key sorts the roles before joining them, so roles "b","a" and
                    // "a","b" both give "AssignedItemsByRoles_a|b" and share one entry.
                    return context.AssignedItemsByRoles.Where(x => userRoles.Contains(x.RoleId.ToLower())).ToList();
                }, TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(3));

                // Onboarding-typed entities: permitted onboardings are direct onboarding shares
                // and role items, plus every onboarding placed in a permitted space or one of its
                // subspaces.
                if (sharableAttribute.SharableObjectId == ShareObjectTypeEnum.ONBOARDING)
                {
                    //resolve email based permissions
                    var email_permissions = CacheManager.GetOrSetCache(userEmail + "_EmailBasedPermissions", () =>
                   {
                       // Email shares are cached per email address; with no email claim, the key
                       // and the filter both use a null email.
                       return context.SharedLinks
               .Where(sharedLink => sharedLink.ShareType == Type.Email && sharedLink.TargetAudience == userEmail && sharedLink.TargetObjectId != null)
               .Select(sharedLink => new { Id = sharedLink.TargetObjectId, Type = sharedLink.ShareObjectType }).ToList();
                   }, TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(3));

                    //resolve link based permissions
                    var link_permissions = CacheManager.GetOrSetCache("LinkBasedPermissions", () =>
                    {
                        // Link shares are cached under one key for all users and count only while
                        // Date plus one month is at or after now; for example, a link dated March
                        // 10 counts up to April 10.
                        return context.SharedLinks
                .Where(sharedLink => sharedLink.ShareType == Type.Link && sharedLink.TargetObjectId != null && sharedLink.Date.AddMonths(1) >= DateTime.Now)
                .Select(sharedLink => new { Id = sharedLink.TargetObjectId, Type = sharedLink.ShareObjectType }).ToList();
                    }, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(2));

                    //make distinct and put into onboardings and spaces
                    var result = email_permissions.Concat(link_permissions).GroupBy(x => new { x.Id, x.Type }).Select(g => g.First()).ToList();

                    //split back into onboarding and spaces
                    List<int> onboardings_permissions = result.Where(x => x.Type == ShareObjectTypeEnum.ONBOARDING).Select(x => x.Id).ToList();
                    // Shared space ids are kept only if the space exists in the cached list;
                    // onboarding ids get no such check.
                    List<int> space_permissions = result.Where(x => x.Type == ShareObjectTypeEnum.SPACE && allSpaces.Any(y => x.Id == y.Id)).Select(x => x.Id).ToList();

                    //inherit from permissions from roles
                    onboardings_permissions.AddRange(allPermissionsFromRoles.Where(x => x.ShareObjectType == ShareObjectTypeEnum.ONBOARDING).Select(x => x.ItemId));
                    // Role-assigned items are added without deduplication; duplicates are harmless
                    // because only Contains is used later.
                    space_permissions.AddRange(allPermissionsFromRoles.Where(x => x.ShareObjectType == ShareObjectTypeEnum.SPACE).Select(x => x.ItemId));

                    //find all spaces for the current permissions and propagate permissions down to subspaces
                    BuildPermissionTree(space_permissions, allSpaces, space_permissions);


                    // The space list is the same object that BuildPermissionTree just extended, so
                    // onboardings in inherited subspaces are included here too.
                    onboardings_permissions.AddRange(spaceOnboardings.Where(x => space_permissions.Contains(x.SpaceId)).Select(x => x.OnboardingId));

                    // Contains on a local list is turned by EF into an IN filter, so the query
                    // stays deferred and the ids are sent as parameters.
                    return set.Where(a => onboardings_permissions.Contains(a.Id));

                }
                else if (sharableAttribute.SharableObjectId == ShareObjectTypeEnum.SPACE)
                {
                    //resolve email based permissions
                    var email_permissions = CacheManager.GetOrSetCache(userEmail + "_EmailBasedPermissions", () =>
                    {
                        return context.SharedLinks
                            .Where(sharedLink => sharedLink.ShareType == Type.Email && sharedLink.TargetAudience == userEmail && sharedLink.TargetObjectId != null)
                            .Select(sharedLink => new { Id = sharedLink.TargetObjectId, Type = sharedLink.ShareObjectType }).ToList();
                    }, TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(3));

                    //resolve link based permissions
                    var link_permissions = CacheManager.GetOrSetCache("LinkBasedPermissions", () =>
                    {
                        return context.SharedLinks
                .Where(sharedLink => sharedLink.ShareType == Type.Link && sharedLink.TargetObjectId != null && sharedLink.Date.AddMonths(1) >= DateTime.Now)
                .Select(sharedLink => new { Id = sharedLink.TargetObjectId, Type = sharedLink.ShareObjectType }).ToList();
                    }, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(2));
                    // Grouping on the (Id, Type) pair removes entries granted by both an email
                    // share and a link share.
                    var result = email_permissions.Concat(link_permissions).GroupBy(x => new { x.Id, x.Type }).Select(g => g.First()).ToList();

                    // split to spaces
                    List<int> space_permissions =
                        result.Where(x => x.Type == ShareObjectTypeEnum.SPACE && allSpaces.Any(y => x.Id == y.Id)).Select(x => x.Id).ToList();

                    //inherit from permissions from roles
                    space_permissions.AddRange(allPermissionsFromRoles.Where(x => x.ShareObjectType == ShareObjectTypeEnum.SPACE).Select(x => x.ItemId));


                    // ToList takes a snapshot, so the ids that BuildAccessForSubspaces appends are
                    // not iterated again.
                    space_permissions.ToList().ForEach(x =>
                    {
                        var tempSpace = allSpaces.FirstOrDefault(y => y.Id == x);
                        if (tempSpace != null)
                        {
                            // Only non-root spaces are expanded here, so a grant on a root space
                            // adds just that root's id in this branch.
                            if (tempSpace.ParentId != null)
                                BuildAccessForSubspaces(tempSpace, allSpaces, space_permissions);
                        }
                    });

                    // A space row is visible when its own Id is a granted space or a descendant
                    // found by the walk above.
                    return set.Where(a => space_permissions.Contains(a.Id));
                }
            }
            // This is reached by admins and editors, and also when T's Sharable type is neither
            // ONBOARDING nor SPACE.
            return set;
        }


        /// <summary>
        /// List overload of the above, the same applies when in-memory though, we directly filter a list
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="set"></param>
        /// <param name="context"></param>
        /// <param name="memoryCache"></param>
        /// <returns></returns>
        public static List<T> ApplyCurrentUserPermissions<T>(this List<T> set, ApplicationDbContext context, IMemoryCache memoryCache) where T : class, IIdentification
        {
            // Unlike the DbSet overload, the id is lowercased here, and every step is
            // null-conditional, so a missing accessor or user gives a null id.
            string userId = context._httpContextAccessor?.HttpContext?.User?.FindFirst("id")?.Value?.ToLower();
            string userEmail = context._httpContextAccessor?.HttpContext?.User?.FindFirst(ClaimTypes.Email)?.Value;

            List<string> userRoles = null;
            // The user record is never looked up here: an unknown or missing id just ends with no
            // roles, and the user is then filtered like any other non-privileged user.
            if (userId != null)
                userRoles = context.AspNetUserRoles.Where(x => x.UserId.ToLower() == userId.ToLower()).Select(x => x.RoleId.ToLower()).ToList();

            // An empty role list keeps the Contains checks and the role cache key working; for
            // example, the key becomes "AssignedItemsByRoles_".
            if (userRoles == null)
                userRoles = new List<string>();


            var sharableAttribute = typeof(T).GetCustomAttributes(typeof(SharableAttribute), false).FirstOrDefault() as SharableAttribute;

            // As in the DbSet overload, privileged roles bypass filtering, and non-privileged
            // users need SharableAttribute on T.
            if (!userRoles.Contains(SecurityConstants.AdministrationRoleId.ToLower()) &&
                !userRoles.Contains(SecurityConstants.EditorRoleId.ToLower()))
            {
                List<OnboardingsInSpace>? spaceOnboardings = CacheManager.GetOrSetCache("OnboardingsInSpaces", () =>
                {
                    return context.OnboardingsInSpaces.Select(item => new OnboardingsInSpace
                    {
                        SpaceId = item.SpaceId,
                        OnboardingId = item.OnboardingId,
                        Space = new Space { ParentId = item.Space.ParentId }
                    }).ToList();
                }, TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(5));

                List<Space> allSpaces = CacheManager.GetOrSetCache("Spaces", () =>
                {
                    return context.Spaces.Select(item => new Space
                    {
                        Id = item.Id,
                        ParentId = item.ParentId,
                        RootId = item.RootId
                    }).ToList();
                }, TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(5));

                //get all assigned items by roles - grant access to them by default
                List<AssignedItemsByRole>? allPermissionsFromRoles = CacheManager.GetOrSetCache("AssignedItemsByRoles_" + string.Join("|", userRoles.OrderBy(r => r)), () =>
                {
                    return context.AssignedItemsByRoles.Where(x => userRoles.Contains(x.RoleId.ToLower())).ToList();
                }, TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(3));

                // This branch rebuilds the onboarding rules of the DbSet overload and applies them
                // to the in-memory list.
                if (sharableAttribute.SharableObjectId == ShareObjectTypeEnum.ONBOARDING)
                {
                    //resolve email based permissions
                    var email_permissions = CacheManager.GetOrSetCache(userEmail + "_EmailBasedPermissions", () =>
                    {
                        return context.SharedLinks
                .Where(sharedLink => sharedLink.ShareType == Type.Email && sharedLink.TargetAudience == userEmail && sharedLink.TargetObjectId != null)
                .Select(sharedLink => new { Id = sharedLink.TargetObjectId, Type = sharedLink.ShareObjectType }).ToList();
                    }, TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(3));

                    //resolve link based permissions
                    var link_permissions = CacheManager.GetOrSetCache("LinkBasedPermissions", () =>
                    {
                        return context.SharedLinks
                .Where(sharedLink => sharedLink.ShareType == Type.Link && sharedLink.TargetObjectId != null && sharedLink.Date.AddMonths(1) >= DateTime.Now)
                .Select(sharedLink => new { Id = sharedLink.TargetObjectId, Type = sharedLink.ShareObjectType }).ToList();
                    }, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(2));

                    //make distinct and put into onboardings and spaces
                    var result = email_permissions.Concat(link_permissions).GroupBy(x => new { x.Id, x.Type }).Select(g => g.First()).ToList();

                    //split back into onboarding and spaces
                    List<int> onboardings_permissions = result.Where(x => x.Type == ShareObjectTypeEnum.ONBOARDING).Select(x => x.Id).ToList();
                    // Space shares are kept only when the space exists in the cached space list.
                    List<int> space_permissions = result.Where(x => x.Type == ShareObjectTypeEnum.SPACE && allSpaces.Any(y => x.Id == y.Id)).Select(x => x.Id).ToList();

                    //inherit from permissions from roles
                    onboardings_permissions.AddRange(allPermissionsFromRoles.Where(x => x.ShareObjectType == ShareObjectTypeEnum.ONBOARDING).Select(x => x.ItemId));
                    space_permissions.AddRange(allPermissionsFromRoles.Where(x => x.ShareObjectType == ShareObjectTypeEnum.SPACE).Select(x => x.ItemId));

                    //find all spaces for the current permissions and propagate permissions down to subspaces
                    BuildPermissionTree(space_permissions, allSpaces, space_permissions);

                    // Adds onboardings that sit in any directly granted or inherited space.
                    onboardings_permissions.AddRange(spaceOnboardings.Where(x => space_permissions.Contains(x.SpaceId)).Select(x => x.OnboardingId));

                    // Filtering runs in memory and returns a new list; the input list is left
                    // unchanged.
                    return set.Where(a => onboardings_permissions.Contains(a.Id)).ToList();
                }
                else if (sharableAttribute.SharableObjectId == ShareObjectTypeEnum.SPACE)
                {
                    //resolve email based permissions
                    var email_permissions = CacheManager.GetOrSetCache(userEmail + "_EmailBasedPermissions", () =>
                    {
                        return context.SharedLinks
                            .Where(sharedLink => sharedLink.ShareType == Type.Email && sharedLink.TargetAudience == userEmail && sharedLink.TargetObjectId != null)
                            .Select(sharedLink => new { Id = sharedLink.TargetObjectId, Type = sharedLink.ShareObjectType }).ToList();
                    }, TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(3));

                    //resolve link based permissions
                    var link_permissions = CacheManager.GetOrSetCache("LinkBasedPermissions", () =>
                        {
                            return context.SharedLinks
                .Where(sharedLink => sharedLink.ShareType == Type.Link && sharedLink.TargetObjectId != null && sharedLink.Date.AddMonths(1) >= DateTime.Now)
                .Select(sharedLink => new { Id = sharedLink.TargetObjectId, Type = sharedLink.ShareObjectType }).ToList();
                        }, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(2));

                    var result = email_permissions.Concat(link_permissions).GroupBy(x => new { x.Id, x.Type }).Select(g => g.First()).ToList();

                    // split to spaces
                    List<int> space_permissions =
                        result.Where(x => x.Type == ShareObjectTypeEnum.SPACE && allSpaces.Any(y => x.Id == y.Id)).Select(x => x.Id).ToList();

                    //inherit from permissions from roles
                    space_permissions.AddRange(allPermissionsFromRoles.Where(x => x.ShareObjectType == ShareObjectTypeEnum.SPACE).Select(x => x.ItemId));


                    // Iterates over a snapshot so the expansion can append to space_permissions
                    // safely.
                    space_permissions.ToList().ForEach(x =>
                    {
                        var tempSpace = allSpaces.FirstOrDefault(y => y.Id == x);
                        if (tempSpace != null)
                        {
                            if (tempSpace.ParentId != null)
                            {
                                // This overload also requires a RootId before expanding, so spaces
                                // without one keep only their own id.
                                if (tempSpace.RootId != null)
                                    BuildAccessForSubspaces(
                                        tempSpace,
                                        allSpaces, space_permissions
                                    );
                            }
                        }
                    });

                    // Returns a new list holding only the permitted spaces.
                    return set.Where(a => space_permissions.Contains(a.Id)).ToList();
                }
            }
            // The privileged path still copies the list, so callers always receive a list separate
            // from their input.
            return set.ToList();
        }


        /// <summary>
        /// Widens space grants to subspaces by appending to space_permissions. Callers pass the
        /// same list as both spaces and space_permissions, which works because the loop reads a
        /// snapshot.
        /// </summary>
        public static void BuildPermissionTree(List<int> spaces, List<Space> allSpaces, List<int> space_permissions)
        {
            // The snapshot also means ids appended in this call are never used as new starting
            // points.
            foreach (var space in spaces.ToList())
            {
                var space_object
                    = allSpaces.FirstOrDefault(x => x.Id == space);

                if (space_object == null)
                    continue;

                // A root grant covers every space whose RootId is this id; the root's own id is
                // already present because it came from the input list.
                if (space_object.ParentId == null)
                {
                    // For example, root 1 with descendants 2 (RootId 1) and 3 (RootId 1) adds 2
                    // and 3.
                    space_permissions.AddRange(allSpaces.Where(x => x.RootId == space).Select(x => x.Id));
                    continue;
                }

                // These two additions repeat ids that BuildAccessForSubspaces adds again; for
                // example, granting space 2 with child 3 gives 2, 2, 3, 2, 3. Repeats do not
                // change a Contains check.
                space_permissions.Add(space_object.Id);

                // Only direct children are added here; deeper levels come from the breadth-first
                // walk below.
                space_permissions.AddRange(allSpaces.Where(x => x.ParentId == space_object.Id).Select(x => x.Id));

                BuildAccessForSubspaces(
                    space_object,
                    allSpaces, space_permissions
                );
            }
        }

        /// <summary>
        /// Breadth-first walk that appends the starting space and each descendant found through
        /// ParentId links to space_ids_to_populate.
        /// </summary>
        public static void BuildAccessForSubspaces(Space space, IReadOnlyList<Space> allSpacesSource, List<int> space_ids_to_populate)
        {
            // There is no visited set, so ParentId links must form a tree; a cycle would keep the
            // loop running without end.
            var pending = new Queue<Space>();

            var current = space;
            while (current != null)
            {
                // Ids are appended without a duplicate check, so ids already in the list are added
                // again.
                space_ids_to_populate.Add(current.Id);

                foreach (var subspace in allSpacesSource.Where(s => s.ParentId == current.Id))
                    pending.Enqueue(subspace);

                // Each dequeue scans the whole space list for children, so a walk costs the number
                // of visited spaces times the list size.
                current = pending.Count > 0 ? pending.Dequeue() : null;
            }
        }
    }

}
