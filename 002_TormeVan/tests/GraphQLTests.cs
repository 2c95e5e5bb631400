using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using TormeVan.Data;
using TormeVan.Enums;
using TormeVan.Models;
using TormeVan.Secuirty;
using TormeVan.Secuirty.TokenGeneration;
using static TormeVan.Enums.ShareObjectType;

namespace TormeVan.Tests;

/// <summary>Sends GraphQL to /graphql as a signed-in user and reads the data back.</summary>
public class GraphQLTests
{
    const string Dates = "created:\"2024-01-01T00:00:00Z\", lastModified:\"2024-01-01T00:00:00Z\"";

    internal static async Task<JObject> Gql(HttpClient client, string query, bool errors = false)
    {
        var body = JObject.Parse(await (await client.PostAsJsonAsync("/graphql", new { query })).Content.ReadAsStringAsync());
        Assert.True(errors == body["errors"] is not null, body.ToString());
        return errors ? body : (JObject)body["data"];
    }

    internal static HttpClient As(TormeVanFactory factory, AspNetUser user)
    {
        var client = factory.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", JWTTokenGeneration.GenerateJwtToken(user, "localhost"));
        return client;
    }

    static async Task<(TormeVanFactory, HttpClient, AspNetUser)> StartAsAdmin(Dictionary<string, string> settings = null)
    {
        var factory = new TormeVanFactory(settings);
        var admin = await factory.AddUser("admin@example.com");
        factory.Db(db => db.AspNetUserRoles.Add(new AspNetUserRole { UserId = admin.Id, RoleId = SecurityConstants.AdministrationRoleId }));
        return (factory, As(factory, admin), admin);
    }

    static string Names(JToken list) => string.Join(",", list.Select(x => (string)(x["name"] ?? x["title"])).Order());

