/*
 * Exercises TimelineAttachmentManager against a fresh temporary project per test. It covers
 * copying files into the report's attachment folder, counting and listing them, naming pasted
 * images, and refusing blank project or report names.
 */
using JalvaTo.Models;

namespace JalvaTo.Tests;

/// <summary>A report's attachments in timeline/attach/&lt;report name&gt;: add, count, delete.</summary>
public class AttachmentTests : IDisposable
{
    private const string Report = "240101_Taro_001_Bug.md";
    private readonly string _project = TestEnv.NewTempDir();

    public void Dispose() => Directory.Delete(_project, true);

    [Fact]
    public void Attachments_AreAddedOnce_Counted_AndDeletedWithTheirFolder()
    {
        string a = Path.Combine(_project, "src", "a.png"), b = Path.Combine(_project, "src", "B.txt");
        TestEnv.WriteFile(a, "png");
        TestEnv.WriteFile(b, "txt");

        // The tuple's first part counts files copied and the second counts files already there.
        // The missing source counts in neither, so three inputs give (2, 0), and adding a.png
        // again gives (0, 1).
        Assert.Equal((2, 0), TimelineAttachmentManager.AddFiles(_project, Report, [b, a, Path.Combine(_project, "missing.png")]));
        Assert.Equal((0, 1), TimelineAttachmentManager.AddFiles(_project, Report, [a]));
        Assert.Equal(2, TimelineAttachmentManager.GetAttachmentCount(_project, Report));

        var files = TimelineAttachmentManager.GetFiles(_project, Report);
        var dir = Path.Combine(_project, "timeline", "attach", "240101_Taro_001_Bug");
        // a.png is listed before B.txt, the reverse of an ordinal sort, where upper case comes
        // first.
        Assert.Equal([Path.Combine(dir, "a.png"), Path.Combine(dir, "B.txt")], files);

        TimelineAttachmentManager.DeleteFile(files[0]);
        Assert.Equal(1, TimelineAttachmentManager.GetAttachmentCount(_project, Report));
        TimelineAttachmentManager.DeleteFile(files[1]);
        Assert.Equal(0, TimelineAttachmentManager.GetAttachmentCount(_project, Report));
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public void PastedImage_GetsTheNextFreeNumberedName()
    {
        var dir = TimelineAttachmentManager.EnsureAttachDir(_project, Report);
        Assert.Equal(Path.Combine(dir, "shot.png"), TimelineAttachmentManager.GetUniqueFilePath(dir, "shot.png"));
        TestEnv.WriteFile(Path.Combine(dir, "shot.png"), "");
        TestEnv.WriteFile(Path.Combine(dir, "shot-01.png"), "");
        // Only the file name of "../shot.png" is used. With shot.png and shot-01.png taken, the
        // next two-digit suffix is 02.
        Assert.Equal(Path.Combine(dir, "shot-02.png"), TimelineAttachmentManager.GetUniqueFilePath(dir, "../shot.png"));
    }

    [Theory]
    [InlineData("", Report)]
    [InlineData("p", ".md")]
    [InlineData("p", " ")]
    public void Attachments_OfNoProjectOrNoReportName_AreNone(string project, string report)
    {
        // InlineData cannot hold the temporary path, so "p" is swapped for it here. The cases are
        // an empty project, a report name with nothing before .md, and a blank name.
        if (project == "p") project = _project;
        TestEnv.WriteFile(Path.Combine(_project, "src.png"), "");
        Assert.Equal((0, 0), TimelineAttachmentManager.AddFiles(project, report, [Path.Combine(_project, "src.png")]));
        Assert.Equal(0, TimelineAttachmentManager.GetAttachmentCount(project, report));
        Assert.False(Directory.Exists(Path.Combine(_project, "timeline")));
    }
}
