/*
 * Serves the GraphQL read queries. Most resolvers return an Entity Framework set or query
 * directly, so the filtering and sorting middleware can work on it. Heavier lists are built by a
 * loader passed to CacheManager.GraphQLWithMemCache under a string key. Several of these are
 * narrowed by ApplyCurrentUserPermissions, shallow-copied with Copy, and then given the caller's
 * completion status by a GetStatsForUserAndOnboarding overload. Users merges database accounts
 * with LDAP directory accounts, then searches, sorts and pages the result in memory.
 * SpacePermissions reuses Users to attach an account to each shared link.
 */
#nullable enable

using System;
using System.Collections.Generic;
using HotChocolate;
using System.Linq;

using System.Linq.Expressions;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using HotChocolate.Data;
using HotChocolate.Resolvers;
using HotChocolate.Types;

using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using Serilog;

using TormeVan.Data;
using TormeVan.Enums;
using static TormeVan.Enums.OnboardingType;
using static TormeVan.Enums.ShareObjectType;
using TormeVan.Models;
using TormeVan.Secuirty;
using TormeVan.Secuirty.LDAP;

namespace TormeVan
{
    public class Query
    {
        /// <summary>
        /// Kept only to build LdapAuthentication inside Users.
        /// </summary>
        private IConfiguration _config;

        public Query(IConfiguration config)
        {
            _config = config;
        }

        [UseFiltering]
        [UseSorting]

        public List<Onboarding> Onboardings([Service] ApplicationDbContext dbContext, [Service] IMemoryCache memoryCache, HttpContext context)
        {
            // Loads every onboarding with its steps under the key "Onboardings" and applies the
            // caller's permissions. Each item is copied before GetStatsForUserAndOnboarding writes
            // CurrentUserStats, so the per-user value lands on the copy and not on the shared
            // cached object.
            var result = CacheManager.GraphQLWithMemCache<Onboarding>(() =>
                    dbContext.Onboardings.Include("OnboardingSteps").ToList(), "Onboardings")
                .ApplyCurrentUserPermissions(dbContext, memoryCache).Select(Copy).ToList();
            GetStatsForUserAndOnboarding(result, dbContext, context);
            return result;
        }

        [UseFiltering]
        [UseSorting]

        public List<OnboardingVersion> OnboardingsVersion([Service] VersionHistoryDbContext versionContext, [Service] IMemoryCache memoryCache, HttpContext context, IResolverContext resolverContext)
        {
            // Orders version rows newest first, by MajorVersion and then MinorVersion, so version
            // 2.0 comes before 1.9.
            return CacheManager.GraphQLWithMemCache<OnboardingVersion>(() => 
                    versionContext.OnboardingVersions
                        .OrderByDescending(x => x.MajorVersion)
                        .ThenByDescending(x => x.MinorVersion).ToList(), "OnboardingsVersion");
        }
        
        [UseFiltering]
        [UseSorting]

