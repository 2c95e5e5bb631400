/*
 * Carries out the write operations of a HotChocolate GraphQL API: saving onboardings and their
 * drafts, spaces and subspaces, roles and user-role links, users, analytics queries, preferences,
 * domains, review schedules and documentation requests. Most resolvers follow the same path: find
 * or add an entity through an EF Core context, save, then remove named keys from the shared memory
 * cache so readers rebuild them. Some also fire webhooks, update the search index or add a version
 * row from a background task with its own DI scope. Onboarding HTML first has inline base64 images
 * written to files, then AngleSharp gives each step an id and clears screenshot JSON.
 */
using AngleSharp;
using System.Xml.Linq;
using System.Net.Mail;
using Syridor.CodeKnight.Email;
using HotChocolate;
using HotChocolate.Execution;
using HotChocolate.Subscriptions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using TormeVan.Controllers;
using TormeVan.Data;
using TormeVan.Enums;
using TormeVan.Models;
using TormeVan.Secuirty.LDAP;
using TormeVan.Settings;
using TormeVan.Webhooks;
using String = System.String;

namespace TormeVan.GraphQL
{
    /// <summary>
    /// Resolvers read their contexts per call through [Service] parameters. The constructor state
    /// is used only for the shared cache, configuration, the service provider and the HTTP context
    /// accessor.
    /// </summary>
    public class Mutation
    {
        private ILogger<Mutation> _logger;
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Resolved from the static service locator rather than injected. Every cache removal in
        /// this class except the domain resolvers goes through this one instance, not through the
        /// memoryCache parameters the resolvers receive.
        /// </summary>
        private readonly Microsoft.Extensions.Caching.Memory.IMemoryCache _globalCache;
        /// <summary>
        /// Used only by SendDocumentationRequest, to build screenshot links from the scheme and
        /// host of the current request.
        /// </summary>
        private readonly IHttpContextAccessor _contextAccessor;
        private Microsoft.Extensions.Configuration.IConfiguration _config;
        private UserManager<AspNetUser> _userManager;
        public Mutation(ILogger<Mutation> logger, Microsoft.Extensions.Configuration.IConfiguration config, UserManager<AspNetUser> userManager, IServiceProvider serviceProvider, IHttpContextAccessor contextAccessor)
        {
            _logger = logger;
            _config = config;
            _userManager = userManager;
            _serviceProvider = serviceProvider;
            _globalCache = ServiceProvider.ServiceLocator.GetService<Microsoft.Extensions.Caching.Memory.IMemoryCache>();
            _contextAccessor = contextAccessor;
        }


        /// <summary>
        /// Saves a draft into the version-history database. It edits an existing draft in place
        /// only when newDraft is false, the UniqueVersionId is already stored and it is not null.
        /// Every other case inserts a new row with the minor version bumped. Both paths clear the
        /// two version-related cache keys so draft listings are rebuilt.
        /// </summary>
        public async Task<bool> SaveDraft(OnboardingVersion entity, bool newDraft, [Service] VersionHistoryDbContext context, [Service] Microsoft.Extensions.Caching.Memory.IMemoryCache memoryCache)
        {
            DateTime new_date = DateTime.Now;

            if (newDraft == false)
            {
                // A null UniqueVersionId can still pass this check, but the next test sends it on
                // to the insert path below.
                if (context.OnboardingVersions.Any(x => x.UniqueVersionId == entity.UniqueVersionId))
                {
                    if(entity.UniqueVersionId != null)
                    {
                        // The row is picked by id plus exact major and minor numbers, so the
                        // caller must send back the version it loaded.
                        var the_entity = await context.OnboardingVersions.Where(x => x.UniqueVersionId == entity.UniqueVersionId && entity.MajorVersion == x.MajorVersion && entity.MinorVersion == x.MinorVersion).FirstOrDefaultAsync();

                        the_entity.Name = entity.Name;
                        the_entity.Description = entity.Description;
                        the_entity.RawContent = entity.RawContent;
                        the_entity.Properties = entity.Properties;
                        the_entity.UniqueVersionId = entity.UniqueVersionId;
                        // The major number is kept, turning null into 0. The minor number goes up
                        // by one, so saving draft 2.3 again leaves one row numbered 2.4.
                        the_entity.MajorVersion = the_entity.MajorVersion.GetValueOrDefault();
                        the_entity.MinorVersion = the_entity.MinorVersion + 1; 
                        the_entity.LastModified = new_date;

                        await context.SaveChangesAsync();
                        _globalCache.Remove("OnboardingsVersion");
                        _globalCache.Remove("OnboardingsAndDrafts");

                        return true;
                    }
                   
                }
            }

           
            // The insert path adds one to the incoming minor number, so a draft sent with minor 0
            // is stored as 0.1. A null minor or major stays null under nullable addition.
            entity.MinorVersion = entity.MinorVersion + 1;
            // A brand-new draft gets a fresh version family id here; an incoming id is kept, so
            // the new row joins that family.
            entity.UniqueVersionId = entity.UniqueVersionId ?? Guid.NewGuid();
            entity.Created = new_date;
            entity.LastModified = new_date;
            context.OnboardingVersions.Add(entity);
            _globalCache.Remove("OnboardingsVersion");
            _globalCache.Remove("OnboardingsAndDrafts");
            await context.SaveChangesAsync();
            return true;
        }


