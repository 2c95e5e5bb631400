/*
 * Points the app's SMTP settings at a local SmtpCapture listener and checks that the raw share
 * endpoint refuses a caller without an ApiKey. Once a user with that key exists, it must return
 * true and send one message whose envelope, subject and body match the request.
 */
using System.Net.Http.Json;

namespace TormeVan.Tests;

public class EmailTests
{
    [Fact]
    public async Task ShareOnboardingRawSendsTheRenderedTemplateToEachRecipient()
    {
        using var smtp = new SmtpCapture();
        using var factory = new TormeVanFactory(new() { ["SmtpConfiguration:Host"] = "127.0.0.1", ["SmtpConfiguration:smtpPort"] = smtp.Port.ToString() });
        var client = factory.CreateClient();
        var message = new { Content = "<b>Read the kettle guide</b>", To = "ann@example.org, bob@example.org", Title = "Kettle guide" };
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/onboarding/ShareOnboardingRaw", message)).StatusCode);
        await factory.AddUser("sender@example.org", "key-1");
        client.DefaultRequestHeaders.Add("ApiKey", "key-1");

        var response = await client.PostAsJsonAsync("/api/onboarding/ShareOnboardingRaw", message);
        Assert.True(await response.Content.ReadFromJsonAsync<bool>());

        var mail = await smtp.Next();
        Assert.Equal("noreply@localhost", mail.From);
        // The comma-separated To string must arrive split into two separate envelope recipients,
        // in the given order.
        Assert.Equal(new[] { "ann@example.org", "bob@example.org" }, mail.To);
        Assert.Contains("Subject: Kettle guide", mail.Data);
        Assert.Contains("<b>Read the kettle guide</b>", mail.Data);
        Assert.Contains("Sent by Sample Sender", mail.Data);
        Assert.DoesNotContain("(::", mail.Data);
    }
}
