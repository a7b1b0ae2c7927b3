/*
 * Reads and writes a project's VersionDetailEntity list, keyed by skill name and version, in
 * timeline/SkillVersionDetail.jsonc, and moves entries from a repository-level legacy file into
 * projects. Load stamps every entry with the project code found by matching the folder against the
 * DataService list. For the install folder, Save skips writing when the list equals the default
 * file beside the executable. LoadForUpdate first copies that default file into a project that has
 * no file yet. MigrateToProjects is built on LoadForUpdate and Save.
 */
using JalvaTo.Entities;
using JalvaTo.Models.Common;
using JalvaTo.Services.Common;
using JalvaTo.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalvaTo.Data
{
    /// <summary>
    /// バージョンアップ文言（スキル名×バージョン）データアクセス
    /// プロジェクトごとに管理する（timeline\SkillVersionDetail.jsonc）。
    /// </summary>
    public static class Json_VersionDetail
    {
        private const string FileName = @"timeline/SkillVersionDetail.jsonc";

        /// <summary>リポジトリ直下に置かれていた旧形式（プロジェクト対応前）</summary>
        private static readonly JsonRepository LegacyRepo = new JsonRepository("SkillVersionDetail.jsonc", "VersionDetail.json");
        
        private const string OldFileName = @"timeline/SkillVersionDetail.json";

        /// <summary>
        /// プロジェクトフォルダの VersionDetail ファイルのパスを返す
        /// </summary>
        public static string GetFilePath(string projectPath)
        {
            // Comes from the same repository that Load and Save use.
            return Repository(projectPath).FilePath;
        }

        public static List<VersionDetailEntity> Load(string projectPath)
        {
            // This is empty when no registered project resolves to this folder.
            string projectCode = ResolveProjectCode(projectPath);
            var entities = Repository(projectPath).LoadList<VersionDetailEntity>();
            foreach (var e in entities)
            {
                // This overwrites the stored code, so every entry carries the code of the folder
                // it came from.
                e.ProjectCode = projectCode;
            }

            return entities;
        }

        /// <summary>
        /// 指定プロジェクトフォルダ配下に VersionDetail を保存する（常に .jsonc）。
        /// install 配下で内容がデフォルトと一致する場合はファイルを作らない。
        /// </summary>
        public static void Save(string projectPath, List<VersionDetailEntity> entities)
        {
            JsonRepository repo = Repository(projectPath);
            // Only the install folder is compared with the defaults; every other project is
            // written each time.
            if (JsonRepository.IsInstallFolder(projectPath))
            {
                List<VersionDetailEntity>? defaults = TryLoadDefaults();
                // A missing or unreadable default file gives null, and then the list is written.
                // An equal list returns without writing and leaves any existing project file as it
                // is.
                if (defaults != null && IsSameAsDefaults(entities, defaults)) { return; }
            }

            repo.EnsureDirectoryExists();
            repo.Save(entities);
        }

        private static bool IsSameAsDefaults(List<VersionDetailEntity> entities, List<VersionDetailEntity> defaults)
        {
            // Entries are sorted by skill name, then version, both ignoring case, so [(A,2),(A,1)]
            // and [(A,1),(A,2)] compare the same.
            var sortedEntities = entities.OrderBy(e => e.SkillName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.Version ?? string.Empty, StringComparer.OrdinalIgnoreCase).ToList();
            var sortedDefaults = defaults.OrderBy(e => e.SkillName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.Version ?? string.Empty, StringComparer.OrdinalIgnoreCase).ToList();
            return JsonHelper.AreEqual(sortedEntities, sortedDefaults);
        }

        private static List<VersionDetailEntity>? TryLoadDefaults()
        {
            try
            {
                string path = Path.Combine(AppContext.BaseDirectory, "timeline", "SkillVersionDetail.default.jsonc");
                // Null rather than an empty list marks missing defaults, so Save does not treat an
                // empty entity list as equal to absent defaults.
                if (!File.Exists(path)) { return null; }
                return JsonHelper.LoadList<VersionDetailEntity>(path);
            }
            catch (Exception ex)
            {
                // Read errors are logged and treated like a missing file.
                new ErrorService().LogNoStop(ex, "Json_VersionDetail.TryLoadDefaults");
                return null;
            }
        }

        /// <summary>
        /// update 用のロード: プロジェクトにFILEがなければデフォルトをコピーしてから読み込む
        /// </summary>
        public static List<VersionDetailEntity> LoadForUpdate(string projectPath)
        {
            // Seeding runs before Load, so a project with no file starts from the defaults rather
            // than from an empty list.
            EnsureSeededFromDefault(projectPath);
            return Load(projectPath);
        }

        private static void EnsureSeededFromDefault(string projectPath)
        {
            try
            {
                JsonRepository repo = Repository(projectPath);
                // An existing file under either name stops seeding, and File.Copy without
                // overwrite would not replace one anyway.
                if (File.Exists(repo.FilePath) || File.Exists(Path.Combine(projectPath, OldFileName))) { return; }
                // Only the install folder is seeded.
                if (!JsonRepository.IsInstallFolder(projectPath)) { return; }
                string defaultSrc = Path.Combine(AppContext.BaseDirectory, "timeline", "SkillVersionDetail.default.jsonc");
                if (!File.Exists(defaultSrc)) { return; }
                File.Copy(defaultSrc, repo.FilePath);
            }
            catch (Exception ex)
            {
                // Failures are logged rather than thrown, so LoadForUpdate still goes on to Load.
                new ErrorService().LogNoStop(ex, "Json_VersionDetail.EnsureSeededFromDefault");
            }
        }

        /// <summary>
        /// 旧：リポジトリ直下の SkillVersionDetail.jsonc / VersionDetail.json を
        /// PROJECT の Folder テーブルの各 ProjectCode のプロジェクトへ移行する
        /// </summary>
        public static void MigrateToProjects(List<ProjectFolder> projects)
        {
            // An empty legacy list means nothing is migrated or deleted.
            List<VersionDetailEntity> all = LegacyRepo.LoadList<VersionDetailEntity>();
            if (all.Count == 0) { return; }

            int moved = 0;
            foreach (ProjectFolder project in projects.Where(p => !string.IsNullOrWhiteSpace(p.ProjectCode) && !string.IsNullOrWhiteSpace(p.Path)))
            {
                // Relative paths are taken from the executable's folder.
                string projectPath = ResolveProjectPath(project.Path);
                List<VersionDetailEntity> mine = all.Where(e => string.Equals(e.ProjectCode, project.ProjectCode, StringComparison.OrdinalIgnoreCase)).ToList();
                if (mine.Count == 0) { continue; }

                // LoadForUpdate seeds an install folder from the defaults first, so migrated
                // entries are added on top of them.
                List<VersionDetailEntity> current = LoadForUpdate(projectPath);
                foreach (VersionDetailEntity entry in mine)
                {
                    // An entry with the same project code, skill name and version, all compared
                    // ignoring case, is replaced by the legacy one.
                    current.RemoveAll(e => string.Equals(e.ProjectCode, entry.ProjectCode, StringComparison.OrdinalIgnoreCase)
                                          && string.Equals(e.SkillName, entry.SkillName, StringComparison.OrdinalIgnoreCase)
                                          && string.Equals(e.Version, entry.Version, StringComparison.OrdinalIgnoreCase));
                    current.Add(entry);
                    moved++;
                }
                // Save's default check still applies, so an install-folder list equal to the
                // defaults is not written.
                Save(projectPath, current);
            }

            // 全件移動できたら旧ファイル（リポジトリ直下・起動フォルダ直下）を削除する
            if (moved == all.Count)
            {
                // Files are deleted only when every legacy entry found a project; for example, 10
                // entries with 9 moved keeps both files.
                DeleteIfExists(LegacyRepo.FilePath);
                DeleteIfExists(Path.Combine(AppContext.BaseDirectory, "VersionDetail.json"));
            }
        }

        private static JsonRepository Repository(string projectPath) =>
            new JsonRepository(projectPath, FileName, OldFileName);

        private static void DeleteIfExists(string path)
        {
            if (File.Exists(path)) { File.Delete(path); }
        }

        private static string ResolveProjectPath(string path)
        {
            // For example, "proj/a" becomes a full path under the base directory.
            if (!Path.IsPathRooted(path)) { return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, path)); }
            return path;
        }

        private static string ResolveProjectCode(string projectPath)
        {
            // Path.GetFullPath completes a relative projectPath from the current directory. The
            // first project whose resolved full path matches, ignoring case, supplies the code,
            // and no match gives an empty code.
            string fullPath = Path.GetFullPath(projectPath);
            List<ProjectFolder> projects = new DataService().Load();
            return projects.FirstOrDefault(p => string.Equals(Path.GetFullPath(p.ResolvedPath), fullPath, StringComparison.OrdinalIgnoreCase))?.ProjectCode ?? string.Empty;
        }
    }
}
