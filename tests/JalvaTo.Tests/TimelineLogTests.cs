/*
 * Builds a throwaway project with a timeline folder and fills it with agent log lines, report
 * files and handling files. It then drives the log parser, report manager, handling store and date
 * navigator the way the log viewer does, and checks what ends up on disk. Each test gets its own
 * directory in _p, which Dispose removes recursively, so tests share no state. Log lines are tied
 * to reports by ReportFileName, and handling files by the report name. A report's folder is looked
 * up afresh from wherever its .md file currently lies.
 */
using JalvaTo.Constants;
using JalvaTo.Data;
using JalvaTo.Entities;
using JalvaTo.Models;
using JalvaTo.Tools;

namespace JalvaTo.Tests;

/// <summary>
/// The timeline log viewer's jobs (M02), through the shared calls its view model makes: log lines
/// and report files into rows, saving edits, renaming, moving and deleting reports, date range.
/// </summary>
public class TimelineLogTests : IDisposable
{
    /// <summary>
    /// The report most tests act on. Its leading digits match the only log file's, and the update
    /// calls rely on that match to find the log.
    /// </summary>
    private const string Report = "260310_Taro_001_BUG.md";
    private readonly string _p = TestEnv.NewTempDir();

    public void Dispose() => Directory.Delete(_p, true);

    private string Tl(string rel) => Path.Combine(_p, "timeline", rel);

    /// <summary>
    /// This is the only log file, named with the same leading digits as Report, so a report name
    /// with other digits finds no log.
    /// </summary>
    private string LogFile => Tl("log/260310@PC1.log");

    /// <summary>Two log lines for the report and one for another, as the agent writes them.</summary>
    private void WriteLog() => TestEnv.WriteFile(LogFile, $$"""
        // written by the agent
        [ { "ReportFileName": "{{Report}}", "Author": "Taro", "Flag": "A", "SessionId": "s1", "Llm": "m" },
          { "ReportFileName": "{{Report}}", "Author": "Taro" },
          { "ReportFileName": "260310_Taro_002_BUG.md", "Author": "Taro", "SessionId": "s2" }, ]
        """);

    /// <summary>
    /// The log text contains a comment line and a trailing comma, so this parse shows both are
    /// accepted. The log path is passed along with the text.
    /// </summary>
    private List<TimelineLogEntry> ReadLog() => TimelineLogParser.ParseAllEntries(File.ReadAllText(LogFile), LogFile);

    /// <summary>
    /// Folders are searched in the order of Kbns.TimelineFolders, and an empty string comes back
    /// when no folder holds the file.
    /// </summary>
    private string FolderOf(string name) => TimelineReportManager.ResolveReportFolder(name, _p, Kbns.TimelineFolders);

    [Fact]
    public void LogLines_BecomeRows_InTheFolderWhereTheirReportIsNow()
    {
        WriteLog();
        TestEnv.WriteFile(Tl("done/" + Report), "done");

        var rows = ReadLog();

        // The second entry has no Flag or SessionId and still becomes a row.
        Assert.Equal(3, rows.Count);
        Assert.Equal(("Taro", "A", "s1"), (rows[0].Author, rows[0].Flag, rows[0].SessionId));
        // A report that is in no folder any more keeps its row with an empty folder.
        Assert.Equal(new[] { "done", "done", "" }, rows.Select(r => FolderOf(r.ReportFileName)));
    }

    [Fact]
    public void UnloggedReport_GivesItsFrontMatterAndBody_AndItsHandlingFileSeparately()
    {
        // The value "see: log" shows that only the first colon splits key from value. The blank
        // line before "the task" and the trailing newline are dropped from the body.
        TestEnv.WriteFile(Tl("ready/" + Report), "---\nFlag: A\nFeatureId: F9\nRemarks: see: log\n---\n\nthe task\n");
        // Handling data is kept apart from the report, in timeline/handling, under the report name
        // with .json in place of .md.
        Json_TimelineHandling.Save(_p, Report, new TimelineHandlingEntity { Flag = "S", Host = "PC1" });

        var (meta, body) = TimelineReadyMetadata.Load(Tl("ready/" + Report));
        var handling = Json_TimelineHandling.Load(_p, Report);

        // ControlNo never appears in the file yet reads as "", so Load fills in known keys that
        // are missing.
        Assert.Equal(("A", "F9", "see: log", ""), (meta["Flag"], meta["FeatureId"], meta["Remarks"], meta["ControlNo"]));
        Assert.Equal("the task", body);
        Assert.Equal(("S", "PC1"), (handling.Flag, handling.Host));
        Assert.True(File.Exists(Tl("handling/260310_Taro_001_BUG.json")));
        // A report without a handling file reads as an empty one.
        Assert.Equal("", Json_TimelineHandling.Load(_p, "260310_Taro_009_BUG.md").Flag);
    }