    [Fact]
    public async Task OnboardingsAndDrafts()
    {
        var (factory, client, _) = await StartAsAdmin();
        using var _f = factory;
        using var hook = new HttpCapture();
        factory.Db(db => db.Webhooks.Add(new Webhook { Title = "saved", URL = hook.Url, EventType = (int)WebhookEventType.EventType.SOP_SAVED }));

        await Gql(client, $"mutation {{ saveDraft(newDraft:true, entity:{{id:0, name:\"Draft\", rawContent:\"<p>d</p>\", minorVersion:0, {Dates}}}) }}");
        var draft = (await Gql(client, "{ onboardingsVersion { name minorVersion majorVersion uniqueVersionId } }"))["onboardingsVersion"].Single();
        Assert.Equal(1, (int)draft["minorVersion"]);
        await Gql(client, $"mutation {{ saveDraft(newDraft:false, entity:{{id:0, name:\"Draft 2\", minorVersion:1, majorVersion:{draft["majorVersion"].ToString(Newtonsoft.Json.Formatting.None)}, uniqueVersionId:\"{draft["uniqueVersionId"]}\", {Dates}}}) }}");
        var drafts = (await Gql(client, "{ onboardingsAndDrafts { id name minorVersion } }"))["onboardingsAndDrafts"].Single();
        Assert.Equal((-1, "Draft 2", 2), ((int)drafts["id"], (string)drafts["name"], (int)drafts["minorVersion"]));

        var raw = "<div data-type='draggable-item'><p>zebrafish steps</p><img src='data:image/png;base64,AQID'></div>".Replace("'", "\\\"");
        var added = (await Gql(client, $"mutation {{ addOnboarding(entity:{{id:0, name:\"Zebrafish\", rawContent:\"{raw}\", {Dates}, softDelete:0}}) {{ id uid rawContent firstImage uniqueVersionId }} }}"))["addOnboarding"];
        var id = (int)added["id"];
        var file = ((string)added["firstImage"]).Split("id=")[1];
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(factory.Folder, "protected", file)));
        Assert.Contains("data-step-id=", (string)added["rawContent"]);
        Assert.Contains($"/api/download/getfile?id={file}", (string)added["rawContent"]);
        Assert.Equal($"{{\"Id\":{id}}}", (await hook.Next()).Body);
        Assert.Contains($"\"Id\":\"{id}\"", await client.GetStringAsync("/api/search?query=zebrafish"));
        using (var scope = factory.Services.CreateScope())
        {
            var history = scope.ServiceProvider.GetRequiredService<VersionHistoryDbContext>();
            for (var i = 0; i < 50 && !history.OnboardingVersions.Any(v => v.ExternalId == id); i++) await Task.Delay(100);
            Assert.Equal((string)added["uniqueVersionId"], history.OnboardingVersions.Single(v => v.ExternalId == id).UniqueVersionId.ToString());
            // Saves one after another in one request each keep their version.
            await Gql(client, "mutation {" + string.Concat(Enumerable.Range(1, 20).Select(i => $" u{i}: addOnboarding(entity:{{id:{id}, name:\"Zebrafish\", rawContent:\"<p>{i}</p>\", uniqueVersionId:\"{added["uniqueVersionId"]}\", {Dates}, softDelete:0}}) {{ id }}")) + " }");
            for (var i = 0; i < 50 && history.OnboardingVersions.Count(v => v.ExternalId == id) < 21; i++) await Task.Delay(100);
            Assert.Equal(21, history.OnboardingVersions.Count(v => v.ExternalId == id));
        }

        await Gql(client, $"mutation {{ updateMainFields(entity:{{id:{id}, name:\"Renamed\", description:\"d\", {Dates}, softDelete:0}}) {{ name }} addOnboardingStep(parentID:{id}, entity:{{id:0}}) {{ id }} }}");
        factory.Db(db => db.OnboardingStepCriteria.Add(new OnboardingStepCriteria { OnboardingStepId = db.OnboardingSteps.Single().Id }));
        var read = await Gql(client, "{ onboardings { name onboardingSteps { id } } onboardingStep { onboarding { name } } onboardingStepCriteria { onboardingStep { onboarding { name } } } }");
        Assert.Equal("Renamed", (string)read.SelectToken("onboardings[0].name"));
        Assert.Single(read.SelectToken("onboardings[0].onboardingSteps"));
        Assert.Equal("Renamed", (string)read.SelectToken("onboardingStep[0].onboarding.name"));
        Assert.Equal("Renamed", (string)read.SelectToken("onboardingStepCriteria[0].onboardingStep.onboarding.name"));

        var deleted = await Gql(client, $"mutation {{ deleteOnboarding(id:{id}) again: deleteOnboarding(id:{id}) deleteDraft(uvi:\"{draft["uniqueVersionId"]}\") }}");
        Assert.Equal((true, false, true), ((bool)deleted["deleteOnboarding"], (bool)deleted["again"], (bool)deleted["deleteDraft"]));
        Assert.Empty((await Gql(client, "{ onboardings { id } onboardingStep { id } }"))["onboardings"]);
        Assert.DoesNotContain($"\"Id\":\"{id}\"", await client.GetStringAsync("/api/search?query=zebrafish"));
        Assert.DoesNotContain("Draft 2", (await Gql(client, "{ onboardingsAndDrafts { name } }")).ToString());
    }

    [Fact]
    public async Task Spaces()
    {
        var (factory, client, admin) = await StartAsAdmin();
        using var _f = factory;
        var made = await Gql(client, $"mutation {{ root: addSpace(entity:{{id:0, title:\"Root\", hideFromSidebar:false, childrenCount:0}}) {{ id }} o: addOnboarding(entity:{{id:0, name:\"Guide\", rawContent:\"<p>a</p><img src='x.png'>\", {Dates}, softDelete:0}}) {{ id }} }}");
        var (root, onb) = ((int)made.SelectToken("root.id"), (int)made.SelectToken("o.id"));
        var child = (await Gql(client, $"mutation {{ addSubspace(entity:{{id:0, title:\"Child\", parentId:{root}, hideFromSidebar:false, childrenCount:0}}) {{ id rootId hideFromSidebar }} }}"))["addSubspace"];
        Assert.Equal((root, true), ((int)child["rootId"], (bool)child["hideFromSidebar"]));
        var inSpace = (await Gql(client, $"mutation {{ addToSpace(onboardingId:{onb}, spaceId:{child["id"]}) {{ calculatedBreadCrumb rootSpaceId ordinalPosition }} }}"))["addToSpace"];
        Assert.Equal(("Root > Child", root, 1), ((string)inSpace["calculatedBreadCrumb"], (int)inSpace["rootSpaceId"], (int)inSpace["ordinalPosition"]));
        await Gql(client, $"mutation {{ addToSpace(onboardingId:{onb}, spaceId:{root}) {{ id }} }}");
        Assert.Contains("RelationAlreadyExists", (await Gql(client, $"mutation {{ addToSpace(onboardingId:{onb}, spaceId:{root}) {{ id }} }}", errors: true)).ToString());

        await Gql(client, $"mutation {{ reorderOnboardings(items:[{{spaceId:{root}, onboardingId:{onb}, position:5}}]) reorderSubspaces(items:[{{spaceId:{child["id"]}, parentId:{root}, position:3}}]) }}");
        factory.Db(db => db.OnboardingAnalytics.Add(new OnboardingAnalytics { OnboardingId = onb, UserID = admin.Email, Type = OnboardingType.OnboardingTypeEnum.COMPLETED }));
        var read = await Gql(client, "{ onboardingsInSpace { ordinalPosition space { title } onboarding { name } currentUserStats } onboardingsInSpaceMinimalSteps { onboarding { minimalRawContent } currentUserStats }"
            + " onboardings { currentUserStats } subspaces { title ordinalPosition } spaces { title } loadSpaces(onboardingId:0) { title } }");
        // The caller's stats are answered on copies; the cached objects that the next user is answered from stay without them.
        Assert.Equal("COMPLETED,COMPLETED,COMPLETED,COMPLETED,COMPLETED", string.Join(",", read.SelectTokens("$..currentUserStats")));
        var cache = factory.Services.GetRequiredService<IMemoryCache>();
        Assert.All(cache.Get<List<OnboardingsInSpace>>("OnboardingsInSpace").Concat(cache.Get<List<OnboardingsInSpace>>("OnboardingsInSpaceMinimalSteps")), o => Assert.Null(o.CurrentUserStats));
        Assert.Null(cache.Get<List<Onboarding>>("Onboardings").Single().CurrentUserStats);
        Assert.Equal("Root:5,Child:1", string.Join(",", read["onboardingsInSpace"].Select(x => $"{x.SelectToken("space.title")}:{x["ordinalPosition"]}").Reverse()));
        Assert.Equal("<p>a</p>", (string)read.SelectToken("onboardingsInSpaceMinimalSteps[0].onboarding.minimalRawContent"));
        Assert.Equal(3, (int)read.SelectToken("subspaces[?(@.title=='Child')].ordinalPosition"));
        Assert.Equal(("Child,Root", "Child,Root"), (Names(read["spaces"]), Names(read["loadSpaces"])));
        var loaded = await Gql(client, $"mutation {{ loadSpaces(onboardingId:{onb}) {{ title }} loadSubspaces(parentSpaceId:{root}) {{ title childrenCount }} }}");
        Assert.Equal(("Child,Root", "Child"), (Names(loaded["loadSpaces"]), Names(loaded["loadSubspaces"])));

        factory.Db(db => db.SharedLinks.Add(new SharedLinks { TargetObjectId = root, ShareObjectType = ShareObjectTypeEnum.SPACE, ShareType = ShareType.Type.Email, TargetAudience = "Admin@example.com", Date = DateTime.Now }));
        var permissions = (await Gql(client, $"{{ spacePermissions(spaceId:{root}, skip:1) {{ totalCount result {{ user {{ id }} }} }} }}"))["spacePermissions"];
        Assert.Equal((1, admin.Id), ((int)permissions["totalCount"], (string)permissions.SelectToken("result[0].user.id")));

        var removed = await Gql(client, $"mutation {{ removeFromSpace(onboardingId:{onb}, spaceId:{root}) deleteSpace(spaceId:{child["id"]}) }}");
        Assert.Contains("NoSuchRelation", (await Gql(client, $"mutation {{ removeFromSpace(onboardingId:{onb}, spaceId:{root}) }}", errors: true)).ToString());
        read = await Gql(client, "{ onboardingsInSpace { id } spaces { title } }");
        Assert.Empty(read["onboardingsInSpace"]);
        Assert.Equal("Root", Names(read["spaces"]));
        var added = await Gql(client, $"mutation {{ a: addSubspace(entity:{{id:0, title:\"Loading dock\", parentId:{root}, hideFromSidebar:false, childrenCount:0}}) {{ title }} b: addSubspace(entity:{{id:0, title:\"Cold store\", parentId:{root}, hideFromSidebar:false, childrenCount:0}}) {{ title }} }}");
        Assert.Equal(("Loading dock", "Cold store"), ((string)added.SelectToken("a.title"), (string)added.SelectToken("b.title")));
    }

    [Fact]
    public async Task UsersAndRoles()
    {
        var (factory, client, admin) = await StartAsAdmin();
        using var _f = factory;
        var ann = await factory.AddUser("ann@example.com");
        var bob = await factory.AddUser("bob@example.com");
        factory.Db(db =>
        {
            foreach (var (user, day) in new[] { (admin, 1), (ann, 3), (bob, 2) }) db.AspNetUsers.Find(user.Id).Created = new DateTime(2024, 1, day);
        });

        var role = (await Gql(client, "mutation { addRole(roleName:\"Team\", roleId:null) { id name } }"))["addRole"];
        Assert.Equal("TEAM", (string)role["name"]);
        Assert.Contains("EXISTS", (await Gql(client, "mutation { addRole(roleName:\"team\", roleId:null) { id } }", errors: true)).ToString());
        await Gql(client, $"mutation {{ a: addUserToRole(roleId:\"{role["id"]}\", userId:\"{ann.Id}\") {{ name }} b: addUserToRole(roleId:\"{role["id"]}\", userId:\"{bob.Id}\") {{ name }} }}");
        factory.Db(db => db.AssignedItemsByRoles.Add(new AssignedItemsByRole { ItemId = 7, RoleId = (string)role["id"], ShareObjectType = ShareObjectTypeEnum.SPACE }));

        var read = await Gql(client, "{ rolesWithUsers { name users { email } } assignedToRoleItems { itemId userRole { name } }"
            + " page: users(skip:1, take:1, sortType:\"ctd\", sortOrder:\"desc\") { totalCount result { email roles { name } } } found: users(search:\"BO\") { result { email } } }");
        Assert.Equal("ann@example.com,bob@example.com", string.Join(",", read.SelectTokens("rolesWithUsers[?(@.name=='TEAM')].users[*].email").Select(x => (string)x).Order()));
        Assert.Equal((7, "TEAM"), ((int)read.SelectToken("assignedToRoleItems[0].itemId"), (string)read.SelectToken("assignedToRoleItems[0].userRole.name")));
        Assert.Equal((3, "bob@example.com", "TEAM"), ((int)read.SelectToken("page.totalCount"), (string)read.SelectToken("page.result[0].email"), (string)read.SelectToken("page.result[0].roles[0].name")));
        Assert.Equal("bob@example.com", (string)read.SelectToken("found.result").Single()["email"]);

        await Gql(client, $"mutation {{ removeUserFromRole(roleId:\"{role["id"]}\", userId:\"{bob.Id}\") {{ name }} }}");
        await Gql(client, "{ users { totalCount } }"); // the user list is cached again before the edit
        await Gql(client, $"mutation {{ editUser(editUserDTO:{{id:\"{ann.Id}\", firstName:\"Ann\", lastName:\"Lee\"}}) {{ firstName }} }}");
        read = await Gql(client, "{ rolesWithUsers { name users { email } } users(search:\"lee\") { result { email firstName roles { name } } } }");
        Assert.Equal("ann@example.com", (string)read.SelectToken("rolesWithUsers[?(@.name=='TEAM')].users").Single()["email"]);
        Assert.Equal(("Ann", "TEAM"), ((string)read.SelectToken("users.result[0].firstName"), (string)read.SelectToken("users.result[0].roles[0].name")));

        await Gql(client, "mutation { a: updateUserPreference(key:\"theme\", value:\"light\") b: updateUserPreference(key:\"theme\", value:\"dark\") saveFeedback(feedback:{id:0, onboardingId:4, userId:\"\", rating:5, timestamp:\"2024-01-01T00:00:00Z\"}) }");
        Assert.Equal($"{admin.Id}:theme=dark", string.Join(";", (await Gql(client, "{ userPrefs { userId key value } }"))["userPrefs"].Select(p => $"{p["userId"]}:{p["key"]}={p["value"]}")));
        using var scope = factory.Services.CreateScope();
        Assert.Equal((4, admin.Id), scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().OnboardingFeedbacks.Select(f => ValueTuple.Create(f.OnboardingId, f.UserId)).Single());
    }

    [Fact]
    public async Task SettingsAndAnalyticsQueries()
    {
        var (factory, client, _) = await StartAsAdmin();
        using var _f = factory;
        factory.Db(db =>
        {
            db.Onboardings.Add(new Onboarding { Id = 3, Name = "Read" });
            db.OnboardingAnalytics.Add(new OnboardingAnalytics { OnboardingId = 3, UserID = "u", Type = OnboardingType.OnboardingTypeEnum.COMPLETED });
            db.Workflows.Add(new Workflow { Name = "Flow" });
            db.WorkflowSteps.Add(new WorkflowStep { WorkflowId = 9 });
        });

        await Gql(client, "mutation { a: addOrEditAppSettings(key:\"color\", value:\"red\") }");
        Assert.Equal("red", (string)(await Gql(client, "{ applicationSettings { value } spacePermissions(spaceId:1) { totalCount } }")).SelectToken("applicationSettings[0].value"));
        await Gql(client, "mutation { b: addOrEditAppSettings(key:\"color\", value:\"blue\") c: addOrEditAppSettings(key:\"logo\", value:\"x\") }");
        Assert.Equal("color=blue,logo=x", string.Join(",", (await Gql(client, "{ applicationSettings { key value } }"))["applicationSettings"].Select(s => $"{s["key"]}={s["value"]}")));

        await Gql(client, "mutation { saveAnalyticsQuery(entity:{id:0, name:\"Weekly\", url:\"/a?x=1\", roleIds:[], onboardingIds:[], spaceIds:[]}) { id } }");
        await Gql(client, "mutation { editAnalyticsSeachQuery(url:\"/A?X=1\", name:\"Monthly\", newUrl:\"/b\") editAnalyticsSeachQueryFilters(url:\"/b\", roleIds:[\"r\"], onboardingIds:[1,2], spaceIds:[3], dateRange:30) }");
        var read = await Gql(client, "{ savedAnalyticsQuery { name url roleIds onboardingIds spaceIds dateRange } onboardingAnalytics { onboardingId type onboarding { name } } workflows { name } workflowSteps { workflowId } }");
        Assert.Equal("""{"name":"Monthly","url":"/b","roleIds":["r"],"onboardingIds":[1,2],"spaceIds":[3],"dateRange":30}""", read["savedAnalyticsQuery"].Single().ToString(Newtonsoft.Json.Formatting.None));
        Assert.Equal((3, "COMPLETED", "Read", "Flow", 9), ((int)read.SelectToken("onboardingAnalytics[0].onboardingId"), (string)read.SelectToken("onboardingAnalytics[0].type"), (string)read.SelectToken("onboardingAnalytics[0].onboarding.name"), (string)read.SelectToken("workflows[0].name"), (int)read.SelectToken("workflowSteps[0].workflowId")));
        await Gql(client, "mutation { deleteAnalyticsSeachQuery(url:\"/B\") }");
        Assert.Empty((await Gql(client, "{ savedAnalyticsQuery { id } }"))["savedAnalyticsQuery"]);
    }

    [Fact]
    public async Task Schedules()
    {
        var (factory, client, admin) = await StartAsAdmin();
        using var _f = factory;
        var onb = (int)(await Gql(client, $"mutation {{ addOnboarding(entity:{{id:0, name:\"Safety\", rawContent:\"<p>s</p>\", {Dates}, softDelete:0}}) {{ id }} }}")).SelectToken("addOnboarding.id");
        string Assign(string user, int onboarding, int cadence, int type) => $"assignSchedule(assignScheduleDTO:{{onboardingId:{onboarding}, userId:\"{user}\", dateDue:\"2030-05-01T00:00:00Z\", cadence:{cadence}, type:{type}}})";
        var assigned = await Gql(client, $"mutation {{ a: {Assign(admin.Id, onb, -1, 0)} b: {Assign(admin.Id, onb, 7, 1)} c: {Assign("nobody", onb, -1, 0)} d: {Assign(admin.Id, 99, -1, 0)} }}");
        Assert.Equal("True,False,False,False", string.Join(",", assigned.Properties().Select(p => p.Value)));

        var schedule = (await Gql(client, "{ onboardingSchedulesEndpoint { onboardingId userId cadence type dueForReview } }"))["onboardingSchedulesEndpoint"].Single();
        Assert.Equal((onb, admin.Id, "SPECIFIC_DATE", "COMPLETE"), ((int)schedule["onboardingId"], (string)schedule["userId"], (string)schedule["cadence"], (string)schedule["type"]));
        Assert.StartsWith("2030-05-01", schedule["dueForReview"].ToString(Newtonsoft.Json.Formatting.None).Trim('"'));

        var unassigned = await Gql(client, $"mutation {{ a: unassignSchedule(userId:\"{admin.Id}\", onboardingId:{onb}, type:1) b: unassignSchedule(userId:\"{admin.Id}\", onboardingId:{onb}, type:0) }}");
        Assert.Equal((false, true), ((bool)unassigned["a"], (bool)unassigned["b"]));
        Assert.Empty((await Gql(client, "{ onboardingSchedulesEndpoint { id } }"))["onboardingSchedulesEndpoint"]);
    }

    [Fact]
    public async Task Domains()
    {
        var (factory, client, _) = await StartAsAdmin();
        using var _f = factory;
        var id = (int)(await Gql(client, "mutation { addOrUpdateOnboardingDomain(input:{id:0, domain:\"Intranet.Example.COM\", label:\"Intranet\", version:\"1\", icon:\"i\"}) { id domain } }")).SelectToken("addOrUpdateOnboardingDomain.id");
        await Gql(client, $"mutation {{ addOrUpdateOnboardingDomain(input:{{id:{id}, domain:\"Wiki.Example.com\", label:\"Wiki\", version:\"2\"}}) {{ id }} }}");
        await Gql(client, "mutation { addOrUpdateOnboardingDomain(input:{id:99, domain:\"x\"}) { id } }", errors: true); // Domain not found
        Assert.Equal("""[{"domain":"wiki.example.com","label":"Wiki","version":"2","icon":null}]""", (await Gql(client, "{ onboardingDomains { domain label version icon } }"))["onboardingDomains"].ToString(Newtonsoft.Json.Formatting.None));

        var deleted = await Gql(client, $"mutation {{ a: deleteOnboardingDomain(id:{id}) b: deleteOnboardingDomain(id:{id}) }}");
        Assert.Equal((true, false), ((bool)deleted["a"], (bool)deleted["b"]));
        Assert.Empty((await Gql(client, "{ onboardingDomains { id } }"))["onboardingDomains"]);
    }

    [Fact]
    public async Task DocumentationRequestIsMailedAndAScreenshotIsKeptAndAnnounced()
    {
        using var smtp = new SmtpCapture();
        using var hook = new HttpCapture();
        var (factory, client, _) = await StartAsAdmin(new() { ["SmtpConfiguration:Host"] = "127.0.0.1", ["SmtpConfiguration:smtpPort"] = smtp.Port.ToString() });
        using var _f = factory;
        File.WriteAllText(Path.Combine(factory.Folder, "systemsettings.json"), """{"FeatureManagement":{"RequestDocumentionEmails":["docs@example.com"]}}""");
        factory.Db(db => db.Webhooks.Add(new Webhook { URL = hook.Url, EventType = (int)WebhookEventType.EventType.REQUEST_FOR_DOCUMENTATION_RECEIVED }));

        Assert.True((bool)(await Gql(client, "mutation { sendDocumentationRequest(url:\"https://wiki.example.com/p?q=1\", userEmail:\"ann@example.com\", comments:\"Please explain invoices\", screenshot:null) }"))["sendDocumentationRequest"]);
        var mail = await smtp.Next();
        Assert.Equal(new[] { "docs@example.com" }, mail.To);
        Assert.Contains("Please explain invoices", mail.Data);
        Assert.Contains("https://wiki.example.com/p?q=1", mail.Data);

        var png = "data:image/png;base64," + Convert.ToBase64String(new byte[] { 9, 8, 7 });
        Assert.True((bool)(await Gql(client, $"mutation {{ sendDocumentationRequest(url:\"https://wiki.example.com/p?q=1\", userEmail:\"ann@example.com\", comments:\"Shot\", screenshot:\"{png}\") }}"))["sendDocumentationRequest"]);
        mail = await smtp.Next();
        Assert.Contains("Reply-To: ann@example.com", mail.Data);
        Assert.Contains(Convert.ToBase64String(new byte[] { 9, 8, 7 }), mail.Data);

        var announced = JObject.Parse((await hook.Next()).Body);
        Assert.Equal(("wiki.example.com", "/p?q=1", "ann@example.com", "Shot"), ((string)announced["Domain"], (string)announced["Path"], (string)announced["From"], (string)announced["Comment"]));
        var shot = new Uri((string)announced["ScreenshotURLWebhook"]).PathAndQuery;
        Assert.Equal(new byte[] { 9, 8, 7 }, await client.GetByteArrayAsync(shot));
        using var scope = factory.Services.CreateScope();
        var request = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().DocumentationRequests.Single();
        Assert.Equal(("ann@example.com", "Shot", "wiki.example.com", false), (request.From, request.Comment, request.Domain, request.Resolved));
    }

    [Fact]
    public async Task PermissionsLetAdminSeeAllAndOthersWhatIsSharedAssignedOrLinked()
    {
        var (factory, admin, _) = await StartAsAdmin();
        using var _f = factory;
        var sam = await factory.AddUser("sam@example.com");
        var nobody = await factory.AddUser("nobody@example.com");
        var otherId = 0;
        factory.Db(db =>
        {
            var (root, other) = (new Space { Title = "Root" }, new Space { Title = "Other" });
            db.Spaces.AddRange(root, other);
            db.SaveChanges();
            otherId = other.Id;
            var child = new Space { Title = "Child", ParentId = root.Id, RootId = root.Id };
            db.Spaces.Add(child);
            db.SaveChanges();
            var grand = new Space { Title = "Grand", ParentId = child.Id, RootId = root.Id };
            db.Spaces.Add(grand);
            db.SaveChanges();
            var great = new Space { Title = "Great", ParentId = grand.Id, RootId = root.Id };
            db.Spaces.Add(great);
            var o = "Shared,InChild,InOther,ForSomeoneElse,Linked,LinkExpired,InRoot,InGreat".Split(',').ToDictionary(n => n, n => new Onboarding { Name = n });
            db.Onboardings.AddRange(o.Values);
            db.AspNetRoles.Add(new AspNetRole { Id = "team", Name = "TEAM" });
            db.SaveChanges();
            db.AspNetUserRoles.AddRange(new AspNetUserRole { UserId = sam.Id, RoleId = "team" }, new AspNetUserRole { UserId = nobody.Id, RoleId = SecurityConstants.GuestRoleId });
            db.AssignedItemsByRoles.Add(new AssignedItemsByRole { RoleId = "team", ItemId = child.Id, ShareObjectType = ShareObjectTypeEnum.SPACE });
            db.OnboardingsInSpaces.AddRange(new OnboardingsInSpace { Onboarding = o["InChild"], Space = child }, new OnboardingsInSpace { Onboarding = o["InOther"], Space = other },
                new OnboardingsInSpace { Onboarding = o["InRoot"], Space = root }, new OnboardingsInSpace { Onboarding = o["InGreat"], Space = great });
            SharedLinks Share(string name, ShareType.Type type, string to, int daysAgo = 0) => new() { TargetObjectId = o[name].Id, ShareObjectType = ShareObjectTypeEnum.ONBOARDING, ShareType = type, TargetAudience = to, Date = DateTime.Now.AddDays(-daysAgo) };
            db.SharedLinks.AddRange(Share("Shared", ShareType.Type.Email, "sam@example.com"), Share("ForSomeoneElse", ShareType.Type.Email, "else@example.com"),
                Share("Linked", ShareType.Type.Link, ""), Share("LinkExpired", ShareType.Type.Link, "", daysAgo: 40));
        });
        const string query = "{ onboardings { name } onboardingsAndDrafts { name } spaces { title } }";

        var all = await Gql(admin, query);
        Assert.Equal(("ForSomeoneElse,InChild,InGreat,InOther,InRoot,Linked,LinkExpired,Shared", "Child,Grand,Great,Other,Root"), (Names(all["onboardings"]), Names(all["spaces"])));
        Assert.Equal(Names(all["onboardings"]), Names(all["onboardingsAndDrafts"]));

        var shared = await Gql(As(factory, sam), query);
        // A space given grants its subspaces at every depth, and not the spaces above it.
        Assert.Equal(("InChild,InGreat,Linked,Shared", "Child,Grand,Great"), (Names(shared["onboardings"]), Names(shared["spaces"])));
        Assert.Equal(Names(shared["onboardings"]), Names(shared["onboardingsAndDrafts"]));

        var none = await Gql(As(factory, nobody), query);
        Assert.Equal(("Linked", "Linked", ""), (Names(none["onboardings"]), Names(none["onboardingsAndDrafts"]), Names(none["spaces"])));

        // A role given or taken a space through the share API takes effect at once.
        var item = new { itemId = otherId, roleId = SecurityConstants.GuestRoleId, shareObjectType = 1 };
        (await admin.PostAsJsonAsync("/api/share/AssignRoleToItem", item)).EnsureSuccessStatusCode();
        var guest = await Gql(As(factory, nobody), query);
        Assert.Equal(("InOther,Linked", "Other"), (Names(guest["onboardings"]), Names(guest["spaces"])));
        (await admin.PostAsJsonAsync("/api/share/UnassignRoleToItem", item)).EnsureSuccessStatusCode();
        guest = await Gql(As(factory, nobody), query);
        Assert.Equal(("Linked", ""), (Names(guest["onboardings"]), Names(guest["spaces"])));

        // Outside a request both filters answer what a caller without roles or e-mail may see.
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        Assert.Equal(("Linked", "Linked"), (string.Join(",", db.Onboardings.ApplyCurrentUserPermissions(db, null).Select(o => o.Name)), string.Join(",", db.Onboardings.ToList().ApplyCurrentUserPermissions(db, null).Select(o => o.Name))));
    }
}
