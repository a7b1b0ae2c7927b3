/*
 * Performs file-level edits for timeline reports: finding which timeline subfolder holds a report,
 * deleting, renaming or moving the file, and rewriting the JSON log entries that reference it.
 * Each log update parses the report name with TimelineFileEntity and locates its log file through
 * ResolveLogFilePath. It then changes the matching entries and saves only when something changed.
 * A missing log folder, an unparseable name, a missing log file or a null deserialization result
 * makes a log update return silently. File operations and log updates are separate calls, so the
 * caller sequences them.
 */
using System.IO;
using JalvaTo.Entities;
using JalvaTo.Tools;

namespace JalvaTo.Models;

/// <summary>
/// 共通編集処理(削除・改名) の静的モジュール。
/// </summary>
public static class TimelineReportManager
{
    /// <summary>
    /// レポートファイル名から所属するフォルダを解決する。
    /// </summary>
    public static string ResolveReportFolder(string reportFileName, string projectPath, string[] timelineFolders)
    {
        // Folders are tried in the given order and the first one containing the file wins. The
        // folder name, not the full path, is returned, and "" when none matches.
        foreach (string folder in timelineFolders)
        {
            string fullPath = Path.Combine(projectPath, "timeline", folder);
            if (Directory.Exists(fullPath) && File.Exists(Path.Combine(fullPath, reportFileName)))
            {
                return folder;
            }
        }
        return "";
    }

    /// <summary>
    /// ログファイル内の参照ファイル名を新しい名前に書き換える。
    /// </summary>
    public static void UpdateLogEntryFileName(string oldFileName, string newFileName, string projectPath)
    {
        string logDir = Path.Combine(projectPath, "timeline", "log");
        if (!Directory.Exists(logDir))
        {
            return;
        }

        var tf = TimelineFileEntity.Parse(oldFileName);
        if (tf == null)
        {
            return;
        }
        // The log file is resolved from the old name, so entries are looked up in the log
        // belonging to the name before the rename.
        string logFile = TimelineFileEntity.ResolveLogFilePath(logDir, tf);
        if (!File.Exists(logFile))
        {
            return;
        }

        string raw = File.ReadAllText(logFile);
        var entries = JsonHelper.Deserialize<List<TimelineLogEntry>>(raw, logFile);
        if (entries == null)
        {
            return;
        }
        bool modified = false;
        foreach (var entry in entries)
        {
            // Matching uses exact, case-sensitive string equality on the stored file name.
            if (entry.ReportFileName == oldFileName)
            {
                entry.ReportFileName = newFileName;
                modified = true;
            }
        }

        if (modified)
        {
            JsonHelper.Save(logFile, entries);
        }
    }

    /// <summary>
    /// ログファイル内の参照ファイル名に紐づくセッションIDを削除する。
    /// </summary>
    public static void UpdateLogEntrySessionId(string reportFileName, string projectPath)
    {
        string logDir = Path.Combine(projectPath, "timeline", "log");
        if (!Directory.Exists(logDir))
        {
            return;
        }

        var tf = TimelineFileEntity.Parse(reportFileName);
        if (tf == null)
        {
            return;
        }
        string logFile = TimelineFileEntity.ResolveLogFilePath(logDir, tf);
        if (!File.Exists(logFile))
        {
            return;
        }

        string raw = File.ReadAllText(logFile);
        var entries = JsonHelper.Deserialize<List<TimelineLogEntry>>(raw, logFile);
        if (entries == null)
        {
            return;
        }
        bool modified = false;
        foreach (var entry in entries)
        {
            // Only entries with a session ID are touched, and SessionId and Llm are cleared
            // together; entries already lacking a session ID keep their Llm.
            if (entry.ReportFileName == reportFileName && !string.IsNullOrEmpty(entry.SessionId))
            {
                entry.SessionId = null;
                entry.Llm = null;
                modified = true;
            }
        }

        if (modified)
        {
            JsonHelper.Save(logFile, entries);
        }
    }

