/*
 * Locates a Claude session's JSONL transcript by session id and converts it into one JSON document
 * with an "info" header and a "messages" array. FindTranscript searches the "projects" folder
 * under the profile's ".claude" folder and then under CLAUDE_CONFIG_DIR, and returns the first
 * file with the matching name. TryDeleteTranscript deletes whatever FindTranscript finds.
 * ConvertTranscript reads the file line by line and passes each record to BuildMessage, which
 * keeps only user and assistant records: user content is flattened to text, and assistant content
 * is mapped block by block into text, reasoning and tool items.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalvaTo.Tools;

public static class ClaudeSessionConverter
{
    private const string TranscriptExtension = ".jsonl";
    private const string ProjectsFolderName = "projects";
    private const string ClaudeFolderName = ".claude";

    public static string? FindTranscript(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return null;

        // The extension is appended unless the id already ends with it in any case, so "abc"
        // becomes "abc.jsonl" and "abc.JSONL" is used as given.
        var targetName = sessionId.EndsWith(TranscriptExtension, StringComparison.OrdinalIgnoreCase)
            ? sessionId
            : sessionId + TranscriptExtension;

        foreach (var root in GetProjectsRoots())
        {
            string? match;
            try
            {
                // The name is used as the search pattern over the whole tree, and FirstOrDefault
                // stops at the first hit. Any exception while enumerating, such as a denied
                // subfolder, abandons this root and moves on to the next.
                match = Directory.EnumerateFiles(root, targetName, SearchOption.AllDirectories).FirstOrDefault();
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

    public static bool TryDeleteTranscript(string sessionId)
    {
        var path = FindTranscript(sessionId);
        // Returns false when no transcript exists; exceptions from File.Delete are not caught here
        // and reach the caller.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;

        File.Delete(path);
        return true;
    }

    public static JsonNode ConvertTranscript(string transcriptPath, string sessionId)
    {
        var messages = new JsonArray();
        // ReadLines streams the file. Blank lines and lines that are not valid JSON are skipped,
        // so one broken record does not abort the whole conversion.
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
                ["agent"] = "claude",
                ["sessionId"] = sessionId,
                ["source"] = "claude-jsonl"
            },
            ["messages"] = messages
        };
    }

    private static List<string> GetProjectsRoots()
    {
        var roots = new List<string>();
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(home))
            roots.Add(Path.Combine(home, ClaudeFolderName, ProjectsFolderName));

        var configDir = Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR");
        if (!string.IsNullOrEmpty(configDir))
            roots.Add(Path.Combine(configDir, ProjectsFolderName));

        // Missing folders are dropped. Case-insensitive de-duplication keeps a folder once when
        // CLAUDE_CONFIG_DIR names the same ".claude" folder as the profile, since both combine to
        // the same "projects" path.
        return roots.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static JsonObject? BuildMessage(JsonNode? node, string sessionId)
    {
        // Both the record's "type" and its message "role" must be "user" or "assistant"; a missing
        // field reads as "" and the record is dropped.
        var type = node?["type"]?.GetValue<string?>() ?? "";
        if (type != "user" && type != "assistant") return null;

        var message = node?["message"];
        var role = message?["role"]?.GetValue<string?>() ?? "";
        if (role != "user" && role != "assistant") return null;

        // A missing or unparsable timestamp yields null, and the message is then written without a
        // "time" object.
        var created = ToUnixMillis(node?["timestamp"]?.GetValue<string?>());

        if (role == "user")
        {
            var text = ExtractUserText(message?["content"]);
            // A user record with no non-blank text produces no message, for example one whose
            // content array holds only non-text blocks.
            if (string.IsNullOrWhiteSpace(text)) return null;

            var userMessage = new JsonObject
            {
                ["type"] = "user",
                ["text"] = text,
                ["files"] = new JsonArray(),
                ["agents"] = new JsonArray()
            };
            if (created is { } userCreated)
                userMessage["time"] = new JsonObject { ["created"] = userCreated };
            return userMessage;
        }

        var content = BuildContent(message?["content"]);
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

    private static string ExtractUserText(JsonNode? content)
    {
        if (content is null) return "";
        if (content is JsonValue) return content.GetValue<string>();

        if (content is JsonArray blocks)
        {
            var parts = new List<string>();
            foreach (var block in blocks)
            {
                if (block?["type"]?.GetValue<string?>() != "text") continue;
                var text = block?["text"]?.GetValue<string?>() ?? "";
                if (!string.IsNullOrWhiteSpace(text)) parts.Add(text);
            }
            // Blank blocks are skipped and the rest are joined by a blank line, so blocks "a" and
            // "b" become "a\n\nb".
            return string.Join("\n\n", parts);
        }

        return "";
    }

    private static JsonArray BuildContent(JsonNode? content)
    {
        var result = new JsonArray();
        if (content is JsonValue)
        {
            var text = content.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(text))
                result.Add(new JsonObject { ["type"] = "text", ["text"] = text });
            return result;
        }

        if (content is not JsonArray blocks) return result;

        foreach (var block in blocks)
        {
            var item = BuildContentItem(block);
            if (item != null) result.Add(item);
        }
        return result;
    }

    /// <summary>
    /// Maps one assistant block as follows: "text" stays text, "thinking" becomes "reasoning" with
    /// its "thinking" field, and "tool_use" becomes "tool" with its name and input. Blank text,
    /// blank thinking, a nameless tool and every other type give null.
    /// </summary>
    private static JsonObject? BuildContentItem(JsonNode? block)
    {
        var type = block?["type"]?.GetValue<string?>() ?? "";
        if (type == "text")
        {
            var text = block?["text"]?.GetValue<string?>() ?? "";
            if (string.IsNullOrWhiteSpace(text)) return null;
            return new JsonObject { ["type"] = "text", ["text"] = text };
        }

        if (type == "thinking")
        {
            var thinking = block?["thinking"]?.GetValue<string?>() ?? "";
            if (string.IsNullOrWhiteSpace(thinking)) return null;
            return new JsonObject { ["type"] = "reasoning", ["text"] = thinking };
        }

        if (type == "tool_use")
        {
            var name = block?["name"]?.GetValue<string?>() ?? "";
            if (string.IsNullOrEmpty(name)) return null;

            var item = new JsonObject { ["type"] = "tool", ["name"] = name };
            var input = block?["input"];
            // The input is cloned because a JsonNode can have only one parent, and the original
            // still belongs to the parsed line, so attaching it directly would throw.
            if (input != null)
                item["state"] = new JsonObject { ["input"] = input.DeepClone() };
            return item;
        }

        return null;
    }

    private static long? ToUnixMillis(string? isoTimestamp)
    {
        if (string.IsNullOrEmpty(isoTimestamp)) return null;
        // The parse keeps the stated offset before converting, so "1970-01-01T00:00:01Z" gives
        // 1000.
        if (!DateTimeOffset.TryParse(isoTimestamp, out var parsed)) return null;
        return parsed.ToUnixTimeMilliseconds();
    }
}
