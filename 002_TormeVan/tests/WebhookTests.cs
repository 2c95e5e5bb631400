/*
 * Follows webhook delivery on one factory. A user with an ApiKey can load webhooks and loses
 * access once a second ApiKey client deletes that user. Two hooks share one HttpCapture with
 * different X-Secret headers, and only the USER_DELETED hook is expected to post, with the user's
 * Id and Email. A separate capture then checks a STEP_FLAGGED hook fired through the analytics
 * endpoint.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using TormeVan.Enums;
using TormeVan.Models;

namespace TormeVan.Tests;

public class WebhookTests
{
    [Fact]
    public async Task StoredWebhookReceivesUserDeletedWithItsHeadersAndIsGoneAfterDelete()
    {
        using var factory = new TormeVanFactory();
        using var listener = new HttpCapture();
        var client = factory.CreateClient();
        var user = await factory.AddUser("leaver@example.com", "key-leaver");
        var leaver = factory.CreateClient();
        leaver.DefaultRequestHeaders.Add("ApiKey", "key-leaver");
        (await leaver.GetAsync("/api/admin/LoadWebhooks")).EnsureSuccessStatusCode();
        // The same calls without an ApiKey header get Unauthorized.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/admin/LoadWebhooks")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/admin/CreateWebhook", new { Title = "t", URL = listener.Url, EventType = 0 })).StatusCode);
        await factory.AddUser("boss@example.com", "key-1");
        client.DefaultRequestHeaders.Add("ApiKey", "key-1");
        // Both hooks post to one URL, so the X-Secret header shows which hook was called.
        foreach (var (type, secret) in new[] { (WebhookEventType.EventType.USER_CHANGED, "other"), (WebhookEventType.EventType.USER_DELETED, "s3cret") })
            (await client.PostAsJsonAsync("/api/admin/CreateWebhook", new { Title = type.ToString(), URL = listener.Url, EventType = (int)type, Headers = $"{{\"X-Secret\":\"{secret}\"}}" })).EnsureSuccessStatusCode();

        (await client.PostAsync($"/api/admin/DeleteUser?userId={user.Id}", null)).EnsureSuccessStatusCode();
        // Once the user is deleted, that user's ApiKey no longer authenticates.
        Assert.Equal(HttpStatusCode.Unauthorized, (await leaver.GetAsync("/api/admin/LoadWebhooks")).StatusCode);

        var (headers, body) = await listener.Next();
        Assert.Equal("s3cret", headers["X-Secret"]);
        Assert.StartsWith("application/json", headers["Content-Type"]);
        Assert.Equal(user.Id, JObject.Parse(body)["Id"]?.ToString());
        Assert.Equal("leaver@example.com", JObject.Parse(body)["Email"]?.ToString());
        await Assert.ThrowsAsync<TimeoutException>(() => listener.Next(1)); // the USER_CHANGED hook is not called

        var hooks = await client.GetFromJsonAsync<List<Webhook>>("/api/admin/LoadWebhooks");
        // Titles are the event names in creation order, so hooks[1] is the USER_DELETED hook.
        Assert.Equal(new[] { "USER_CHANGED", "USER_DELETED" }, hooks.Select(h => h.Title));
        (await client.PostAsync($"/api/admin/DeleteWebhook?id={hooks[1].Id}", null)).EnsureSuccessStatusCode();
        Assert.Equal("USER_CHANGED", Assert.Single(await client.GetFromJsonAsync<List<Webhook>>("/api/admin/LoadWebhooks")).Title);

        // a flagged step calls its hook while no system settings have been saved yet
        using var flags = new HttpCapture();
        var onboarding = new Onboarding { Name = "Kettle guide" };
        // Db saves the change, so onboarding.Id is set by the time it goes into the query string.
        factory.Db(db => db.Onboardings.Add(onboarding));
        (await client.PostAsJsonAsync("/api/admin/CreateWebhook", new { Title = "flag", URL = flags.Url, EventType = (int)WebhookEventType.EventType.STEP_FLAGGED, Headers = "{}" })).EnsureSuccessStatusCode();
        (await client.PostAsync($"/api/analytics/OnboardingStep?OnboardingId={onboarding.Id}&StepId=s1&FeedbackType=1&Reason=Blurry", null)).EnsureSuccessStatusCode();
        // The Reason from the query string is expected back under Onboarding.Reason in the hook's
        // body.
        Assert.Equal("Blurry", (string)JObject.Parse((await flags.Next()).Body)["Onboarding"]["Reason"]);
    }
}