    /// <summary>
    /// ファイルを物理削除する。
    /// </summary>
    public static void DeleteReportFile(string filePath)
    {
        // A missing file is ignored rather than reported.
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }
    }

    /// <summary>
    /// ファイルを移動する。
    /// </summary>
    public static bool RenameReportFile(string sourcePath, string destPath)
    {
        if (!File.Exists(sourcePath))
        {
            return false;
        }
        // Unlike MoveReportFile, this makes no destination check; File.Move without an overwrite
        // flag throws IOException if destPath already exists.
        File.Move(sourcePath, destPath);
        return true;
    }

    /// <summary>
    /// ログファイル内の参照ファイル名と担当者を新しい名前・値に書き換える。
    /// </summary>
    public static void UpdateLogEntryAuthor(string oldFileName, string newFileName, string newAuthor, string projectPath)
    {
        string logDir = Path.Combine(projectPath, "timeline", "log");
        if (!Directory.Exists(logDir))
        {
            return;
        }

        var tf = TimelineFileEntity.Parse(oldFileName);
        if (tf == null)
        {
            return;
        }
        string logFile = TimelineFileEntity.ResolveLogFilePath(logDir, tf);
        if (!File.Exists(logFile))
        {
            return;
        }

        string raw = File.ReadAllText(logFile);
        var entries = JsonHelper.Deserialize<List<TimelineLogEntry>>(raw, logFile);
        if (entries == null)
        {
            return;
        }
        bool modified = false;
        foreach (var entry in entries)
        {
            // Entries under either the old or the new name match, so this works whether or not
            // UpdateLogEntryFileName has already renamed them; the log file is still resolved from
            // the old name.
            if (entry.ReportFileName == oldFileName || entry.ReportFileName == newFileName)
            {
                entry.Author = newAuthor;
                string originalNameInfo = string.Format(Messages.MSG_ORIGINAL_REPORT_NAME, oldFileName);
                // The original name is appended after " / " to existing remarks, so calling this
                // twice adds the note twice. Example: remarks "draft" become "draft / " followed
                // by the formatted message.
                entry.Remarks = string.IsNullOrEmpty(entry.Remarks) ? originalNameInfo : entry.Remarks + " / " + originalNameInfo;
                modified = true;
            }
        }

        if (modified)
        {
            JsonHelper.Save(logFile, entries);
        }
    }

    /// <summary>
    /// ログファイル内の参照ファイル名と機能IDを新しい名前・値に書き換える。
    /// </summary>
    public static void UpdateLogEntryFeatureId(string oldFileName, string newFileName, string newFeatureId, string projectPath)
    {
        string logDir = Path.Combine(projectPath, "timeline", "log");
        if (!Directory.Exists(logDir))
        {
            return;
        }

        var tf = TimelineFileEntity.Parse(oldFileName);
        if (tf == null)
        {
            return;
        }
        string logFile = TimelineFileEntity.ResolveLogFilePath(logDir, tf);
        if (!File.Exists(logFile))
        {
            return;
        }

        string raw = File.ReadAllText(logFile);
        var entries = JsonHelper.Deserialize<List<TimelineLogEntry>>(raw, logFile);
        if (entries == null)
        {
            return;
        }
        bool modified = false;
        foreach (var entry in entries)
        {
            // Uses the same matching and remark rule as the author update, but sets FeatureId
            // instead.
            if (entry.ReportFileName == oldFileName || entry.ReportFileName == newFileName)
            {
                entry.FeatureId = newFeatureId;
                string originalNameInfo = string.Format(Messages.MSG_ORIGINAL_REPORT_NAME, oldFileName);
                entry.Remarks = string.IsNullOrEmpty(entry.Remarks) ? originalNameInfo : entry.Remarks + " / " + originalNameInfo;
                modified = true;
            }
        }

        if (modified)
        {
            JsonHelper.Save(logFile, entries);
        }
    }

    /// <summary>
    /// ファイルを新しい保存先フォルダへ移動する。保存先に同名ファイルがあればスキップして false を返す。
    /// </summary>
    public static bool MoveReportFile(string sourcePath, string destDir, string fileName)
    {
        if (!File.Exists(sourcePath))
        {
            return false;
        }

        // The destination folder is created before the collision check, so it can remain even when
        // the move is skipped because a file with the same name exists.
        Directory.CreateDirectory(destDir);
        string destPath = Path.Combine(destDir, fileName);
        if (File.Exists(destPath))
        {
            return false;
        }

        File.Move(sourcePath, destPath);
        return true;
    }
}
