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
        var user = await factory.AddUser("leaver@example.com");
        foreach (var (type, secret) in new[] { (WebhookEventType.EventType.USER_CHANGED, "other"), (WebhookEventType.EventType.USER_DELETED, "s3cret") })
            (await client.PostAsJsonAsync("/api/admin/CreateWebhook", new { Title = type.ToString(), URL = listener.Url, EventType = (int)type, Headers = $"{{\"X-Secret\":\"{secret}\"}}" })).EnsureSuccessStatusCode();

        (await client.PostAsync($"/api/admin/DeleteUser?userId={user.Id}", null)).EnsureSuccessStatusCode();

        var (headers, body) = await listener.Next();
        Assert.Equal("s3cret", headers["X-Secret"]);
        Assert.StartsWith("application/json", headers["Content-Type"]);
        Assert.Equal(user.Id, JObject.Parse(body)["Id"]?.ToString());
        Assert.Equal("leaver@example.com", JObject.Parse(body)["Email"]?.ToString());
        await Assert.ThrowsAsync<TimeoutException>(() => listener.Next(1)); // the USER_CHANGED hook is not called

        var hooks = await client.GetFromJsonAsync<List<Webhook>>("/api/admin/LoadWebhooks");
        Assert.Equal(new[] { "USER_CHANGED", "USER_DELETED" }, hooks.Select(h => h.Title));
        (await client.PostAsync($"/api/admin/DeleteWebhook?id={hooks[1].Id}", null)).EnsureSuccessStatusCode();
        Assert.Equal("USER_CHANGED", Assert.Single(await client.GetFromJsonAsync<List<Webhook>>("/api/admin/LoadWebhooks")).Title);
    }
}
