/*
 * Tests how Json_AiAgents merges user agents with the shipped defaults, and how
 * Json_TimelineTemplate keeps the Prompt flag. Every Json_AiAgents test first deletes all five
 * files beside the executable and writes a two-entry default list, so Load sees only what the test
 * writes. BesideExe puts the originals back on Dispose.
 */
using JalvaTo.Data;

namespace JalvaTo.Tests;

/// <summary>
/// Json_AiAgents reads and writes beside the executable (AppContext.BaseDirectory): AiAgents.jsonc,
/// the old AiAgents.json, the shipped AiAgents.default.jsonc, and setting.jsonc/setting.json for
/// migration. Each test starts with only the test defaults there and puts the files back after.
/// </summary>
public class JsonAiAgentsTests : IDisposable
{
    private static readonly string[] Files = ["AiAgents.jsonc", "AiAgents.json", "AiAgents.default.jsonc", "setting.jsonc", "setting.json"];
    private readonly BesideExe _keep = new(Files);

    public JsonAiAgentsTests()
    {
        foreach (var name in Files)
        {
            File.Delete(PathOf(name));
        }
        // The default list carries a comment and a trailing comma, which the reader accepts.
        TestEnv.WriteFile(PathOf("AiAgents.default.jsonc"),
            "// defaults\n[" + Agent("opencode", "OpenCode") + "," + Agent("codex", "CodeX") + ",]");
    }

    public void Dispose() => _keep.Dispose();

    private static string PathOf(string name) => Path.Combine(AppContext.BaseDirectory, name);

    private static string Agent(string command, string displayName) =>
        $$"""{ "Command": "{{command}}", "DisplayName": "{{displayName}}", "SessionExportImpl": "N", "SessionDeleteImpl": "N" }""";

    [Fact]
    public void Load_GivesTheDefaults_ThenKeepsUserAgentsFirstAndAddsOnlyDefaultsOfUnknownCommands()
    {
        Assert.Equal(["opencode", "codex"], Json_AiAgents.Load().Select(a => a.Command));

        TestEnv.WriteFile(PathOf("AiAgents.jsonc"), "[" + Agent("CODEX", "mine") + "," + Agent("gemini", "Gemini") + "]");
        var agents = Json_AiAgents.Load();

        // "CODEX" matches the default "codex" ignoring case, so only "opencode" is added, last.
        Assert.Equal(["CODEX", "gemini", "opencode"], agents.Select(a => a.Command));
        // On a matching command the user's entry is kept, so its display name is "mine", not
        // "CodeX".
        Assert.Equal("mine", agents[0].DisplayName);
    }

    [Fact]
    public void Save_DeletesTheUserFiles_WhenEqualToTheDefaults_AndWritesThemOtherwise()
    {
        var agents = Json_AiAgents.Load();
        // Reversing the defaults makes a list that differs only in order. Saving it removes both
        // user files, since they would match the defaults.
        agents.Reverse();
        TestEnv.WriteFile(PathOf("AiAgents.jsonc"), "[" + Agent("gemini", "Gemini") + "]");
        TestEnv.WriteFile(PathOf("AiAgents.json"), "[" + Agent("gemini", "Gemini") + "]");

        // Order alone is no difference.
        Json_AiAgents.Save(agents);
        Assert.False(File.Exists(PathOf("AiAgents.jsonc")));
        Assert.False(File.Exists(PathOf("AiAgents.json")));

        // One changed display name makes the list differ, so Save writes AiAgents.jsonc and Load
        // returns the change.
        agents[0].DisplayName = "changed";
        Json_AiAgents.Save(agents);
        Assert.True(File.Exists(PathOf("AiAgents.jsonc")));
        Assert.Equal("changed", Json_AiAgents.Load().Single(a => a.Command == agents[0].Command).DisplayName);
    }
}

/// <summary>
/// Reads and writes timeline/Template/Template*.jsonc in a temporary project and checks that the
/// Prompt flag survives a load and a save.
/// </summary>
public class JsonTimelineTemplateTests : IDisposable
{
    private readonly string _project = TestEnv.NewTempDir();

    public void Dispose() => Directory.Delete(_project, true);

    [Fact]
    public void LoadMerged_ReadsThePromptFlag_AndSaveKeepsIt()
    {
        var file = Path.Combine("timeline", "Template", "Template_Prompts.jsonc");
        // d.md spells the key prompt in lower case and still counts as flagged. c.md has no Prompt
        // key and counts as not flagged.
        TestEnv.WriteFile(Path.Combine(_project, file),
            "// templates\n{ \"a.md\": { \"Prompt\": true, }, \"b.md\": { \"Prompt\": false }, \"c.md\": { \"Kbn\": \"X\" }, \"d.md\": { \"prompt\": true }, }");

        // M09 lists the Prompt-flagged entries of the merged Template*.jsonc files.
        var loaded = Json_TimelineTemplate.LoadMerged(_project);
        Json_TimelineTemplate.Save(_project, loaded, file);
        var reloaded = Json_TimelineTemplate.LoadMerged(_project);

        foreach (var data in new[] { loaded, reloaded })
        {
            Assert.Equal(["a.md", "d.md"], data.Where(x => x.Value.Prompt).Select(x => x.Key).Order());
            // All four entries stay, flagged or not.
            Assert.Equal(4, data.Count);
        }
    }
}