        /// <summary>
        /// Publishes an onboarding. Inline images are moved to files, the HTML is normalised with
        /// AngleSharp, a version family and major number are worked out, and the application row is
        /// inserted or updated. After the save it queues a version-history row, fires the SOP_SAVED
        /// webhook and indexes the text for search. Errors are logged under "MUTATION" and
        /// rethrown, so the client sees the failure. It returns the input entity, not the tracked
        /// row.
        /// </summary>
        public async Task<Onboarding> AddOnboarding(Onboarding entity, [Service] ApplicationDbContext context, [Service] VersionHistoryDbContext context_vh, [Service] WebHookManager webHookManager, [Service] Microsoft.Extensions.Caching.Memory.IMemoryCache memoryCache)
        {
            try
            {
                // Process the raw content to handle embedded base64 images.
                ProcessOnboardingRawText(entity);

                // A single timestamp is shared by the row, the version record and LastModified, so
                // all of them agree.
                var currentTime = DateTime.Now;
                var config = AngleSharp.Configuration.Default;
                var loader = AngleSharp.BrowsingContext.New(config);
                // AngleSharp parses the HTML fragment into a full document with html and body
                // elements. That is why RawContent is later taken from Body.InnerHtml and not from
                // the whole document.
                var document = await loader.OpenAsync(req => req.Content(entity.RawContent));
                // Published content always starts a major version at minor 0; minor numbers are
                // used only by drafts in SaveDraft.
                entity.MinorVersion = 0;

                // Each element marked as a draggable item is treated as one step. Ids already on a
                // step are left alone, so a step keeps the same data-step-id across saves.
                foreach (var item in document.QuerySelectorAll("[data-type='draggable-item']"))
                {
                    // Assign a unique step ID if it doesn't exist.
                    if (item.Attributes == null || !item.Attributes.Any(a => a.Name == "data-step-id"))
                    {
                        item.SetAttribute("data-step-id", Guid.NewGuid().ToString());
                    }
                    // Remove screenshot JSON if present in the third paragraph.
                    var paragraphs = item.QuerySelectorAll("p");
                    // Only the third paragraph of a step is checked for screenshot data. Steps
                    // with two or fewer paragraphs are skipped.
                    if (paragraphs.Count() > 2)
                    {
                        var thirdP = paragraphs[2];
                        if (thirdP.InnerHtml.Contains("screenshot"))
                        {
                            try
                            {
                                // The paragraph's inner HTML must be a JSON object. If it is not,
                                // the empty catch leaves the paragraph unchanged and the loop
                                // moves on.
                                var jObject = JsonConvert.DeserializeObject<JObject>(thirdP.InnerHtml);
                                if (jObject?["screenshot"] != null)
                                {
                                    jObject["screenshot"] = null;
                                    // The screenshot value is kept as a null key rather than
                                    // removed. The JSON is written back compactly through
                                    // TextContent, so it is stored as text and any markup
                                    // characters are escaped.
                                    thirdP.TextContent = jObject.ToString(Newtonsoft.Json.Formatting.None);
                                }
                            }
                            catch { /* Ignore invalid JSON */ }
                        }
                    }
                }


                // Extract first image
                void ExtractFirstImage(Onboarding e)
                {
                    // A FirstImage the caller already set is never overwritten; only a blank one
                    // is filled in from the parsed document.
                    if (string.IsNullOrWhiteSpace(e.FirstImage))
                    {
                        // An image inside a step is preferred; any image in the document is the
                        // fallback. Without any image FirstImage ends up null.
                        var firstImageNode = document.QuerySelector("[data-type='draggable-item'] img")
                                             ?? document.QuerySelector("img");

                        e.FirstImage = (firstImageNode as AngleSharp.Html.Dom.IHtmlImageElement)?.Source;
                        if (Uri.TryCreate(e.FirstImage, UriKind.Absolute, out var uri))
                        {
                            // Convert https://host/path?query to /path?query
                            e.FirstImage = uri.PathAndQuery;
                        }
                    }
                }

                // This runs before the branch below so that the SetValues call in the update path
                // copies the extracted image into the tracked row.
                ExtractFirstImage(entity);

                // Ensure UID exists
                if (string.IsNullOrWhiteSpace(entity.UID))
                {
                    entity.UID = Guid.NewGuid().ToString();
                }

                // Update rawContent with BLOB links
                entity.RawContent = document.Body.InnerHtml;

                // With an existing version family, the major number comes from a row of that
                // family in the history database. Rows are ordered by MajorVersion descending,
                // then MinorVersion ascending. If the first such row is 3.x the onboarding becomes
                // major 4; with no rows it becomes 1.
                if (entity.UniqueVersionId != null)
                {
                    var latestVersion = await context_vh.OnboardingVersions
                        .OrderByDescending(x => x.MajorVersion)
                        .ThenBy(x => x.MinorVersion)
                        .FirstOrDefaultAsync(x => x.UniqueVersionId == entity.UniqueVersionId);

                    if (latestVersion != null)
                        entity.MajorVersion = latestVersion.MajorVersion + 1;
                    else
                        entity.MajorVersion = 1;
                }
                else
                {
                    // With no family yet, a new id is created and the incoming major number goes
                    // up by one: 0 becomes 1, and null stays null.
                    entity.UniqueVersionId = Guid.NewGuid();
                    entity.MajorVersion = entity.MajorVersion + 1;
                }

                // A positive Id means an update. FindAsync loads the tracked row, and SetValues
                // copies every scalar property of the processed input onto it.
                if (entity.Id > 0)
                {
                    var the_entity = await context.Set<Onboarding>().FindAsync(entity.Id);

                    // Update properties
                    context.Entry(the_entity).CurrentValues.SetValues(entity);
                    // SetValues already brought over the input's FirstImage, so this only fills it
                    // when both the input and the document-level extraction left it blank.
                    ExtractFirstImage(the_entity);

                    // Global request info
                    the_entity.LastModified = currentTime;

                    // ENSURE UID EXISTS
                    if (string.IsNullOrWhiteSpace(the_entity.UID))
                    {
                        the_entity.UID = Guid.NewGuid().ToString();
                    }

                    // The row is already tracked from FindAsync. Update marks all of its columns
                    // as modified, so the save writes the full row.
                    context.Set<Onboarding>().Update(the_entity);
                    await context.SaveChangesAsync();

                    // Background archive task (do not kill main function on fail)
                    _ = Task.Run(() =>
                    {
                        // The request's context is in use or disposed by then, so the archive saves through one of its own.
                        using var scope = ServiceProvider.ServiceLocator.Instance.CreateScope();
                        // This scoped history context shadows the context_vh parameter, so the
                        // version row never uses the request-scoped instance.
                        var context_vh = scope.ServiceProvider.GetRequiredService<VersionHistoryDbContext>();
                        context_vh.OnboardingVersions.Add(new OnboardingVersion()
                        {
                            Created = entity.Created,
                            LastModified = currentTime,
                            ExternalId = entity.Id,
                            Name = entity.Name,
                            Description = entity.Description,
                            MinorVersion = 0,
                            MajorVersion = entity.MajorVersion,
                            RawContent = entity.RawContent,
                            Properties = entity.Properties,
                            UniqueVersionId = entity.UniqueVersionId,
                        });
                        context_vh.SaveChanges();
                    });

                    webHookManager.CallRelatedWebhooks(WebhookEventType.EventType.SOP_SAVED, JsonConvert.SerializeObject(
                        new { Id = the_entity.Id }
                    ));
                    // Unlike the insert branch, indexing here has no catch of its own. A failure
                    // reaches the outer catch and fails the mutation even though the row is
                    // already saved.
                    new SearchController().IndexText(the_entity);
                }
                else
                {
                    entity.Created = currentTime;
                    entity.LastModified = currentTime;

                    // Forcing 0 makes EF Core treat the entity as new and let the database assign
                    // the key. After SaveChangesAsync the entity holds that generated Id.
                    entity.Id = 0; // Ensure EF Core generates a new ID
                    context.Set<Onboarding>().Add(entity);
                    await context.SaveChangesAsync();

                    // This is queued only after the save, so ExternalId and the webhook payload
                    // below carry the generated Id and not 0.
                    _ = Task.Run(() =>
                    {
                        using var scope = ServiceProvider.ServiceLocator.Instance.CreateScope();
                        var context_vh = scope.ServiceProvider.GetRequiredService<VersionHistoryDbContext>();
                        context_vh.OnboardingVersions.Add(new OnboardingVersion()
                        {
                            Created = currentTime,
                            LastModified = currentTime,
                            ExternalId = entity.Id,
                            Name = entity.Name,
                            Description = entity.Description,
                            MinorVersion = 0,
                            MajorVersion = entity.MajorVersion,
                            RawContent = entity.RawContent,
                            Properties = entity.Properties,
                            UniqueVersionId = entity.UniqueVersionId,
                        });
                        context_vh.SaveChanges();
                    });

                    webHookManager.CallRelatedWebhooks(WebhookEventType.EventType.SOP_SAVED, JsonConvert.SerializeObject(new { Id = entity.Id }));

                    // A search-index failure on insert is only logged, so the new onboarding is
                    // still returned.
                    try
                    {
                        new SearchController().IndexText(entity);
                    }
                    catch (Exception d)
                    {
                        Log.Logger.Error(d, "LUCENE TEXT INDEX FAIL");
                    }
                }

                // These keys are cleared on both branches, and only after the row is saved, so a
                // rebuilt cache cannot miss the change.
                _globalCache.Remove("Onboardings");
                _globalCache.Remove("OnboardingsInSpace");
                _globalCache.Remove("OnboardingsInSpaceMinimalSteps");
                _globalCache.Remove("OnboardingsVersion");
                _globalCache.Remove("OnboardingsAndDrafts");

                return entity;
            }
            catch (Exception e)
            {
                Serilog.Log.Logger.Error(e, "MUTATION");
                throw;
            }
        }

