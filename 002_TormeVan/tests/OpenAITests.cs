/*
 * Starts the Python chat server as a child process for each test, because xUnit builds a new class
 * instance per test, and kills it in Dispose. Factory sets the app's OpenAI4o:Endpoint setting to
 * the first line that server prints on standard output. Chat posts a chat object to
 * ChatWithFunctions, requires a success status and parses the reply. The tests then read the last
 * message of that reply and its token totals.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace TormeVan.Tests;

/// <summary>/api/OpenAI/ChatWithFunctions against the stand-in chat-completions server (stubs/OpenAIChatServer).</summary>
public class OpenAITests : IDisposable
{
    /// <summary>
    /// Standard output is redirected so that Factory can read the endpoint line the server prints.
    /// </summary>
    private readonly Process _server = Process.Start(new ProcessStartInfo("python3",
        Path.Combine(TormeVanFactory.ProjectFolder, "../stubs/OpenAIChatServer/server.py")) { RedirectStandardOutput = true });

    public void Dispose() { _server.Kill(); _server.Dispose(); }

    /// <summary>
    /// ReadLine blocks until the server has printed its line, so the app is configured only once
    /// the endpoint is known.
    /// </summary>
    private TormeVanFactory Factory() => new(new() { ["OpenAI4o:Endpoint"] = _server.StandardOutput.ReadLine() });

    private static async Task<JsonNode> Chat(HttpClient client, object chat)
    {
        var response = await client.PostAsJsonAsync("/api/OpenAI/ChatWithFunctions", chat);
        response.EnsureSuccessStatusCode();
        return JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task NamedToolComesBackAsItsCallElseATextAnswerAndTotalsGrow()
    {
        using var factory = Factory();
        var client = factory.CreateClient();
        var tool = new { type = "function", function = new { name = "find_user", description = "Finds a user",
            parameters = new { type = "object", properties = new { name = new { type = "string" }, age = new { type = "integer" } } } } };

        // The user text names find_user with name and age. The test expects a tool call carrying
        // those values as JSON arguments, with both totals above the 10 and 3 that were sent in.
        var called = await Chat(client, new
        {
            messages = new[] { new { role = "System", content = "You help." }, new { role = "User", content = "please find_user name=Ann age=5" } },
            tools = new[] { tool }, inputTokensTotal = 10, outputTokensTotal = 3,
        });
        var answer = called["messages"].AsArray()[^1];
        Assert.Equal("Assistant", (string)answer["role"]);
        Assert.Equal("find_user", (string)answer["toolCalls"][0]["functionName"]);
        var arguments = JsonNode.Parse((string)answer["toolCalls"][0]["functionArguments"]);
        Assert.Equal(("Ann", 5), ((string)arguments["name"], (int)arguments["age"]));
        Assert.True((int)called["inputTokensTotal"] > 10 && (int)called["outputTokensTotal"] > 3);

        // the whole chat goes back with a message that names no tool: a text answer, the totals grow again
        called["messages"].AsArray().Add(new JsonObject { ["role"] = "User", ["content"] = "thanks a lot" });
        // The whole returned chat goes back with one more user message. That makes five messages:
        // system, user, the assistant's tool call, the new user message and the new text answer.
        var texted = await Chat(client, called);
        answer = texted["messages"].AsArray()[^1];
        Assert.Equal("You said: thanks a lot", (string)answer["content"]);
        Assert.Empty(answer["toolCalls"].AsArray());
        Assert.Equal(5, texted["messages"].AsArray().Count);
        Assert.True((int)texted["inputTokensTotal"] > (int)called["inputTokensTotal"]
                    && (int)texted["outputTokensTotal"] > (int)called["outputTokensTotal"]);
    }

    [Fact]
    public async Task WithoutToolsTheGraphQLSchemaToolIsOffered()
    {
        using var factory = Factory();
        // No tools field is sent, yet the test expects get_graphql_schema as the assistant's call
        // at index 1, right after the single user message.
        var chat = await Chat(factory.CreateClient(), new { messages = new[] { new { role = "User", content = "call get_graphql_schema" } } });
        Assert.Equal("get_graphql_schema", (string)chat["messages"][1]["toolCalls"][0]["functionName"]);
    }
}
