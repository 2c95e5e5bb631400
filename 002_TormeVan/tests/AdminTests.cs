/*
 * Integration tests of the admin API against the in-process host. They cover creating and
 * resetting API keys under role checks, storing magic links, editing system settings and the
 * inject script, and downloading both SQLite databases. Each test builds its own TormeVanFactory,
 * and a client proves who it is by sending an ApiKey header whose value the factory stored for the
 * user.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using TormeVan.Data;
using TormeVan.Models;
using TormeVan.Secuirty;

namespace TormeVan.Tests;

public class AdminTests
{
    /// <summary>
    /// A minimal SaveImage body; the endpoint serves only to tell whether the sent key is accepted.
    /// </summary>
    static object Image => new { ImageUrl = "http://localhost/img", Base64 = Convert.ToBase64String(new byte[] { 1 }) };

    /// <summary>
    /// Reads the boss's key through a fresh scope, so the value is whatever the last reset stored.
    /// </summary>
    static string StoredKey(TormeVanFactory factory) =>
        factory.Services.CreateScope().ServiceProvider.GetRequiredService<ApplicationDbContext>().AspNetUsers.Single(u => u.Email == "boss@example.com").ApiKey;

    /// <summary>
    /// Stores the user with the key, adds a role row by id when one is given, and returns a client
    /// that sends that key on every request.
    /// </summary>
    static async Task<HttpClient> SignedIn(TormeVanFactory factory, string email, string apiKey, string role = null)
    {
        await factory.AddUser(email, apiKey);
        if (role != null)
            factory.Db(db => db.UserRoles.Add(new AspNetUserRole { UserId = db.Users.Single(u => u.Email == email).Id, RoleId = role }));
        var client = factory.CreateClient();
        client.DefaultRequestHeaders.Add("ApiKey", apiKey);
        return client;
    }

    [Fact]
    public async Task ApiKeyIsGeneratedForAUserWithARoleUsedAndResetWhichRevokesTheOldKey()
    {
        using var factory = new TormeVanFactory();
        var client = await SignedIn(factory, "boss@example.com", "key-0");
        // With no key the call gets 401; with a valid key but no administrator role it gets 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await factory.CreateClient().PostAsync("/api/admin/GenerateAPIKey?userId=boss@example.com", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync("/api/admin/GenerateAPIKey?userId=boss@example.com", null)).StatusCode);
        using (var scope = factory.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManager<AspNetUser>>();
            // Here the role is added by name through UserManager, whereas SignedIn adds role rows
            // by id.
            await users.AddToRoleAsync(await users.FindByEmailAsync("boss@example.com"), SecurityConstants.AdministrationRoleName);
        }

        // a guest makes a key for herself alone; the administrator for anyone
        var guest = await SignedIn(factory, "ann@example.com", "key-a", SecurityConstants.GuestRoleId);
        Assert.Equal(HttpStatusCode.Forbidden, (await guest.PostAsync("/api/admin/GenerateAPIKey?userId=boss@example.com", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await guest.PostAsync("/api/admin/ResetAPIKey?userId=boss@example.com", null)).StatusCode);
        // The refused calls must leave the boss's stored key unchanged.
        Assert.Equal("key-0", factory.Services.CreateScope().ServiceProvider.GetRequiredService<ApplicationDbContext>().AspNetUsers.Single(u => u.Email == "boss@example.com").ApiKey);
        // A guest's own generated key is 14 characters long.
        Assert.Equal(14, (await (await guest.PostAsync("/api/admin/GenerateAPIKey?userId=ann@example.com", null)).Content.ReadFromJsonAsync<Dictionary<string, string>>())["api_key"].Length);
        (await client.PostAsync("/api/admin/ResetAPIKey?userId=ann@example.com", null)).EnsureSuccessStatusCode();

        var generated = await client.PostAsync("/api/admin/GenerateAPIKey?userId=boss@example.com", null);
        var key = (await generated.Content.ReadFromJsonAsync<Dictionary<string, string>>())["api_key"];
        Assert.Equal(32, key.Length); // administrators get the long key
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/download/SaveImage", Image)).StatusCode); // key-0 is replaced
        // The old header is removed first, because Add would otherwise send both values.
        client.DefaultRequestHeaders.Remove("ApiKey");
        client.DefaultRequestHeaders.Add("ApiKey", key);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/download/SaveImage", Image)).StatusCode);

        (await client.PostAsync("/api/admin/ResetAPIKey?userId=boss@example.com", null)).EnsureSuccessStatusCode();
        // The reset also revokes the key generated just before. The response is not read, so the
        // new key is taken from the database.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/download/SaveImage", Image)).StatusCode);
        client.DefaultRequestHeaders.Remove("ApiKey");
        client.DefaultRequestHeaders.Add("ApiKey", StoredKey(factory));
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/download/SaveImage", Image)).StatusCode);
    }

    [Fact]
    public async Task MagicLinkIsStoredForTheSignedInUserAndRefusedWithoutOne()
    {
        using var factory = new TormeVanFactory();
        var client = factory.CreateClient();
        var user = await factory.AddUser("boss@example.com", "key-1");
        var url = $"/api/admin/GenerateMagicLink?link=http://x/join&roleId={SecurityConstants.GuestRoleId}&campaignName=spring";
        // Without a key the request is refused, and no link row is written.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsync(url, null)).StatusCode);

        client.DefaultRequestHeaders.Add("ApiKey", "key-1");
        (await client.PostAsync(url, null)).EnsureSuccessStatusCode();
        var link = factory.Services.CreateScope().ServiceProvider.GetRequiredService<ApplicationDbContext>().SharedLinks.Single();
        // The stored row puts the caller in FromUserId, the role id in Token, the link in
        // TargetAudience and the campaign name in Metadata.
        Assert.Equal((user.Id, SecurityConstants.GuestRoleId, "http://x/join", "spring"), (link.FromUserId, link.Token, link.TargetAudience, link.Metadata));
        // A role id that matches no role gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync(url.Replace(SecurityConstants.GuestRoleId, "no-role"), null)).StatusCode);
    }

    [Fact]
    public async Task SystemSettingsInjectScriptAndDatabasesComeBack()
    {
        using var factory = new TormeVanFactory();
        var client = await SignedIn(factory, "boss@example.com", "key-0", SecurityConstants.AdministrationRoleId);
        var anonymous = factory.CreateClient();
        var guest = await SignedIn(factory, "ann@example.com", "key-a", SecurityConstants.GuestRoleId);
        // Before any script has been saved, the endpoint answers 204.
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("/api/admin/GetInjectScriptCode")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsJsonAsync("/api/admin/UpdateSystemSettings", "{}")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/admin/DownloadDatabase")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await guest.GetAsync("/api/admin/DownloadDatabase")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await guest.GetAsync("/api/admin/DownloadVersionHistoryDatabase")).StatusCode);

        (await client.PostAsJsonAsync("/api/admin/UpdateSystemSettings", "{\"AllowRegistration\":true}")).EnsureSuccessStatusCode();
        // The posted flags come back nested under a FeatureManagement object.
        Assert.Equal("{\"FeatureManagement\":{\"AllowRegistration\":true}}", await client.GetStringAsync("/api/admin/GetSystemSettings"));
        (await client.PostAsJsonAsync("/api/admin/EditInjectScript", "console.log(1);")).EnsureSuccessStatusCode();
        Assert.Equal("console.log(1);", await client.GetStringAsync("/api/admin/GetInjectScriptCode"));

        // One row goes into each database first, so each download can be checked for it.
        factory.Db(db => db.Onboardings.Add(new Onboarding { Name = "Saved" }));
        using (var scope = factory.Services.CreateScope())
        {
            var history = scope.ServiceProvider.GetRequiredService<VersionHistoryDbContext>();
            history.OnboardingVersions.Add(new OnboardingVersion { Name = "Draft" });
            history.SaveChanges();
        }
        // Each download is written to a file and opened with pooling off, so the connection
        // releases the file. Reading the saved row back shows that the committed data is inside
        // the downloaded file itself.
        foreach (var (name, table, saved) in new[] { ("DownloadDatabase", "Onboardings", "Saved"), ("DownloadVersionHistoryDatabase", "OnboardingVersions", "Draft") })
        {
            var file = Path.Combine(factory.Folder, "downloaded-" + name);
            File.WriteAllBytes(file, await client.GetByteArrayAsync("/api/admin/" + name));
            using var downloaded = new SqliteConnection($"Data Source={file};Pooling=False");
            downloaded.Open();
            Assert.Equal(saved, new SqliteCommand($"SELECT Name FROM {table}", downloaded).ExecuteScalar());
        }
    }
}
