/*
 * Forwards a chat conversation and optional tool definitions from the client to
 * OpenAIClient.ChatWithFunctions, and returns the wrapper it sends back. Messages are mapped by
 * exact role string. Each client tool's Parameters is rebuilt into a JSON schema with type,
 * properties and required, and a minimal empty schema is used if that step throws. When no tools
 * arrive, one parameterless get_graphql_schema tool is supplied. The VELRAVEL classes give the
 * request and response shape, plus conversions from SDK completions and tool calls.
 */
using HotChocolate.AspNetCore.Serialization;
using HotChocolate.AspNetCore.Warmup;
using HotChocolate.Execution;
using HotChocolate.Execution.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.ObjectPool;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Buffers;
using Microsoft.IdentityModel.Tokens;
using OpenAI.Chat;
using TormeVan.OpenAI.Services;
using TormeVan.OpenAI;

namespace TormeVan.Controllers;

public class OpenAIController : Controller
{
    [HttpPost("/api/OpenAI/ChatWithFunctions")]
    public object ChatWithFunctions([FromBody] VELRAVELChatWrapper prompt)
    {
        var messages = new List<ChatMessage>();
        var tools = new List<ChatTool>(); // Reset tools for this request

        Console.WriteLine($"ChatWithFunctions called with {prompt?.Messages?.Count ?? 0} messages and {prompt?.Tools?.Count ?? 0} tools");
        // Writes the whole request, including message text, to the console.
        Console.WriteLine($"Full request: {Newtonsoft.Json.JsonConvert.SerializeObject(prompt, Formatting.Indented)}");

        // A null body skips all work, and null is returned.
        if (prompt != null)
        {
            foreach (var m in prompt?.Messages)
            {
                // Role matching is exact and case-sensitive, so "system" or "Tool" messages are
                // silently dropped.
                if (m.Role == "System" )
                {
                    messages.Add(ChatMessage.CreateSystemMessage(m.Content));
                }
                else if(m.Role == "User")
                {
                    messages.Add(ChatMessage.CreateUserMessage(m.Content));
                }
                else if(m.Role == "Assistant")
                {
                    messages.Add(ChatMessage.CreateAssistantMessage(m.Content));
                }
            }

        

            // Create fresh list for this request
            tools = new List<ChatTool>();

            // A null or empty tool list takes the default-tool branch below.
            if (prompt.Tools != null && prompt.Tools.Any())
            {
                // Tools already provided by frontend, use them
                foreach (var tool in prompt.Tools)
                {
                    Console.WriteLine($"Raw tool: {Newtonsoft.Json.JsonConvert.SerializeObject(tool)}");
                    var rawParameters = tool.Function?.Parameters;
                    Console.WriteLine($"Raw parameters: {Newtonsoft.Json.JsonConvert.SerializeObject(rawParameters)}");
                    Console.WriteLine($"Parameters type: {rawParameters?.GetType()}");
                    
                    // Extract properties from parameters object
                    object properties = new JObject();
                    // Three shapes are handled. Given {"type":"object","properties":{"q":{...}}},
                    // only the properties value is kept. A type-object schema without properties
                    // falls back to an empty object. Anything else, such as
                    // {"q":{"type":"string"}}, is treated as the property map itself.
                    if (rawParameters is JObject jObj)
                    {
                        // The parameters object contains type, properties, and required fields
                        // We want to extract just the properties field
                        if (jObj.ContainsKey("properties"))
                        {
                            properties = jObj["properties"]?.ToObject<object>() ?? new JObject();
                        }
                        else if (jObj.ContainsKey("type") && jObj["type"]?.ToString() == "object")
                        {
                            // If it's a valid JSON schema object but no properties, use empty object
                            properties = jObj["properties"]?.ToObject<object>() ?? new JObject();
                        }
                        else
                        {
                            // If it's not a proper schema object, treat the entire thing as properties
                            properties = jObj.ToObject<object>() ?? new JObject();
                        }
                    }
                    else if (rawParameters != null)
                    {
                        // A non-null parameters value that is not a JObject is placed under
                        // "properties" unchanged.
                        properties = rawParameters;
                    }
                    
                    // Create a proper JSON schema format expected by OpenAI
                    // Validate the schema before using it
                    var schema = new Dictionary<string, object>
                    {
                        ["type"] = "object",
                        ["properties"] = properties ?? new JObject(),
                        ["required"] = (rawParameters as JObject)?["required"]?.ToObject<string[]>() ?? new string[] { }
                    };
                    
                    // The required list is read only when the raw parameters are a JObject with a
                    // "required" array; otherwise it is empty.
                    var schemaJObject = JObject.FromObject(schema);
                    var schemaString = schemaJObject.ToString();
                    
                    Console.WriteLine($"Final JSON schema: {schemaString}");
                    
                    // A failure in parsing, BinaryData creation or tool creation keeps the tool,
                    // but with the empty fallback schema.
                    try
                    {
                        // Validate the schema is valid JSON
                        var validationResult = JObject.Parse(schemaString);
                        Console.WriteLine($"Schema validation successful");
                        Console.WriteLine($"Schema string length: {schemaString.Length}");
                        Console.WriteLine($"Schema string: {schemaString}");
                        
                        var parametersBinaryData = BinaryData.FromString(schemaString);
                        Console.WriteLine($"BinaryData created successfully, length: {parametersBinaryData.ToString().Length}");
                        
                        // A missing function gives the name "unknown" and the description "No
                        // description".
                        tools.Add(ChatTool.CreateFunctionTool(
                            functionName: tool.Function?.Name ?? "unknown",
                            functionDescription: tool.Function?.Description ?? "No description",
                            functionParameters: parametersBinaryData
                        ));
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Schema validation failed: {ex.Message}");
                        // Fallback to a minimal valid schema if the frontend schema is invalid
                        var fallbackSchema = "{\"type\":\"object\",\"properties\":{},\"required\":[]}";
                        
                        // Name and description are kept, so the model still sees the tool, just
                        // with no declared arguments.
                        tools.Add(ChatTool.CreateFunctionTool(
                            functionName: tool.Function?.Name ?? "unknown",
                            functionDescription: tool.Function?.Description ?? "No description",
                            functionParameters: BinaryData.FromString(fallbackSchema)
                        ));
                    }
                }
            }
            else
            {

                            // Fallback: create a hardcoded GraphQL schema tool
            var schema = new Dictionary<string, object>
            {
                ["type"] = "object",
                ["properties"] = new JObject(),
                ["required"] = new string[] { }
            };
            
            // The default schema declares no properties, so the model calls this tool without
            // arguments.
            var schemaJObject = JObject.FromObject(schema);
            var schemaString = schemaJObject.ToString();
            
            Console.WriteLine($"Adding default tool with schema: {schemaString}");
            
            try
            {
                // Validate the schema is valid JSON
                var validationResult = JObject.Parse(schemaString);
                Console.WriteLine($"Default schema validation successful");
                Console.WriteLine($"Default schema string length: {schemaString.Length}");
                Console.WriteLine($"Default schema string: {schemaString}");
                
                var parametersBinaryData = BinaryData.FromString(schemaString);
                Console.WriteLine($"Default BinaryData created successfully, length: {parametersBinaryData.ToString().Length}");
                
                // The default tool is only a declaration; what happens when the model calls it
                // depends on OpenAIClient.
                tools.Add(ChatTool.CreateFunctionTool(
                    functionName: "get_graphql_schema",
                    functionDescription: "Get the GraphQL schema from the /graphql endpoint",
                    functionParameters: parametersBinaryData
                ));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Default schema validation failed: {ex.Message}");
                // Fallback to a minimal valid schema
                var fallbackSchema = "{\"type\":\"object\",\"properties\":{},\"required\":[]}";
                
                tools.Add(ChatTool.CreateFunctionTool(
                    functionName: "get_graphql_schema",
                    functionDescription: "Get the GraphQL schema from the /graphql endpoint",
                    functionParameters: BinaryData.FromString(fallbackSchema)
                ));
            }
            }

            // Logs only the tool count and SDK type names, not the schemas.
            Console.WriteLine($"Sending {tools.Count} tools to OpenAI");
            foreach (var tool in tools)
            {
                Console.WriteLine($"Tool: {tool.GetType().Name}");
            }

            // A new client is made per request and passed the model name "OpenAI4o". The original
            // wrapper is also passed along with the converted messages and tools.
            var client = new OpenAIClient();
            // prompt is replaced by the client's result, which becomes the response body.
            prompt = client.ChatWithFunctions(messages, prompt, "OpenAI4o", tools);
        }

