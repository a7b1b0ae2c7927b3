using System.Text.Json.Nodes;
using JalvaTo.Tools;

namespace JalvaTo.Tests;

/// <summary>
/// Each converter turns a tiny transcript in its agent's own format into the shared export JSON,
/// called as the launchers call it: ConvertTranscript(path, sessionId). The timestamp
/// 2025-01-02T03:04:05Z is 1735787045000 in Unix milliseconds.
/// </summary>
public class SessionConverterTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("conv-test-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Convert(Func<string, string, JsonNode> convert, string jsonl)
    {
        var path = Path.Combine(_dir, "s1.jsonl");
        File.WriteAllText(path, jsonl);
        return convert(path, "s1").ToJsonString();
    }

    [Fact]
    public void Claude_UserAndAssistantEntries_BecomeMessages()
    {
        var json = Convert(ClaudeSessionConverter.ConvertTranscript, """
            {"type":"summary","summary":"dropped"}
            {"type":"user","timestamp":"2025-01-02T03:04:05Z","message":{"role":"user","content":"hello"}}
            not json
            {"type":"assistant","timestamp":"2025-01-02T03:04:05Z","message":{"role":"assistant","content":[{"type":"thinking","thinking":"hmm"},{"type":"text","text":"hi"},{"type":"tool_use","name":"Bash","input":{"command":"ls"}}]}}
            """);

        Assert.Equal(
            """{"info":{"agent":"claude","sessionId":"s1","source":"claude-jsonl"},"messages":[""" +
            """{"type":"user","text":"hello","files":[],"agents":[],"time":{"created":1735787045000}},""" +
            """{"type":"assistant","content":[{"type":"reasoning","text":"hmm"},{"type":"text","text":"hi"},{"type":"tool","name":"Bash","state":{"input":{"command":"ls"}}}],"time":{"created":1735787045000}}]}""",
            json);
    }

    [Fact]
    public void Codex_ResponseItems_BecomeMessages()
    {
        var json = Convert(CodexSessionConverter.ConvertTranscript, """
            {"type":"session_meta","payload":{"id":"s1"}}
            {"type":"response_item","timestamp":"2025-01-02T03:04:05Z","payload":{"type":"message","role":"user","content":[{"type":"input_text","text":"hello"}]}}
            {"type":"response_item","timestamp":"2025-01-02T03:04:05Z","payload":{"type":"message","role":"assistant","content":[{"type":"output_text","text":"hi"}]}}
            {"type":"response_item","timestamp":"2025-01-02T03:04:05Z","payload":{"type":"function_call","name":"shell","arguments":"{\"command\":[\"ls\"]}"}}
            """);

        Assert.Equal(
            """{"info":{"agent":"codex","sessionId":"s1","source":"codex-jsonl"},"messages":[""" +
            """{"type":"user","text":"hello","files":[],"agents":[],"time":{"created":1735787045000}},""" +
            """{"type":"assistant","content":[{"type":"text","text":"hi"}],"time":{"created":1735787045000}},""" +
            """{"type":"assistant","content":[{"type":"tool","name":"shell","state":{"input":{"command":["ls"]}}}],"time":{"created":1735787045000}}]}""",
            json);
    }

    [Fact]
    public void Copilot_MessageEvents_BecomeMessages()
    {
        var json = Convert(CopilotSessionConverter.ConvertTranscript, """
            {"type":"session.start","data":{"sessionId":"s1"},"timestamp":"2025-01-02T03:04:05Z"}
            {"type":"user.message","data":{"content":"hello","transformedContent":"context hello","attachments":[]},"timestamp":"2025-01-02T03:04:05Z"}
            {"type":"assistant.message","data":{"messageId":"m1","content":"hi","reasoningText":"hmm","toolRequests":[{"toolCallId":"c1","name":"bash","arguments":{"command":"ls"},"type":"function"}]},"timestamp":"2025-01-02T03:04:05Z"}
            {"type":"tool.execution_complete","data":{"toolCallId":"c1","success":true},"timestamp":"2025-01-02T03:04:05Z"}
            """);

        Assert.Equal(
            """{"info":{"agent":"copilot","sessionId":"s1","source":"copilot-jsonl"},"messages":[""" +
            """{"type":"user","text":"hello","files":[],"agents":[],"time":{"created":1735787045000}},""" +
            """{"type":"assistant","content":[{"type":"reasoning","text":"hmm"},{"type":"text","text":"hi"},{"type":"tool","name":"bash","state":{"input":{"command":"ls"}}}],"time":{"created":1735787045000}}]}""",
            json);
    }
}
