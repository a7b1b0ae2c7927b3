using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalvaTo.Tools;

/// <summary>
/// Converts one Copilot CLI session event log (JSONL, one event per line) into the shared
/// conversation format. Only "user.message" and "assistant.message" events become messages. All
/// other events (session, turn, tool execution) are dropped.
/// </summary>
public static class CopilotSessionConverter
{
    private const string TranscriptExtension = ".jsonl";
    private const string EventsFileName = "events.jsonl";
    private const string SessionStateFolderName = "session-state";
    private const string CopilotFolderName = ".copilot";

    public static string? FindTranscript(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return null;

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (string.IsNullOrEmpty(home)) return null;

        var root = Path.Combine(home, CopilotFolderName, SessionStateFolderName);

        // Copilot keeps a session either as a folder named by the id holding events.jsonl, or as
        // a single "<id>.jsonl" file. The folder form is looked at first.
        var candidates = new[]
        {
            Path.Combine(root, sessionId, EventsFileName),
            Path.Combine(root, sessionId + TranscriptExtension)
        };
        return candidates.FirstOrDefault(File.Exists);
    }

    public static JsonNode ConvertTranscript(string transcriptPath, string sessionId)
    {
        var messages = new JsonArray();
        foreach (var line in File.ReadLines(transcriptPath))
        {
            // Blank lines and lines that fail to parse are skipped, so one bad line does not lose
            // the rest of the transcript.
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

            var message = BuildMessage(node);
            if (message != null) messages.Add(message);
        }

        return new JsonObject
        {
            ["info"] = new JsonObject
            {
                ["agent"] = "copilot",
                ["sessionId"] = sessionId,
                ["source"] = "copilot-jsonl"
            },
            ["messages"] = messages
        };
    }

    private static JsonObject? BuildMessage(JsonNode? node)
    {
        var type = node?["type"]?.GetValue<string?>() ?? "";
        if (type != "user.message" && type != "assistant.message") return null;

        var data = node?["data"];
        var created = ToUnixMillis(node?["timestamp"]?.GetValue<string?>());

        if (type == "user.message")
        {
            // "content" is what the user typed. "transformedContent" adds the context Copilot
            // injects and is not used.
            var text = data?["content"]?.GetValue<string?>() ?? "";
            if (string.IsNullOrWhiteSpace(text)) return null;

            var userMessage = new JsonObject
            {
                ["type"] = "user",
                ["text"] = text,
                ["files"] = new JsonArray(),
                ["agents"] = new JsonArray()
            };
            // "time" is left out when the timestamp is missing or cannot be parsed.
            if (created is { } userCreated)
                userMessage["time"] = new JsonObject { ["created"] = userCreated };
            return userMessage;
        }

        var content = BuildContent(data);
        if (content.Count == 0) return null;

        var assistantMessage = new JsonObject
        {
            ["type"] = "assistant",
            ["content"] = content
        };
        if (created is { } assistantCreated)
            assistantMessage["time"] = new JsonObject { ["created"] = assistantCreated };
        return assistantMessage;
    }

    /// <summary>
    /// One assistant event gives its reasoning, then its text, then one tool item per tool
    /// request, in that order.
    /// </summary>
    private static JsonArray BuildContent(JsonNode? data)
    {
        var result = new JsonArray();

        var reasoning = data?["reasoningText"]?.GetValue<string?>() ?? "";
        if (!string.IsNullOrWhiteSpace(reasoning))
            result.Add(new JsonObject { ["type"] = "reasoning", ["text"] = reasoning });

        var text = data?["content"]?.GetValue<string?>() ?? "";
        if (!string.IsNullOrWhiteSpace(text))
            result.Add(new JsonObject { ["type"] = "text", ["text"] = text });

        if (data?["toolRequests"] is JsonArray requests)
        {
            foreach (var request in requests)
            {
                var name = request?["name"]?.GetValue<string?>() ?? "";
                if (string.IsNullOrEmpty(name)) continue;

                var item = new JsonObject { ["type"] = "tool", ["name"] = name };
                var input = request?["arguments"];
                // The arguments still belong to the parsed line, so they are cloned before being
                // attached.
                if (input != null)
                    item["state"] = new JsonObject { ["input"] = input.DeepClone() };
                result.Add(item);
            }
        }

        return result;
    }

    private static long? ToUnixMillis(string? isoTimestamp)
    {
        if (string.IsNullOrEmpty(isoTimestamp)) return null;
        // A timestamp without an offset is read as local time. Returns null when the timestamp is
        // missing or unparsable.
        if (!DateTimeOffset.TryParse(isoTimestamp, out var parsed)) return null;
        return parsed.ToUnixTimeMilliseconds();
    }
}
