/*
 * Keeps per-report attachment folders under the project's timeline\attach directory, one subfolder
 * per report, named after the report file without its extension. GetAttachDir derives that
 * subfolder, and the per-report members (EnsureAttachDir, GetFiles, the count, AddFiles,
 * RenameForReport) all go through it, so its empty result is their shared signal that the project
 * path or report name is unusable. DeleteFile, OpenFile and GetUniqueFilePath work on whatever
 * path they are given. RenameForReport moves a report's folder and renames the files inside it
 * when the report itself is renamed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace JalvaTo.Models;

public static class TimelineAttachmentManager
{
    private const string AttachRootFolder = "attach";

    public static string GetAttachRootDir(string projectPath)
    {
        // A blank project path yields an empty string, which the Ensure methods take to mean that
        // no folder should be created.
        if (string.IsNullOrWhiteSpace(projectPath)) return string.Empty;
        return Path.Combine(projectPath, "timeline", AttachRootFolder);
    }

    public static string EnsureAttachRootDir(string projectPath)
    {
        var attachDir = GetAttachRootDir(projectPath);
        if (string.IsNullOrEmpty(attachDir)) return string.Empty;
        // CreateDirectory also creates missing parents and does nothing if the folder already
        // exists.
        Directory.CreateDirectory(attachDir);
        return attachDir;
    }

    public static string EnsureAttachDir(string projectPath, string reportFileName)
    {
        var attachDir = GetAttachDir(projectPath, reportFileName);
        if (string.IsNullOrEmpty(attachDir)) return string.Empty;
        Directory.CreateDirectory(attachDir);
        return attachDir;
    }

    public static string GetAttachDir(string projectPath, string reportFileName)
    {
        // Example: ("C:\proj", "report.md") gives "C:\proj\timeline\attach\report".
        if (string.IsNullOrWhiteSpace(projectPath) || string.IsNullOrWhiteSpace(reportFileName)) return string.Empty;
        var baseName = Path.GetFileNameWithoutExtension(reportFileName);
        // A name such as ".md" has an empty base name, so no folder is derived for it.
        if (string.IsNullOrEmpty(baseName)) return string.Empty;
        return Path.Combine(projectPath, "timeline", AttachRootFolder, baseName);
    }

    public static string[] GetFiles(string projectPath, string reportFileName)
    {
        var attachDir = GetAttachDir(projectPath, reportFileName);
        if (string.IsNullOrEmpty(attachDir) || !Directory.Exists(attachDir)) return Array.Empty<string>();
        // Files are sorted by name, ignoring case, so "A.txt" comes before "b.txt". A missing
        // folder gives an empty array rather than an exception.
        return Directory.GetFiles(attachDir).OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public static int GetAttachmentCount(string projectPath, string reportFileName)
    {
        // Only files directly in the folder are counted; subfolders are not.
        return GetFiles(projectPath, reportFileName).Length;
    }

    public static (int Added, int Skipped) AddFiles(string projectPath, string reportFileName, IEnumerable<string> sourcePaths)
    {
        var attachDir = GetAttachDir(projectPath, reportFileName);
        if (string.IsNullOrEmpty(attachDir)) return (0, 0);
        // The folder is created before copying, so a report's first attachment gets its folder
        // here.
        Directory.CreateDirectory(attachDir);
        int added = 0, skipped = 0;
        foreach (var src in sourcePaths)
        {
            // Missing or blank sources count as neither added nor skipped, so Added plus Skipped
            // can be less than the number of inputs.
            if (string.IsNullOrEmpty(src) || !File.Exists(src)) continue;
            // Only the file name is kept. If two sources share a name in different folders, the
            // first is copied and the second is skipped.
            var destPath = Path.Combine(attachDir, Path.GetFileName(src));
            if (File.Exists(destPath))
            {
                skipped++;
                continue;
            }
            // File.Copy is called without overwrite, and the existence check above keeps it from
            // meeting an existing target.
            File.Copy(src, destPath);
            added++;
        }
        return (added, skipped);
    }

    public static void DeleteFile(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return;
        File.Delete(filePath);
        var dir = Path.GetDirectoryName(filePath);
        // After the delete, the parent folder is removed if nothing is left in it, so a report's
        // attach folder disappears with its last file.
        if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
        {
            Directory.Delete(dir);
        }
    }

    public static void OpenFile(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return;
        // The file is opened with the shell's default association for its type.
        Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
    }

    public static bool RenameForReport(string projectPath, string oldReportFileName, string newReportFileName)
    {
        var oldAttachDir = GetAttachDir(projectPath, oldReportFileName);
        var newAttachDir = GetAttachDir(projectPath, newReportFileName);
        if (string.IsNullOrEmpty(oldAttachDir) || string.IsNullOrEmpty(newAttachDir)) return false;
        // The rename is refused when the target folder already exists, so two reports' attachments
        // are never merged.
        if (!Directory.Exists(oldAttachDir) || Directory.Exists(newAttachDir)) return false;

        var oldBaseName = Path.GetFileNameWithoutExtension(oldReportFileName);
        var newBaseName = Path.GetFileNameWithoutExtension(newReportFileName);
        if (string.IsNullOrEmpty(oldBaseName) || string.IsNullOrEmpty(newBaseName)) return false;

        try
        {
            // If the move fails, the method returns false before any file is renamed.
            Directory.Move(oldAttachDir, newAttachDir);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }

        string[] files;
        try
        {
            files = Directory.GetFiles(newAttachDir);
        }
        catch (IOException)
        {
            return true; // ディレクトリ自体はリネーム済み。ファイル名変更はスキップ。
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
        foreach (var oldFilePath in files)
        {
            var fileName = Path.GetFileName(oldFilePath);
            // The match is ordinal and case-sensitive, and Replace changes every occurrence.
            // Example: "report-report.png" with "report" renamed to "memo" becomes
            // "memo-memo.png".
            if (!fileName.Contains(oldBaseName, StringComparison.Ordinal)) continue;

            var replacedName = fileName.Replace(oldBaseName, newBaseName, StringComparison.Ordinal);
            if (replacedName == fileName) continue;

            var newFilePath = Path.Combine(newAttachDir, replacedName);
            // If the new name is already taken, that file keeps its old name.
            if (File.Exists(newFilePath)) continue;

            try
            {
                File.Move(oldFilePath, newFilePath);
            }
            catch (IOException)
            {
                // 1ファイルのリネーム失敗でも継続
            }
            catch (UnauthorizedAccessException)
            {
                // 1ファイルのリネーム失敗でも継続
            }
        }

        // True means the folder was moved, even if some files kept their old names.
        return true;
    }

    public static string GetUniqueFilePath(string dir, string fileName)
    {
        if (string.IsNullOrWhiteSpace(dir) || string.IsNullOrWhiteSpace(fileName)) return string.Empty;
        // GetFileName strips any directory part, so a name like "..\x.txt" still lands directly in
        // dir.
        var safeName = Path.GetFileName(fileName);
        if (string.IsNullOrEmpty(safeName)) return string.Empty;

        var destPath = Path.Combine(dir, safeName);
        if (!File.Exists(destPath)) return destPath;

        var nameWithoutExt = Path.GetFileNameWithoutExtension(safeName);
        var ext = Path.GetExtension(safeName);
        // Example: if "a.png" is taken, the method tries "a-01.png", "a-02.png" and so on up to
        // "a-999.png". The 00 format pads only to two digits.
        for (int counter = 1; counter < 1000; counter++)
        {
            var newName = $"{nameWithoutExt}-{counter:00}{ext}";
            var newPath = Path.Combine(dir, newName);
            if (!File.Exists(newPath)) return newPath;
        }
        // If all 999 numbered names are taken, the original, already existing path is returned.
        return destPath;
    }
}
