/*
 * Locates a Codex session's JSONL transcript and converts it into the same "info" plus "messages"
 * document shape, tagged as codex. FindTranscript searches the "sessions" folder under the
 * profile's ".codex" folder and then under CODEX_HOME, looking for a file whose name ends with the
 * session id. ConvertTranscript parses each line and passes it to BuildMessage, which keeps only
 * "response_item" records. In those, "message" payloads from users or assistants become messages,
 * and each "function_call" payload becomes an assistant message holding one tool item.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalvaTo.Tools;

public static class CodexSessionConverter
{
    private const string SessionsFolderName = "sessions";
    private const string CodexFolderName = ".codex";

    public static string? FindTranscript(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return null;

        // Matching by suffix lets the file name carry a prefix before the id, so id "abc" matches
        // "prefix-abc.jsonl".
        var suffix = sessionId + ".jsonl";

        foreach (var root in GetSessionsRoots())
        {
            string? match;
            try
            {
                // Every ".jsonl" file in the tree is checked until the first match; an enumeration
                // failure skips the whole root.
                match = Directory.EnumerateFiles(root, "*.jsonl", SearchOption.AllDirectories)
                    .FirstOrDefault(f => Path.GetFileName(f).EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                continue;
            }

            if (!string.IsNullOrEmpty(match))
                return match;
        }

        return null;
    }

    public static JsonNode ConvertTranscript(string transcriptPath, string sessionId)
    {
        var messages = new JsonArray();
        // Blank and unparsable lines are skipped instead of ending the conversion.
        foreach (var line in File.ReadLines(transcriptPath))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            JsonNode? node;
            try
            {
                node = JsonNode.Parse(line);
            }
            catch
            {
                continue;
            }

            var message = BuildMessage(node, sessionId);
            if (message != null) messages.Add(message);
        }

        return new JsonObject
        {
            ["info"] = new JsonObject
            {
                ["agent"] = "codex",
                ["sessionId"] = sessionId,
                ["source"] = "codex-jsonl"
            },
            ["messages"] = messages
        };
    }

    private static List<string> GetSessionsRoots()
    {
        var roots = new List<string>();
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(home))
            roots.Add(Path.Combine(home, CodexFolderName, SessionsFolderName));

        var codexHome = Environment.GetEnvironmentVariable("CODEX_HOME");
        if (!string.IsNullOrEmpty(codexHome))
            roots.Add(Path.Combine(codexHome, SessionsFolderName));

        // Missing folders are dropped, and paths that are equal when case is ignored are kept
        // once.
        return roots.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static JsonObject? BuildMessage(JsonNode? node, string sessionId)
    {
        // Only "response_item" records are converted. "function_call" is routed before the role
        // check, so tool calls need no role.
        if (node?["type"]?.GetValue<string?>() != "response_item") return null;

        var payload = node?["payload"];
        var payloadType = payload?["type"]?.GetValue<string?>() ?? "";

        if (payloadType == "function_call")
            return BuildToolMessage(node, payload);

        if (payloadType != "message") return null;

        var role = payload?["role"]?.GetValue<string?>() ?? "";
        if (role != "user" && role != "assistant") return null;

        // The timestamp comes from the outer record, not the payload; when it is absent or
        // unparsable, no "time" object is written.
        var created = ToUnixMillis(node?["timestamp"]?.GetValue<string?>());

        if (role == "user")
        {
            // User text is taken only from "input_text" blocks, and content that is not an array
            // gives "", which drops the record.
            var text = ExtractText(payload?["content"], "input_text");
            if (string.IsNullOrWhiteSpace(text)) return null;

            var message = new JsonObject
            {
                ["type"] = "user",
                ["text"] = text,
                ["files"] = new JsonArray(),
                ["agents"] = new JsonArray()
            };
            if (created is { } userCreated)
                message["time"] = new JsonObject { ["created"] = userCreated };
            return message;
        }

        var content = BuildContent(payload?["content"]);
        if (content.Count == 0) return null;

        var assistant = new JsonObject
        {
            ["type"] = "assistant",
            ["content"] = content
        };
        if (created is { } assistantCreated)
            assistant["time"] = new JsonObject { ["created"] = assistantCreated };
        return assistant;
    }

    private static JsonObject? BuildToolMessage(JsonNode? node, JsonNode? payload)
    {
        var name = payload?["name"]?.GetValue<string?>() ?? "";
        if (string.IsNullOrEmpty(name)) return null;

        var tool = new JsonObject { ["type"] = "tool", ["name"] = name };

        // Codex tools carry their arguments as a JSON-encoded string rather than a parsed object.
        var arguments = payload?["arguments"]?.GetValue<string?>() ?? "";
        // A string that parses becomes a JSON tree, so "{\"cmd\":\"ls\"}" yields an object with
        // "cmd". A string that fails to parse is kept as a plain string value. The freshly parsed
        // node has no parent, so it can be attached without cloning.
        if (!string.IsNullOrWhiteSpace(arguments))
        {
            JsonNode? input;
            try
            {
                input = JsonNode.Parse(arguments);
            }
            catch
            {
                input = JsonValue.Create(arguments);
            }

            // The argument text "null" parses to a null node, and then no "state" is written.
            if (input != null)
                tool["state"] = new JsonObject { ["input"] = input };
        }

        // Each call becomes its own assistant message and is not merged with neighbouring text
        // messages.
        var message = new JsonObject
        {
            ["type"] = "assistant",
            ["content"] = new JsonArray(tool)
        };
        var created = ToUnixMillis(node?["timestamp"]?.GetValue<string?>());
        if (created is { } c)
            message["time"] = new JsonObject { ["created"] = c };
        return message;
    }

    private static string ExtractText(JsonNode? content, string blockType)
    {
        if (content is not JsonArray blocks) return "";

        var parts = new List<string>();
        foreach (var block in blocks)
        {
            if (block?["type"]?.GetValue<string?>() != blockType) continue;
            var text = block?["text"]?.GetValue<string?>() ?? "";
            if (!string.IsNullOrWhiteSpace(text)) parts.Add(text);
        }
        return string.Join("\n\n", parts);
    }

    private static JsonArray BuildContent(JsonNode? content)
    {
        var result = new JsonArray();
        // Only "output_text" blocks are kept, and content given as a plain string yields nothing,
        // so such assistant records are dropped.
        if (content is not JsonArray blocks) return result;

        foreach (var block in blocks)
        {
            if (block?["type"]?.GetValue<string?>() != "output_text") continue;
            var text = block?["text"]?.GetValue<string?>() ?? "";
            if (string.IsNullOrWhiteSpace(text)) continue;
            result.Add(new JsonObject { ["type"] = "text", ["text"] = text });
        }
        return result;
    }

    private static long? ToUnixMillis(string? isoTimestamp)
    {
        if (string.IsNullOrEmpty(isoTimestamp)) return null;
        // "1970-01-01T00:00:02Z" parses with its offset and gives 2000 milliseconds since the Unix
        // epoch.
        if (!DateTimeOffset.TryParse(isoTimestamp, out var parsed)) return null;
        return parsed.ToUnixTimeMilliseconds();
    }
}
