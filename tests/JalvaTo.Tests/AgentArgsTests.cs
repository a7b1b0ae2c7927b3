/*
 * Checks the exact working folder and arguments each agent launcher passes when it opens a project
 * with a prompt, restores a session, or exports or deletes a session by command. Executable
 * scripts named after each agent go first on PATH, and each one appends one line per run to a
 * shared record file. Ran polls that file by line number, so a test's launches are read back in
 * the order they were awaited.
 */
using JalvaTo.Services.Common;
using JalvaTo.Tools;

namespace JalvaTo.Tests;

/// <summary>
/// Agent sessions: each launcher, made by the factory as the windows make it, starts its agent with
/// a prompt or a session to restore. Stand-in agents on PATH record the folder they start in and
/// the arguments they get. AiAgents.jsonc and today's log beside the executable are put back after.
/// </summary>
public class AgentArgsTests : IDisposable
{
    /// <summary>
    /// Holds a quote and a newline. The expected records show it arriving as one argument, with the
    /// quotes kept and the newline turned into a space.
    /// </summary>
    private const string Prompt = "say \"hi\"\nnow";
    private static readonly string[] Kept = ["AiAgents.jsonc", "AiAgents.json", Path.Combine("log", $"{DateTime.Now:yyyyMMdd}.log")];
    private readonly BesideExe _keep = new(Kept);
    private readonly string _root = TestEnv.NewTempDir();
    private readonly string _project;
    private readonly string _record;
    private readonly string? _oldPath = Environment.GetEnvironmentVariable("PATH");

    public AgentArgsTests()
    {
        _project = Path.Combine(_root, "p");
        Directory.CreateDirectory(_project);
        _record = Path.Combine(_root, "ran.txt");
        var bin = Path.Combine(_root, "bin");
        foreach (var name in new[] { "opencode", "codex", "claude", "copilot", "agy" })
        {
            // The script joins its working folder and each argument with a trailing '|' and
            // appends the line to the record, so a run in /w with arguments -C and /p records
            // "/w|-C|/p|".
            TestEnv.WriteFile(Path.Combine(bin, name), $"#!/bin/sh\nline=$(printf '%s|' \"$(pwd)\" \"$@\")\nprintf '%s\\n' \"$line\" >> '{_record}'\n");
            File.SetUnixFileMode(Path.Combine(bin, name), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        // The old PATH captured at construction is restored in Dispose.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + _oldPath);
        File.Delete(Path.Combine(AppContext.BaseDirectory, "AiAgents.json"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _oldPath);
        _keep.Dispose();
        Directory.Delete(_root, true);
    }

    /// <summary>Waits for the stand-in started last to write its line, and returns it.</summary>
    private string Ran(int line)
    {
        // Polls up to 100 times at 50 ms, about five seconds, because the launcher can return
        // before the started process writes. If the line never comes, the indexing below throws
        // and fails the test.
        for (var i = 0; i < 100 && (!File.Exists(_record) || File.ReadAllLines(_record).Length < line); i++) Thread.Sleep(50);
        return File.ReadAllLines(_record)[line - 1];
    }

    [Theory]
    [InlineData("opencode", "{cwd}|--prompt|say \"hi\" now|{p}|", "{cwd}|--session|s1|{p}|")]
    [InlineData("codex", "{cwd}|-C|{p}|say \"hi\" now|", "{cwd}|resume|s1|-C|{p}|")]
    [InlineData("claude", "{p}|say \"hi\" now|", "{p}|--resume|s1|")]
    [InlineData("copilot", "{p}|-i|say \"hi\" now|", "{p}|--resume|s1|")]
    [InlineData("agy", "{p}|say \"hi\" now|", "{p}|--conversation|s1|")]
    public async Task EachAgent_GetsThePromptAndTheSessionAsItsDefaultSettingSays(string agent, string prompted, string restored)
    {
        JsonHelper.Save(Path.Combine(AppContext.BaseDirectory, "AiAgents.jsonc"), AgentLauncherFactory.GetDefaultAgents());
        // {cwd} is the test process's own current folder. The opencode and codex rows expect to
        // start there and receive the project as an argument, while the other agents start inside
        // the project folder.
        string Expand(string s) => s.Replace("{cwd}", Environment.CurrentDirectory).Replace("{p}", _project);
        var launcher = AgentLauncherFactory.Create(agent);

        await launcher.OpenProjectWithPrompt(_project, Prompt);
        Assert.Equal(Expand(prompted), Ran(1));
        await launcher.OpenProjectWithSessionId(_project, "s1");
        Assert.Equal(Expand(restored), Ran(2));
    }

    [Fact]
    public async Task CommandOptions_GoBeforeThePrompt_AndAnUnreadableAgentListFallsBackToBuiltInArgs()
    {
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "AiAgents.jsonc"),
            """[ { "Command": "claude", "CommandOptions": "--model x", "PromptArg": "[message]" } ]""");
        await AgentLauncherFactory.Create("claude").OpenProjectWithPrompt(_project, "go");
        Assert.Equal($"{_project}|--model|x|go|", Ran(1));

        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "AiAgents.jsonc"), "[ broken");
        var log = Path.Combine(AppContext.BaseDirectory, Kept[2]);
        var logged = File.ReadAllText(log).Length;
        await AgentLauncherFactory.Create("agy").OpenProjectWithPrompt(_project, "go");
        await AgentLauncherFactory.Create("claude").OpenProjectWithSessionId(_project, "s1");

        Assert.Equal($"{_project}|--resume|s1|", Ran(2));
        // The generic launcher has no built-in form, so it starts nothing.
        Assert.DoesNotContain("agy", File.ReadAllText(log)[logged..]);
    }

    [Theory]
    [InlineData("opencode")]
    [InlineData("codex")]
    [InlineData("claude")]
    [InlineData("copilot")]
    [InlineData("agy")]
    public async Task SessionExportAndDelete_ByCommand_EndThoughTheAgentFillsStderr_AndAnUnwritableExportIsFalse(string agent)
    {
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "AiAgents.jsonc"), $$"""
            [ { "Command": "{{agent}}", "SessionExportArg": "export <session-id>", "SessionExportImpl": "C",
                "SessionDeleteArg": "delete <session-id>", "SessionDeleteImpl": "C" } ]
            """);
        // Replaces the agent's script with one that writes 300000 bytes to stderr before echoing
        // its first two arguments. The 30-second WaitAsync turns a launcher that stalls on that
        // output into a failure rather than a hang.
        File.WriteAllText(Path.Combine(_root, "bin", agent), "#!/bin/sh\nhead -c 300000 /dev/zero | tr '\\0' e >&2\necho \"$1 $2\"\n");
        var launcher = AgentLauncherFactory.Create(agent);
        // The out folder does not exist yet, so a true result and the file's text show that export
        // creates it and writes the command's stdout there.
        var output = Path.Combine(_root, "out", "s1.json");

        Assert.True(await launcher.ExportSessionAsync("s1", output, _project).WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Equal("export s1\n", File.ReadAllText(output));
        Assert.True(await launcher.DeleteSessionAsync("s1", _project).WaitAsync(TimeSpan.FromSeconds(30)));
        // The export's output path is a folder: the write fails and is reported, not thrown.
        Assert.False(await launcher.ExportSessionAsync("s1", _project, _project));
    }
}
