/*
 * Exposes HTTP endpoints over SearchManager for adding JSON documents to a search index, querying
 * it with optional URL context and intent filters, deleting or resetting entries, and listing
 * intent categories. Every action creates its own SearchManager, so the controller keeps no state
 * between calls. Both search actions lower-case the query and wrap it in asterisks, Base64- and
 * percent-decode the URL context when they can, and can turn the JSON result into an HTML link
 * list for the "teams" format. The index, reset and delete endpoints carry [Authorize]; the search
 * and intent listing endpoints do not.
 */
using TormeVan.BL.Search;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System;

using System.Collections.Generic;

namespace TormeVan.Controllers
{
    public class SearchController : Controller
    {
        private readonly SearchManager _searchManager;

        [HttpPost("api/index")]
        [Authorize]
        public IActionResult IndexText([FromBody] object request)
        {
            // A null request throws ArgumentNullException rather than returning 400, so it goes to
            // the error pipeline.
            if(request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            //make sure the object we keep in the DB is a json object and not a string.
            if(!request.GetType().IsAssignableFrom(typeof(JObject)))
            {
                // Conversion runs unless the runtime type is JObject or one of its base types;
                // ignoring reference loops lets FromObject skip cycles in the object graph instead
                // of throwing.
                var set = new JsonSerializerSettings()
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                };

                request = JObject.FromObject(request, JsonSerializer.Create(set));
            }

            new SearchManager().IndexDocument((JObject)request);
            return Ok("Indexed successfully");
        }

        [HttpGet("api/resetsearch")]
        [Authorize]
        public IActionResult ResetSearch([FromQuery] string query)
        {
            // Resets the whole index through SearchManager and returns an empty 200.
            new SearchManager().ResetIndex();
            return Ok();
        }

        [HttpGet("api/search")]
        public IActionResult SearchText([FromQuery] string query, string urlContext = "", bool shortResults = true, string format = "", string intentProp = "", int maxCount = 50)
        {

            // Decode urlContext if it's Base64 encoded
            string decodedUrlContext = "";
            if (!string.IsNullOrEmpty(urlContext))
            {
                try
                {
                    // Try to decode from Base64
                    byte[] data = Convert.FromBase64String(urlContext);
                    string decoded = System.Text.Encoding.UTF8.GetString(data);
                    // After Base64 decoding, percent escapes are undone, so "%2F" becomes "/".
                    decodedUrlContext = Uri.UnescapeDataString(decoded);
                }
                catch (Exception ex)
                {
                    // If Base64 decoding fails, treat it as a regular URL and do not encode
                    Console.WriteLine($"Error decoding URL context: {ex.Message}");
                    decodedUrlContext = urlContext;
                }
            }

            // A non-blank query becomes a lower-cased wildcard pattern, so "Foo" gives "*foo*"; a
            // blank or null query is passed as an empty string. No intent filter is applied on
            // this route.
            var results = new SearchManager().SearchIndex(string.IsNullOrWhiteSpace(query) ? "" : "*" + query?.ToLower() + "*", decodedUrlContext, shortResults, null, maxCount);

            // The "teams" match ignores case and expects results to be a JSON array string; each
            // item becomes an anchor to pages/pdf-view with its Id, Name, Title and Description
            // HTML-encoded, missing fields render as empty text, and the items are joined with
            // newlines.
            if (!string.IsNullOrWhiteSpace(format) && format.ToLower() == "teams")
            {

                // The link base is rebuilt from the request's scheme and host, so links point back
                // at whichever host served this request.
                var host = $"{HttpContext.Request.Scheme}://{HttpContext.Request.Host}" + "/";
                var result = string.Join("\n",
                    JsonConvert.DeserializeObject<JArray>(results)
                       .Select(item => $"<br/><a href='{HtmlText(host)}pages/pdf-view?oid={HtmlText(item["Id"])}'>{HtmlText(item["Name"])} {HtmlText(item["Title"])}</a><br/>{HtmlText(item["Description"])}<br/><br/>").ToArray()
                       );

                return Ok(result);
            }


            // Otherwise the SearchManager result string is returned unchanged.
            return Ok(results);
        }