        /// <summary>
        /// Links an onboarding into a space at the end of that space's order. A repeated link is
        /// refused with the RelationAlreadyExists code. The cached root id and breadcrumb are
        /// filled in before the save, so an unknown space throws NoSuchSpace and nothing is stored.
        /// </summary>
        public async Task<OnboardingsInSpace> AddToSpace(int OnboardingId, int SpaceId, [Service] ApplicationDbContext context, [Service] Microsoft.Extensions.Caching.Memory.IMemoryCache memoryCache)
        {
            try
            {
                var existingOnboardingInSpace = context.OnboardingsInSpaces.FirstOrDefault(x => x.OnboardingId == OnboardingId && x.SpaceId == SpaceId);
                if (existingOnboardingInSpace != null)
                {
                    throw new GraphQLException(new ErrorBuilder()
                        .SetCode("RelationAlreadyExists")
                        .SetMessage($"This onboarding is already in this space.")
                        .Build());
                }

                // Max over the space's links returns null when the space has none, so ?? 0 makes
                // the first link position 1. With links at 1, 2 and 5 the new one gets 6.
                var maxPosition = context.OnboardingsInSpaces
                    .Where(x => x.SpaceId == SpaceId)
                    .Max(x => x.OrdinalPosition) ?? 0;

                var res = context.Set<OnboardingsInSpace>().Add(new OnboardingsInSpace() { SpaceId = SpaceId, OnboardingId = OnboardingId, OrdinalPosition = (maxPosition + 1) });

                // res.Entity is already tracked, so the root and breadcrumb set inside
                // AddCachedProperties are written by the same SaveChangesAsync.
                AddCachedProperties(SpaceId, context, res.Entity);

                await context.SaveChangesAsync();

                _globalCache.Remove("Onboardings");
                _globalCache.Remove("OnboardingsInSpace");
                _globalCache.Remove("OnboardingsInSpaceMinimalSteps");

                return res.Entity;
            }
            catch (Exception e)
            {
                Serilog.Log.Logger.Error(e, "MUTATION"); 
                throw;
            }
        }

        /// <summary>
        /// Walks up the ParentId chain from the given space, adding each ancestor's title in front
        /// of the breadcrumb. The walk stops at a space whose ParentId is not greater than zero.
        /// For C under B under root A it sets CalculatedBreadCrumb to "A &gt; B &gt; C" and
        /// RootSpaceId to A's id. It uses one query per level.
        /// </summary>
        public static void AddCachedProperties(int SpaceId, ApplicationDbContext context, OnboardingsInSpace os)
        {
            var space = context.Spaces.FirstOrDefault(s => s.Id == SpaceId);

            string breadCrumb = space?.Title;
            while (space != null && space.ParentId > 0)
            {
                space = context.Spaces.FirstOrDefault(s => s.Id == space.ParentId);
                breadCrumb = space?.Title + " > " + breadCrumb;
            }

            // The space is null either when SpaceId does not exist or when a parent id points to a
            // missing row. Both cases throw NoSuchSpace before the link gets its values.
            if (space == null)
                throw new GraphQLException(new ErrorBuilder().SetCode("NoSuchSpace").SetMessage("There is no such space in the database.").Build());
            os.RootSpaceId = space.Id;
            os.CalculatedBreadCrumb = breadCrumb;
        }

        /// <summary>
        /// Insert-or-update of a single application setting looked up by exact key. A null key or
        /// value returns false without touching the database. Both paths invalidate the
        /// "SpacePermissions" cache entry through CacheManager.
        /// </summary>
        public async Task<bool> AddOrEditAppSettings(string value, string key, [Service] ApplicationDbContext context, [Service] Microsoft.Extensions.Caching.Memory.IMemoryCache memoryCache)
        {
            if (value == null || key == null)
            {
                return false;
            }

            var ret = await context.ApplicationSettings.FirstOrDefaultAsync(x => x.Key == key);

            if (ret == null)
            {
                context.Add(new ApplicationSettings()
                {
                    Key = key,
                    Value = value
                });
                CacheManager.Invalidate("SpacePermissions");
                await context.SaveChangesAsync();
                return true;
            }

            ret.Value = value;
            await context.SaveChangesAsync();
            CacheManager.Invalidate("SpacePermissions");
            return true;
        }

        /// <summary>
        /// Deletes one onboarding-to-space link. A missing link throws the NoSuchRelation GraphQL
        /// error. The other links in the space keep their OrdinalPosition values; nothing is
        /// renumbered.
        /// </summary>
        public async Task<bool> RemoveFromSpace(int OnboardingId, int SpaceId, [Service] ApplicationDbContext context, [Service] Microsoft.Extensions.Caching.Memory.IMemoryCache memoryCache)
        {
            try
            {
                var existingOnboardingInSpace = context.OnboardingsInSpaces.FirstOrDefault(x => x.OnboardingId == OnboardingId && x.SpaceId == SpaceId);
                if (existingOnboardingInSpace == null)
                {
                    throw new GraphQLException(new ErrorBuilder()
                        .SetCode("NoSuchRelation")
                        .SetMessage($"There is no such relation in the database.")
                        .Build());
                }

                context.OnboardingsInSpaces.Remove(existingOnboardingInSpace);
                await context.SaveChangesAsync();

                _globalCache.Remove("Onboardings");
                _globalCache.Remove("OnboardingsInSpace");
                _globalCache.Remove("OnboardingsInSpaceMinimalSteps");
                
                return true;
            }
            catch (Exception e)
            {
                Serilog.Log.Logger.Error(e, "MUTATION");
                throw;
            }
        }

        /// <summary>
        /// Deletes a space together with its onboarding links in one SaveChangesAsync, so either
        /// both changes are stored or neither is.
        /// </summary>
        public async Task<bool> DeleteSpace(int SpaceId, [Service] ApplicationDbContext context, [Service] Microsoft.Extensions.Caching.Memory.IMemoryCache memoryCache)
        {
            try
            {
                var existingSpace = context.Spaces.Find(SpaceId);
                if (existingSpace == null)
                {
                    throw new GraphQLException(new ErrorBuilder()
                        .SetCode("NoSuchRelation")
                        .SetMessage($"There is no such relation in the database.")
                        .Build());
                }

                // The links are only marked for removal while this query is enumerated. Nothing is
                // deleted until the SaveChangesAsync below.
                var existingOnboardingInSpace = context.OnboardingsInSpaces.Where(x => x.SpaceId == SpaceId);
                foreach (var oiSpace in existingOnboardingInSpace)
                {
                    context.OnboardingsInSpaces.Remove(oiSpace);
                }

                context.Spaces.Remove(existingSpace);
                await context.SaveChangesAsync();

                _globalCache.Remove("Onboardings");
                _globalCache.Remove("OnboardingsInSpace");
                _globalCache.Remove("OnboardingsInSpaceMinimalSteps");

                return true;
            }
            catch (Exception e)
            {
                Serilog.Log.Logger.Error(e, "MUTATION");
                throw;
            }
        }

        /// <summary>
        /// Role names are stored upper-cased, so "editor" is saved and compared as "EDITOR". Any
        /// role already holding that name causes an "EXISTS" error. This includes the role being
        /// renamed when it keeps its current name.
        /// </summary>
        public async Task<AspNetRole> AddRole(string roleName, string roleId, [Service] ApplicationDbContext context)
        {
            if (context.AspNetRoles.FirstOrDefault(x => x.Name == roleName.ToUpper()) != null)
            {
                throw new GraphQLException("EXISTS");
            }

            AspNetRole ret = new AspNetRole();
            // With a roleId the existing role is renamed in place instead of a new role being
            // created; the new-role branch generates a GUID string as Id.
            if (roleId != null)
            {
                var role = await context.AspNetRoles.FirstOrDefaultAsync(x => x.Id == roleId);
                role.Name = roleName.ToUpper();
                ret = role;
            }
            else
            {
                var res = context.AspNetRoles.Add(new AspNetRole()
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = roleName.ToUpper()
                });

                ret = res.Entity;

            }

