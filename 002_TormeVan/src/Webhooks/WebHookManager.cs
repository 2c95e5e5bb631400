using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using TormeVan.Data;
using TormeVan.Enums;

namespace TormeVan.Webhooks
{
    /// <summary>
    /// Posts an event's payload as JSON to every stored webhook of that event, with the row's headers
    /// (a JSON object of header names and values). A JSON string is sent as it is, an object serialized.
    /// Callers also call it from Task.Run after their request: the webhooks are read in a scope of its own.
    /// </summary>
    public class WebHookManager
    {
        private static readonly HttpClient Client = new();
        private readonly IServiceScopeFactory _scopes;

        public WebHookManager(IServiceScopeFactory scopes)
        {
            _scopes = scopes;
        }

        public void CallRelatedWebhooks(WebhookEventType.EventType eventType, object data = null, object extended = null)
        {
            var payload = data ?? extended;
            var json = payload as string ?? JsonConvert.SerializeObject(payload);
            using var scope = _scopes.CreateScope();
            var hooks = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Webhooks.Where(w => w.EventType == (int)eventType).ToList();
            foreach (var hook in hooks)
            {
                var request = new HttpRequestMessage(HttpMethod.Post, hook.URL)
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                if (!string.IsNullOrWhiteSpace(hook.Headers))
                    foreach (var header in JObject.Parse(hook.Headers).Properties())
                        request.Headers.TryAddWithoutValidation(header.Name, header.Value.ToString());
                _ = Client.SendAsync(request).ContinueWith(t =>
                    Log.Error(t.Exception, "WEBHOOK {Url}", hook.URL), TaskContinuationOptions.OnlyOnFaulted);
            }
        }
    }
}
