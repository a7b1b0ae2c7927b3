/*
 * Maps a report file name to a JSON handling file in the project's timeline/handling folder, and
 * loads, saves, deletes, renames and checks for that file. Every path is built from the report
 * name without its extension, so Rename can keep the handling file paired with a renamed report.
 */
using JalvaTo.Entities;
using System.IO;

namespace JalvaTo.Data
{
    /// <summary>
    /// タイムラインハンドリングのファイル入出力
    /// レポートごとに {projectPath}/timeline/handling/{reportFileNameWithoutExt}.json に保存する。
    /// </summary>
    public static class Json_TimelineHandling
    {
        public const string HandlingFolderName = "handling";

        /// <summary>ターゲットプロジェクトの handling フォルダのパスを返す。</summary>
        public static string GetHandlingDir(string projectPath)
        {
            return Path.Combine(projectPath, "timeline", HandlingFolderName);
        }

        /// <summary>
        /// 指定レポートに対応するハンドリングファイルのパスを返す。
        /// reportFileName は ReportFileNames のエントリ（例: "prefix.txt"）。
        /// 拡張子を除いた名前の .json を返す（prefix.txt → prefix.json）。
        /// </summary>
        public static string GetHandlingPath(string projectPath, string reportFileName)
        {
            // Blank inputs give an empty string, which Delete, Rename and Exists treat as no file.
            if (string.IsNullOrWhiteSpace(projectPath) || string.IsNullOrWhiteSpace(reportFileName)) { return string.Empty; }
            // Only the last extension is removed: "a.b.txt" gives "a.b.json", while ".txt" leaves
            // an empty name and so an empty path.
            string baseName = Path.GetFileNameWithoutExtension(reportFileName);
            if (string.IsNullOrEmpty(baseName)) { return string.Empty; }
            return Path.Combine(GetHandlingDir(projectPath), baseName + ".json");
        }

        private static JsonRepository Repo(string projectPath, string reportFileName)
        {
            string baseName = Path.GetFileNameWithoutExtension(reportFileName);
            // No old file name is passed, so only the .json path is involved.
            return new JsonRepository(projectPath, $@"timeline/{HandlingFolderName}/{baseName}.json", null);
        }

        public static TimelineHandlingEntity Load(string projectPath, string reportFileName)
        {
            if (string.IsNullOrWhiteSpace(projectPath) || string.IsNullOrWhiteSpace(reportFileName))
            {
                // Blank input returns an empty entity without touching disk, and a null from the
                // repository is likewise replaced by an empty entity.
                return new TimelineHandlingEntity();
            }
            return Repo(projectPath, reportFileName).Load<TimelineHandlingEntity>() ?? new TimelineHandlingEntity();
        }

        public static void Save(string projectPath, string reportFileName, TimelineHandlingEntity data)
        {
            // Blank input silently saves nothing.
            if (string.IsNullOrWhiteSpace(projectPath) || string.IsNullOrWhiteSpace(reportFileName)) { return; }
            JsonRepository repo = Repo(projectPath, reportFileName);
            // The handling folder is created before writing, because a project may not have it
            // yet.
            repo.EnsureDirectoryExists();
            repo.Save(data);
        }

        /// <summary>指定レポートのハンドリングファイルを削除する（なければ何もしない）。</summary>
        public static void Delete(string projectPath, string reportFileName)
        {
            string path = GetHandlingPath(projectPath, reportFileName);
            if (!string.IsNullOrEmpty(path) && File.Exists(path)) { File.Delete(path); }
        }

        /// <summary>
        /// レポートファイル名の変更に追従し、対応するハンドリングファイル名もリネームする。
        /// 旧ハンドリングファイルが存在しない・新ハンドリングファイルが既に存在する場合は何もしない。
        /// </summary>
        public static bool Rename(string projectPath, string oldFileName, string newFileName)
        {
            if (string.IsNullOrWhiteSpace(oldFileName) || string.IsNullOrWhiteSpace(newFileName)) { return false; }
            // An unchanged name returns false before any file work, so File.Move is never asked to
            // move a file onto itself.
            if (oldFileName == newFileName) { return false; }
            string oldPath = GetHandlingPath(projectPath, oldFileName);
            string newPath = GetHandlingPath(projectPath, newFileName);
            if (string.IsNullOrEmpty(oldPath) || string.IsNullOrEmpty(newPath)) { return false; }
            // Refusing when the target already exists keeps another report's handling file from
            // being replaced; false tells the caller that nothing moved.
            if (!File.Exists(oldPath) || File.Exists(newPath)) { return false; }
            // handling フォルダがなければ作っておく
            string? dir = Path.GetDirectoryName(newPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) { Directory.CreateDirectory(dir); }
            // File.Move throws on failure, so true is returned only after the file is at its new
            // path.
            File.Move(oldPath, newPath);
            return true;
        }

        /// <summary>ハンドリングファイルが存在するかどうかを返す。</summary>
        public static bool Exists(string projectPath, string reportFileName)
        {
            string path = GetHandlingPath(projectPath, reportFileName);
            return !string.IsNullOrEmpty(path) && File.Exists(path);
        }
    }
}
