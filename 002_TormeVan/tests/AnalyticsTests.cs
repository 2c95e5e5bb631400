/*
 * Integration tests that record onboarding and step events through api/analytics, then check what
 * the analytics endpoints return: counts, statuses, heat maps, summaries, e-mails, webhooks and
 * certificates. Start builds a fresh host and seeds one guest with an API key, two onboardings and
 * a certificate space. Site wraps the host and a signed-in client. HttpCapture and SmtpCapture
 * receive outgoing webhook posts and mails so the tests can assert their contents.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using TormeVan.Data;
using TormeVan.Enums;
using TormeVan.Models;
using TormeVan.Secuirty;

namespace TormeVan.Tests;

/// <summary>Records analytics through api/analytics/* and reads them back through every analytics endpoint.</summary>
public class AnalyticsTests
{
    const string Ann = "ann@example.com";

    /// <summary>
    /// A Site owns its factory, so disposing the Site disposes the host. Intro, Safety and Space
    /// hold the ids that Start seeded.
    /// </summary>
    class Site : IDisposable
    {
        public TormeVanFactory Factory;
        public HttpClient Client;
        public AspNetUser User;
        public int Intro, Safety, Space;
        public void Dispose() => Factory.Dispose();

        public void Db(Action<ApplicationDbContext> change) => Factory.Db(change);

        /// <summary>
        /// Sends an empty JSON object when no body is given, and returns only the status, so tests
        /// can assert refusals.
        /// </summary>
        public async Task<HttpStatusCode> Post(string url, object body = null) => (await Client.PostAsJsonAsync(url, body ?? new { })).StatusCode;
        public async Task<JToken> Get(string url) => await Read(await Client.GetAsync(url));
        public async Task<JToken> PostRead(string url, object body) => await Read(await Client.PostAsJsonAsync(url, body));
        public async Task<JToken> Form(string url, Dictionary<string, string> form) => await Read(await Client.PostAsync(url, new FormUrlEncodedContent(form)));

        /// <summary>
        /// Asserts success with the response body as the failure message, then parses it; Get,
        /// PostRead and Form therefore fail the test on any refused call.
        /// </summary>
        static async Task<JToken> Read(HttpResponseMessage response)
        {
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, text);
            return JToken.Parse(text);
        }
    }

    /// <summary>Ann (Guest, api key "key-1"); onboarding Intro (2 steps, SOP, Guest) in space Basics with a certificate, and Safety outside it.</summary>
    static async Task<Site> Start(Dictionary<string, string> settings = null)
    {
        // Optional settings reach the factory; the mail test uses them to pass the SMTP host and
        // port.
        var site = new Site { Factory = new TormeVanFactory(settings) };
        site.Client = site.Factory.CreateClient();
        site.User = await site.Factory.AddUser(Ann, "key-1");
        site.Db(db =>
        {
            // Only Intro has a role and an owner; Safety has neither.
            var intro = new Onboarding { Name = "Intro", Role = SecurityConstants.GuestRoleId, Owner = site.User.Id, type = "SOP", IsAvailable = true };
            var safety = new Onboarding { Name = "Safety", type = "SOP", IsAvailable = true };
            var space = new Space { Title = "Basics", CertificateTitle = "Basics done", CertificateIcon = "award" };
            db.AddRange(intro, safety, space);
            // Saved before the steps, the space link and the assignment are added, so the
            // generated ids exist for them to reference.
            db.SaveChanges();
            db.OnboardingSteps.AddRange(new OnboardingStep { OnboardingId = intro.Id }, new OnboardingStep { OnboardingId = intro.Id });
            db.OnboardingsInSpaces.Add(new OnboardingsInSpace { OnboardingId = intro.Id, SpaceId = space.Id });
            db.UserRoles.Add(new AspNetUserRole { UserId = site.User.Id, RoleId = SecurityConstants.GuestRoleId });
            db.UserRoleOnboardings.Add(new UserRoleOnboarding { OnboardingId = intro.Id, UserId = site.User.Id, RoleId = SecurityConstants.GuestRoleId, InvitedAt = DateTime.Now });
            db.Users.Find(site.User.Id).LastLoginDate = DateTime.Now;
            (site.Intro, site.Safety, site.Space) = (intro.Id, safety.Id, space.Id);
        });
        // The header is added after seeding; the calls below rely on the key that AddUser stored.
        site.Client.DefaultRequestHeaders.Add("ApiKey", "key-1");
        return site;
    }

    [Fact]
    public async Task RecordingKnowsTheUserRefusesMissingOnboardingsAndTheLastStepClosesTheOnboarding()
    {
        using var hook = new HttpCapture();
        using var site = await Start();
        // This SOP_COMPLETED webhook lets the test see the completion event that the last step
        // triggers.
        Assert.Equal(HttpStatusCode.OK, await site.Post("/api/admin/CreateWebhook", new { Title = "done", URL = hook.Url, EventType = (int)WebhookEventType.EventType.SOP_COMPLETED, Headers = "{}" }));

        using var anonymous = site.Factory.CreateClient();
        // An anonymous caller without X-Anonymous-Id gets 403 on OpenedOnboarding and 401 on new
        // and on the read endpoints. Once the header is sent, opening is accepted.
        Assert.Equal(HttpStatusCode.Forbidden, (await anonymous.PostAsync($"/api/analytics/OpenedOnboarding?OnboardingId={site.Intro}&OnboardingType=0", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsync($"/api/analytics/new?OnboardingId={site.Intro}&OnboardingType=0", null)).StatusCode);
        foreach (var url in new[] { "GetLatestSteps", "GetFeedbackStatisticsData" })
            Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsJsonAsync($"/api/analytics/{url}", new { StartDate = DateTime.Now.AddDays(-1), EndDate = DateTime.Now.AddDays(1), StepStatuses = new { } })).StatusCode);
        anonymous.DefaultRequestHeaders.Add("X-Anonymous-Id", "anon-7");
        Assert.Equal(HttpStatusCode.OK, (await anonymous.PostAsync($"/api/analytics/OpenedOnboarding?OnboardingId={site.Intro}&OnboardingType=0", null)).StatusCode);
        // An OnboardingId that matches no onboarding gives 400 on each recording endpoint.
        foreach (var url in new[] { "OpenedOnboarding?OnboardingType=0&UserEmail=" + Ann, "new?OnboardingType=0", "OnboardingStep?StepId=s1&FeedbackType=0" })
            Assert.Equal(HttpStatusCode.BadRequest, await site.Post($"/api/analytics/{url}&OnboardingId=999"));
        // A signed-in caller records under no other user's e-mail.
        foreach (var url in new[] { "OpenedOnboarding?OnboardingType=0", "new?OnboardingType=0", "OnboardingStep?StepId=s1&FeedbackType=0" })
            Assert.Equal(HttpStatusCode.Forbidden, await site.Post($"/api/analytics/{url}&OnboardingId={site.Intro}&UserEmail=bob@example.com"));
        // Without UserEmail the signed-in user's id is recorded; with it, the e-mail.
        Assert.Equal(HttpStatusCode.OK, await site.Post($"/api/analytics/new?OnboardingId={site.Safety}&OnboardingType=0"));
        Assert.Equal(HttpStatusCode.OK, await site.Post($"/api/analytics/new?OnboardingId={site.Intro}&OnboardingType=0&UserEmail={Ann}"));

        Assert.Equal(HttpStatusCode.OK, await site.Post($"/api/analytics/OnboardingStep?OnboardingId={site.Intro}&StepId=s1&FeedbackType=0&UserEmail={Ann}"));
        // After s1, the first of Intro's two steps, nothing is completed yet; s2 is the last step
        // and closes the onboarding.
        var activity = await site.Get("/Analytics/GetUserActivity");
        Assert.DoesNotContain("sop_completed", activity["items"].Select(i => (string)i["activityType"]));
        Assert.Equal(HttpStatusCode.OK, await site.Post($"/api/analytics/OnboardingStep?OnboardingId={site.Intro}&StepId=s2&FeedbackType=0&UserEmail={Ann}"));
        // The webhook's UserId holds the e-mail that was sent as UserEmail.
        var webhook = JObject.Parse((await hook.Next()).Body);
        Assert.Equal(Ann, (string)webhook["UserId"]);
        activity = await site.Get("/Analytics/GetUserActivity");
        // Items are newest first: the completion comes before the steps that caused it.
        Assert.Equal(new[] { "sop_completed", "step_completed", "step_completed", "sop_opened" }, activity["items"].Select(i => (string)i["activityType"]));

        var opened = await site.Get("/Analytics/LastOnboardings");
        Assert.Equal(new[] { "COMPLETED", "OPEN" }, opened.Select(o => (string)o["status"]));
        // Opens this month: anon-7, Ann's e-mail and Ann's id are three distinct users.
        Assert.Equal(3, (int)(await site.Get($"/Analytics/GetOnboardingData?SelectedMonth={DateTime.Now.Month}"))["numberOfOpenedOrClosedOnboardings"]);
        Assert.Equal(3, (int)(await site.Get($"/Select-Month?OnboardingType=0&SelectedMonth={DateTime.Now.Month}"))["numberOfOpenedOrClosedOnboardings"]);
        Assert.Equal(1, (int)(await site.Get($"/Select-Month?OnboardingType=1&SelectedMonth={DateTime.Now.Month}"))["numberOfOpenedOrClosedOnboardings"]);
    }

    [Fact]
    public async Task OpensAndCompletionsAreCountedPerOnboardingUserAndPeriod()
    {
        using var site = await Start();
        // Intro becomes a PROGRAM, which the program analytics endpoint reads below.
        site.Db(db => db.Onboardings.Find(site.Intro).type = "PROGRAM");
        // The signed-in user makes three records: Intro with types 0 and 1, and Safety with type
        // 0.
        foreach (var (onboarding, type) in new[] { (site.Intro, 0), (site.Safety, 0), (site.Intro, 1) })
            Assert.Equal(HttpStatusCode.OK, await site.Post($"/api/analytics/new?OnboardingId={onboarding}&OnboardingType={type}"));
        var month = DateTime.Now.Month;

        Assert.Empty(await site.Get($"/api/analytics/GetSortedOnboardings?OnboardingId={site.Intro}"));
        var latest = await site.Get("/api/analytics/GetLatestOnboardings?type=0");
        // The two type-0 records, for Intro and Safety, are the latest.
        Assert.Equal(2, latest.Count());
        var byRole = await site.Get($"/api/analytics/GetOnboardingsByRole?roleId={SecurityConstants.GuestRoleId}");
        // Ann is the only Guest, and Intro's two steps give numberOfSteps 2.
        Assert.Equal(Ann, (string)byRole.Single()["name"]);
        Assert.Equal(2, (int)byRole.Single()["numberOfSteps"]);
        var filters = new { StartDate = DateTime.Now.AddDays(-1), EndDate = DateTime.Now.AddDays(1), StepStatuses = new { } };
        var most = (await site.PostRead("/api/analytics/GetUserWithMostaCompletedOnboardings", filters)).Single();
        Assert.Equal(1, (int)most["completedOnboardings"]);
        Assert.Equal(Ann, (string)most["name"]);

        var program = (await site.Get($"/Analytics/PopulateOnboardingAnalyticsTotalForProgram?programId={site.Intro}")).Single();
        Assert.Equal("COMPLETED", ((OnboardingType.OnboardingTypeEnum)(int)program["status"]).ToString());
        Assert.Equal(("Guest", "Intro"), ((string)program["roleType"], (string)program["onboardingName"]));
        Assert.Equal(1, (int)(await site.Get("/Analytics/OnboardingsOverview")).Single()["ratingCount"]);
        Assert.Equal(1, (int)(await site.Get("/Analytics/Programs_Overall_Feedback"))["badRatings"].Single()["count"]);
        Assert.Empty(await site.Get("/Analytics/ProgramAddonAnalyticsData?OnboardingType=1"));
        Assert.Empty(await site.Get("/Analytics/OnboardingAnalyticsInProgress"));
        var started = await site.Get("/Analytics/Programs_Overall_StartedCompleted");
        // pov has one entry per month starting with January, so the current month sits at month -
        // 1.
        Assert.Equal(12, started["pov"].Count());
        Assert.Equal((1, 1), ((int)started["pov"][month - 1]["completionCount"], (int)started["pov"][month - 1]["startCount"]));
        var summary = await site.Get("/Analytics/OnboardingCompletions_summary");
        // The last week entry is the current week, holding the two type-0 starts and one
        // completion.
        Assert.Equal(1, summary["week"]["pov"].Last()["completionCount"].Value<int>());
        Assert.Equal(2, summary["week"]["pov"].Last()["startCount"].Value<int>());
        var spaces = (await site.Get("/Analytics/OnboardingAddOnCompletionSummary")).Single();
        Assert.Equal(1, (int)spaces["uniqueUsers"]);
        Assert.Equal(1, (int)spaces["daily"].Last()["value"]);

        // Bob's assignment done before its due date is completed; Safety rated 4 and 5 averages 4.5;
        // Intro's completions 10 and 20 days ago count in the last 30 days.
        var bob = await site.Factory.AddUser("bob@example.com");
        site.Db(db =>
        {
            db.UserRoleOnboardings.Add(new UserRoleOnboarding { OnboardingId = site.Intro, UserId = bob.Id, RoleId = SecurityConstants.GuestRoleId, OpenedAt = DateTime.Now.AddDays(-2), CompletedAt = DateTime.Now.AddDays(-1), DueDate = DateTime.Now.AddDays(5) });
            // Each tuple is an onboarding, a day offset and a rating; all four rows are
            // completions by Ann.
            db.OnboardingAnalytics.AddRange(new[] { (site.Safety, 0, 4), (site.Safety, 0, 5), (site.Intro, -10, 0), (site.Intro, -20, 0) }.Select(r => new OnboardingAnalytics { OnboardingId = r.Item1, UserID = site.User.Id, Type = OnboardingType.OnboardingTypeEnum.COMPLETED, TimeStamp = DateTime.Now.AddDays(r.Item2), Rating = r.Item3 }));
        });
        program = (await site.Get($"/Analytics/PopulateOnboardingAnalyticsTotalForProgram?programId={site.Intro}")).Single(p => (string)p["userId"] == bob.Id);
        Assert.Equal("COMPLETED", ((OnboardingType.OnboardingTypeEnum)(int)program["status"]).ToString());
        Assert.Equal(4.5m, (decimal)(await site.Get("/Analytics/OnboardingsOverview")).Single(o => (int)o["onboardingId"] == site.Safety)["averageRating"]);
        var last30 = (await site.Get("/Analytics/Programs_Overall_StartedCompleted"))["last30"];
        // last30 holds 30 days ending today, so today is index 29, and 10 and 20 days back are
        // indexes 19 and 9.
        Assert.Equal(new[] { 1, 1, 1 }, new[] { 9, 19, 29 }.Select(i => (int)last30[i]["completionCount"]));
        var daily = (await site.Get("/Analytics/OnboardingAddOnCompletionSummary")).Single()["daily"];
        // In daily, today is index 30, so 10 and 20 days back are indexes 20 and 10.
        Assert.Equal(new[] { 1, 1, 1 }, new[] { 10, 20, 30 }.Select(i => (int)daily[i]["value"]));
    }

    [Fact]
    public async Task FlaggedStepsMailTheDocumentationTeamAndResolvingMailsTheReporter()
    {
        using var smtp = new SmtpCapture();
        // Mail goes to the local capture server on the port it listens on.
        using var site = await Start(new() { ["SmtpConfiguration:Host"] = "127.0.0.1", ["SmtpConfiguration:smtpPort"] = smtp.Port.ToString() });
        // The documentation team's address comes from the system settings.
        Assert.Equal(HttpStatusCode.OK, await site.Post("/api/admin/UpdateSystemSettings", "{\"RequestDocumentionEmails\":[\"docs@example.com\"]}"));

        // FeedbackType 1 flags step s2 with a reason, and that reason is mailed to the team's
        // address.
        Assert.Equal(HttpStatusCode.OK, await site.Post($"/api/analytics/OnboardingStep?OnboardingId={site.Intro}&StepId=s2&FeedbackType=1&Reason=Blurry%20photo&UserEmail={Ann}"));
        var flagged = await smtp.Next();
        Assert.Equal(new[] { "docs@example.com" }, flagged.To);
        Assert.Contains("Blurry photo", flagged.Data);
        // Completing s1 gives Ann a second step record alongside the flag, which the counts below
        // use.
        Assert.Equal(HttpStatusCode.OK, await site.Post($"/api/analytics/OnboardingStep?OnboardingId={site.Intro}&StepId=s1&FeedbackType=0&UserEmail={Ann}"));

        var month = DateTime.Now.Month;
        async Task<int> Count(string url)
        {
            var counts = await site.Get(url);
            // Some endpoints nest their counts under allCompletedOnboardings; the others return
            // them at the top level.
            return (int)(counts["allCompletedOnboardings"] ?? counts)["numberOfOpenedOrClosedOnboardings"];
        }
        var (flaggedUrl, blockedUrl, engaged) = ($"/api/analytics/GetFlaggedData?SelectedMonth={month}", $"/api/analytics/GetOnboardingData?OnboardingType=0&SelectedMonth={month}", $"/api/analytics/GetEngagedUsers?SelectedMonth={month}");
        Assert.Equal(1, await Count(flaggedUrl));
        Assert.Equal(1, await Count(blockedUrl));
        Assert.Equal(1, await Count(engaged));
        var open = (await site.PostRead("/Analytics/HeatMapStats", new { SpaceIds = new int[0], OnboardingIds = new int[0] })).Single();
        // The statuses of Ann's two steps are sorted, so the assertion does not depend on their
        // order.
        Assert.Equal(new[] { "BLOCKED", "COMPLETED" }, open["items"].Select(i => (string)i["status"]).Order());

        var filters = new { StartDate = DateTime.Now.AddDays(-1), EndDate = DateTime.Now.AddDays(1), StepStatuses = new { } };
        var step = (await site.PostRead("/api/analytics/GetLatestSteps", filters)).Single();
        Assert.Equal("Blurry photo", (string)step["stepComment"]);
        // A new flag starts unresolved, with resolved 0.
        Assert.Equal(0, (int)step["resolved"]);

        // notify_reporter mails the reporter, the e-mail under which the flag was recorded.
        Assert.Equal(HttpStatusCode.OK, await site.Post($"/api/analytics/ResolveFlaggedStep?resolveComment=Retaken&stepId={(int)step["id"]}&notify_reporter=true"));
        var resolved = await smtp.Next();
        Assert.Equal(new[] { Ann }, resolved.To);
        Assert.Contains("Retaken", resolved.Data);
        step = (await site.PostRead("/api/analytics/GetLatestSteps", filters)).Single();
        Assert.Equal((1, "Retaken", Ann), ((int)step["resolved"], (string)step["resolvedComment"], (string)step["resolver"]));
        Assert.Single(await site.PostRead("/Analytics/HeatMapStats", new { SpaceIds = new int[0], OnboardingIds = new int[0] }));

        // Events at 15:00 on the month's last day count in that month.
        var lastDay = new DateTime(DateTime.Now.Year, month, 1).AddMonths(1).AddDays(-1).AddHours(15);
        site.Db(db =>
        {
            // The late user blocks and completes the same step on that day and also opens Intro.
            db.OnboardingStepAnalytics.AddRange(new[] { FeedbackType.Type.BLOCKED, FeedbackType.Type.COMPLETED }.Select(type => new OnboardingStepAnalytics { OnboardingId = site.Intro, StepId = "late", UserId = "late@example.com", Type = type, Timestamp = lastDay }));
            db.OnboardingAnalytics.Add(new OnboardingAnalytics { OnboardingId = site.Intro, UserID = "late@example.com", Type = OnboardingType.OnboardingTypeEnum.OPEN, TimeStamp = lastDay });
        });
        // The flagged, blocked and engaged counts each rise by one for the late user, while
        // Select-Month stays at 1.
        Assert.Equal(2, await Count(flaggedUrl));
        Assert.Equal(2, await Count(blockedUrl));
        Assert.Equal(1, await Count($"/Select-Month?OnboardingType=0&SelectedMonth={month}"));
        Assert.Equal(2, await Count(engaged));
        // January, where the server's week rule puts January 1 in last year's final week, starts with that week.
        var weeks = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.InvariantCulture.Clone();
        (weeks.DateTimeFormat.CalendarWeekRule, weeks.DateTimeFormat.FirstDayOfWeek) = (System.Globalization.CalendarWeekRule.FirstFourDayWeek, (DayOfWeek)(((int)new DateTime(DateTime.Now.Year, 1, 1).DayOfWeek + 3) % 7));
        // The default thread culture also reaches the in-process server's threads. The finally
        // block resets it so other tests are unaffected.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = weeks;
        try
        {
            foreach (var url in new[] { flaggedUrl, blockedUrl, engaged, $"/Select-Month?OnboardingType=0&SelectedMonth={month}", $"/Analytics/GetOnboardingData?SelectedMonth={month}" })
            {
                var counts = await site.Get(url.Replace($"SelectedMonth={month}", "SelectedMonth=1"));
                // The first week reported for January must be that previous-year week, numbered 52
                // or 53.
                Assert.True((int)(counts["allCompletedOnboardings"] ?? counts)["openedPerWeek"][0]["weekNumber"] >= 52, url);
            }
        }
        finally { System.Globalization.CultureInfo.DefaultThreadCurrentCulture = null; }

        // A second user's completion of s1 is kept beside Ann's; Ann completing s1 again un-ticks hers alone.
        await site.Factory.AddUser("bob@example.com", "key-2");
        using var bob = site.Factory.CreateClient();
        bob.DefaultRequestHeaders.Add("ApiKey", "key-2");
        Assert.Equal(HttpStatusCode.OK, (await bob.PostAsync($"/api/analytics/OnboardingStep?OnboardingId={site.Intro}&StepId=s1&FeedbackType=0&UserEmail=bob@example.com", null)).StatusCode);
        // Bob's s1 makes a third engaged user; Ann repeating s1 brings the count back to 2.
        Assert.Equal(3, await Count(engaged));
        Assert.Equal(HttpStatusCode.OK, await site.Post($"/api/analytics/OnboardingStep?OnboardingId={site.Intro}&StepId=s1&FeedbackType=0&UserEmail={Ann}"));
        Assert.Equal(2, await Count(engaged));

        // A flag on an onboarding with neither role nor owner is listed too.
        Assert.Equal(HttpStatusCode.OK, await site.Post($"/api/analytics/OnboardingStep?OnboardingId={site.Safety}&StepId=x1&FeedbackType=1&Reason=Dark"));
        Assert.Contains("Dark", (await site.PostRead("/api/analytics/GetLatestSteps", filters)).Select(s => (string)s["stepComment"]));
    }

    [Fact]
    public async Task FeedbackAndDocumentationRequestsAreSummed()
    {
        using var site = await Start();
        site.Db(db =>
        {
            // Ratings 4 and 2 average 3, and the times saved add to 10 + 5 = 15; only the first
            // feedback is marked helpful.
            db.OnboardingFeedbacks.Add(new OnboardingFeedback { OnboardingId = site.Intro, UserId = site.User.Id, Timestamp = DateTime.Now, Rating = 4, TimeSaved = 10, Comment = "Handy", WasArticleHelpful = true });
            db.OnboardingFeedbacks.Add(new OnboardingFeedback { OnboardingId = site.Intro, UserId = site.User.Id, Timestamp = DateTime.Now, Rating = 2, TimeSaved = 5 });
            db.DocumentationRequests.Add(new DocumentationRequest { From = Ann, Comment = "Kettle?", Date = DateTime.Now });
            // A request 364 days old falls outside days=7 but inside days=365.
            db.DocumentationRequests.Add(new DocumentationRequest { From = Ann, Comment = "Last year", Date = DateTime.Now.AddDays(-364) });
        });
        var filters = new { StartDate = DateTime.Now.AddDays(-1), EndDate = DateTime.Now.AddDays(1), RoleId = SecurityConstants.GuestRoleId, StepStatuses = new { } };
        var stats = await site.PostRead("/api/analytics/GetFeedbackStatisticsData", filters);
        Assert.Equal((2, 3m, 15, 1), ((int)stats["feedbackCount"], (decimal)stats["averageRating"], (int)stats["totalTimeSaved"], (int)stats["helpfulCount"]));
        // Only today's request falls within seven days.
        Assert.Equal(1, (int)(await site.Get("/api/analytics/GetDocumentationRequestStats?days=7"))["numberOfDoneTasks"]);
        // A year's weeks run on across New Year; this week and last year's are two weeks.
        var year = await site.Get("/api/analytics/GetDocumentationRequestStats?days=365");
        // Empty weeks are dropped; the two requests land in two different weeks, one in each.
        Assert.Equal(new[] { 1, 1 }, year["avgCompletedPerWeek"].Select(w => (int)w["count"]).Where(c => c > 0));
        Assert.Equal(HttpStatusCode.Unauthorized, (await site.Factory.CreateClient().GetAsync("/api/analytics/GetDocumentationRequestStats")).StatusCode);
        var feedback = (await site.Get("/Analytics/GetUserActivity"))["items"].Where(i => (string)i["type"] == "feedback");
        // Ratings 4 and 2 are shown as green and red.
        Assert.Equal(new[] { "green", "red" }, feedback.Select(i => (string)i["color"]).Order());
        var result = (await site.Form("/api/Analytics/GetHeatMapData", new() { ["SpaceIds"] = site.Space.ToString(), ["Days"] = "7", ["RoleIds"] = SecurityConstants.GuestRoleId }))["result"].Single();
        Assert.Equal((2, 3m, 15m), ((int)result["count"], (decimal)result["avg"], (decimal)result["avgMinutesSaved"]));
        // Only the feedback that has a comment is listed.
        Assert.Equal("Handy", (string)result["comments"].Single()["comment"]);
    }

    [Fact]
    public async Task HeatMapsShowEachUsersLatestStatus()
    {
        using var site = await Start();
        Assert.Equal(HttpStatusCode.OK, await site.Post($"/api/analytics/new?OnboardingId={site.Intro}&OnboardingType=0"));
        // Intro now has a type-0 record under Ann's id and a type-1 open under her e-mail.
        Assert.Equal(HttpStatusCode.OK, await site.Post($"/api/analytics/OpenedOnboarding?OnboardingId={site.Intro}&OnboardingType=1&UserEmail={Ann}"));

        var form = new Dictionary<string, string> { ["SpaceIds"] = site.Space.ToString(), ["Days"] = "7", ["RoleIds"] = SecurityConstants.GuestRoleId };
        // Both routes must return the same shape and values.
        foreach (var route in new[] { "/api/Analytics/GetHeatMapData", "/Analytics/GetHeatMapData" })
        {
            var map = await site.Form(route, form);
            // The two records reduce to one row for Intro, holding the latest status.
            Assert.Equal((int)OnboardingType.OnboardingTypeEnum.OPEN, (int)map["heatMapData"].Single()["data"].Single()["status"]);
            Assert.Equal(1, (int)map["hmData"]["startedTotal"]);
        }
        // Ann's one completion counts once although she holds two of the chosen roles.
        site.Db(db => db.UserRoles.Add(new AspNetUserRole { UserId = site.User.Id, RoleId = SecurityConstants.EditorRoleId }));
        var heatMap = $"/api/analytics/heat-map?SpaceIds={site.Space}&RoleIds={SecurityConstants.GuestRoleId}&RoleIds={SecurityConstants.EditorRoleId}&Days=7";
        // Without a key, heat-map is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await site.Factory.CreateClient().GetAsync(heatMap)).StatusCode);
        var top = (await site.Get(heatMap)).Single();
        Assert.Equal((Ann, 1), ((string)top["user"]["userName"], (int)top["count"]));
        var metrics = await site.PostRead("/api/analytics/GetHeatMapAndMetricsData", new { StartDate = DateTime.Now.AddDays(-1), EndDate = DateTime.Now.AddDays(1), StepStatuses = new { } });
        Assert.Equal(1, (int)metrics["heatMapData"].Single()["taskStatuses"].Single()["value"]);
        // roles filters by role name here, not by id.
        var all = (await site.Get("/Analytics/AllOnboardingsHeatMapData?SOP=true&roles=Guest")).First(o => (int)o["id"] == site.Intro);
        Assert.Equal((Ann, 2), ((string)all["userArray"].Single()["name"], (int)all["userArray"].Single()["status"]));
        var days = await site.Get("/Analytics/OnboardingsHeatMapData?SOP=true");
        Assert.Equal(new[] { 0, 1, 1, 0 }, days.Last()["values"].Select(v => (int)v));

        // Ann holding two chosen roles is one row; a role nobody holds rates 0; no role or space chosen shows everyone.
        var two = await site.Form("/api/Analytics/GetHeatMapData", new() { ["SpaceIds"] = site.Space.ToString(), ["RoleIds[0]"] = SecurityConstants.GuestRoleId, ["RoleIds[1]"] = SecurityConstants.EditorRoleId });
        Assert.Single(two["heatMapData"].Single()["data"]);
        var none = await site.Form("/api/Analytics/GetHeatMapData", new() { ["SpaceIds"] = site.Space.ToString(), ["RoleIds"] = SecurityConstants.AdministrationRoleId });
        Assert.Equal(0, (double)none["hmData"]["completionRateAvg"]);
        var everyone = await site.Form("/api/Analytics/GetHeatMapData", new() { ["OnboardingIds"] = site.Intro.ToString() });
        Assert.Equal((int)OnboardingType.OnboardingTypeEnum.OPEN, (int)everyone["heatMapData"].Single()["data"].Single()["status"]);
    }

    [Fact]
    public async Task CompletingEveryOnboardingOfACertificateSpaceIssuesOneCertificate()
    {
        using var hook = new HttpCapture();
        using var site = await Start();
        Assert.Equal(HttpStatusCode.OK, await site.Post("/api/admin/CreateWebhook", new { Title = "cert", URL = hook.Url, EventType = (int)WebhookEventType.EventType.CERTIFICATE_ISSUED, Headers = "{}" }));
        site.Db(db =>
        {
            // Safety joins Basics, so Basics needs both Intro and Safety; it also becomes the only
            // onboarding of a new space, Extra.
            db.OnboardingsInSpaces.Add(new OnboardingsInSpace { OnboardingId = site.Safety, SpaceId = site.Space });
            // Setting the navigation property lets EF insert Extra and fill in SpaceId on save.
            db.OnboardingsInSpaces.Add(new OnboardingsInSpace { OnboardingId = site.Safety, Space = new Space { Title = "Extra", CertificateTitle = "Extra done", CertificateIcon = "star" } });
        });

        Assert.Equal(HttpStatusCode.OK, await site.Post($"/api/analytics/OpenedOnboarding?OnboardingId={site.Intro}&OnboardingType=1&UserEmail={Ann}"));
        // Completing Intro alone leaves Basics unfinished, so no certificate is issued yet.
        Assert.DoesNotContain("certificate_issued", (await site.Get("/Analytics/GetUserActivity"))["items"].Select(i => (string)i["activityType"]));
        Assert.Equal(HttpStatusCode.OK, await site.Post($"/api/analytics/OpenedOnboarding?OnboardingId={site.Safety}&OnboardingType=1&UserEmail={Ann}"));
        // Safety's completion completes Basics and Extra: each issues its certificate.
        var certificates = new[] { await hook.Next(), await hook.Next() }.Select(h => JObject.Parse(h.Body)).OrderBy(c => (string)c["spaceTitle"]).ToList();
        Assert.Equal((site.Safety, site.Space, "Basics done"), ((int)certificates[0]["onboardingId"], (int)certificates[0]["spaceId"], (string)certificates[0]["spaceTitle"]));
        Assert.Equal("Extra done", (string)certificates[1]["spaceTitle"]);
        // Completing Safety again issues no further certificate, so the count stays at 2.
        Assert.Equal(HttpStatusCode.OK, await site.Post($"/api/analytics/OpenedOnboarding?OnboardingId={site.Safety}&OnboardingType=1&UserEmail={Ann}"));
        Assert.Equal(2, (await site.Get("/Analytics/GetUserActivity"))["items"].Count(i => (string)i["activityType"] == "certificate_issued"));
    }
}
