/*
 * Exercises the share API with two clients on one factory: owner carries an ApiKey header, and
 * guest starts anonymous and may later get a bearer token. The constructor points the app's SMTP
 * settings at an SmtpCapture and seeds one onboarding and one space, whose ids the helpers use.
 * Share creates a share and pulls the token out of the returned URL. Pin pulls the PIN out of a
 * captured mail. Status returns a POST's status code without asserting it, while Post fails on any
 * non-success status.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using TormeVan.Data;
using TormeVan.Models;
using TormeVan.Secuirty;

namespace TormeVan.Tests;

public class ShareTests : IDisposable
{
    /// <summary>
    /// Created before the factory so that its port can be written into the app's settings.
    /// </summary>
    readonly SmtpCapture smtp = new();
    readonly TormeVanFactory factory;
    readonly HttpClient owner, guest;
    readonly int onboardingId, spaceId;

    public ShareTests()
    {
        // The factory writes these keys into appsettings.Development.json, so the app's mail goes
        // to the capture's port.
        factory = new TormeVanFactory(new() { ["SmtpConfiguration:Host"] = "127.0.0.1", ["SmtpConfiguration:smtpPort"] = smtp.Port.ToString() });
        owner = factory.CreateClient();
        guest = factory.CreateClient();
        // Wait is used because a constructor cannot await.
        factory.AddUser("owner@example.com", "key-1").Wait();
        owner.DefaultRequestHeaders.Add("ApiKey", "key-1");
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var onboarding = new Onboarding { Name = "Kettle guide", Description = "Boil water" };
        var space = new Space { Title = "Kitchen" };
        db.AddRange(onboarding, space);
        // SaveChanges fills the generated ids that every URL below is built from.
        db.SaveChanges();
        (onboardingId, spaceId) = (onboarding.Id, space.Id);
    }

    public void Dispose()
    {
        factory.Dispose();
        smtp.Dispose();
    }

    /// <summary>
    /// Fails with the URL, status and body when the call does not succeed. A body is parsed only
    /// when it starts with "{"; anything else gives null.
    /// </summary>
    async Task<JObject> Post(HttpClient client, string url, object body = null)
    {
        // With no body, nothing is sent as content; otherwise the object is sent as JSON.
        var response = await (body == null ? client.PostAsync(url, null) : client.PostAsJsonAsync(url, body));
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{url}: {response.StatusCode} {text}");
        return text.StartsWith("{") ? JObject.Parse(text) : null;
    }

    /// <summary>
    /// objectType 0 targets the onboarding and any other value targets the space, and audience
    /// fills both ToEmail and targetAudience. The token is everything after "token=" or "Token=" in
    /// the returned url, so "...&amp;token=abc" gives "abc".
    /// </summary>
    async Task<string> Share(int shareType, string audience = "", int objectType = 0, string extra = "") =>
        Regex.Match((await Post(owner, $"/api/share/ShareOnboarding?targetObjectId={(objectType == 0 ? onboardingId : spaceId)}&shareType={shareType}&shareObjectType={objectType}&ToEmail={audience}&targetAudience={audience}{extra}"))["url"].ToString(), "[tT]oken=(.*)").Groups[1].Value;

    async Task<JObject> Items() => JObject.Parse(await owner.GetStringAsync($"/api/share/GetAllSharedItems?id={onboardingId}&shareObjectType=0"));

    async Task<HttpStatusCode> Status(HttpClient client, string url) => (await client.PostAsync(url, null)).StatusCode;

    /// <summary>
    /// Matches 36 characters of lowercase hex and hyphens, a hyphenated GUID, between strong tags.
    /// </summary>
    static string Pin(SmtpCapture.Message mail) => Regex.Match(mail.Data, @"<strong>([0-9a-f-]{36})</strong>").Groups[1].Value;

    [Fact]
    public async Task EmailShareSendsLinkThenPinAndVerifyPinGivesAGuestTokenTheApiAccepts()
    {
        // A shareType 0 share to one address is expected to mail that address with the
        // onboarding's name and a link carrying the same token.
        var token = await Share(0, "guest@example.org");
        var shared = await smtp.Next();
        Assert.Equal(new[] { "guest@example.org" }, shared.To);
        Assert.Contains("Kettle guide", shared.Data);
        Assert.Contains($"/pages/pdf-view?oid={onboardingId}&token={token}", shared.Data);

        // An onboarding id one past the shared one is refused with BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(guest, $"/api/share/SendVerificationEmail?OnboardingId={onboardingId + 1}&token={token}"));
        // With a matching onboarding, the request succeeds and the next captured mail carries the
        // PIN.
        await Post(guest, $"/api/share/SendVerificationEmail?OnboardingId={onboardingId}&token={token}&email=other@example.org");
        var pin = Pin(await smtp.Next());
        Assert.Equal(HttpStatusCode.Accepted, await Status(guest, $"/api/share/SendVerificationEmail?OnboardingId={onboardingId}&token={token}")); // PIN still fresh: no second mail
        // A wrong PIN for a valid token gives NotFound.
        Assert.Equal(HttpStatusCode.NotFound, await Status(guest, $"/api/share/VerifyPIN?pin=wrong&token={token}"));

        // The reply names the role guest and carries a bearer token under beared_token, which the
        // guest client sends from here on.
        var verified = await Post(guest, $"/api/share/VerifyPIN?pin={pin}&token={token}");
        Assert.Equal("guest", verified["role"].ToString());
        guest.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", verified["beared_token"].ToString());
        await Post(guest, $"/api/share/AuthorizeLoggedInUser?targetObjectId={onboardingId}&token_id={token}");
        // Saving an image with that bearer token shows that other endpoints accept it.
        await Post(guest, "/api/download/SaveImage", new { ImageUrl = "http://localhost/img", Base64 = "AQ==" });

        var items = await Items();
        var link = (JObject)Assert.Single(items["sharedLinks"]);
        Assert.Equal(("owner@example.com", "guest@example.org"), (link["fromUser"]["userName"].ToString(), link["targetUser"]["userName"].ToString()));
        // Deleting removes the link from the owner's list, and deleting the same id again gives
        // NotFound.
        await Post(owner, $"/api/share/DeleteSharedLink?id={link["id"]}");
        Assert.Empty((await Items())["sharedLinks"]);
        Assert.Equal(HttpStatusCode.NotFound, await Status(owner, $"/api/share/DeleteSharedLink?id={link["id"]}"));

        // a share meant for another address admits neither this guest nor her e-mail; a PIN lasts 30 minutes
        var other = await Share(0, "other@example.org");
        Assert.Equal(HttpStatusCode.Forbidden, await Status(guest, $"/api/share/AuthorizeLoggedInUser?targetObjectId={onboardingId}&token_id={other}"));
        Assert.Equal(HttpStatusCode.BadRequest, await Status(guest, $"/api/share/ConfirmTargetAudience?email=guest@example.org&token={other}"));
        // PIN_Timestamp is moved 31 minutes back, one minute past the limit, through the app's own
        // context.
        factory.Db(db => db.SharedLinksTokens.Single(t => t.TokenId == token && t.PIN == pin).PIN_Timestamp = DateTime.Now.AddMinutes(-31));
        Assert.Equal(HttpStatusCode.NotFound, await Status(guest, $"/api/share/VerifyPIN?pin={pin}&token={token}"));
    }

    [Fact]
    public async Task LinkAndDomainSharesAdmitTheirAudienceAndRefuseOthersWrongOnboardingsAndExpiredLinks()
    {
        // Creates two shareType 2 shares, one requiring e-mail verification, and a shareType 1
        // share for the domain "@acme.example".
        var link = await Share(2, extra: "&requireEmailVerification=true");
        var open = await Share(2);
        var domain = await Share(1, "@acme.example");
        // Task.WhenAll keeps input order, so the three answers line up with link, open and domain.
        Assert.Equal(new[] { "0", "2", "1" }, await Task.WhenAll(new[] { link, open, domain }.Select(t => guest.PostAsync($"/api/share/IsSharedOnboarding?OnboardingId={onboardingId}&token={t}", null).Result.Content.ReadAsStringAsync())));
        Assert.Equal(HttpStatusCode.NotFound, await Status(guest, $"/api/share/IsSharedOnboarding?OnboardingId={onboardingId + 1}&token={link}"));

        // The link share admits any address, while the domain share admits only addresses in its
        // domain.
        await Post(guest, $"/api/share/ConfirmTargetAudience?email=anyone@example.org&token={link}");
        await Post(guest, $"/api/share/ConfirmTargetAudience?email=bob@acme.example&token={domain}");
        Assert.Equal(HttpStatusCode.BadRequest, await Status(guest, $"/api/share/ConfirmTargetAudience?email=eve@other.example&token={domain}"));
        var bare = await Share(1, "acme.example");
        await Post(guest, $"/api/share/ConfirmTargetAudience?email=bob@acme.example&token={bare}");
        Assert.Equal(HttpStatusCode.BadRequest, await Status(guest, $"/api/share/ConfirmTargetAudience?email=eve@notacme.example&token={bare}"));
        // A domain share does not admit the anonymous guest through AuthorizeLoggedInUser.
        Assert.Equal(HttpStatusCode.Forbidden, await Status(guest, $"/api/share/AuthorizeLoggedInUser?targetObjectId={onboardingId}&token_id={domain}"));

        await Post(guest, $"/api/share/SendVerificationEmail?OnboardingId={onboardingId}&token={domain}&email=bob@acme.example");
        Assert.Equal(new[] { "bob@acme.example" }, (await smtp.Next()).To);
        using (var scope = factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // Moves the share's Date two months back. The next verification request is expected to
            // get BadRequest and a repeat NotFound, as if the expired link were gone after the
            // first refusal.
            db.SharedLinks.Single(l => l.Token == domain).Date = DateTime.Now.AddMonths(-2);
            db.SaveChanges();
        }
        Assert.Equal(HttpStatusCode.BadRequest, await Status(guest, $"/api/share/SendVerificationEmail?OnboardingId={onboardingId}&token={domain}&email=bob@acme.example"));
        Assert.Equal(HttpStatusCode.NotFound, await Status(guest, $"/api/share/SendVerificationEmail?OnboardingId={onboardingId}&token={domain}&email=bob@acme.example"));

        // objectType 1 shares the space instead of the onboarding.
        var space = await Share(2, objectType: 1);
        Assert.Equal("2", await (await guest.PostAsync($"/api/share/IsSharedSpace?SpaceId={spaceId}&token={space}", null)).Content.ReadAsStringAsync());
        // A wrong space id gives NotFound even for the owner.
        Assert.Equal(HttpStatusCode.NotFound, await Status(owner, $"/api/share/IsSharedSpace?SpaceId={spaceId + 1}&token={space}"));
    }

    [Fact]
    public async Task RolesAndUsersAreAssignedToItemsAndListed()
    {
        // The member has no ApiKey and is only a target for AssignUsersToItem.
        await factory.AddUser("member@example.com");
        // Assigning uses the upper-case role id and unassigning uses the constant as it stands, so
        // both casings are expected to name the same role.
        var item = new { itemId = onboardingId, roleId = SecurityConstants.EditorRoleId.ToUpper(), shareObjectType = 0 };
        Assert.Equal(HttpStatusCode.Unauthorized, (await guest.PostAsJsonAsync("/api/share/AssignRoleToItem", item)).StatusCode);
        await Post(owner, "/api/share/AssignRoleToItem", item);
        // An unknown role id gives BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.PostAsJsonAsync("/api/share/AssignRoleToItem", item with { roleId = "no-role" })).StatusCode);
        await Post(owner, "/api/share/AssignUsersToItem", new { itemId = onboardingId, emails = new[] { "member@example.com" }, shareObjectType = 0 });
        // An address with no user behind it gives BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.PostAsJsonAsync("/api/share/AssignUsersToItem", new { itemId = onboardingId, emails = new[] { "nobody@example.com" }, shareObjectType = 0 })).StatusCode);

        var items = await Items();
        Assert.Equal("Editor", items["roleAssignmentsList"].Single()["roleName"].ToString());
        // Assigning a user appears as a shared link whose target audience is that user's address.
        Assert.Equal("member@example.com", items["sharedLinks"].Single()["targetAudience"].ToString());

        await Post(owner, "/api/share/UnassignRoleToItem", item with { roleId = SecurityConstants.EditorRoleId });
        Assert.Empty((await Items())["roleAssignmentsList"]);
    }

    [Fact]
    public async Task CompletionPinIsMailedAndAcceptedOnce()
    {
        // The completion flow needs no share token. A wrong PIN gets Forbidden, the mailed PIN
        // succeeds once, and reusing it gets Forbidden.
        await Post(guest, "/api/share/SendEmailForCompletionVerification?email=learner@example.org");
        var pin = Pin(await smtp.Next());
        Assert.Equal(HttpStatusCode.Forbidden, await Status(guest, "/api/share/VerifyEmailForCompletion?email=learner@example.org&pin=wrong"));
        await Post(guest, $"/api/share/VerifyEmailForCompletion?email=learner@example.org&pin={pin}");
        Assert.Equal(HttpStatusCode.Forbidden, await Status(guest, $"/api/share/VerifyEmailForCompletion?email=learner@example.org&pin={pin}"));
    }
}
