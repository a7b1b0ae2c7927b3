using JalvaTo.Constants;
using JalvaTo.Data;
using JalvaTo.Entities;

namespace JalvaTo.Tests;

/// <summary>
/// A new timeline task, as the new-task dialog builds it: the templates offered, the output
/// folders, the next number for the author (and feature, when it is part of the name) and the file
/// name under which the main window writes the template's text to timeline/&lt;folder&gt;.
/// </summary>
public class TimelineTaskTests : IDisposable
{
    private readonly string _project = TestEnv.NewTempDir();

    public void Dispose() => Directory.Delete(_project, true);

    [Theory]
    [InlineData("", "240101_Taro_004_Bug.md")]
    [InlineData("F1", "240101_Taro_003_F1_Bug.md")]
    public void NewTask_TakesTheNextNumberForTheAuthorAndFeature_AndListsTheTemplates(string featureId, string expected)
    {
        var timeline = Path.Combine(_project, "timeline");
        TestEnv.WriteFile(Path.Combine(timeline, "Template", "Bug.md"), "fix it");
        TestEnv.WriteFile(Path.Combine(timeline, "Template", "Template.jsonc"), "{}");
        TestEnv.WriteFile(Path.Combine(timeline, "done", "240101_Taro_002_F1_Bug.md"), "");
        TestEnv.WriteFile(Path.Combine(timeline, "abort", "240101_Taro_003_Bug.md"), "");
        TestEnv.WriteFile(Path.Combine(timeline, "ready", "240101_Hana_009_Bug.md"), "");

        // The template list leaves out the Template*.jsonc data files.
        var templates = Directory.GetFiles(Path.Combine(timeline, "Template")).Select(Path.GetFileName)
            .Where(n => !Json_TimelineTemplate.IsDataFile(n!)).ToList();
        Assert.Equal(["Bug.md"], templates);
        Assert.Equal(["draft", "ready"], Kbns.TimelineInputFolderOptions);

        var seq = TimelineFileEntity.GetNextSeq(_project, "240101", Kbns.TimelineFolders, "Taro", featureId);
        var fileName = new TimelineFileEntity { YYMMDD = "240101", Tanto = "Taro", FeatureId = featureId, Seq = seq.ToString("D3"), Kbn = "Bug" }.ToFileName();
        Assert.Equal(expected, fileName);
    }
}