    /// <summary>
    /// Four cases in order. Without an opening fence, all text is body and there are no keys. With
    /// an opening fence but no closing one, the text is kept whole. In the third, the comment line,
    /// the unknown Owner and the key-less ": y" are ignored, and of "flag" and "Flag" the later B
    /// wins. An empty block still yields Flag as "".
    /// </summary>
    [Theory]
    [InlineData("plain text\n", null, "plain text")]
    [InlineData("---\nFlag: A\nno closing fence", null, "---\nFlag: A\nno closing fence")]
    [InlineData("---\n# note\nflag: A\nFlag: B\nOwner: x\n: y\n---\nbody", "B", "body")]
    [InlineData("---\n---\nbody", "", "body")]
    public void FrontMatter_NeedsBothFences_KeysIgnoreCase_LastKnownKeyWins(string content, string? flag, string body)
    {
        var (meta, parsedBody) = TimelineReadyMetadata.Parse(content);

        Assert.Equal(flag, meta.TryGetValue("Flag", out var f) ? f : null);
        Assert.False(meta.ContainsKey("Owner"));
        // Line endings are normalized because the parsed body need not keep "\n".
        Assert.Equal(body, parsedBody.ReplaceLineEndings("\n"));
    }

    [Fact]
    public void SavingEditedRows_RewritesTheLogWithoutViewOnlyFields_AndKeepsPreLogValuesInHandling()
    {
        WriteLog();
        var rows = ReadLog();
        // Folder and LogFileName are given values only to prove these view-only fields never reach
        // the saved log.
        rows[0].Flag = "C";
        rows[0].Folder = "ready";
        rows[0].LogFileName = LogFile;
        JsonHelper.Save(LogFile, rows);

        Assert.Equal("C", ReadLog()[0].Flag);
        Assert.DoesNotContain("LogFileName", File.ReadAllText(LogFile));
        Assert.DoesNotContain("\"Folder\"", File.ReadAllText(LogFile));

        // The handling entity is loaded, changed and saved as a whole; values kept before the log
        // existed live here.
        var handling = Json_TimelineHandling.Load(_p, Report);
        handling.FeatureId = "F1";
        Json_TimelineHandling.Save(_p, Report, handling);
        Assert.Equal("F1", Json_TimelineHandling.Load(_p, Report).FeatureId);
    }

    [Fact]
    public void KbnChange_RenamesEveryLogLineOfTheReport_AndItsHandlingFile()
    {
        WriteLog();
        Json_TimelineHandling.Save(_p, Report, new TimelineHandlingEntity { Flag = "S" });
        const string renamed = "260310_Taro_001_DOC.md";

        // The log rename and the handling rename are separate calls, and both are needed. The row
        // for the other report must come through unchanged.
        TimelineReportManager.UpdateLogEntryFileName(Report, renamed, _p);
        Assert.True(Json_TimelineHandling.Rename(_p, Report, renamed));

        Assert.Equal(new[] { renamed, renamed, "260310_Taro_002_BUG.md" }, ReadLog().Select(r => r.ReportFileName));
        Assert.False(Json_TimelineHandling.Exists(_p, Report));
        Assert.Equal("S", Json_TimelineHandling.Load(_p, renamed).Flag);
    }

    [Theory]
    [InlineData(true, false, true)]
    [InlineData(true, true, false)]
    [InlineData(false, false, false)]
    public void HandlingRename_NeverOverwrites_AndNeedsTheOldFile(bool oldExists, bool newExists, bool renamed)
    {
        // Only old exists: the file moves and Rename returns true. Both exist: it returns false
        // and "new" is kept. Neither exists: it returns false and Load yields an empty entity, so
        // Flag is "".
        if (oldExists) Json_TimelineHandling.Save(_p, "a.md", new TimelineHandlingEntity { Flag = "old" });
        if (newExists) Json_TimelineHandling.Save(_p, "b.md", new TimelineHandlingEntity { Flag = "new" });

        Assert.Equal(renamed, Json_TimelineHandling.Rename(_p, "a.md", "b.md"));
        Assert.Equal(oldExists && !newExists ? "old" : newExists ? "new" : "", Json_TimelineHandling.Load(_p, "b.md").Flag);
    }

    [Fact]
    public void AuthorThenFeatureIdChange_SetTheValues_AndEachAddsTheOriginalNameToRemarks()
    {
        WriteLog();
        const string byHana = "260310_Hana_001_BUG.md", withFeature = "260310_Hana_001_F2_BUG.md";

        // As the viewer does: the log is renamed first, then the author or feature is written.
        TimelineReportManager.UpdateLogEntryFileName(Report, byHana, _p);
        // The author update receives both names after the log already holds the new one. Each
        // update appends one MSG_ORIGINAL_REPORT_NAME note, joined with " / ", so two updates
        // leave two notes.
        TimelineReportManager.UpdateLogEntryAuthor(Report, byHana, "Hana", _p);
        TimelineReportManager.UpdateLogEntryFileName(byHana, withFeature, _p);
        TimelineReportManager.UpdateLogEntryFeatureId(byHana, withFeature, "F2", _p);

        var row = ReadLog()[0];
        Assert.Equal((withFeature, "Hana", "F2"), (row.ReportFileName, row.Author, row.FeatureId));
        Assert.Equal(string.Format(Messages.MSG_ORIGINAL_REPORT_NAME, Report) + " / "
                     + string.Format(Messages.MSG_ORIGINAL_REPORT_NAME, byHana), row.Remarks);
        // The other report's row keeps its author and gets no remark.
        Assert.Equal(("Taro", ""), (ReadLog()[2].Author, ReadLog()[2].Remarks));
    }

