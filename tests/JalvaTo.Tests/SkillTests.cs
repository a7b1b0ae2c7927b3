using JalvaTo.Data;
using JalvaTo.Entities;
using JalvaTo.Services;
using JalvaTo.Services.Common;
using JalvaTo.Tools;

namespace JalvaTo.Tests;

/// <summary>
/// Skills and commands of a project, and the shared skills window: list, import with version
/// info, and which projects hold an older copy.
/// </summary>
public class SkillTests : IDisposable
{
    private readonly BesideExe _keep = new("ocl.jsonc");
    private readonly string _root = TestEnv.NewTempDir();
    private readonly string _shared, _work;
    private readonly CommonSkillService _service = new();

    public SkillTests()
    {
        _shared = Path.Combine(_root, "shared");
        _work = Path.Combine(_root, "work");
        TestEnv.WriteFile(Path.Combine(_shared, ".opencode", "skills", "deploy", "SKILL.md"), "---\ndescription: Deploy app\n---\nsteps");
        TestEnv.WriteFile(Path.Combine(_work, ".opencode", "skills", "local", "SKILL.md"), "local steps");
        new DataService().Save([
            ProjectFolderTests.Folder(_shared, "Shared", "S", isCommon: true),
            ProjectFolderTests.Folder(_work, "Work", "W")]);
        Json_VersionDetail.Save(_shared, [Version("1.9", "beta", "old"), Version("1.10", "GA", "fast")]);
        Json_SkillExtInfo.Save(_shared, [new SkillExtInfoEntity { SkillName = "deploy", IsCommon = true, Description = "Deploy (shared)" }]);
        // Marked shared, but its project is not: never listed.
        Json_SkillExtInfo.Save(_work, [new SkillExtInfoEntity { SkillName = "local", IsCommon = true }]);
    }

    public void Dispose()
    {
        _keep.Dispose();
        Directory.Delete(_root, true);
    }

    private static VersionDetailEntity Version(string version, string status, string summary)
        => new() { SkillName = "deploy", Version = version, ReleaseStatus = status, Summary = summary };

    /// <summary>The shared skills window's rows (M03 lists the items flagged IsCommon).</summary>
    private SkillExtInfoEntity SharedDeploy() => Assert.Single(_service.LoadAll(), i => i.IsCommon);

    [Fact]
    public void ProjectSkillsAndCommands_AreScannedFromTheOpencodeFolders()
    {
        TestEnv.WriteFile(Path.Combine(_work, ".opencode", "commands", "ship.md"), "---\ndescription: Ship it\n---\nRun the local skill");
        var files = new CommandFileService();

        var skill = Assert.Single(files.Scan(_work, true));
        Assert.Equal(("local", "local", true), (skill.Name, skill.Description, skill.IsSkill));
        var command = Assert.Single(files.Scan(_work, false));
        Assert.Equal(("ship", "Ship it", false), (command.Name, command.Description, command.IsSkill));
        // A skill has a command when some command body names "<skill> skill".
        Assert.Contains(files.ScanCommandBodies(_work), b => b.Contains("local skill", StringComparison.OrdinalIgnoreCase));
    }

    [Theory]
    [InlineData("---\ndescription: D\nskill: yes\n---\nbody", "D", true)]
    [InlineData("---\nskill: false\n---\nLoad the build skill", "c", true)]
    [InlineData("please load the review skill", "c", true)]
    [InlineData("---\ndescription: D\nbody", "c", false)]
    [InlineData("plain", "c", false)]
    public void Command_FrontMatterGivesDescriptionAndSkillFlag(string content, string description, bool isSkill)
    {
        TestEnv.WriteFile(Path.Combine(_work, ".opencode", "commands", "c.md"), content);
        var command = Assert.Single(new CommandFileService().Scan(_work, false));
        Assert.Equal((description, isSkill), (command.Description, command.IsSkill));
    }