            context.SaveChanges();
            return ret;
        }

        /// <summary>
        /// Stores the query exactly as sent; no field is checked or defaulted.
        /// </summary>
        public async Task<SavedAnalyticsQuery> SaveAnalyticsQuery(SavedAnalyticsQuery entity, [Service] ApplicationDbContext context)
        {
            context.SavedAnalyticsQueries.Add(entity);
            context.SaveChanges();
            return entity;
        }

        /// <summary>
        /// Feedback is attributed to the user from the "id" claim of the request. A missing claim
        /// or a claim with no matching user row returns false instead of throwing.
        /// </summary>
        public async Task<bool> SaveFeedback(Models.OnboardingFeedback feedback, [Service] ApplicationDbContext context, HttpContext httpContext)
        {
            try
            {
                string userId = httpContext.User.FindFirst("id")?.Value.ToString();
                if (userId == null)
                {
                    return false;
                }

                var userExists = context.AspNetUsers.Any(x => x.Id == userId);
                if (!userExists)
                {
                    return false;
                }

                // The server sets UserId and Timestamp, replacing whatever the client put in these
                // fields.
                feedback.UserId = userId;
                feedback.Timestamp = DateTime.Now;
                context.OnboardingFeedbacks.Add(feedback);
                context.SaveChanges();

                return true;
            }
            catch (Exception e)
            {
                Serilog.Log.Logger.Error(e, "MUTATION");
                throw;
            }
        }

        /// <summary>
        /// The stored URL and the argument are both lower-cased before comparing, so "/Q/A" finds
        /// "/q/a". Only the first match gets the new URL and name.
        /// </summary>
        public async Task<bool> EditAnalyticsSeachQuery(string url, string name, string newUrl, [Service] ApplicationDbContext context)
        {
            try
            {
                var searchQuery = context.SavedAnalyticsQueries.FirstOrDefault(x => x.Url.ToLower() == url.ToLower());
                searchQuery.Url = newUrl;
                searchQuery.Name = name;

                await context.SaveChangesAsync();

                return true;

            }
            catch (Exception e)
            {
                Serilog.Log.Logger.Error(e, "MUTATION");
                throw;
            }
        }

        /// <summary>
        /// Replaces all four filter values of the first saved query matching the URL
        /// case-insensitively; null lists or a null range are written as given.
        /// </summary>
        public async Task<bool> EditAnalyticsSeachQueryFilters(string url, List<string> RoleIds, List<int> OnboardingIds, List<int> SpaceIds, int? DateRange, [Service] ApplicationDbContext context)
        {
            try
            {
                var searchQuery = context.SavedAnalyticsQueries.FirstOrDefault(x => x.Url.ToLower() == url.ToLower());
                searchQuery.RoleIds = RoleIds;
                searchQuery.OnboardingIds = OnboardingIds;
                searchQuery.SpaceIds = SpaceIds;
                searchQuery.DateRange = DateRange;

                await context.SaveChangesAsync();

                return true;

            }
            catch (Exception e)
            {
                Serilog.Log.Logger.Error(e, "MUTATION");
                throw;
            }
        }

        public async Task<bool> DeleteAnalyticsSeachQuery(string url, [Service] ApplicationDbContext context)
        {
            try
            {
                // ExecuteDeleteAsync runs one SQL DELETE without loading the rows. It removes
                // every case-insensitive match and bypasses the change tracker.
                await context.SavedAnalyticsQueries.Where(x => x.Url.ToLower() == url.ToLower()).ExecuteDeleteAsync();

                return true;
            }
            catch (Exception e)
            {
                Serilog.Log.Logger.Error(e, "MUTATION");
                throw;
            }
        }

        /// <summary>
        /// Insert-or-update of one preference per user and key, for the user from the "id" claim.
        /// Errors from the save are logged here and not rethrown, so the caller receives true in
        /// that case as well.
        /// </summary>
        public async Task<bool> UpdateUserPreference(string key, string value, [Service] ApplicationDbContext dbContext, HttpContext context)
        {
            string userId = context.User.FindFirst("id")?.Value.ToString();
            if (userId == null)
            {
                return false;
            }

            var userExists = dbContext.AspNetUsers.Any(x => x.Id == userId);
            if (!userExists)
            {
                return false;
            }

            var pref = await dbContext.UserPrefs.FirstOrDefaultAsync(x => x.UserId == userId && x.Key == key);

            try
            {
                if (pref == null)
                {
                    dbContext.Add(new UserPref()
                    {
                        Key = key,
                        Value = value,
                        UserId = userId
                    });

                    await dbContext.SaveChangesAsync();

                    return true;
                }

                pref.Value = value;
                await dbContext.SaveChangesAsync();
            }
            catch (Exception e)
            {
                Serilog.Log.Logger.Error(e, "MUTATION");
            }

            return true;
        }

        /// <summary>
        /// Links a user to a role. The existing-link check compares role ids case-insensitively,
        /// and an existing link throws a plain Exception. After the save it invalidates both
        /// role-related caches, then fires the USER_CHANGED webhook on a background task. The
        /// returned role is read back by id, again case-insensitively.
        /// </summary>
        public async Task<AspNetRole> AddUserToRole(string roleId, string UserId, [Service] ApplicationDbContext context, [Service] WebHookManager webHookManager)
        {
            var user = await context.AspNetUsers.FirstOrDefaultAsync(x => x.Id == UserId);
            var role = context.AspNetRoles.FirstOrDefault(x => x.Id == roleId);

            var userRole = await context.AspNetUserRoles.FirstOrDefaultAsync(x => x.UserId == UserId && x.RoleId.ToLower() == roleId.ToLower());

            if (userRole != null)
            {
                // Exists already
                throw new Exception();
            }

            var res = new AspNetUserRole()
            {
                RoleId = role.Id,
                UserId = UserId
            };

            context.AspNetUserRoles.Add(res);
            context.SaveChanges();

            CacheManager.Invalidate("UsersWithRoles");
            CacheManager.Invalidate("AssignedItemsByRoles");


            // The webhook runs after the method returns. It uses the user and role already loaded,
            // so it needs neither the context nor the request.
            _ = Task.Run(() =>
            {
                webHookManager.CallRelatedWebhooks(WebhookEventType.EventType.USER_CHANGED, (new { type = "USER_ADDED_TO_ROLE", email = user.Email, role = role.Name }));
            });

            return await context.AspNetRoles.FirstOrDefaultAsync(x => x.Id.ToLower() == res.RoleId.ToLower());
        }

        /// <summary>
        /// Mirror of AddUserToRole. An unknown user or a missing link throws a plain Exception
        /// before anything changes. The same caches are invalidated and the webhook reports
        /// USER_REMOVED_FROM_ROLE.
        /// </summary>
        public async Task<AspNetRole> RemoveUserFromRole(string roleId, string UserId, [Service] ApplicationDbContext context, [Service] WebHookManager webHookManager)
        {
            var user = await context.AspNetUsers.FirstOrDefaultAsync(x => x.Id == UserId);
            if (user == null)
            {
                throw new Exception();
            }

            var role = context.AspNetRoles.FirstOrDefault(x => x.Id == roleId);

            var userRole = await context.AspNetUserRoles.FirstOrDefaultAsync(x => x.UserId == UserId && x.RoleId.ToLower() == roleId.ToLower());

            if (userRole == null)
            {
                // Does not exist
                throw new Exception();
            }

            context.Remove(userRole);
            context.SaveChanges();
            CacheManager.Invalidate("UsersWithRoles");
            CacheManager.Invalidate("AssignedItemsByRoles");

            _ = Task.Run(() =>
            {
                webHookManager.CallRelatedWebhooks(WebhookEventType.EventType.USER_CHANGED, (new { type = "USER_REMOVED_FROM_ROLE", email = user.Email, role = role.Name }));
            });

            return await context.AspNetRoles.FirstOrDefaultAsync(x => x.Id.ToLower() == userRole.RoleId.ToLower());
        }

