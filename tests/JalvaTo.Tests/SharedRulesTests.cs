using JalvaTo.CLI;
using JalvaTo.Data;
using JalvaTo.Entities;
using JalvaTo.Services.Common;

namespace JalvaTo.Tests;

/// <summary>The rules the program's jobs rest on: file names, agent arguments, texts, default agent.</summary>
public class SharedRulesTests : IDisposable
{
    private readonly string _root = TestEnv.NewTempDir();

    public void Dispose() => Directory.Delete(_root, true);

    [Theory]
    [InlineData("Taro", "001", "F1", "Bug", "240101_Taro_001_F1_Bug.md")]
    [InlineData("Taro", "002", "", "Bug", "240101_Taro_002_Bug.md")]
    [InlineData("", "003", "", "Doc", "240101_003_Doc.md")]
    [InlineData("Taro", "004", "", "", "240101_Taro_004_untitled.md")]
    public void TimelineFileName_IsBuiltAndParsedBack(string tanto, string seq, string featureId, string kbn, string expected)
    {
        var name = new TimelineFileEntity { YYMMDD = "240101", Tanto = tanto, Seq = seq, FeatureId = featureId, Kbn = kbn }.ToFileName();
        Assert.Equal(expected, name);

        var parsed = TimelineFileEntity.Parse(name)!;
        Assert.Equal(("240101", tanto, seq, featureId, kbn == "" ? "untitled" : kbn),
            (parsed.YYMMDD, parsed.Tanto, parsed.Seq, parsed.FeatureId, parsed.Kbn));
    }

    [Theory]
    [InlineData("")]
    [InlineData("note.md")]
    [InlineData("24o101_001_Bug.md")]
    [InlineData("240101_Bug.md")]
    [InlineData("240101_a_b_c_d_e.md")]
    public void TimelineFileName_ThatDoesNotFit_ParsesToNull(string name) => Assert.Null(TimelineFileEntity.Parse(name));

    [Theory]
    [InlineData("draft,ready,done,abort", null, null, 10)]
    [InlineData("draft,ready,done,abort", "Taro", null, 6)]
    [InlineData("draft,ready,done,abort", "Taro", "F2", 1)]
    [InlineData("ready,done", "Hana", null, 1)]
    public void NextSeq_IsMaxPlusOne_OverTheListedFolders_ForTheTantoAndFeature(string folders, string? tanto, string? featureId, int expected)
    {
        foreach (var f in new[] { "ready/240101_Taro_001_Bug.md", "done/240101_Taro_003_Bug.md", "abort/240101_Hana_007_Bug.md",
                     "draft/240101_Taro_xyz_Bug.md", "draft/240101_009_Doc.md", "ready/240101_Taro_005_F1_Bug.md",
                     "Template/240101_Taro_050_Bug.md", "ready/240102_Taro_020_Bug.md" })
            TestEnv.WriteFile(Path.Combine(_root, "timeline", f), "");

        Assert.Equal(expected, TimelineFileEntity.GetNextSeq(_root, "240101", folders.Split(','), tanto, featureId));
        Assert.Equal(1, TimelineFileEntity.GetNextSeq(Path.Combine(_root, "none"), "240101", ["ready"]));
    }

    [Theory]
    [InlineData("run <message>", "say \"hi\"\nbye", "", "run \"say \\\"hi\\\" bye\"")]
    [InlineData("-resume [session-id]", "", "s1", "--resume \"s1\"")]
    [InlineData("–model m [path]", "", "", "-model m \"C:\\dir\\\\\"")]
    [InlineData("--session <session-id> [Message]", "", "", "--session")]
    public void BuildArgs_FillsQuotesAndNormalizes(string template, string message, string sessionId, string expected)
        => Assert.Equal(expected, AgentCommandBuilder.BuildArgs(template, "C:\\dir\\", message, sessionId));

    [Theory]
    [InlineData("--yolo", new[] { "run \"m\"" }, "run \"m\" --yolo")]
    [InlineData("--model x", new[] { "\"prompt\"", "-p" }, "-p --model x \"prompt\"")]
    [InlineData("sub", new[] { "-p", "x" }, "x sub -p")]
    [InlineData(" ", new[] { " ", "exec" }, "exec")]
    public void CombineWithOptions_OrdersBareThenSwitchesThenValues(string options, string[] blocks, string expected)
        => Assert.Equal(expected, AgentCommandBuilder.CombineWithOptions(options, blocks));