        public List<Onboarding> OnboardingsAndDrafts([Service] ApplicationDbContext dbContext, [Service] VersionHistoryDbContext versionContext, [Service] IMemoryCache memoryCache, HttpContext context)
        {
            return CacheManager.GraphQLWithMemCache<Onboarding>(() =>
            {
                // Merges live onboardings with the newest saved version of each UniqueVersionId.
                // The merged list is cached as a whole and then permission-filtered. Unlike
                // Onboardings, its items are not copied and get no per-user stats.
                var onboardings = dbContext.Onboardings.Include("OnboardingSteps").ToList();
                    
                 // Groups versions by UniqueVersionId and keeps only the highest major.minor row
                 // of each group before converting them.
                 var onboardingVersions = versionContext.OnboardingVersions
                     .GroupBy(x => x.UniqueVersionId)
                     .Select(g => g.OrderByDescending(x => x.MajorVersion)
                         .ThenByDescending(x => x.MinorVersion)
                         .First()) // Get the most recent version
                     .ToList();

                 // Convert OnboardingVersion to Onboarding and combine results
                 var combinedResult = new List<Onboarding>();
                 
                 // A converted version gets Id -1, which sets it apart from rows that exist in the
                 // Onboardings table. Null RawContent becomes an empty string.
                 var combined = onboardings.Concat(onboardingVersions.Select(v => new Onboarding
                     {
                         Id = -1,
                         Name = v.Name,
                         Description = v.Description,
                         RawContent = v.RawContent ?? "",
                         MajorVersion = v.MajorVersion,
                         MinorVersion = v.MinorVersion,
                         Properties = v.Properties,
                         UniqueVersionId = v.UniqueVersionId,
                         LastModified = v.LastModified
                     }))
                     .GroupBy(x => x.UniqueVersionId ?? Guid.Empty).ToList();
                 
                 foreach (var o in combined)
                 {
                     // Onboardings with no UniqueVersionId fall into the Guid.Empty group and are
                     // all kept. Every other group keeps only its highest version.
                     if(o.Key == Guid.Empty)
                         combinedResult.AddRange(o);
                     else
                     {
                         // Example: a live onboarding at 1.2 and a saved version at 1.3 with the
                         // same id returns the 1.3 version with Id -1. If both are at 1.2, the
                         // stable sort keeps the live row, because Concat put it first.
                         var first = o.OrderByDescending(x=>x.MajorVersion).ThenByDescending(x=>x.MinorVersion).First();
                         combinedResult.Add(first);
                     }
                        
                 }

                return combinedResult;
            }, "OnboardingsAndDrafts")
                .ApplyCurrentUserPermissions(dbContext,  memoryCache);
        }
        
        [UseFiltering]
        [UseSorting]

        public IQueryable<OnboardingStep> OnboardingStep([Service] ApplicationDbContext dbContext)
        {
            // Returning IQueryable lets UseFiltering and UseSorting add to the database query
            // instead of filtering rows already loaded.
            return dbContext.OnboardingSteps.Include("Onboarding");
        }

        [UseFiltering]
        [UseSorting]

        public IQueryable<Space> Subspaces([Service] ApplicationDbContext dbContext)
        {
            return dbContext.Spaces.OrderBy(x=>x.OrdinalPosition);
        }
        
        [UseFiltering]
        [UseSorting]

        public List<UserPref> UserPrefs([Service] ApplicationDbContext dbContext)
        {
            // Materialised with ToList, so filtering and sorting run in memory over every row.
            return dbContext.UserPrefs.ToList();
        }
        
        [UseFiltering]
        [UseSorting]

        public IQueryable<OnboardingStepCriteria> OnboardingStepCriteria([Service] ApplicationDbContext dbContext)
        {
            // Loads each criterion's step and that step's onboarding in the same query.
            return dbContext.OnboardingStepCriteria.Include("OnboardingStep").Include("OnboardingStep.Onboarding");
        }
        
        [UseFiltering]
        [UseSorting]

        public IQueryable<OnboardingAnalytics> OnboardingAnalytics([Service] ApplicationDbContext dbContext)
        {
            return dbContext.OnboardingAnalytics;
        }
        
        [UseFiltering]
        [UseSorting]

        public IQueryable<SavedAnalyticsQuery> SavedAnalyticsQuery([Service] ApplicationDbContext dbContext)
        {
            return dbContext.SavedAnalyticsQueries;
        }
        
        [UseFiltering]
        [UseSorting]

        public IQueryable<Workflow> Workflows([Service] ApplicationDbContext dbContext)
        {
            return dbContext.Workflows;
        }
        
        [UseFiltering]
        [UseSorting]

        public IQueryable<WorkflowStep> WorkflowSteps([Service] ApplicationDbContext dbContext)
        {
            return dbContext.WorkflowSteps;
        }
        
        [UseFiltering]
        [UseSorting]

        public IQueryable<Space> Spaces([Service] ApplicationDbContext dbContext, [Service] IMemoryCache cache)
        {
            // Permissions are applied to the query before the middleware adds the caller's
            // filters.
            return dbContext.Spaces.ApplyCurrentUserPermissions(dbContext, cache);
        }
        
        [UseFiltering]
        [UseSorting]

