/*
 * Shared WPF helpers for timeline report files. They let the user pick a report with a file dialog
 * that starts in timeline\done, open a report with its default application, or resolve a report
 * name to a full path. OpenReportFile and FindReportFile search the same places in the same order:
 * each folder of Kbns.TimelineFolders under timeline, then the project folder itself. A change to
 * one search should be made in the other as well.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using JalvaTo.Constants;
using JalvaTo.Entities;
using JalvaTo.Services.Common;
using JalvaTo.Tools;

namespace JalvaTo.Services.Common;

/// <summary>
/// Timeline の共通ファイル操作を担当する。
/// </summary>
public static class TimelineFileService
{
    /// <summary>
    /// 報告書ファイルを選択する（done フォルダを起点とする共通処理）。
    /// </summary>
    public static void BrowseReportFile(IReportFileEntity entity, string projectFolderPath)
    {
        string doneDir = Path.Combine(projectFolderPath, "timeline", "done");
        // If the done folder is missing, a warning is shown and the entity is left unchanged.
        if (!Directory.Exists(doneDir))
        {
            MessageBox.Show(string.Format(Messages.MSG_FILE_NOT_FOUND, doneDir),
                Captions.Default.LBL0006,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var dialog = new OpenFileDialog
        {
            InitialDirectory = doneDir,
            Filter = "Markdown files (*.md)|*.md|All files (*.*)|*.*",
            CheckFileExists = true
        };

        if (dialog.ShowDialog() == true)
        {
            // Only the file name is stored, not its folder. Later lookups find the file through
            // the folder search below, so a file picked from anywhere else is found only if one
            // with that name sits in those folders or in the project folder; a cancelled dialog
            // leaves ReportFile unchanged.
            entity.ReportFile = Path.GetFileName(dialog.FileName);
        }
    }

    /// <summary>
    /// 報告書ファイルを既定の関連付けで開く。
    /// </summary>
    public static void OpenReportFile(string fileName, string projectFolderPath)
    {
        if (string.IsNullOrEmpty(fileName))
        {
            MessageBox.Show(Messages.MSG_SELECT_REPORT,
                Captions.Default.LBL0002,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Folders are tried in Kbns.TimelineFolders order, missing ones are skipped, and the first
        // folder that contains the file wins.
        foreach (var dir in Kbns.TimelineFolders)
        {
            string timelineDir = Path.Combine(projectFolderPath, "timeline", dir);
            if (!Directory.Exists(timelineDir)) continue;

            string filePath = Path.Combine(timelineDir, fileName);
            if (!File.Exists(filePath)) continue;

            Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
            return;
        }

        // As a last resort, the project folder itself is checked.
        string anyDirPath = Path.Combine(projectFolderPath, fileName);
        if (File.Exists(anyDirPath))
        {
            Process.Start(new ProcessStartInfo(anyDirPath) { UseShellExecute = true });
        }
        else
        {
            MessageBox.Show(string.Format(Messages.MSG_FILE_NOT_FOUND, fileName),
                Captions.Default.LBL0006,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// 指定した報告書ファイルのフルパスを返す。
    /// </summary>
    public static string? FindReportFile(string fileName, string projectFolderPath)
    {
        foreach (var dir in Kbns.TimelineFolders)
        {
            string timelineDir = Path.Combine(projectFolderPath, "timeline", dir);
            if (!Directory.Exists(timelineDir)) continue;
            string filePath = Path.Combine(timelineDir, fileName);
            if (File.Exists(filePath)) return filePath;
        }

        string anyDirPath = Path.Combine(projectFolderPath, fileName);
        // No message is shown here; the caller receives null and decides how to react.
        return File.Exists(anyDirPath) ? anyDirPath : null;
    }
}
