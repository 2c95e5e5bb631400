/*
 * Starts the app through TormeVanFactory and checks its storage and sign-in. The two SQLite files
 * in factory.Folder must hold the seeded roles and empty onboarding tables, and CORS must answer
 * per origin. An ApiKey header must pass or fail authorization, including after a key changes in
 * the database and its cached sign-in lapses on a settable clock.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Internal;
using TormeVan.CustomMiddleware;
using TormeVan.Data;
using TormeVan.Secuirty;

namespace TormeVan.Tests;

public class DataLayerTests
{
    [Fact]
    public async Task StartCreatesBothDatabasesWithTablesAndRoles()
    {
        using var factory = new TormeVanFactory();
        factory.CreateClient();

        using var main = new SqliteConnection($"Data Source={Path.Combine(factory.Folder, "BraneVia")}");
        main.Open();
        var roles = new SqliteCommand("SELECT Id FROM AspNetRoles", main).ExecuteReader();
        var ids = new List<string>();
        while (roles.Read()) ids.Add(roles.GetString(0));
        // Order() on both sides ignores row order, so exactly these three role ids must exist, no
        // more and no fewer.
        Assert.Equal(new[] { SecurityConstants.AdministrationRoleId, SecurityConstants.EditorRoleId, SecurityConstants.GuestRoleId }.Order(), ids.Order());
        // Microsoft.Data.Sqlite returns COUNT(*) as a long, which is why the expected value is 0L
        // and not 0.
        Assert.Equal(0L, new SqliteCommand("SELECT COUNT(*) FROM Onboardings", main).ExecuteScalar());

        using var history = new SqliteConnection($"Data Source={Path.Combine(factory.Folder, "VersionHistory")}");
        history.Open();
        Assert.Equal(0L, new SqliteCommand("SELECT COUNT(*) FROM OnboardingVersions", history).ExecuteScalar());

        // cross-origin reads are allowed to the front end's own origins alone
        foreach (var (origin, allowed) in new[] { ("http://localhost:5173", true), ("http://elsewhere.example", false) })
        {
            var request = new HttpRequestMessage(HttpMethod.Options, "/graphql") { Headers = { { "Origin", origin } } };
            var response = await factory.CreateClient().SendAsync(request);
            // An allowed origin must be echoed back as the single header value; a refused one must
            // leave the header out entirely, which maps to null here.
            Assert.Equal(allowed ? new[] { origin } : null, response.Headers.TryGetValues("Access-Control-Allow-Origin", out var values) ? values.ToArray() : null);
        }
    }

    [Fact]
    public async Task ApiKeyHeaderPassesAuthorizeAndAWrongKeyIsRefused()
    {
        using var factory = new TormeVanFactory();
        var client = factory.CreateClient();
        await factory.AddUser("learner@example.com", "key-123");
        var image = new { ImageUrl = "http://localhost/img", Base64 = "data:image/png;base64," + Convert.ToBase64String(new byte[] { 1, 2, 3 }) };

        client.DefaultRequestHeaders.Add("ApiKey", "wrong-key");
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/download/SaveImage", image)).StatusCode);

        client.DefaultRequestHeaders.Remove("ApiKey");
        // Remove comes first because Add on DefaultRequestHeaders would append a second ApiKey
        // value rather than replace the wrong one.
        client.DefaultRequestHeaders.Add("ApiKey", "key-123");
        var saved = await client.PostAsJsonAsync("/api/download/SaveImage", image);
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        // The noveId value is a local file path, read straight back from disk to prove the decoded
        // bytes were written unchanged.
        var path = (await saved.Content.ReadFromJsonAsync<Dictionary<string, object>>())["noveId"].ToString();
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));

        // A key changed in the database stops signing in once its cached token lapses, long before the token's 7 days.
        var clock = new Clock();
        // The cache reads time from the settable Clock, so moving clock.UtcNow is what expires its
        // entries, independent of real time.
        var cache = new MemoryCache(new MemoryCacheOptions { Clock = clock });
        using var scope = factory.Services.CreateScope();
        async Task<string> SignIn(string key)
        {
            var request = new DefaultHttpContext();
            request.Request.Headers["ApiKey"] = key;
            // The no-op next delegate means only the middleware's change to the request headers is
            // observed.
            await new CheckForApiKey(_ => Task.CompletedTask).InvokeAsync(request, scope.ServiceProvider.GetRequiredService<ApplicationDbContext>(), cache);
            return request.Request.Headers.Authorization.ToString();
        }
        Assert.StartsWith("Bearer ", await SignIn("key-123"));
        factory.Db(db => db.AspNetUsers.Single(u => u.ApiKey == "key-123").ApiKey = "key-456");
        clock.UtcNow += TimeSpan.FromHours(1);
        Assert.Empty(await SignIn("key-123"));
    }

    class Clock : ISystemClock
    {
        public DateTimeOffset UtcNow { get; set; } = DateTimeOffset.UtcNow;
    }
}