        return prompt;
    }
}

/// <summary>
/// Message shape shared by request and response. Role is expected as "System", "User" or
/// "Assistant" when coming in.
/// </summary>
public class VELRAVELChatMessage
{
    public string Role { get; set; }
    public string Content { get; set; }
    public List<VELRAVELChatToolCall> ToolCalls { get; set; }

    /// <summary>
    /// Concatenates the text of all content parts without separators. Role is the name of the
    /// completion's role value, and tool calls are converted separately.
    /// </summary>
    public static VELRAVELChatMessage FromChatCompletion(ChatCompletion completion)
    {
        return new VELRAVELChatMessage()
        {
            ToolCalls = ToolCallsFromCompletion(completion),
            Content = string.Concat(completion.Content.Select(part => part.Text)),
            Role = completion.Role.ToString(),
        };
    }

    /// <summary>
    /// A null ToolCalls fails the type test and returns null; an empty list returns an empty list.
    /// </summary>
    public static List<VELRAVELChatToolCall> ToolCallsFromCompletion(ChatCompletion completion)
    {
        var ret = new List<VELRAVELChatToolCall>();

        if (completion.ToolCalls is IReadOnlyList<ChatToolCall> items)
        {
            foreach (var c in items)
            {
                ret.Add(VELRAVELChatToolCall.FromChatCompletionToolCall(c));
            }
            return ret;
        }
        return null;
    }
}
public class VELRAVELChatToolCall
{
    /// <summary>
    /// Arguments are kept as the raw JSON text of the call's BinaryData, not parsed.
    /// </summary>
    public static VELRAVELChatToolCall FromChatCompletionToolCall(ChatToolCall call)
    {
        if (call == null) return null;
        return new VELRAVELChatToolCall()
        {
            FunctionName = call?.FunctionName,
            FunctionArguments = call?.FunctionArguments?.ToString()
        };
    }

    public string FunctionName { get; set; }
    public string FunctionArguments { get; set; }
}
public class VELRAVELTool
{
    public string Type { get; set; } = "function";
    public VELRAVELToolFunction Function { get; set; }
}
public class VELRAVELToolFunction
{
    public string Name { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// Left untyped; the controller handles a JObject by shape and passes any other non-null value
    /// through unchanged.
    /// </summary>
    public object Parameters { get; set; }
}
public class VELRAVELChatWrapper
{
    public List<VELRAVELChatMessage> Messages { get; set; } = new List<VELRAVELChatMessage>();
    public List<VELRAVELTool> Tools { get; set; } = new List<VELRAVELTool>();
    /// <summary>
    /// Token totals travel inside the wrapper; this controller does not set them itself.
    /// </summary>
    public int InputTokensTotal { get; set; }
    public int OutputTokensTotal { get; set; }
}