    [Fact]
    public void LogUpdates_LeaveLogsAlone_WhenTheNameDoesNotParseOrNoLogOfThatDayExists()
    {
        WriteLog();
        var before = File.ReadAllText(LogFile);

        // None of these calls may throw or rewrite the file: a name that does not parse, a day
        // with no log, and a project with no log folder.
        TimelineReportManager.UpdateLogEntryFileName("notes.md", "x.md", _p);
        TimelineReportManager.UpdateLogEntryAuthor("260311_Taro_001_BUG.md", "260311_Hana_001_BUG.md", "Hana", _p);
        TimelineReportManager.UpdateLogEntryFileName(Report, "x.md", Path.Combine(_p, "none"));

        Assert.Equal(before, File.ReadAllText(LogFile));
    }

    [Fact]
    public void DeletingASession_ClearsSessionAndModelOfThatReportOnly()
    {
        WriteLog();

        // Clears SessionId and Llm on every row of Report, while the other report's row keeps s2.
        TimelineReportManager.UpdateLogEntrySessionId(Report, _p);

        var rows = ReadLog();
        Assert.Null(rows[0].SessionId);
        Assert.Null(rows[0].Llm);
        Assert.Equal("s2", rows[2].SessionId);
    }

    [Fact]
    public void MovedReport_IsFoundInItsNewFolder_AndKeepsItsHandlingFile()
    {
        TestEnv.WriteFile(Tl("ready/" + Report), "x");
        Json_TimelineHandling.Save(_p, Report, new TimelineHandlingEntity { Flag = "S" });
        Assert.Equal("ready", FolderOf(Report));

        // The folder change dialog moves only the .md file.
        Directory.CreateDirectory(Tl("abort"));
        // Only the .md file moves; the handling file is keyed by name, so it still matches.
        File.Move(Tl("ready/" + Report), Tl("abort/" + Report));

        Assert.Equal("abort", FolderOf(Report));
        Assert.True(Json_TimelineHandling.Exists(_p, Report));
        // With the same name in two folders, the first folder in the list wins.
        TestEnv.WriteFile(Tl("draft/" + Report), "x");
        // Draft comes before abort in the folder list, so draft wins.
        Assert.Equal("draft", FolderOf(Report));
    }

    [Fact]
    public void DeletingAReport_RemovesItAndItsHandlingFile_AndAMissingOneIsNoError()
    {
        TestEnv.WriteFile(Tl("draft/" + Report), "x");
        Json_TimelineHandling.Save(_p, Report, new TimelineHandlingEntity());

        TimelineReportManager.DeleteReportFile(Tl("draft/" + Report));
        Json_TimelineHandling.Delete(_p, Report);
        // Deleting both a second time, when they are already gone, must not throw.
        TimelineReportManager.DeleteReportFile(Tl("draft/" + Report));
        Json_TimelineHandling.Delete(_p, Report);

        Assert.False(File.Exists(Tl("draft/" + Report)));
        Assert.False(Json_TimelineHandling.Exists(_p, Report));
    }

    [Fact]
    public void DateRange_RunsFromTheOldestToTheNewestLogReadyOrDraftDate_ElseToday()
    {
        // With no dated files at all, the latest date falls back to today.
        Assert.Equal(DateTime.Today, TimelineDateNavigator.GetLatestLogDate(_p));

        // Only log names and ready or draft report names count. notes.log has no date, 261399 is
        // not a valid date, and done is not searched. So the ready report gives the earliest date
        // and the 260320 draft the latest.
        TestEnv.WriteFile(Tl("log/260305@PC1.log"), "[]");
        TestEnv.WriteFile(Tl("log/notes.log"), "[]");
        TestEnv.WriteFile(Tl("ready/260301_Taro_001_BUG.md"), "x");
        TestEnv.WriteFile(Tl("draft/260320_001_DOC.md"), "x");
        TestEnv.WriteFile(Tl("draft/261399_001_DOC.md"), "x");
        TestEnv.WriteFile(Tl("done/260401_001_DOC.md"), "x");

        Assert.Equal(new DateTime(2026, 3, 1), TimelineDateNavigator.GetEarliestLogDate(_p));
        Assert.Equal(new DateTime(2026, 3, 20), TimelineDateNavigator.GetLatestLogDate(_p));
    }
}
