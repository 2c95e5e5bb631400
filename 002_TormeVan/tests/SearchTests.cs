/*
 * Drives the search endpoints end to end on one factory. An unauthenticated index call is refused.
 * Two documents are then indexed with an ApiKey header, found by text, by intent filters and
 * through SearchManager directly, and removed by id and then by reset. Last, 51 onboardings are
 * written to the database and reindexed, and the last of them must be found.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using TormeVan.BL.Search;
using TormeVan.Models;

namespace TormeVan.Tests;

public class SearchTests
{
    [Fact]
    public async Task IndexedDocumentsAreFoundByTextAndIntentAndGoneAfterDeleteOrReset()
    {
        using var factory = new TormeVanFactory();
        var client = factory.CreateClient();
        await factory.AddUser("editor@example.com", "key-1");
        // JsonContent.Create with fresh default options keeps the anonymous objects' PascalCase
        // names (Id, Name, Properties). PostAsJsonAsync would use web defaults and camelCase them.
        Task<HttpResponseMessage> Post(string url, object body) => client.PostAsync(url, JsonContent.Create(body, options: new()));
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post("/api/index", new { Id = 1 })).StatusCode);
        client.DefaultRequestHeaders.Add("ApiKey", "key-1");
        (await Post("/api/index", new { Id = 7, Name = "Kettle guide", Description = "Descaling", Secret = "x", Properties = "{\"System\":[\"Linux\"]}" })).EnsureSuccessStatusCode();
        (await Post("/api/index", new { Id = 8, Name = "Toaster guide", Description = "Crumbs", Properties = new { System = new[] { "Windows" } } })).EnsureSuccessStatusCode();

        // Returns the Id of each hit as a string, in the order the endpoint returns them.
        async Task<string[]> Search(string query) =>
            JArray.Parse(await client.GetStringAsync($"/api/search?query={query}")).Select(r => r["Id"].ToString()).ToArray();
        // Document 7 sent Properties as a JSON string and document 8 as an object. "kettle"
        // matches only 7, while "guide" matches both and is sorted because hit order is not part
        // of the check.
        Assert.Equal(new[] { "7" }, await Search("kettle"));
        Assert.Equal(new[] { "7", "8" }, (await Search("guide")).Order());
        // Secret was sent when indexing document 7 but is expected to be absent from search
        // results.
        Assert.Null(JArray.Parse(await client.GetStringAsync("/api/search?query=kettle"))[0]["Secret"]);
        Assert.Contains("pages/pdf-view?oid=7'>Kettle guide", await client.GetStringAsync("/api/search?query=kettle&format=teams"));

        // The System filter of Windows narrows "guide" to document 8. The second call adds
        // urlContext and is expected to give the same single hit.
        var intent = await Post("/api/SearchWithIntent", new { query = "guide", intentParams = new { System = new[] { "Windows" } } });
        Assert.Equal("8", Assert.Single(JArray.Parse(await intent.Content.ReadAsStringAsync()))["Id"].ToString());
        intent = await Post("/api/SearchWithIntent", new { query = "guide", urlContext = "http://localhost/kb/toaster", intentParams = new { System = new[] { "Windows" } } });
        Assert.Equal("8", Assert.Single(JArray.Parse(await intent.Content.ReadAsStringAsync()))["Id"].ToString());
        var windows = new Dictionary<string, List<string>> { ["System"] = new() { "Windows" } };
        // Runs the same Windows filter through SearchManager in process, with an empty query, and
        // expects only document 8.
        Assert.Equal("8", Assert.Single(JArray.Parse(new SearchManager().SearchIndex("", "", true, windows)))["Id"].ToString());
        // Intent values are expected from both indexed documents, in this order: Linux from 7 and
        // Windows from 8.
        var intents = JObject.Parse(await client.GetStringAsync("/api/existingintents"));
        Assert.Equal(new[] { "Linux", "Windows" }, intents["System"].Select(v => v.ToString()));
        Assert.Contains("Linux", JObject.Parse(await client.GetStringAsync("/api/intentvalues"))["System"].Select(v => v.ToString()));

        (await client.GetAsync("/api/deleteindex?id=7")).EnsureSuccessStatusCode();
        Assert.Empty(await Search("kettle"));
        (await client.GetAsync("/api/resetsearch")).EnsureSuccessStatusCode();
        Assert.Empty(await Search("guide"));

        // Fifty fillers and one Latecomer are added; finding Latecomer after the reindex shows
        // that the 51st row is indexed too.
        factory.Db(db => db.Onboardings.AddRange(Enumerable.Range(1, 51).Select(i => new Onboarding { Name = i == 51 ? "Latecomer" : "Filler" })));
        using (var scope = factory.Services.CreateScope())
        {
            // No request is running here, so the accessor is given an HttpContext whose
            // RequestServices is this scope before SearchManager is used.
            scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
            new SearchManager().ReIndexAllOnboardings();
        }
        Assert.Single(await Search("latecomer"));
    }
}
