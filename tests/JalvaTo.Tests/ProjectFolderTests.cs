/*
 * Checks how DataService reads and writes the project folder list. The list lives in the shared
 * ocl.jsonc beside the executable, which BesideExe restores, and in each project's own
 * timeline/projectfolder.jsonc. The tests also check how the project code is chosen between the
 * two. Each test works in a fresh temporary root, and Folder builds a row from an entity and a
 * path.
 */
using JalvaTo.Data;
using JalvaTo.Entities;
using JalvaTo.Models.Common;
using JalvaTo.Services;
using JalvaTo.Services.Common;

namespace JalvaTo.Tests;

/// <summary>The project folders list of the main window: add, save and reload, project code.</summary>
public class ProjectFolderTests : IDisposable
{
    private readonly BesideExe _keep = new("ocl.jsonc");
    private readonly string _root = TestEnv.NewTempDir();

    public void Dispose()
    {
        _keep.Dispose();
        Directory.Delete(_root, true);
    }

    private string ProjectFile(string project) => Path.Combine(project, "timeline", "projectfolder.jsonc");

    internal static ProjectFolder Folder(string path, string name, string code, bool isCommon = false)
        => new(new ProjectFolderEntity { Name = name, ProjectCode = code, IsCommon = isCommon }) { Path = path };

    /// <summary>
    /// A broken or missing file gives empty strings, not null, for name, code and agent.
    /// </summary>
    [Theory]
    [InlineData("// kept\n{ \"Name\": \"Alpha\", \"ProjectCode\": \"A1\", \"Agent\": \"claude\", }", "Alpha", "A1", "claude")]
    [InlineData("{ broken", "", "", "")]
    [InlineData(null, "", "", "")]
    public void Add_ReadsTheFoldersOwnSettings_AndABrokenOrMissingFileGivesEmpty(string? text, string name, string code, string agent)
    {
        if (text != null) TestEnv.WriteFile(ProjectFile(_root), text);
        var entity = new DataService().LoadProjectFolder(_root);
        Assert.Equal((name, code, agent), (entity.Name, entity.ProjectCode, entity.Agent));
    }

    [Fact]
    public void SaveAndReload_WritesOclAndEachProjectsFiles_AndDropsRowsWithoutPath()
    {
        var p1 = Path.Combine(_root, "one");
        var one = Folder(p1, "One", "C1", isCommon: true);
        one.Agent = "codex";
        one.Description = "first";
        // The row with an empty path is dropped on save, so only One comes back.
        new DataService().Save([one, Folder("", "NoPath", "C2")]);

        var loaded = Assert.Single(new DataService().Load());
        Assert.Equal((p1, "One", "C1", "codex", "first", true),
            (loaded.Path, loaded.Name, loaded.ProjectCode, loaded.Agent, loaded.Description, loaded.IsCommon));
        // Save also writes the project's own file, which names it One.
        Assert.Equal("One", Json_ProjectFolder.LoadForProject(p1).Name);

        // Skill metadata is saved per project (timeline/SkillExtInfo.jsonc) and read back for its code.
        var commands = new CommandFileService();
        commands.SaveMeta(p1, "C1", [new SkillExtInfoEntity { SkillName = "deploy", IsCommon = true, Remarks = "r" }]);
        Assert.True(File.Exists(Path.Combine(p1, "timeline", "SkillExtInfo.jsonc")));
        // The lookup with "c1" finds the entry saved as "C1", so project codes match ignoring
        // case.
        var meta = Assert.Single(commands.LoadMeta(p1, "c1"));
        Assert.Equal(("deploy", "C1", true, "r"), (meta.SkillName, meta.ProjectCode, meta.IsCommon, meta.Remarks));
    }

    [Fact]
    public void AProjectFileLockedWhileTheListLoads_IsNotOverwrittenByTheNextSave()
    {
        var p1 = Path.Combine(_root, "one");
        var one = Folder(p1, "One", "C1");
        one.Agent = "codex";
        var service = new DataService();
        service.Save([one]);

        List<ProjectFolder> loaded;
        // FileShare.None keeps Load from reading the project's own file while the list loads. The
        // following Save must then leave that file's Name and Agent as they were, rather than
        // write the values Load could not read.
        using (new FileStream(ProjectFile(p1), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            loaded = service.Load();
        service.Save(loaded);

        Assert.Equal(("One", "codex"), (Json_ProjectFolder.LoadForProject(p1).Name, Json_ProjectFolder.LoadForProject(p1).Agent));
        Assert.Equal("codex", Assert.Single(service.Load()).Agent);
    }

    [Theory]
    [InlineData("{ \"ProjectCode\": \"OWN\" }", "OWN")]
    [InlineData("{ broken", "OCL")]
    [InlineData(null, "OCL")]
    public void Reload_TakesTheProjectsOwnCode_ElseTheOneInOcl(string? text, string expected)
    {
        if (text != null) TestEnv.WriteFile(ProjectFile(_root), text);
        // ocl.jsonc lists the root with code OCL. The project's own code wins when its file can be
        // read, and OCL is used when that file is broken or missing.
        Json_OclConfig.Save([new OclConfigEntity { ProjectCode = "OCL", Path = _root }]);
        Assert.Equal(expected, Assert.Single(new DataService().Load()).ProjectCode);
    }

    [Fact]
    public void NewProjectCode_ReplacesTheOldOneInBothFiles_KeepingTheRest()
    {
        TestEnv.WriteFile(ProjectFile(_root), "{ \"Name\": \"One\", \"ProjectCode\": \"OLD\", \"Description\": \"keep\" }");
        Json_OclConfig.Save([new OclConfigEntity { ProjectCode = "OLD", Path = _root }]);

        var folders = new DataService().Load();
        var code = Guid.NewGuid().ToString("N");
        // A new 32-digit code replaces OLD both in ocl.jsonc and in the project's own file, where
        // Name and Description stay unchanged.
        folders[0].ProjectCode = code;
        new DataService().Save(folders);

        var entry = Assert.Single(Json_OclConfig.Load());
        Assert.Equal((code, _root), (entry.ProjectCode, entry.Path));
        var own = Json_ProjectFolder.LoadForProject(_root);
        Assert.Equal((code, "One", "keep"), (own.ProjectCode, own.Name, own.Description));
    }
}
