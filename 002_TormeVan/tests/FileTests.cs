/*
 * Drives the file and onboarding endpoints over HTTP through a TormeVanFactory host, seeding rows
 * with the Add helper and users with factory.AddUser. Several tests first get 401 without the
 * ApiKey header. It covers certificate HTML and images, saving and overwriting an image by id,
 * text and PDF exports, and per-user schedule listings.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.RegularExpressions;
using iTextSharp.text.pdf;
using Microsoft.Extensions.DependencyInjection;
using TormeVan.Controllers;
using TormeVan.Data;
using TormeVan.Enums;
using TormeVan.Models;

namespace TormeVan.Tests;

/// <summary>Certificates, uploaded and saved images, exports and the onboarding endpoints.</summary>
public class FileTests
{
    /// <summary>
    /// Hands the row to factory.Db and returns the same instance, whose Id the tests read
    /// afterwards, so they rely on the row having been stored by then.
    /// </summary>
    static T Add<T>(TormeVanFactory factory, T row) where T : class
    {
        factory.Db(db => db.Add(row));
        return row;
    }

    [Fact]
    public async Task CertificateNamesLearnerAndSpaceAndCapturedImagesAndIconsAreServed()
    {
        using var factory = new TormeVanFactory();
        var client = factory.CreateClient();
        var user = await factory.AddUser("ann@example.com", "key-1");
        using (var scope = factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            var stored = db.AspNetUsers.Single();
            (stored.FirstName, stored.LastName) = ("Ann", "Lee");
            db.SaveChanges();
        }
        var space = Add(factory, new Space { Title = "Safety & basics" });

        // The user id is sent upper-cased and the page must still name the learner, so the id
        // match must not depend on case.
        var html = await client.GetStringAsync($"/api/certificates/display?userId={user.Id.ToUpper()}&spaceId={space.Id}");
        Assert.Contains("<h2>Ann Lee</h2>", html);
        Assert.Contains("<h2>Safety &amp; basics</h2>", html);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/certificates/display?userId={user.Id}&spaceId={space.Id + 1}")).StatusCode);

        // No ApiKey is set yet, so this capture must succeed without one.
        var capture = await client.PostAsJsonAsync("/api/certificates/screencapture", new { imageData = "data:image/png;base64,AQID" });
        var imageUrl = (await capture.Content.ReadFromJsonAsync<Dictionary<string, string>>())["certificateFullImageUrl"];
        Assert.Equal(new byte[] { 1, 2, 3 }, await client.GetByteArrayAsync(new Uri(imageUrl).PathAndQuery));

        var form = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 4, 5 }), "file", "icon.png" } };
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsync("/api/upload/certificate-icon", form)).StatusCode);
        client.DefaultRequestHeaders.Add("ApiKey", "key-1");
        var icon = await client.PostAsync("/api/upload/certificate-icon", form);
        var page = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 4, 5 }), "file", "icon.html" } };
        // The same bytes under an .html name get 400, so the rejection follows from the file name,
        // not the content.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/upload/certificate-icon", page)).StatusCode);
        Assert.Equal(new byte[] { 4, 5 }, await client.GetByteArrayAsync((await icon.Content.ReadFromJsonAsync<Dictionary<string, string>>())["fileUrl"]));
    }

    [Fact]
    public async Task SavedImageIsFetchedOverwrittenByItsIdAndNothingOutsideProtectedIsServed()
    {
        using var factory = new TormeVanFactory();
        var client = factory.CreateClient();
        await factory.AddUser("ann@example.com", "key-1");
        client.DefaultRequestHeaders.Add("ApiKey", "key-1");

        var saved = await client.PostAsJsonAsync("/api/download/SaveImage", new { ImageUrl = "http://localhost/new", Base64 = "data:image/png;base64,AQID" });
        // Only the file name of the returned noveId path is kept, and it serves as the id that
        // GetFile takes.
        var id = Path.GetFileName((await saved.Content.ReadFromJsonAsync<Dictionary<string, object>>())["noveId"].ToString());
        Assert.Equal(new byte[] { 1, 2, 3 }, await client.GetByteArrayAsync("/api/download/GetFile?id=" + id));

        (await client.PostAsJsonAsync("/api/download/SaveImage", new { ImageUrl = "http://localhost/api/download/GetFile?id=" + id, Base64 = "BAU=" })).EnsureSuccessStatusCode();
        Assert.Equal(new byte[] { 4, 5 }, await client.GetByteArrayAsync("/api/download/GetFile?id=" + id));
        // An id that climbs out of the folder with ../ must not come back as a success.
        Assert.False((await client.GetAsync("/api/download/GetFile?id=../appsettings.json")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task OnboardingsExportToTextInTheAskedOrderAndPrintToPdf()
    {
        using var factory = new TormeVanFactory();
        var client = factory.CreateClient();
        await factory.AddUser("ann@example.com", "key-1");
        var kettle = Add(factory, new Onboarding { Name = "Kettle guide", Description = "Boil water", RawContent = "<p>Fill the kettle</p><p>Press the switch<img src='x.png'></p>" });
        var door = Add(factory, new Onboarding { Name = "Door guide", Description = "Open doors", RawContent = "<ul><li>Turn the handle</li><li>Push</li></ul>" });

        // The door guide is asked for before the kettle guide though it was added after it, so the
        // export must follow the query order, not the insertion order.
        var export = $"/api/export/ExportToTxt?onboardingIds={door.Id}&onboardingIds={kettle.Id}";
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync(export)).StatusCode);
        client.DefaultRequestHeaders.Add("ApiKey", "key-1");
        var text = await client.GetStringAsync(export);
        // Each onboarding becomes its name, description and one line per paragraph or list item,
        // with the image dropped and a blank line after; ReplaceLineEndings makes the comparison
        // independent of the platform's newline.
        Assert.Equal("Door guide\nOpen doors\nTurn the handle\nPush\n\nKettle guide\nBoil water\nFill the kettle\nPress the switch\n\n", text.ReplaceLineEndings("\n"));

        var pdf = await client.GetAsync($"/api/renderers/pdf?oid={kettle.Id}");
        Assert.Equal("Kettle guide.pdf", pdf.Content.Headers.ContentDisposition.FileNameStar);
        // Page content is read as Latin-1 and the regex takes each literal string shown with the
        // PDF Tj operator, which must be these four texts in order.
        var page = Encoding.Latin1.GetString(new PdfReader(await pdf.Content.ReadAsByteArrayAsync()).GetPageContent(1));
        Assert.Equal(new[] { "Kettle guide", "Boil water", "Fill the kettle", "Press the switch" }, Regex.Matches(page, @"\((.*?)\)Tj").Select(m => m.Groups[1].Value));
    }

    [Fact]
    public async Task OnboardingScheduleListsEveryUserWithTheirScheduleOfThatTypeOnly()
    {
        using var factory = new TormeVanFactory();
        var client = factory.CreateClient();
        var ann = await factory.AddUser("ann@example.com", "key-1");
        await factory.AddUser("bob@example.com");
        var due = new DateTime(2027, 1, 2);
        // Only the first user gets a schedule, a REVIEW one for onboarding 7; the second user has
        // none.
        Add(factory, new OnboardingSchedule { OnboardingId = 7, UserId = ann.Id, Type = OnboardingScheduleType.ScheduleType.REVIEW, Cadence = OnboardingSchedulePeriod.Cadence.WEEKLY, DueForReview = due });
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/onboarding/OnboardingSchedule?onboardingId=7&type=1")).StatusCode);
        client.DefaultRequestHeaders.Add("ApiKey", "key-1");

        var review = await client.GetFromJsonAsync<List<OnboardingReviewDTO>>("/api/onboarding/OnboardingSchedule?onboardingId=7&type=1");
        // Every user is listed: the scheduled one with its onboarding id and due date, the other
        // with OnboardingId 0 and no date.
        Assert.Equal(new[] { ("ann@example.com", 7, (DateTime?)due), ("bob@example.com", 0, null) }, review.OrderBy(r => r.Email).Select(r => (r.Email, r.OnboardingId.Value, r.DateDue)));
        var complete = await client.GetFromJsonAsync<List<OnboardingReviewDTO>>("/api/onboarding/OnboardingSchedule?onboardingId=7&type=0");
        // The REVIEW schedule must not match type 0, so no row there carries a due date.
        Assert.All(complete, r => Assert.Null(r.DateDue));
        Assert.Equal("[]", await (await client.PostAsJsonAsync("/api/onboarding/GetForUrl", new { url = "http://x" })).Content.ReadAsStringAsync());
        Assert.Equal("{}", await client.GetStringAsync("/Onboarding/GetOnboardingInfo"));
    }
}
