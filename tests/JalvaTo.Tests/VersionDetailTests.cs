/*
 * Checks the per-project skill version history. Rows are saved to
 * timeline/SkillVersionDetail.jsonc without a project code and get it back on load from the
 * project registered in ocl.jsonc. The constructor registers _p as P1, and Dispose restores
 * ocl.jsonc through _keep and removes the project.
 */
using JalvaTo.Data;
using JalvaTo.Entities;

namespace JalvaTo.Tests;

/// <summary>
/// A skill's version history (M06), kept per project in timeline/SkillVersionDetail.jsonc. The
/// project is registered in ocl.jsonc beside the executable, which is put back after.
/// </summary>
public class VersionDetailTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so ocl.jsonc is kept before the
    /// constructor overwrites it.
    /// </summary>
    private readonly BesideExe _keep = new("ocl.jsonc");
    private readonly string _p = TestEnv.NewTempDir();

    public VersionDetailTests()
    {
        Json_OclConfig.Save([new OclConfigEntity { ProjectCode = "P1", Path = _p }]);
    }

    public void Dispose()
    {
        _keep.Dispose();
        Directory.Delete(_p, true);
    }

    private static VersionDetailEntity Entry(string skill, string version) => new() { SkillName = skill, Version = version };

    [Fact]
    public void SavingASkillsRows_ReplacesOnlyThatSkill_AndReloadsThemInTheSavedOrderForTheProject()
    {
        Json_VersionDetail.Save(_p, [Entry("lint", "2.0"), Entry("review", "0.1")]);

        // As the version window saves: reload all, drop this skill's rows, add the grid's rows.
        var all = Json_VersionDetail.LoadForUpdate(_p);
        // Only rows of this project and skill are dropped, so lint survives the save.
        all.RemoveAll(e => e.ProjectCode == "P1" && e.SkillName == "review");
        var first = Entry("review", "1.9");
        first.RevisionDetails.Add(new RevisionDetailEntity { ReportFile = "260310_Taro_001_BUG.md" });
        all.AddRange([first, Entry("review", "1.10")]);
        Json_VersionDetail.Save(_p, all);

        var loaded = Json_VersionDetail.Load(_p);
        var review = loaded.Where(e => e.ProjectCode == "P1" && e.SkillName == "review").ToList();
        // 1.9 before 1.10 shows the rows come back in saved order rather than sorted as text.
        Assert.Equal(new[] { "1.9", "1.10" }, review.Select(e => e.Version));
        Assert.Equal("260310_Taro_001_BUG.md", Assert.Single(review[0].RevisionDetails).ReportFile);
        Assert.Equal("2.0", Assert.Single(loaded, e => e.SkillName == "lint").Version);
        Assert.Equal(Path.Combine(_p, "timeline", "SkillVersionDetail.jsonc"), Json_VersionDetail.GetFilePath(_p));
        var text = File.ReadAllText(Json_VersionDetail.GetFilePath(_p));
        // The project code is filled in on load, never stored.
        Assert.DoesNotContain("ProjectCode", text);
        Assert.Contains("\"SkillName\": \"lint\"", text);
    }

    [Fact]
    public void History_OfAnUnregisteredProjectHasNoCode_AndAnOldJsonFileIsTakenOver()
    {
        // With no projects registered, the history loads with an empty project code.
        Json_OclConfig.Save([]);
        // The history is written under the older .json name. LoadForUpdate reads it and leaves a
        // .jsonc file behind, as asserted below.
        TestEnv.WriteFile(Path.Combine(_p, "timeline", "SkillVersionDetail.json"), """[ { "SkillName": "review", "Version": "1.0" } ]""");

        var entry = Assert.Single(Json_VersionDetail.LoadForUpdate(_p));

        Assert.Equal(("review", "1.0", ""), (entry.SkillName, entry.Version, entry.ProjectCode));
        Assert.True(File.Exists(Json_VersionDetail.GetFilePath(_p)));
    }
}