        [HttpPost("api/SearchWithIntent")]
        public IActionResult SearchWithIntent([FromBody] JObject request)
        {


            // Add debugging
            Console.WriteLine($"Raw request type: {request?.GetType()}");
            Console.WriteLine($"Raw request Type: {request?.Type}");

            // Parse the JSON request manually
            JObject requestData;
            try
            {
                // A null body is turned into a JsonException so the catch below answers 400
                // instead of failing later.
                requestData = request ?? throw new JsonException("empty body");
                Console.WriteLine($"Parsed request: {requestData}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error parsing JSON: {ex.Message}");
                return BadRequest($"Invalid JSON: {ex.Message}");
            }

            // Extract parameters
            string query = "";
            string urlContext = "";
            bool shortResults = true;
            string format = "";
            int maxCount = 50;
            Dictionary<string, List<string>> intentParams = new Dictionary<string, List<string>>();

            try
            {
                // Every field is optional, with the same defaults as the GET search; a value of
                // the wrong JSON type, such as maxCount "abc", makes Value<T> or ToObject throw
                // and the request ends in a 400.
                query = requestData["query"]?.ToString() ?? "";
                urlContext = requestData["urlContext"]?.ToString() ?? "";
                shortResults = requestData["shortResults"]?.Value<bool>() ?? true;
                format = requestData["format"]?.ToString() ?? "";
                maxCount = requestData["maxCount"]?.Value<int>() ?? 50;
                // intentParams maps a category to its accepted values, as in
                // {"System":["Linux","Web"]}, and is never null after this line.
                intentParams = requestData["intentParams"]?.ToObject<Dictionary<string, List<string>>>() ?? new Dictionary<string, List<string>>();

                // Decode urlContext if it's Base64 encoded
                if (!string.IsNullOrEmpty(urlContext))
                {
                    try
                    {
                        byte[] data = Convert.FromBase64String(urlContext);
                        string decoded = System.Text.Encoding.UTF8.GetString(data);
                        urlContext = Uri.UnescapeDataString(decoded);
                    }
                    catch (Exception ex)
                    {
                        // Unlike the GET action, a failure here only logs, because urlContext
                        // still holds the original text.
                        Console.WriteLine($"Error decoding URL context in SearchWithIntent: {ex.Message}");
                        // If Base64 decoding fails, keep the original string
                    }
                }

                Console.WriteLine($"Extracted query: '{query}'");
                Console.WriteLine($"Extracted urlContext: '{urlContext}'");
                Console.WriteLine($"Extracted shortResults: {shortResults}");
                Console.WriteLine($"Extracted format: '{format}'");
                Console.WriteLine($"Extracted maxCount: {maxCount}");
                Console.WriteLine($"Extracted intentParams count: {intentParams.Count}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error extracting parameters: {ex.Message}");
                return BadRequest($"Error parsing request: {ex.Message}");
            }

            // The query is not blank-checked here, so an empty query becomes "**" rather than the
            // empty string that the GET action sends.
            var results = new SearchManager().SearchIndex("*" + query?.ToLower() + "*", urlContext, shortResults, intentParams, maxCount);

            // Same HTML link rendering as the GET search, applied to the intent-filtered results.
            if (!string.IsNullOrWhiteSpace(format) && format.ToLower() == "teams")
            {
                var host = $"{HttpContext.Request.Scheme}://{HttpContext.Request.Host}" + "/";
                var result = string.Join("\n",
                    JsonConvert.DeserializeObject<JArray>(results)
                       .Select(item => $"<br/><a href='{HtmlText(host)}pages/pdf-view?oid={HtmlText(item["Id"])}'>{HtmlText(item["Name"])} {HtmlText(item["Title"])}</a><br/>{HtmlText(item["Description"])}<br/><br/>").ToArray()
                       );

                return Ok(result);
            }

            return Ok(results);
        }

        [HttpGet("api/deleteindex")]
        [Authorize]
        public IActionResult DeleteIndex([FromQuery] int id)
        {
            // Removes the entry with this numeric id through SearchManager; a missing or
            // non-numeric id binds as 0.
            new SearchManager().DeleteIndex(id);
            return Ok();
        }

        /// <summary>
        /// Get available intent values for filtering
        /// </summary>
        [HttpGet("api/intentvalues")]
        public IActionResult GetIntentValues()
        {
            // The catalog is hard-coded and rebuilt on every call; it does not consult
            // SearchManager, unlike api/existingintents.
            var intentValues = new Dictionary<string, List<string>>
            {
                ["System"] = new List<string> { "Windows", "Linux", "macOS", "Web", "Mobile", "Cloud" },
                ["Client"] = new List<string> { "Internal", "External", "Enterprise", "SMB", "Startup" },
                ["Project"] = new List<string> { "Development", "Testing", "Deployment", "Maintenance", "Migration" },
                ["Role"] = new List<string> { "Developer", "Tester", "DevOps", "Manager", "Analyst", "Designer" },
                ["ActionType"] = new List<string> { "Create", "Update", "Delete", "Review", "Configure", "Deploy" },
                ["LifecycleStage"] = new List<string> { "Planning", "Development", "Testing", "Production", "Maintenance" },
                ["Technology"] = new List<string> { "JavaScript", "Python", "C#", "Java", "React", "Vue", "Angular", "Node.js" },
                ["Environment"] = new List<string> { "Development", "Staging", "Production", "Testing" },
                ["Persona"] = new List<string> { "Beginner", "Intermediate", "Expert", "Manager" },
                ["Frequency"] = new List<string> { "Daily", "Weekly", "Monthly", "Rarely", "Once" },
                ["SensitivityLevel"] = new List<string> { "Public", "Internal", "Confidential", "Secret", "Restricted" }
            };

            return Ok(intentValues);
        }

        /// <summary>
        /// Get existing intent values from indexed documents
        /// </summary>
        [HttpGet("api/existingintents")]
        public IActionResult GetExistingIntents()
        {
            var searchManager = new SearchManager();
            // Whatever GetExistingIntents returns is serialized as it stands.
            var intentValues = searchManager.GetExistingIntents();
            
            return Ok(intentValues);
        }

        /// <summary>
        /// Both overloads map null to an empty string before HTML-encoding, so absent JSON fields
        /// and a null host still produce text.
        /// </summary>
        private static string HtmlText(JToken token)
        {
            return System.Net.WebUtility.HtmlEncode(token?.ToString() ?? string.Empty);
        }

        private static string HtmlText(string text)
        {
            return System.Net.WebUtility.HtmlEncode(text ?? string.Empty);
        }
    }
}
