using System.ClientModel;
using OpenAI;
using OpenAI.Chat;
using TormeVan.Controllers;
using TormeVan.ServiceProvider;

namespace TormeVan.OpenAI.Services
{
    /// <summary>
    /// Runs a chat completion with tools on the model, key and endpoint that configuration holds under a
    /// section name (e.g. "OpenAI4o": Model, Key, Endpoint) and adds the answer and token counts to the chat.
    /// </summary>
    public class OpenAIClient
    {
        private readonly IConfiguration _config = ServiceLocator.GetService<IConfiguration>();

        public VELRAVELChatWrapper ChatWithFunctions(List<ChatMessage> messages, VELRAVELChatWrapper chat, string settingsName, List<ChatTool> tools)
        {
            var settings = _config.GetSection(settingsName);
            var clientOptions = new OpenAIClientOptions();
            if (!string.IsNullOrEmpty(settings["Endpoint"]))
                clientOptions.Endpoint = new Uri(settings["Endpoint"]);
            var client = new ChatClient(settings["Model"], new ApiKeyCredential(settings["Key"]), clientOptions);

            var options = new ChatCompletionOptions();
            foreach (var tool in tools)
                options.Tools.Add(tool);

            ChatCompletion completion = client.CompleteChat(messages, options);
            chat.Messages.Add(VELRAVELChatMessage.FromChatCompletion(completion));
            chat.InputTokensTotal += completion.Usage.InputTokenCount;
            chat.OutputTokensTotal += completion.Usage.OutputTokenCount;
            return chat;
        }
    }
}
