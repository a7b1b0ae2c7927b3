/*
 * Round-trips the harness rule rows through HarnessService and the ADR WBS lists through
 * Json_HarnessWBS in a fresh temporary project. It also checks the HTML that MarkdownConverter
 * makes for the rules preview. Each test builds its own service or converter, so no state passes
 * between tests.
 */
using JalvaTo.Data;
using JalvaTo.Entities;
using JalvaTo.Services;
using JalvaTo.Tools;

namespace JalvaTo.Tests;

/// <summary>
/// The harness rule tree (M05) kept in harness/harness.jsonc, its merged rules preview, and the ADR
/// WBS lists (M08) kept in harness/ADR*.jsonc.
/// </summary>
public class HarnessTests : IDisposable
{
    private readonly string _p = TestEnv.NewTempDir();

    public void Dispose() => Directory.Delete(_p, true);

    [Fact]
    public void RuleTree_SavedAndLoaded_KeepsEveryRowInOrder_UnderTheFileKeys()
    {
        // The first row, with no Id, heads category IN and the second is a rule under it. The
        // loaded list must match both, in order.
        var rows = new List<HarnessEntity>
        {
            new() { Key1 = "IN", Title = "Input rules" },
            new() { Key1 = "IN", Id = "IN_0001", Title = "Check・Trim", Desc = "trim it", Checkpoint = true },
        };
        var service = new HarnessService();

        service.Save(_p, rows);

        Assert.True(JsonHelper.AreEqual(rows, service.Load(_p)));
        var text = File.ReadAllText(Path.Combine(_p, "harness", "harness.jsonc"));
        // The file's keys are lower camel case, key1 and checkpoint, not the C# property names.
        Assert.Contains("\"key1\": \"IN\"", text);
        Assert.Contains("\"checkpoint\": true", text);
    }

    [Fact]
    public void RuleTree_IsEmptyForANewProject_AndAnOldHarnessJsonIsTakenOver()
    {
        var service = new HarnessService();
        Assert.Empty(service.Load(_p));

        // With no harness.jsonc present, Load reads the older harness.json and writes
        // harness.jsonc from it.
        TestEnv.WriteFile(Path.Combine(_p, "harness", "harness.json"), """[ { "key1": "OUT", "id": "OUT_0001", "title": "Log" } ]""");

        Assert.Equal("OUT_0001", Assert.Single(service.Load(_p)).Id);
        Assert.True(File.Exists(Path.Combine(_p, "harness", "harness.jsonc")));
    }

    [Fact]
    public void MergedPreview_IsAFullPageOfTheRules_AtTheGivenWidth()
    {
        // The preview's text for one category: a heading per rule, its notes, then its rule file.
        const string merged = "# **IN_0001**: Check・Trim\n  - trim it\n### Step\nline one\nline two\n";

        var html = new MarkdownConverter().Convert(merged, bodyMaxWidthPx: 1200);

        Assert.StartsWith("<!DOCTYPE html>", html);
        Assert.Contains("max-width: 1200px;", html);
        // The bold id inside a level-one heading becomes a strong element in the h1.
        Assert.Contains("><strong>IN_0001</strong>: Check・Trim</h1>", html);
        Assert.Contains("<li>trim it</li>", html);
        Assert.Contains(">Step</h3>", html);
        // A single newline inside a paragraph becomes a <br />, so rule files keep their line
        // breaks.
        Assert.Contains("line one<br />", html);
        Assert.DoesNotContain("{body}", html);
    }

    /// <summary>
    /// Front matter key lines become a definition list, with nested keys joined by a dot, as in
    /// meta.owner. Front matter that is not key lines falls back to horizontal rules. Tables get a
    /// scrolling wrapper.
    /// </summary>
    [Theory]
    [InlineData("---\ntitle: A\n---\ntext", "<dt>title</dt>")]
    [InlineData("---\nmeta:\n  owner: B\n---\ntext", "<dt>meta.owner</dt>")]
    [InlineData("---\nnot a key line\n---\ntext", "<hr />")]
    [InlineData("|a|b|\n|-|-|\n|1|2|", "<div class=\"table-scroll\"><table>")]
    public void Preview_ShowsFrontMatterAsAList_AndWrapsTables(string markdown, string expected)
    {
        var html = new MarkdownConverter().Convert(markdown, bodyMaxWidthPx: null);

        Assert.Contains(expected, html);
        // A null width writes max-width: none, where a number writes that many pixels.
        Assert.Contains("max-width: none;", html);
    }

    [Fact]
    public void WbsList_SavedUnderItsName_LoadsWithItsTrackedReports()
    {
        var file = Path.Combine("harness", "ADR_Sprint.jsonc");
        var item = new HarnessWbsEntity { WbsCode = "A1", Measure = "Check input", RowNo = 7 };
        item.TrackingDetails.Add(new HarnessWbsDetailEntity { ReportFile = "260310_Taro_001_BUG.md", Remarks = "first" });

        Json_HarnessWBS.Save(_p, [item], file);

        var loaded = Assert.Single(Json_HarnessWBS.Load(_p, file));
        // RowNo 7 comes back as 0, because the row number is not kept in the file.
        Assert.Equal(("A1", "Check input", 0), (loaded.WbsCode, loaded.Measure, loaded.RowNo));
        Assert.Equal("260310_Taro_001_BUG.md", Assert.Single(loaded.TrackingDetails).ReportFile);
        // A list file that does not exist loads as an empty list.
        Assert.Empty(Json_HarnessWBS.Load(_p, Path.Combine("harness", "ADR_None.jsonc")));
    }

    [Fact]
    public void WbsRow_CopiedAsM08Does_KeepsItsNotes_ButNotItsTrackedReports()
    {
        var item = new HarnessWbsEntity { WbsCode = "A1", Remarks = "r", MachineCheck = "m", SpecialNotes = "s" };
        item.TrackingDetails.Add(new HarnessWbsDetailEntity { ReportFile = "x.md" });

        // Clone copies the code and the three note fields but starts with no tracked reports.
        var copy = item.Clone();

        Assert.Equal(("A1", "r", "m", "s"), (copy.WbsCode, copy.Remarks, copy.MachineCheck, copy.SpecialNotes));
        Assert.Empty(copy.TrackingDetails);
    }
}
