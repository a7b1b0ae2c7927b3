/*
 * Runs the console entry point in process through Program.Main, or as the built JalvaTo_CLI
 * executable when an agent's output must be read. Each test works against a temporary folder
 * holding a demo project with one template. The constructor and Dispose reset Environment.ExitCode
 * and the current folder, because both are process-wide and every test reads or changes them.
 * Ready task files are read back from timeline/ready in sorted name order.
 */
using JalvaTo.CLI;
using JalvaTo.Data;
using JalvaTo.Services.Common;

namespace JalvaTo.Tests;

/// <summary>The console program's jobs, run through Program.Main as a user runs it.</summary>
public class CliTests : IDisposable
{
    private readonly string _root = TestEnv.NewTempDir();
    private readonly string _project;
    private readonly string _oldCwd = Environment.CurrentDirectory;

    public CliTests()
    {
        _project = Path.Combine(_root, "demo");
        TestEnv.WriteFile(Path.Combine(_project, "timeline", "Template", "ErrLog.md"), "check the logs");
        // The settings file carries a comment and trailing commas, which the template reader
        // accepts. TargetList "A, B" gives two targets.
        TestEnv.WriteFile(Path.Combine(_project, "timeline", "Template", "Template.jsonc"),
            "// templates\n{ \"ErrLog.md\": { \"Kbn\": \"ERR\", \"TargetList\": \"A, B\", }, }");
        Environment.ExitCode = 0;
        // A token starting with '/' is read as an option, so the project is named relative.
        Environment.CurrentDirectory = _root;
    }

    public void Dispose()
    {
        Environment.ExitCode = 0;
        Environment.CurrentDirectory = _oldCwd;
        Directory.Delete(_root, true);
    }

    private (string Out, string Err) Run(params string[] args) => TestEnv.Capture(() => Program.Main(args));

    /// <summary>Runs the built program as its own process, so the agent's output is read too.</summary>
    private string RunProcess(params string[] args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "JalvaTo_CLI"), args)
        {
            WorkingDirectory = _root,
            RedirectStandardOutput = true,
        };
        // Only the child process gets the scripts folder first on PATH, so the opencode it runs is
        // the script that prints its folder and arguments.
        psi.Environment["PATH"] = TestEnv.StubsDir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        using var p = System.Diagnostics.Process.Start(psi)!;
        // Output is read to the end before WaitForExit, since waiting first can block a child that
        // fills the redirected stdout pipe.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return output;
    }

    private string[] ReadyFiles() => Directory.Exists(Path.Combine(_project, "timeline", "ready"))
        ? Directory.GetFiles(Path.Combine(_project, "timeline", "ready")).Select(Path.GetFileName).Order().ToArray()!
        : [];

    [Fact]
    public void Help_IsLocalized_InJapaneseByDefault_AndInChineseWithLang()
    {
        var bare = Run();
        var ja = Run("--help");
        var zh = Run("--lang", "zh", "--help");

        Assert.Equal(bare.Out, ja.Out);
        Assert.Contains("--timeline_template", ja.Out);
        Assert.DoesNotContain("CLI_MSG", ja.Out + ja.Err + zh.Out + zh.Err);
        Assert.NotEqual(ja.Out, zh.Out);
        Assert.Equal(0, Environment.ExitCode);
    }

    [Fact]
    public void Template_WritesOneReadyFilePerTarget_AndRunsTheAgentOnEach()
    {
        var date = DateTime.Now.ToString("yyMMdd");
        // An existing task of the same day in done/ moves the sequence on.
        TestEnv.WriteFile(Path.Combine(_project, "timeline", "done", $"{date}_BAT_004_ERR.md"), "old");

        var output = RunProcess("demo", "--timeline_template", "ErrLog.md", "--lang", "zh");

        // With 004 already used today in done/, the two targets A and B get sequence numbers 005
        // and 006. The split count below is the number of times the agent ran in the project
        // folder, one more than the parts minus one.
        Assert.Equal(new[] { $"{date}_BAT_005_ERR.md", $"{date}_BAT_006_ERR.md" }, ReadyFiles());
        // A ready file holds the target, a tab, then the template text, with no trailing newline.
        Assert.Equal("A\tcheck the logs", File.ReadAllText(Path.Combine(_project, "timeline", "ready", $"{date}_BAT_005_ERR.md")));
        // The opencode stand-in prints its folder and its arguments: "run" and the prompt naming the file.
        Assert.Equal(2, output.Split("opencode stand-in: cwd=" + _project).Length - 1);
        Assert.Contains("arg: run", output);
        Assert.Matches($"arg: .*{date}_BAT_006_ERR.md", output);
    }

    [Fact]
    public void Targets_ReplaceTheList_AndNoListGivesTheTemplateText()
    {
        // --targets X replaces the template's A, B list, so exactly one ready file is written and
        // its text starts with X and a tab.
        Run("demo", "--timeline_template", "ErrLog.md", "--targets", "X");
        var one = ReadyFiles().Single();
        Assert.StartsWith("X\t", File.ReadAllText(Path.Combine(_project, "timeline", "ready", one)));

        TestEnv.WriteFile(Path.Combine(_project, "timeline", "Template", "Plain.md"), "plain text");
        Run("demo", "--timeline_template", "Plain.md");
        // Plain.md has no Template.jsonc entry, so its ready file name ends in the template's own
        // name and the file holds only the template text.
        var plain = ReadyFiles().Single(f => f.EndsWith("_Plain.md"));
        Assert.Equal("plain text", File.ReadAllText(Path.Combine(_project, "timeline", "ready", plain)));
    }

    [Theory]
    [InlineData("missing-folder", "ErrLog.md")]
    [InlineData("demo", null)]
    [InlineData("demo", "NoSuch.md")]
    public void Errors_PrintAMessage_ExitNonZero_AndWriteNothing(string folder, string? template)
    {
        // The cases are a project folder that does not exist, no --timeline_template option, and a
        // template file that is not there.
        var args = new List<string> { folder };
        if (template != null) args.AddRange(["--timeline_template", template]);

        var (_, err) = Run(args.ToArray());

        Assert.NotEqual(0, Environment.ExitCode);
        Assert.False(string.IsNullOrWhiteSpace(err));
        Assert.DoesNotContain("CLI_MSG", err);
        Assert.Empty(ReadyFiles());
    }

    [Fact]
    public void FirstStart_InstallsProjectFolderAndOcl_AndNeverOverwrites()
    {
        var baseDir = AppContext.BaseDirectory;
        var projectFolder = Path.Combine(baseDir, "timeline", "projectfolder.jsonc");
        var ocl = Path.Combine(baseDir, "ocl.jsonc");
        File.Delete(projectFolder);
        File.Delete(ocl);

        Run("--help");
        // The first start writes timeline/projectfolder.jsonc under the executable's folder, with
        // a project code of 32 lowercase hex digits (the form of Guid.ToString("N")), and writes
        // an ocl.jsonc that names that code.
        var code = Json_ProjectFolder.LoadForProject(baseDir).ProjectCode;
        Assert.Matches("^[0-9a-f]{32}$", code);
        Assert.Contains(code, File.ReadAllText(ocl));

        // Replacing ocl.jsonc with an empty list and starting again must leave both files as they
        // are.
        File.WriteAllText(ocl, "[]");
        Run("--help");
        Assert.Equal(code, Json_ProjectFolder.LoadForProject(baseDir).ProjectCode);
        Assert.Equal("[]", File.ReadAllText(ocl));
        File.Delete(ocl);
    }
}