        public List<OnboardingsInSpace> OnboardingsInSpace([Service] ApplicationDbContext dbContext, [Service] IMemoryCache memoryCache, HttpContext httpContext)
        {
           // Cached list of onboarding-to-space links, ordered by OrdinalPosition. No permission
           // filter is applied here. Entries are copied before stats are written onto them.
           var result = CacheManager.GraphQLWithMemCache(() => dbContext.OnboardingsInSpaces.Include("Onboarding").Include("Space")
               .OrderBy(x=>x.OrdinalPosition).ToList(), "OnboardingsInSpace").Select(Copy).ToList();
           GetStatsForUserAndOnboarding(result, dbContext, httpContext);
            return result;
        }
        
        [UseFiltering]
        [UseSorting]

        public List<ApplicationSettings> ApplicationSettings([Service] ApplicationDbContext dbContext, [Service] IMemoryCache memoryCache, HttpContext httpContext)
        {
            return CacheManager.GraphQLWithMemCache(() => dbContext.ApplicationSettings.ToList(), "SpacePermissions");
        }
        
        [UseFiltering]
        [UseSorting]

        public List<OnboardingsInSpace> OnboardingsInSpaceMinimalSteps([Service] ApplicationDbContext dbContext, [Service] IMemoryCache memoryCache, HttpContext httpContext)
        {
            // Computes raw content inside the loader, so it runs only when the list is loaded, and
            // the results stay on the Onboarding objects held under this key.
            var result = CacheManager.GraphQLWithMemCache(() =>
            {
                var result = dbContext.OnboardingsInSpaces.Include("Onboarding").Include("Space")
                    .OrderBy(x => x.OrdinalPosition).ToList();
                foreach (var onboardingInSpace in result)
                {
                    // Only onboardings with a blank MinimalRawContent are recalculated. Links
                    // without an onboarding are skipped.
                    if (onboardingInSpace.Onboarding != null && string.IsNullOrWhiteSpace(onboardingInSpace.Onboarding.MinimalRawContent))
                    {
                        onboardingInSpace.Onboarding.CalculateRawContent();
                    }
                }

                return result;
            }, "OnboardingsInSpaceMinimalSteps").Select(Copy).ToList();
            // Copy is shallow, so each copy still points at the same Onboarding object. Only
            // CurrentUserStats, which is on the link itself, is per request.
            GetStatsForUserAndOnboarding(result, dbContext, httpContext);
            return result;
        }

        // A request's own shallow copy of a cached object, so that one user's stats are not written where every user reads them.
        private static T Copy<T>(T item) => (T)typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(item, null)!;

        private void GetStatsForUserAndOnboarding(List<OnboardingsInSpace> result, ApplicationDbContext context, HttpContext httpContext)
        {
            // Lower-cases the email claim so that it matches the lower-cased UserID in the query
            // below.
            var userEmail = httpContext.User.FindFirst(ClaimTypes.Email)?.Value?.ToLower();
            // Fetches only the caller's COMPLETED rows and projects just the three needed columns.
            var analytics = context.OnboardingAnalytics.Where(x => x.UserID != null && x.UserID.ToLower() == userEmail && x.Type == OnboardingTypeEnum.COMPLETED).Select(x => new OnboardingAnalytics
            {
                OnboardingId = x.OnboardingId,
                UserID = x.UserID,
                Type = x.Type
            }).ToList();
            result.ForEach(os =>
            {
              
              // A link with a matching row gets "COMPLETED". Without one, FirstOrDefault yields
              // default(OnboardingTypeEnum), so the stat is that value's ToString(), never null.
              os.CurrentUserStats = analytics.Where(x => os.OnboardingId == x.OnboardingId)
                  .Select(x => x.Type).FirstOrDefault().ToString();
            });
            
          
        }
         
        
        private void GetStatsForUserAndOnboarding(List<Onboarding> result, ApplicationDbContext context, HttpContext httpContext)
        {
            // Unlike the OnboardingsInSpace overload, this one compares the claim with UserID as
            // stored, without changing case.
            var userEmail = httpContext.User.FindFirst(ClaimTypes.Email)?.Value;
            var analytics = context.OnboardingAnalytics.Where(x => x.UserID == userEmail && x.Type == OnboardingTypeEnum.COMPLETED).Select(x => new OnboardingAnalytics
            {
                OnboardingId = x.OnboardingId,
                UserID = x.UserID,
                Type = x.Type
            }).ToList();
            result.ForEach(os =>
            {
              
              // Matches on the onboarding's own Id. The same default-value rule applies when the
              // caller has no completion.
              os.CurrentUserStats = analytics.Where(x => os.Id == x.OnboardingId)
                  .Select(x => x.Type).FirstOrDefault().ToString();
            });
            
          
        }
        