        /// <summary>
        /// Input for EditUser. Only FirstName and LastName are written to the user row; Provider,
        /// Username and Email are used only for the LDAP step.
        /// </summary>
        public class EditUserDTO()
        {
            public string? Id { get; set; }
            public string? FirstName { get; set; }
            public string? LastName { get; set; }
            public string? Provider { get; set; }
            public string? Username { get; set; }
            public string? Email { get; set; }
        }
        /// <summary>
        /// Edits a user's display names and pushes the saved row into the CacheManager user cache.
        /// For LDAP users the directory entry is fetched by email and EnsureUserInDB is run for the
        /// username before the edit, so the row can exist before it is looked up by Id.
        /// </summary>
        public async Task<AspNetUser> EditUser(EditUserDTO editUserDTO, [Service] ApplicationDbContext context, [Service] WebHookManager webHookManager)
        {
            var cacheManager = new CacheManager();

            if (editUserDTO.Provider == "LDAP")
            {
                try
                {
                    var userManager = _serviceProvider.GetRequiredService<UserManager<AspNetUser>>();
                    var user = new LdapAuthentication(_config).GetUserByEmail(editUserDTO.Email);
                    new LdapAuthentication(_config).EnsureUserInDB(editUserDTO.Username, user, userManager, context);

                } catch (Exception e)
                {
                    throw;
                }
            }

            // The lookup uses the DTO's Id. The LDAP step above uses email and username, so the
            // caller must also supply the Id of the row to edit.
            var apnUser = await context.AspNetUsers.FirstOrDefaultAsync(x => x.Id == editUserDTO.Id);

            try
            {
                apnUser.FirstName = editUserDTO.FirstName;
                apnUser.LastName = editUserDTO.LastName;
                context.Update(apnUser);

                await context.SaveChangesAsync();
                cacheManager.UpdateUsers(apnUser);
            }
            catch (Exception e)
            {
                Serilog.Log.Logger.Error(e, "MUTATION");
                throw;
            }

            return apnUser;
        }

        /// <summary>
        /// With a positive OnboardingId it returns only the spaces that onboarding is linked to,
        /// through a join on the link table. With 0 or a negative value it returns every space.
        /// </summary>
        public async Task<List<Space>> LoadSpaces(int OnboardingId, [Service] ApplicationDbContext context)
        {
            try
            {
                if (OnboardingId > 0)
                {
                    var spaces = await (from space in context.Spaces
                                        join onboardingInSpace in context.OnboardingsInSpaces
                                        on space.Id equals onboardingInSpace.SpaceId
                                        where onboardingInSpace.OnboardingId == OnboardingId
                                        select space)
                               .ToListAsync();

                    return spaces;
                }

                return await context.Spaces.ToListAsync();

            }
            catch (Exception e)
            {
                Serilog.Log.Logger.Error(e, "MUTATION");
                throw;
            }
        }

        /// <summary>
        /// Returns the direct children of a space sorted by title. Each child gets a ChildrenCount
        /// from one extra count query, so the query count grows with the number of children.
        /// </summary>
        public async Task<List<Space>> LoadSubspaces(int ParentSpaceId, [Service] ApplicationDbContext context)
        {
            try
            {
                // Retrieve the subspaces
                var subspaces = await context.Spaces
                    .Where(s => s.ParentId == ParentSpaceId)
                    .OrderBy(s => s.Title)
                    .ToListAsync();

                // Count child spaces for each subspace
                foreach (var subspace in subspaces)
                {
                    var childrenCount = await context.Spaces
                        .Where(s => s.ParentId == subspace.Id)
                        .CountAsync();

                    // Assign the children count to the custom property
                    subspace.ChildrenCount = childrenCount;
                }

                return subspaces;
            }
            catch (Exception e)
            {
                Serilog.Log.Logger.Error(e, "MUTATION");
                throw;
            }
        }

        /// <summary>
        /// One entry per onboarding to reposition, giving the space it belongs to and its new
        /// OrdinalPosition.
        /// </summary>
        public class ReorderItemDTO
        {
            public int SpaceId { get; set; }
            public int OnboardingId { get; set; }
            public int Position { get; set; }
        }

        /// <summary>
        /// Sets the OrdinalPosition of each listed onboarding link to the given value as is; links
        /// not in the list keep their old positions. The link set is loaded once for the SpaceId of
        /// the first item only. An empty list throws when reading items[0], which is logged and
        /// rethrown.
        /// </summary>
        public async Task<bool> ReorderOnboardings(List<ReorderItemDTO> items, [Service] ApplicationDbContext context, [Service] Microsoft.Extensions.Caching.Memory.IMemoryCache memoryCache)
        {
            try
            {
                var onboardingsInSpace =  await context.OnboardingsInSpaces.Where(x => x.SpaceId == items[0].SpaceId).ToArrayAsync();

                foreach (var item in items)
                {
                    var existingOnboardingInSpace = onboardingsInSpace.FirstOrDefault(x => x.OnboardingId == item.OnboardingId);
                    existingOnboardingInSpace.OrdinalPosition = item.Position;
                }

                context.SaveChanges();

                _globalCache.Remove("Onboardings");
                _globalCache.Remove("OnboardingsInSpace");
                _globalCache.Remove("OnboardingsInSpaceMinimalSteps");
                return true;
                
            }
            catch (Exception e)
            {
                Serilog.Log.Logger.Error(e, "MUTATION");
                throw;
            }
        }

        /// <summary>
        /// One entry per subspace to reposition, giving its own id, its parent and its new
        /// OrdinalPosition.
        /// </summary>
        public class ReorderSubspaceDTO
        {
            public int SpaceId { get; set; }
            public int ParentId { get; set; }
            public int Position { get; set; }
        }

        /// <summary>
        /// Same approach as ReorderOnboardings, applied to sibling spaces. Only children of the
        /// first item's ParentId are loaded, and each listed SpaceId gets its given position.
        /// </summary>
        public async Task<bool> ReorderSubspaces(List<ReorderSubspaceDTO> items, [Service] ApplicationDbContext context, [Service] Microsoft.Extensions.Caching.Memory.IMemoryCache memoryCache)
        {
            try
            {
                var onboardingsInSpace = await context.Spaces.Where(x => x.ParentId == items[0].ParentId).ToArrayAsync();

                foreach (var item in items)
                {
                    var existingOnboardingInSpace = onboardingsInSpace.FirstOrDefault(x => x.Id == item.SpaceId);
                    existingOnboardingInSpace.OrdinalPosition = item.Position;
                }

                context.SaveChanges();

                _globalCache.Remove("Onboardings");
                _globalCache.Remove("OnboardingsInSpace");
                _globalCache.Remove("OnboardingsInSpaceMinimalSteps");
                return true;

            }
            catch (Exception e)
            {
                Serilog.Log.Logger.Error(e, "MUTATION");
                throw;
            }
        }

