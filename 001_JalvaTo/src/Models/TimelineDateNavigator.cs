/*
 * Finds the earliest or latest date that has timeline files in a project by scanning its log,
 * ready and draft folders and reading a date from each file name. CollectDatesFromFolder does the
 * per-folder scan and GetAggregatedDate merges the three folders and applies Min or Max. The two
 * public shortcuts only choose which aggregator to pass.
 */
using System.IO;
using JalvaTo.Entities;

namespace JalvaTo.Models;

/// <summary>
/// タイムラインのログフォルダからログ存在日を走査し、舵取り機能のJUMP候補を提供する。
/// </summary>
public static class TimelineDateNavigator
{
    #region Public static methods...

    /// <summary>
    /// フォルダを走査して日付一覧を取得する。
    /// </summary>
    /// <param name="folderPath">走査対象のフォルダパス。</param>
    /// <param name="searchPattern">検索パターン。</param>
    /// <returns>発見された日付の一覧。</returns>
    public static List<DateTime> CollectDatesFromFolder(string folderPath, string searchPattern)
    {
        var result = new List<DateTime>();
        if (!Directory.Exists(folderPath))
        {
            return result;
        }

        // Only the top folder is searched. Files whose base name TimelineFileEntity.Parse rejects,
        // or that yield no date, are skipped, and duplicate dates stay in the list.
        foreach (var filePath in Directory.GetFiles(folderPath, searchPattern))
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            if (TimelineFileEntity.Parse(fileName)?.ToDateTime() is DateTime dt)
            {
                result.Add(dt);
            }
        }

        return result;
    }

    /// <summary>
    /// プロジェクトのタイムラインを走査し、集計関数を用いて集計日を取得する。
    /// </summary>
    /// <param name="projectPath">プロジェクトのパス。</param>
    /// <param name="aggregator">集計関数(Min または Max)。</param>
    /// <returns>集計された日付。</returns>
    public static DateTime GetAggregatedDate(string projectPath, Func<IEnumerable<DateTime>, DateTime> aggregator)
    {
        string timelinePath = Path.Combine(projectPath, "timeline");
        var allDates = new List<DateTime>();

        allDates.AddRange(CollectDatesFromFolder(Path.Combine(timelinePath, "log"), "*.log"));
        allDates.AddRange(CollectDatesFromFolder(Path.Combine(timelinePath, "ready"), "*.md"));
        allDates.AddRange(CollectDatesFromFolder(Path.Combine(timelinePath, "draft"), "*.md"));

        // With no dates at all, today is returned instead of calling the aggregator, since Min or
        // Max on an empty sequence throws. Example: dates on the 1st, 3rd and 5th give the 1st as
        // earliest and the 5th as latest.
        return allDates.Count > 0 ? aggregator(allDates) : DateTime.Today;
    }

    /// <summary>
    /// プロジェクトのタイムラインを走査し、最も古い日付を取得する。
    /// </summary>
    /// <param name="projectPath">プロジェクトのパス。</param>
    /// <returns>最も古い日付。</returns>
    public static DateTime GetEarliestLogDate(string projectPath)
    {
        return GetAggregatedDate(projectPath, dates => dates.Min());
    }

    /// <summary>
    /// プロジェクトのタイムラインを走査し、最も新しい日付を取得する。
    /// </summary>
    /// <param name="projectPath">プロジェクトのパス。</param>
    /// <returns>最も新しい日付。</returns>
    public static DateTime GetLatestLogDate(string projectPath)
    {
        return GetAggregatedDate(projectPath, dates => dates.Max());
    }

    #endregion
}