        public IQueryable<AspNetRole> RolesWithUsers([Service] ApplicationDbContext dbContext)
        {
            // Each role is returned with its users loaded.
            return dbContext.AspNetRoles.Include("Users");
        }
        
        [UseFiltering]
        [UseSorting]

        public IQueryable<AssignedItemsByRole> AssignedToRoleItems([Service] ApplicationDbContext dbContext)
        {
            // Loads the role each assigned item refers to.
            return dbContext.AssignedItemsByRoles.Include("UserRole");
        }
        
        
        
        [UseFiltering]
        [UseSorting]

        public GenericGQLResult<AspNetUser> Users(
            [Service] ApplicationDbContext dbContext,  
            HttpContext context,
            int? skip = 0, 
            int? take = 10,
            string? search = "",
            string sortOrder = "",
            string sortType = ""
        )
        {
            // The loader reads all LDAP users and unions them with database users and their roles.
            // Union drops duplicates according to AspNetUser's equality. The list is sorted by
            // UserName on each request, outside the cached loader.
            var users = CacheManager.GraphQLWithMemCache<AspNetUser>(() =>
            {
                var ldap = new LdapAuthentication(_config);
                var internalUsers = ldap.GetUsers();
                return dbContext.Users.Include("Roles").ToList().Union(internalUsers).ToList();
            }, "UsersWithRoles").OrderBy(u => u.UserName).ToList();
            if (!string.IsNullOrWhiteSpace(search))
            {
                // Case-insensitive substring match on first name, last name, user name or email.
                // `== true` treats a null field as no match.
                users = users.Where(u => u.FirstName?.ToLower().Contains(search.ToLower()) == true || 
                                         u.LastName?.ToLower().Contains(search.ToLower()) == true ||
                                         u.UserName?.ToLower().Contains(search.ToLower()) == true  ||
                                         u.Email?.ToLower().Contains(search.ToLower()) == true ).ToList();
                
                // Only when nothing in the merged list matches does it query the directory with a
                // filter of its own. Example: search "ann" gives
                // (|(sAMAccountName=*ann*)(mail=*ann*)(givenName=*ann*)(sn=*ann*)).
                if (users.Count == 0)
                {
                        var escapedSearch = EscapeLdapFilterValue(search);
                        // Username, email, first name or last name contains
                        string ldapFilter = $"(|(sAMAccountName=*{escapedSearch}*)(mail=*{escapedSearch}*)(givenName=*{escapedSearch}*)(sn=*{escapedSearch}*))";
                
                     
                        var ldap = new LdapAuthentication(_config);
                        var internalUsers = ldap.GetUsers(ldapFilter);
                        internalUsers = internalUsers.Where(fu => users.Any(u => u.Email.ToLower() == fu.Email.ToLower()) == false).ToList();
                        users.AddRange(internalUsers);
                }
            }
            
            // sortType "lld" sorts by LastLoginDate and "ctd" by Created. Each needs sortOrder
            // "asc" or "desc". Any other combination keeps the UserName order.
            switch (sortType)
            {
                case "lld":
                    switch (sortOrder)
                    {
                        case "asc":
                            users = users.OrderBy(x => x.LastLoginDate).ToList();
                            break;
                        case "desc":
                            users = users.OrderByDescending(x => x.LastLoginDate).ToList();
                            break;
                    }
                    break;
                case "ctd":
                    switch (sortOrder)
                    {
                        case "desc":
                            users = users.OrderByDescending(x => x.Created).ToList();
                            break;
                        case "asc":
                            users = users.OrderBy(x => x.Created).ToList();
                            break;
                    }
                    break;
            }
            // TotalCount counts the users before paging, and a null skip counts as 0. Example:
            // with 25 users, skip 20 and take 10, the result holds 5 users and TotalCount is 25.
            return new GenericGQLResult<AspNetUser>()
            {
                Result = users.Skip(skip ?? 0).Take(take!.Value).ToList(),
                TotalCount = users.Count
            };
        }

