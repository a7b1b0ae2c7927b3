/*
 * Tests for how timeline template data is stored and looked up through Json_TimelineTemplate. They
 * cover a save and load round trip, and lookups that merge every Template*.jsonc file under
 * timeline/Template, with later files by name replacing earlier entries and keys matched without
 * regard to case. They also cover a lone legacy Template.json and the rule that picks out data
 * files by name. Each test writes its files into its own temp project folder, which Dispose
 * deletes.
 */
using JalvaTo.Data;
using JalvaTo.Entities;

namespace JalvaTo.Tests;

/// <summary>
/// Timeline templates (M07): the Template*.jsonc data files of timeline/Template, merged in name
/// order, and the Kbn and target list looked up for a template file.
/// </summary>
public class TemplateTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh, empty project root.
    /// </summary>
    private readonly string _p = TestEnv.NewTempDir();

    public void Dispose() => Directory.Delete(_p, true);

    private string Dir(string name) => Path.Combine(_p, "timeline", "Template", name);

    [Fact]
    public void TemplateList_SavedUnderItsFileName_LoadsBackWithKeysInOrder()
    {
        var file = Path.Combine("timeline", "Template", "Template_Daily.jsonc");
        var data = new Dictionary<string, TimelineTemplate>
        {
            ["b.md"] = new() { Kbn = "DOC", TargetList = "x" },
            ["A.md"] = new() { Kbn = "BUG", Version = "1.0" },
        };

        Json_TimelineTemplate.Save(_p, data, file);

        var loaded = Json_TimelineTemplate.Load(_p, file);
        // Keys come back sorted, so "A.md" is first even though it was added second.
        Assert.Equal(new[] { "A.md", "b.md" }, loaded.Keys);
        Assert.Equal(("BUG", "1.0"), (loaded["A.md"].Kbn, loaded["A.md"].Version));
        // A template file that does not exist loads as an empty dictionary, not an error.
        Assert.Empty(Json_TimelineTemplate.Load(_p, Path.Combine("timeline", "Template", "Template_None.jsonc")));
    }

    [Fact]
    public void Lookup_MergesTemplateFilesInNameOrder_ALaterFileWinsAKey_IgnoringCase()
    {
        // Here the main file is JSONC, so its leading comment and its trailing comma must both
        // parse.
        TestEnv.WriteFile(Dir("Template.jsonc"), """
            // main file
            { "Err.md": { "Kbn": "ERR", "TargetList": "A, B", }, "Doc.md": { "Kbn": "DOC" } }
            """);
        TestEnv.WriteFile(Dir("Template_A.jsonc"), """{ "x.md": { "Kbn": "A", "TargetList": "t" } }""");
        // "X.MD" matches "x.md" without regard to case, and Template_B sorts after Template_A, so
        // its "B" wins.
        TestEnv.WriteFile(Dir("Template_B.jsonc"), """{ "X.MD": { "Kbn": "B" } }""");
        // This name does not start with "Template", so its "NO" must not override Doc.md.
        TestEnv.WriteFile(Dir("Other.jsonc"), """{ "Doc.md": { "Kbn": "NO" } }""");

        Assert.Equal(("ERR", "A, B"), (Json_TimelineTemplate.GetKbn(_p, "Err.md"), Json_TimelineTemplate.GetTargetList(_p, "err.md")));
        Assert.Equal("B", Json_TimelineTemplate.GetKbn(_p, "x.md"));
        // The later entry replaces the whole template, so its empty target list wins too.
        Assert.Equal("", Json_TimelineTemplate.GetTargetList(_p, "x.md"));
        Assert.Equal("DOC", Json_TimelineTemplate.GetKbn(_p, "Doc.md"));
        Assert.Equal("", Json_TimelineTemplate.GetKbn(_p, "Missing.md"));
        // A project folder with no timeline gives an empty Kbn.
        Assert.Equal("", Json_TimelineTemplate.GetKbn(Path.Combine(_p, "none"), "Err.md"));
    }

    [Fact]
    public void Lookup_MigratesALegacyTemplateJson_LeftAloneInTheTemplateFolder()
    {
        TestEnv.WriteFile(Dir("Template.json"), """{ "Err.md": { "Kbn": "ERR", "TargetList": "A" } }""");

        Assert.Equal(("ERR", "A"), (Json_TimelineTemplate.GetKbn(_p, "Err.md"), Json_TimelineTemplate.GetTargetList(_p, "Err.md")));
    }

    /// <summary>
    /// The name must start with "Template" in any case and end in .json or .jsonc, so
    /// "MyTemplate.jsonc" is not a data file.
    /// </summary>
    [Theory]
    [InlineData("Template.jsonc", true)]
    [InlineData("template_daily.JSON", true)]
    [InlineData("Template.md", false)]
    [InlineData("MyTemplate.jsonc", false)]
    [InlineData("", false)]
    public void DataFiles_AreTemplateNamedJsonOrJsonc_AndAreNotListedAsTemplates(string name, bool isData)
        => Assert.Equal(isData, Json_TimelineTemplate.IsDataFile(name));
}