        /// <summary>
        /// Insert-or-update of a space. A positive Id must exist or InvalidOperationException is
        /// thrown. On update, SetValues copies every scalar property of the input, including
        /// ParentId and OrdinalPosition, onto the tracked row.
        /// </summary>
        public async Task<Space> AddSpace(Space entity, [Service] ApplicationDbContext context, [Service] Microsoft.Extensions.Caching.Memory.IMemoryCache memoryCache)
        {
            try
            {
                if (entity.Id > 0)
                {
                    var existingEntity = await context.Set<Space>().FindAsync(entity.Id);

                    if (existingEntity != null)
                    {
                        context.Entry(existingEntity).CurrentValues.SetValues(entity);
                        context.Set<Space>().Update(existingEntity);
                        await context.SaveChangesAsync();

                        _globalCache.Remove("Onboardings");
                        _globalCache.Remove("OnboardingsInSpace");
                        _globalCache.Remove("OnboardingsInSpaceMinimalSteps");
                        return existingEntity;
                    }
                    else
                    {
                        throw new InvalidOperationException("Entity not found");
                    }
                }
                else
                {
                    context.Set<Space>().Add(entity);
                    await context.SaveChangesAsync();

                    _globalCache.Remove("Onboardings");
                    _globalCache.Remove("OnboardingsInSpace");
                    _globalCache.Remove("OnboardingsInSpaceMinimalSteps");
                    return entity;
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Logger.Error(e, "MUTATION");
                throw;
            }
        }

        /// <summary>
        /// Creates a child space under entity.ParentId, hidden from the sidebar by default. The
        /// parent must exist or InvalidOperationException is thrown. The child is returned as read
        /// back after the save.
        /// </summary>
        public async Task<Space> AddSubspace(Space entity, [Service] ApplicationDbContext context, [Service] Microsoft.Extensions.Caching.Memory.IMemoryCache memoryCache)
        {
            try
            {
                var parentEntity = await context.Spaces.FirstOrDefaultAsync(x => x.Id == entity.ParentId);

                // Normal jobs for a newly created space
                entity.HideFromSidebar = true;
                // The starting position is one past the highest OrdinalPosition among the parent
                // space's onboarding links, or 1 when it has none.
                var maxPosition = context.OnboardingsInSpaces
                    .Where(x => x.SpaceId == entity.ParentId)
                    .Max(x => x.OrdinalPosition) ?? 0;
                entity.OrdinalPosition = maxPosition + 1;


                if (parentEntity != null)
                {
                    // RootId always points at the top of the tree. A child of root A gets A's id,
                    // and a grandchild copies A from its parent, so the value never needs walking.
                    if (parentEntity.RootId == null)
                    {
                        entity.RootId = entity.ParentId;
                    } else
                    {
                        entity.RootId = parentEntity.RootId;
                    }

                    context.Spaces.Add(entity);
                    await context.SaveChangesAsync();

                    _globalCache.Remove("Onboardings");
                    _globalCache.Remove("OnboardingsInSpace");
                    _globalCache.Remove("OnboardingsInSpaceMinimalSteps");

                    return await context.Spaces.FirstOrDefaultAsync(x => x.Id == entity.Id);
                }
                else
                {
                    throw new InvalidOperationException("Entity not found");
                }
                
            }
            catch (Exception e)
            {
                Serilog.Log.Logger.Error(e, "MUTATION");
                throw;
            }
        }

        /// <summary>
        /// Deletes an onboarding by id and removes its search index entry. Id 0 or an unknown id
        /// returns false without an error.
        /// </summary>
        public async Task<bool> DeleteOnboarding(int id, [Service] ApplicationDbContext context, [Service] Microsoft.Extensions.Caching.Memory.IMemoryCache memoryCache)
        {
            try
            {
                if (id != 0)
                {
                    var entity = await context.Set<Onboarding>().FindAsync(id);
                    if (entity != null)
                    {
                        context.Remove(entity);
                        await context.SaveChangesAsync();

                        _globalCache.Remove("OnboardingsInSpace");
                        _globalCache.Remove("OnboardingsAndDrafts");
                        _globalCache.Remove("Onboardings");
                        new SearchController().DeleteIndex(id);

                        _globalCache.Remove("Onboardings");
                        _globalCache.Remove("OnboardingsInSpace");
                        _globalCache.Remove("OnboardingsInSpaceMinimalSteps");
                        return true;
                    }
                }

            }
            catch (Exception e)
            {
                Serilog.Log.Logger.Error(e, "MUTATION");
                throw;
            }

            return false;
        }

        /// <summary>
        /// Removes only the newest version of a family, ordered by major then minor number, both
        /// descending. With rows 1.0, 2.0 and 2.3 it deletes 2.3 and keeps the rest. It returns
        /// false when the family has no rows.
        /// </summary>
        public async Task<bool> DeleteDraft(Guid uvi, [Service] VersionHistoryDbContext context, [Service] Microsoft.Extensions.Caching.Memory.IMemoryCache memoryCache)
        {
            try
            {
                var existingDraft =  await context.OnboardingVersions.Where(x => x.UniqueVersionId == uvi).OrderByDescending(x => x.MajorVersion).ThenByDescending(x => x.MinorVersion).FirstOrDefaultAsync();
                if (existingDraft != null)
                {
                    context.OnboardingVersions.Remove(existingDraft);
                    await context.SaveChangesAsync();

                    _globalCache.Remove("OnboardingsAndDrafts");
                    return true;
                }

            }
            catch (Exception e)
            {
                Serilog.Log.Logger.Error(e, "MUTATION");
                throw;
            }

            return false;
        }

        /// <summary>
        /// Updates only Name, Description and Properties of an existing onboarding, leaving its
        /// content and versions alone, then re-indexes it for search. A missing or non-positive Id
        /// throws InvalidOperationException. It returns the input entity, not the stored row.
        /// </summary>
        public async Task<Onboarding> UpdateMainFields(Onboarding entity, [Service] ApplicationDbContext context, [Service] Microsoft.Extensions.Caching.Memory.IMemoryCache memoryCache)
        {
            // Process the raw content to handle embedded base64 images.
            ProcessOnboardingRawText(entity);

            if (entity.Id > 0)
            {
                var existingEntity = await context.Set<Onboarding>().FindAsync(entity.Id);
                if (existingEntity != null)
                {
                    existingEntity.Name = entity.Name;
                    existingEntity.Description = entity.Description;
                    existingEntity.Properties = entity.Properties;

                    await context.SaveChangesAsync();
                    new SearchController().IndexText(existingEntity);

                    _globalCache.Remove("Onboardings");
                    _globalCache.Remove("OnboardingsInSpace");
                    _globalCache.Remove("OnboardingsInSpaceMinimalSteps");
                    return entity;
                }
                else
                {
                    throw new InvalidOperationException("Entity not found");
                }
            }
            else
            {
                throw new InvalidOperationException("Error saving onboarding - no ID");
            }
        }

        /// <summary>
        /// Processes the raw HTML content of an onboarding, extracting base64 image data,
        /// saving the images to the protected folder, and replacing the base64 data with file links.
        /// </summary>
        /// <param name="onboarding">The onboarding with raw HTML content.</param>
        private void ProcessOnboardingRawText(Onboarding onboarding)
        {
            // Null, empty or whitespace content returns at once and creates no files.
            string content = onboarding.RawContent;
            if (string.IsNullOrWhiteSpace(content))
                return;

            // Regex to match base64 image data within <img> tags.
            var regex = new System.Text.RegularExpressions.Regex(
                @"<img[^>]+src=""data:image\/(\w+);base64,([^""]+)""[^>]*>",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // The pattern only matches img tags whose src is a data:image URI in double quotes.
            // Group 1 holds the image subtype, used as the file extension, and group 2 holds the
            // base64 payload.
            var matches = regex.Matches(content);
            // Dictionary to avoid re-saving the same base64 content.
            var savedFiles = new Dictionary<string, string>();

            foreach (System.Text.RegularExpressions.Match match in matches)
            {
                string ext = match.Groups[1].Value; // e.g., "png", "jpeg"
                string base64String = match.Groups[2].Value;

                // Payloads that appear more than once are decoded and written only once, and every
                // tag for them points at the same file.
                if (!savedFiles.ContainsKey(base64String))
                {
                    // A payload that is not valid base64 throws FormatException out of this
                    // method, and no later tag is converted.
                    byte[] imageBytes = System.Convert.FromBase64String(base64String);
                    using (var ms = new MemoryStream(imageBytes))
                    {
                        var fileName = Guid.NewGuid().ToString() + "." + ext;
                        savedFiles[base64String] = fileName;

                        string protectedFolder = StaticHostingEnvironment.WebHostEnvironment.ContentRootPath;
                        var dir = new DirectoryInfo(protectedFolder + "/protected/");
                        if (!dir.Exists)
                        {
                            dir.Create();
                        }
                        // A payload of subtype png ends up as ContentRootPath/protected/<new
                        // guid>.png; the directory is created on first use.
                        System.IO.File.WriteAllBytes(protectedFolder + "/protected/" + fileName, imageBytes);
                    }
                }

                string savedFileName = savedFiles[base64String];
                // The replacement tag keeps only the download link and a width style; the other
                // attributes of the original tag are dropped.
                string newImgTag = $@"<img src=""/api/download/getfile?id={savedFileName}"" style=""max-width:100%;"">";
                // Replace swaps every identical copy of the matched tag at once, so a later match
                // with the same text finds nothing left to replace.
                content = content.Replace(match.Value, newImgTag);
            }

            onboarding.RawContent = content;
        }

        /// <summary>
        /// Adds a step under the onboarding with the given ParentID and indexes it for search. A
        /// ParentID of zero or less throws ArgumentException. When no onboarding has that id,
        /// Onboarding is set to null.
        /// </summary>
        public async Task<OnboardingStep> AddOnboardingStep(OnboardingStep entity, int ParentID, [Service] ApplicationDbContext context)
        {
            if (ParentID <= 0)
            {
                throw new ArgumentException("ParentID");
            }

            var onboarding = context.Onboardings.FirstOrDefault(o => o.Id == ParentID);
            entity.Onboarding = onboarding;

            try
            {
                context.Set<OnboardingStep>().Add(entity);

                // Reading .Result waits synchronously for the save, so the step has its key before
                // it is indexed.
                var result = context.SaveChangesAsync().Result;
            }
            catch (Exception e)
            {
                throw;
            }

            new SearchController().IndexText(entity);

            return entity;
        }

        /// <summary>
        /// Handles a request for missing documentation. Without a screenshot it sends the templated
        /// email and returns. With one, it stores a data-URI screenshot, mails it inline to the
        /// first recipient, records a DocumentationRequest row and fires the
        /// REQUEST_FOR_DOCUMENTATION_RECEIVED webhook. Every exception is logged and turned into
        /// false.
        /// </summary>
        public async Task<bool> SendDocumentationRequest(string url, string userEmail, string comments, string? screenshot, [Service] ApplicationDbContext context, [Service] WebHookManager webHookManager)
        {
            try
            {
                var requestData = new JObject
                {
                    ["URL"] = url,
                    ["USER_EMAIL"] = userEmail,
                    ["COMMENTS"] = comments ?? string.Empty
                };

                var appSettingsJsonText = TormeVan.Controllers.AdminActionsController.GetSystemSettingsConfig();
                // Recipients come from the system settings. The no-screenshot path mails all of
                // them, while the screenshot path below mails only the first.
                List<string> emailRecipients = appSettingsJsonText.FeatureManagement.RequestDocumentionEmails;

                if (String.IsNullOrEmpty(screenshot))
                {
                    requestData["SCREENSHOT_SECTION"] = string.Empty;

                    // This path returns before the DocumentationRequest row and the webhook below,
                    // so requests without a screenshot are emailed but not stored.
                    EmailManager.SendEmailWithTemplate(emailRecipients, "[MelvoVel] Documentation Request", "DocumentationRequest", requestData);
                    return true;
                }

                // Read screenshot section template from file
                string templateFilePath = Path.Combine(StaticHostingEnvironment.WebHostEnvironment.ContentRootPath, "EmailTemplates", "DocumentationRequest", "ScreenshotSection.html");
                string screenshotSectionTemplate = File.ReadAllText(templateFilePath);

                requestData["SCREENSHOT_SECTION"] = screenshotSectionTemplate;

                var guid = Guid.NewGuid().ToString();
                // Only data URIs are decoded and mailed. Any other non-empty screenshot skips the
                // email but still reaches the record and the webhook.
                if (screenshot.StartsWith("data:image"))
                {
                    // Everything after the first comma is treated as base64, so
                    // "data:image/png;base64,..." yields just the payload.
                    string base64Data = screenshot.Substring(screenshot.IndexOf(",") + 1);
                    byte[] imageBytes = Convert.FromBase64String(base64Data);


                    // store screenshot in protected folder
                    try
                    {
                        // The file is named by the bare GUID with no extension; the screenshot URL
                        // built below points at this name.
                        await System.IO.File.WriteAllBytesAsync(StaticHostingEnvironment.WebHostEnvironment.ContentRootPath + "/protected/" + guid, imageBytes);
                    }
                    catch (Exception ex)
                    {
                        // A failed write is only logged; the email, the database row and the
                        // webhook still go ahead.
                        Log.Logger.Error(ex, "MUTATION - SendDocumentationRequest - Saving screenshot to protected folder failed. - Aborting");
                    }

                    SmtpClient smtpClient = new SmtpClient(SmtpConfiguration.Settings.Host);
                    smtpClient.UseDefaultCredentials = false;
                    smtpClient.Credentials = new System.Net.NetworkCredential(SmtpConfiguration.Settings.smtpNoReplyUser, SmtpConfiguration.Settings.smtpNoReplyPass);
                    smtpClient.Port = SmtpConfiguration.Settings.smtpPort;
                    smtpClient.EnableSsl = SmtpConfiguration.Settings.useSSL;



                    // SEND Email
                    MailMessage mail = new MailMessage(SmtpConfiguration.Settings.smtpFromUser, emailRecipients.FirstOrDefault());
                    mail.Subject = "[MelvoVel] Documentation Request - Screenshot Attachment";
                    // Replies go to the requesting user, not to the no-reply sender.
                    mail.ReplyToList.Add(new MailAddress(userEmail));

                    using (var imgStream = new MemoryStream(imageBytes))
                    {
                        // Create email attachment
                        Attachment screenshotAttachment = new Attachment(imgStream, "screenshot.png");
                        var screenshotContentId = Guid.NewGuid().ToString();
                        // The content id ties the attachment to the cid: reference in the body, so
                        // mail clients show the image inline instead of as a separate file.
                        screenshotAttachment.ContentId = screenshotContentId;
                        screenshotAttachment.ContentDisposition.Inline = true;
                        screenshotAttachment.ContentDisposition.DispositionType = "inline";
                        mail.Attachments.Add(screenshotAttachment);

                        // Add content ID to img tag to reference it inside email
                        var prettyStringContentId = "<br/><img src=\"cid:" + screenshotContentId + "\" style=\"max-width:100%; border:1px solid #ccc; margin-top:10px;\" />";

                        // Fill email fields
                        mail.Body = $"<p><strong>User message:</strong><br/>{comments}<br/><br/><strong>Url:<br/></strong><a href='{url}'>{url}</a></p>{prettyStringContentId}<br/>";
                        mail.IsBodyHtml = true;

                        smtpClient.Send(mail);
                    }
                }


                // TryCreate leaves uriResult null for a relative or malformed URL, so Domain and
                // Path are stored as null in that case.
                Uri? uriResult = null;
                Uri.TryCreate(url, UriKind.Absolute, out uriResult);

                var newDocRequest = new DocumentationRequest() {
                    Comment = comments,
                    Date= DateTime.Now, 
                    Domain = uriResult?.Host,
                    Path = uriResult?.PathAndQuery,
                    From = userEmail,
                    Resolved = false
                };

                // The link reuses the scheme and host of the current request with the same GUID as
                // the saved file. A GUID is made even when no file was written.
                var screenshotUrl = $"{_contextAccessor?.HttpContext.Request.Scheme}://{_contextAccessor?.HttpContext.Request.Host}/api/download/GetFile?id={guid}";

                /* WORKAROUND / HACK
                    * Since custom webhook integration requires https, but we have self hosted instance where everything is http.
                    * And since we only want to serve this feature while connected to the cloud, we do url manipulation though.
                    */
                screenshotUrl = screenshotUrl.Replace(":5012", ":5341");

                context.DocumentationRequests.Add(newDocRequest);
                await context.SaveChangesAsync();

                webHookManager.CallRelatedWebhooks(WebhookEventType.EventType.REQUEST_FOR_DOCUMENTATION_RECEIVED, extended: new
                {
                    Comment = comments,
                    Date = DateTime.Now,
                    Domain = uriResult?.Host,
                    Path = uriResult?.PathAndQuery,
                    From = userEmail,
                    Resolved = false,
                    UserMessageWebhook = uriResult != null ? uriResult.ToString() : null,
                    ScreenshotURLWebhook = screenshotUrl,
                    ScreenshotURL = $"{_contextAccessor.HttpContext.Request.Scheme}://{_contextAccessor?.HttpContext.Request.Host}",
                });

                return true;
            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex, "MUTATION - SendDocumentationRequest");
                return false;
            }

        }

        /// <summary>
        /// Insert-or-update of an onboarding domain, stored lower-cased: "Docs.Example.COM" is
        /// saved as "docs.example.com". Updates copy Domain, Label, Version and Icon onto the found
        /// row, and a missing Id throws. After saving it clears ONBOARDING_DOMAINS_KEY from the
        /// injected cache, not from the shared field used elsewhere.
        /// </summary>
        public async Task<OnboardingDomain> AddOrUpdateOnboardingDomain(OnboardingDomain input, [Service] ApplicationDbContext context, [Service] Microsoft.Extensions.Caching.Memory.IMemoryCache memoryCache)
        {
            // Validate format or lowercase
            input.Domain = input.Domain?.ToLowerInvariant();

            if (input.Id > 0)
            {
                var existing = await context.OnboardingDomains.FindAsync(input.Id);
                if (existing == null) throw new Exception("Domain not found");

                existing.Domain = input.Domain;
                existing.Label = input.Label;
                existing.Version = input.Version;
                existing.Icon = input.Icon;

                context.OnboardingDomains.Update(existing);
            }
            else
            {
                context.OnboardingDomains.Add(input);
            }

            await context.SaveChangesAsync();
            memoryCache.Remove("ONBOARDING_DOMAINS_KEY");
            // On insert EF fills the generated Id into input, so the returned object carries the
            // new key; on update it returns the edited copy, not the tracked row.
            return input;
        }

        /// <summary>
        /// Returns false for an unknown id. Otherwise it deletes the domain and clears the same
        /// cache key as the save path.
        /// </summary>
        public async Task<bool> DeleteOnboardingDomain(int id, [Service] ApplicationDbContext context, [Service] Microsoft.Extensions.Caching.Memory.IMemoryCache memoryCache)
        {
            var ret = await context.OnboardingDomains.FindAsync(id);
            if(ret == null) return false;
            context.OnboardingDomains.Remove(ret);
            await context.SaveChangesAsync();
            memoryCache.Remove("ONBOARDING_DOMAINS_KEY");

            return true;
        }

        /// <summary>
        /// Cadence and Type arrive as integers and are cast to their enums in AssignSchedule. With
        /// any cadence other than SPECIFIC_DATE, Cadence is also used directly as a day count.
        /// </summary>
        public class AssignScheduleDTO
        {
            public int OnboardingId { get; set; }
            public string UserId { get; set; }
            public DateTime DateDue { get; set; }
            public int Cadence { get; set; }
            public int Type { get; set; }
        }
        /// <summary>
        /// Creates a review schedule for a user and an onboarding, both of which must exist. A pair
        /// that already has a schedule of any Type returns false. Failures are logged by message
        /// only and return false.
        /// </summary>
        public async Task<bool> AssignSchedule(AssignScheduleDTO assignScheduleDTO,  [Service] ApplicationDbContext context)
        {

            if (!context.AspNetUsers.Any(x => x.Id == assignScheduleDTO.UserId))
            {
                return false;
            }

            if (!context.Onboardings.Any(x => x.Id == assignScheduleDTO.OnboardingId))
            {
                return false;
            }


            try
            {
                DateTime dueDateTime = DateTime.UtcNow;
                // SPECIFIC_DATE takes the caller's DateDue. Any other cadence counts from now in
                // UTC; a value of 30 gives a due date 30 days from now.
                if ((OnboardingSchedulePeriod.Cadence)assignScheduleDTO.Cadence == OnboardingSchedulePeriod.Cadence.SPECIFIC_DATE)
                {
                    dueDateTime = assignScheduleDTO.DateDue;
                }
                else
                {
                    dueDateTime = dueDateTime.AddDays(assignScheduleDTO.Cadence);
                }

                // The duplicate check ignores Type, while UnassignSchedule matches on Type, so a
                // user can hold at most one schedule per onboarding.
                var existing = context.OnboardingSchedules.Any(x => x.OnboardingId == assignScheduleDTO.OnboardingId && x.UserId == assignScheduleDTO.UserId);
                if (existing)
                {
                    return false;
                }

                context.OnboardingSchedules.Add(new OnboardingSchedule()
                {
                    UserId = assignScheduleDTO.UserId,
                    OnboardingId = assignScheduleDTO.OnboardingId,
                    DueForReview = dueDateTime,
                    Cadence = (OnboardingSchedulePeriod.Cadence)assignScheduleDTO.Cadence,
                    Type = (OnboardingScheduleType.ScheduleType)assignScheduleDTO.Type
                });

                await context.SaveChangesAsync();
                return true;
            }
            catch (Exception ex )
            {
                Log.Error("Assigning user to onboarding failed with " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Removes the first schedule matching user, onboarding and type. It returns false when
        /// there is none or when the delete fails, and a failure is logged by message only.
        /// </summary>
        public async Task<bool> UnassignSchedule(string userId, int onboardingId, int type, [Service] ApplicationDbContext context)
        {
            try
            {
                var existingSchedule = await context.OnboardingSchedules
                    .FirstOrDefaultAsync(x => x.UserId == userId && x.OnboardingId == onboardingId && x.Type == (OnboardingScheduleType.ScheduleType)type);

                if (existingSchedule == null)
                    return false;

                context.OnboardingSchedules.Remove(existingSchedule);
                await context.SaveChangesAsync();

                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Unassigning user from onboarding failed with " + ex.Message);
                return false;
            }
        }

    }
}