        /// <summary>
        /// Escapes the LDAP filter metacharacters as a backslash followed by two hex digits, so
        /// user input is matched as literal text. Example: "a*(b)" becomes "a\2a\28b\29".
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            // Each character is handled once, so an escape's own backslash is never escaped again.
            var builder = new StringBuilder();
            foreach (var c in value)
            {
                switch (c)
                {
                    case '\\':
                        builder.Append("\\5c");
                        break;
                    case '*':
                        builder.Append("\\2a");
                        break;
                    case '(':
                        builder.Append("\\28");
                        break;
                    case ')':
                        builder.Append("\\29");
                        break;
                    case '\0':
                        builder.Append("\\00");
                        break;
                    default:
                        builder.Append(c);
                        break;
                }
            }
            return builder.ToString();
        }
        
        public GenericGQLResult<SharedLinks> SpacePermissions(
            [Service] ApplicationDbContext dbContext,  
            HttpContext context,
            int? skip = 0, 
            int? take = 10,
            int? spaceId = -1,
            string search = ""
        )
        {
            // Cached per space under "SpacePermissions_" plus the space id. Only links of type
            // SPACE that target that space are loaded.
            var result = CacheManager.GraphQLWithMemCache<SharedLinks>(() =>
                {
                    var items = dbContext.SharedLinks.Where(s => s.TargetObjectId == spaceId && s.ShareObjectType == ShareObjectTypeEnum.SPACE).ToList();
                    foreach (var item in items)
                    {
                        // Resolves each link's user by calling Users with the lower-cased
                        // TargetAudience as the search and no page limit, then takes the first
                        // match. The user is set inside the loader, so it is stored with the
                        // cached links.
                        item.User = Users(dbContext, context, 0, int.MaxValue, item.TargetAudience?.ToLower(), "", "" )?.Result?.FirstOrDefault();
                    }
                    
                    return items;
                }, "SpacePermissions_" + spaceId).ToList();
            return new GenericGQLResult<SharedLinks>()
            {
                Result = result,
                TotalCount = result.Count
            };
        }
        
        [UseFiltering]
        [UseSorting]
        
        public async Task<List<Space>> LoadSpaces(int OnboardingId, [Service] ApplicationDbContext context) 
        {
            try
            {
                // Projects only the listed columns into new Space objects, ordered by Title.
                // Subspaces is always an empty list here and is not loaded from the database.
                var spacesQuery = await context.Spaces
                    .OrderBy(s => s.Title)
                    .Select(s => new Space {
                        Id = s.Id,
                        Title = s.Title,
                        Description = s.Description,
                        Icon = s.Icon,
                        UrlName = s.UrlName,
                        ParentId = s.ParentId,
                        RootId = s.RootId,
                        OrdinalPosition = s.OrdinalPosition,
                        HideFromSidebar = s.HideFromSidebar,
                        SubscriptionId = s.SubscriptionId,
                        PaymentLink = s.PaymentLink,
                        CertificateTitle = s.CertificateTitle,
                        CertificateIcon = s.CertificateIcon,
                        CertificateDescription = s.CertificateDescription,
                        Subspaces = new List<Space>()
                    })
                    .ToListAsync();

 
                Log.Information($"Loaded {spacesQuery.Count} spaces total");
                return spacesQuery;
            }
            catch (Exception ex)
            {
                // Logs the failure and rethrows with `throw;`, which keeps the original stack
                // trace for the GraphQL error.
                Log.Error(ex, "QUERY");
                throw;
            }
        }
        
        [UseFiltering]
        public IQueryable<OnboardingDomain> OnboardingDomains([Service] ApplicationDbContext dbContext)
        {
            return dbContext.OnboardingDomains;
        }
        
        [UseFiltering]
        [UseSorting]

        public IQueryable<OnboardingSchedule> OnboardingSchedulesEndpoint([Service] ApplicationDbContext dbContext)
        {
            return dbContext.OnboardingSchedules;
        }
        
        /// <summary>
        /// Pairs one page of items with the total count before paging, so clients can compute the
        /// number of pages.
        /// </summary>
        public class GenericGQLResult<T>
        {
            public int TotalCount { get; set; }
            
            public List<T> Result { get; set; }
        }
    }
}
