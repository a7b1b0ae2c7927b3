using System.IO;
using System.Text.Json.Nodes;

namespace JalvaTo.Tools;

/// <summary>
/// What the Claude, Codex and Copilot session converters share: reading a JSONL transcript into
/// the shared conversation format, and reading the timestamps of its lines.
/// </summary>
internal static class SessionTranscript
{
    /// <summary>
    /// Turns each line into a message through buildMessage, which returns null for a line that
    /// gives none, and wraps the messages with "info" (agent, sessionId, source "&lt;agent&gt;-jsonl").
    /// </summary>
    public static JsonNode Convert(string transcriptPath, string agent, string sessionId, Func<JsonNode?, JsonObject?> buildMessage)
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

            var message = buildMessage(node);
            if (message != null) messages.Add(message);
        }

        return new JsonObject
        {
            ["info"] = new JsonObject
            {
                ["agent"] = agent,
                ["sessionId"] = sessionId,
                ["source"] = agent + "-jsonl"
            },
            ["messages"] = messages
        };
    }

    public static long? ToUnixMillis(string? isoTimestamp)
    {
        if (string.IsNullOrEmpty(isoTimestamp)) return null;
        // A timestamp without an offset is read as local time. Returns null when the timestamp is
        // missing or unparsable.
        if (!DateTimeOffset.TryParse(isoTimestamp, out var parsed)) return null;
        return parsed.ToUnixTimeMilliseconds();
    }
}