    [Theory]
    [InlineData("", "/p", true, "", "/p")]
    [InlineData("", "/p", false, "", null)]
    [InlineData("-C <path>", "/p", true, "-C \"/p\"", null)]
    [InlineData("--flag", "/p", true, "--flag", "/p")]
    [InlineData("--flag", "", true, "", null)]
    public void BuildProjectCommand_UsesTheWorkFolderOnlyWhenThePathIsNotInTheArgs(string template, string path, bool workFolder, string args, string? dir)
        => Assert.Equal(new AgentCommandBuilder.ProjectCommandResult(args, dir), AgentCommandBuilder.BuildProjectCommand(template, path, workFolder));

    [Fact]
    public void Localization_LaterFileReplacesAValueButKeepsItsPlace_AndAnUnknownKeyIsItself()
    {
        // The test language "xx" has its own files, placed where LocalizationService looks first.
        var dir = Path.Combine(AppContext.BaseDirectory, "Resources");
        string msg = Path.Combine(dir, "Msg_xx.jsonc"), cons = Path.Combine(dir, "Const_xx.jsonc");
        try
        {
            File.WriteAllText(msg, "// first\n{ \"K-1\": \"a\", \"K-2\": \"b\", \"K1\": \"n\", }");
            File.WriteAllText(cons, "{ \"K-3\": \"c\", \"K-1\": \"z\" }");
            var loc = new LocalizationService();
            loc.LoadLanguage("xx");

            Assert.Equal(("z", "b", "NOPE"), (loc.GetString("K-1"), loc.GetString("K-2"), loc.GetString("NOPE")));
            Assert.Equal(new[] { "K-1", "K-2", "K-3" }, loc.GetKeysWithPrefix("K"));

            // A broken file throws and leaves the loaded language in place.
            File.WriteAllText(cons, "{ \"K-3\": ");
            Assert.Contains(cons, Assert.Throws<InvalidOperationException>(() => loc.LoadLanguage("xx")).Message);
            Assert.Equal(("xx", "z"), (loc.CurrentLanguage, loc.GetString("K-1")));
        }
        finally
        {
            File.Delete(msg);
            File.Delete(cons);
        }
    }

    /// <summary>
    /// The command line's agent: the project's own agent, else setting.jsonc's DefaultAgent (even if
    /// disabled), else the first enabled agent on PATH in the order opencode, claude, codex, copilot, agy.
    /// </summary>
    [Theory]
    [InlineData("myagent", "copilot", "myagent run")]
    [InlineData("", "copilot", "copilot -p")]
    [InlineData("", "", "codex exec")]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public void Cli_ChoosesTheAgent_ProjectThenSettingThenFirstEnabledInstalled(string projectAgent, string defaultAgent, string expected)
    {
        using var keep = new BesideExe("AiAgents.jsonc", "setting.jsonc");
        var bin = Path.Combine(_root, "bin");
        var ran = Path.Combine(_root, "ran.txt");
        foreach (var name in new[] { "myagent", "codex", "copilot" })
        {
            TestEnv.WriteFile(Path.Combine(bin, name), $"#!/bin/sh\necho \"{name} $1\" >> '{ran}'\n");
            File.SetUnixFileMode(Path.Combine(bin, name), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        // opencode (the stand-in on PATH) is disabled and claude is not installed, so both are passed over.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "AiAgents.jsonc"), """
            [ { "Command": "opencode", "IsEnabled": false, "NonInteractivePromptArg": "run <message>" },
              { "Command": "claude", "IsEnabled": true, "NonInteractivePromptArg": "-p <message>" },
              { "Command": "codex", "IsEnabled": true, "NonInteractivePromptArg": "exec <message>" },
              { "Command": "copilot", "IsEnabled": false, "NonInteractivePromptArg": "-p <message>" } ]
            """);
        Json_Setting.Save(new SettingConfigEntity { DefaultAgent = defaultAgent });
        var project = Path.Combine(_root, "demo");
        TestEnv.WriteFile(Path.Combine(project, "timeline", "Template", "T.md"), "task");
        if (projectAgent != "") Json_ProjectFolder.SaveForProject(project, new ProjectFolderEntity { Agent = projectAgent });

        var oldPath = Environment.GetEnvironmentVariable("PATH");
        var oldCwd = Environment.CurrentDirectory;
        // Only the scripts, the stand-ins and the system tools are on PATH, so no agent installed here is found.
        Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator, bin, TestEnv.StubsDir, "/usr/bin", "/bin"));
        Environment.CurrentDirectory = _root;
        try
        {
            TestEnv.Capture(() => Program.Main(["demo", "--timeline_template", "T.md"]));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", oldPath);
            Environment.CurrentDirectory = oldCwd;
            Environment.ExitCode = 0;
        }
        Assert.Equal(expected, File.Exists(ran) ? File.ReadAllText(ran).Trim() : "(no agent ran)");
    }
}