    [Fact]
    public void Command_RenamedToAnotherName_Moves_AndToItsOwnNameStays()
    {
        var dir = Path.Combine(_work, ".opencode", "commands");
        TestEnv.WriteFile(Path.Combine(dir, "ship.md"), "old");
        TestEnv.WriteFile(Path.Combine(dir, "go.md"), "new");
        var files = new CommandFileService();

        files.RenameCommand(_work, "go", "go");
        files.RenameCommand(_work, "go", "ship");

        Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "ship.md")));
        Assert.False(File.Exists(Path.Combine(dir, "go.md")));
    }

    [Fact]
    public void SavingOneViewsMetadata_KeepsTheOtherViewsRecords_SoTheSkillStaysShared()
    {
        // M01 saves the rows of the view shown: first the skills, then the commands.
        var files = new CommandFileService();
        files.SaveMeta(_shared, "S", [new SkillExtInfoEntity { ProjectCode = "S", SkillName = "deploy", IsCommon = true, Remarks = "r" }]);
        files.SaveMeta(_shared, "S", [new SkillExtInfoEntity { ProjectCode = "S", SkillName = "ship", IsCommand = true }]);

        Assert.Equal(["deploy", "ship"], files.LoadMeta(_shared, "S").Select(m => m.SkillName).Order());
        Assert.Equal("r", SharedDeploy().Remarks);
    }

    [Fact]
    public void SharedSkills_ListOnlySharedProjects_WithTheLatestVersionAndTheMetadataText()
    {
        var deploy = SharedDeploy();
        Assert.Equal(("S", "deploy", "Deploy (shared)", "Deploy app", "1.10"),
            (deploy.ProjectCode, deploy.SkillName, deploy.Description, deploy.OriginalDescription, deploy.Version));
    }

    [Fact]
    public void Import_CopiesTheSkill_AndRecordsItsSourceAndVersion()
    {
        Assert.True(_service.ImportSkillToProject(_work, SharedDeploy()));

        Assert.Equal("---\ndescription: Deploy app\n---\nsteps", File.ReadAllText(Path.Combine(_work, ".opencode", "skills", "deploy", "SKILL.md")));
        var meta = Json_SkillExtInfo.Load(_work).Single(e => e.SkillName == "deploy");
        Assert.Equal(("W", "S", false), (meta.ProjectCode, meta.ReferenceProjectCode, meta.IsCommon));
        var version = Assert.Single(Json_VersionDetail.Load(_work));
        Assert.Equal(("W", "deploy", "1.10", "GA", Captions.Default.LBL0815 + "(fast)"),
            (version.ProjectCode, version.SkillName, version.Version, version.ReleaseStatus, version.Summary));
    }

    [Fact]
    public void Import_OverAnExistingCopy_NeedsConfirmation_AndAnUnlistedTargetIsRefused()
    {
        var stale = Path.Combine(_work, ".opencode", "skills", "deploy", "stale.txt");
        TestEnv.WriteFile(stale, "old");

        Assert.False(_service.ImportSkillToProject(_work, SharedDeploy()));
        Assert.False(_service.ImportSkillToProject(_work, SharedDeploy(), (_, _) => false));
        Assert.True(File.Exists(stale));

        Assert.True(_service.ImportSkillToProject(_work, SharedDeploy(), (_, _) => true));
        Assert.False(File.Exists(stale));

        Assert.False(_service.ImportSkillToProject(Path.Combine(_root, "unlisted"), SharedDeploy()));
    }

    [Fact]
    public void OutdatedProjects_AreThoseReferencingTheSkillWithAnOlderVersion()
    {
        _service.ImportSkillToProject(_work, SharedDeploy());

        // As the shared skills window does: the projects whose own copy points back at the shared one,
        // their imported version, and the shared project's latest version.
        SkillExtInfoEntity Row()
        {
            var row = SharedDeploy();
            var referencing = new DataService().Load().Where(f => Json_SkillExtInfo.Load(f.ResolvedPath)
                .Any(e => !e.IsCommon && e.SkillName == row.SkillName && e.ReferenceProjectCode == row.ProjectCode));
            Assert.Equal("W", Assert.Single(referencing).ProjectCode);
            CommonSkillService.BuildMaxVersionLookup(_work, "W").TryGetValue(row.SkillName, out var imported);
            row.ImportedVersion = imported ?? "";
            row.Version = CommonSkillService.GetLatestVersion(_shared, "S", row.SkillName);
            return row;
        }

        Assert.False(Row().HasUpdate);
        // Equal to 1.10: a missing part counts as 0 and a leading "v" is ignored. An empty version is never the latest.
        Json_VersionDetail.Save(_shared, [.. Json_VersionDetail.LoadForUpdate(_shared), Version("1.10.0", "GA", ""), Version("v1.10", "GA", ""), Version("", "GA", "")]);
        Assert.False(Row().HasUpdate);
        Json_VersionDetail.Save(_shared, [.. Json_VersionDetail.LoadForUpdate(_shared), Version("1.11", "GA", "newer")]);
        Assert.True(Row().HasUpdate);
        // Letters compare ignoring case: the shared 1.11.B is newer than the copy's 1.11.a.
        Json_VersionDetail.Save(_shared, [.. Json_VersionDetail.LoadForUpdate(_shared), Version("1.11.B", "GA", "")]);
        Json_VersionDetail.Save(_work, [Version("1.11.a", "GA", "")]);
        Assert.True(Row().HasUpdate);
        // A copy with no recorded version counts as outdated, like a first import.
        Json_VersionDetail.Save(_work, []);
        Assert.True(Row().HasUpdate);
    }
}
