/*
 * Reads and writes a project's list of SkillExtInfoEntity records under its timeline folder, and
 * moves records from a repository-level legacy file into the projects they name. Load reads the
 * project file and, for the install folder, adds entries from the default file beside the
 * executable. It then stamps every entry with the project code found by matching the folder
 * against the DataService project list. Save writes the list, but in the install folder a list
 * equal to the defaults deletes the project files instead. MigrateToProjects is built on Load and
 * Save.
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
    /// SkillExtInfo データアクセス（プロジェクトごとに管理）
    /// jsonc 形式（編集用）も、元の JSON（リリース物など）も読み込める
    /// </summary>
    public static class Json_SkillExtInfo
    {
        private const string FileName = @"timeline/SkillExtInfo.jsonc";

        /// <summary>リポジトリ直下に置かれていた旧形式（プロジェクト対応前）</summary>
        private static readonly JsonRepository LegacyRepo = new JsonRepository("SkillExtInfo.jsonc", "SkillExtInfo.json");
        
        private const string OldFileName = @"timeline/SkillExtInfo.json";

        /// <summary>install 配下のみのデフォルト資産（timeline\SkillExtInfo.default.jsonc）</summary>
        private const string DefaultFileName = @"timeline/SkillExtInfo.default.jsonc";

        /// <summary>
        /// プロジェクトフォルダから SkillExtInfo を読み込む
        /// 探索順: timeline\SkillExtInfo.jsonc → timeline\SkillExtInfo.json
        /// </summary>
        public static List<SkillExtInfoEntity> Load(string projectPath)
        {
            // Resolved before loading; this is empty when no registered project resolves to this
            // folder.
            string projectCode = ResolveProjectCode(projectPath);
            List<SkillExtInfoEntity> loaded = Repository(projectPath).LoadList<SkillExtInfoEntity>();

            // install 配下のみ、未登録のデフォルトを補う
            if (JsonRepository.IsInstallFolder(projectPath))
            {
                // Defaults only fill gaps: a skill already in the project file keeps the project's
                // version of it.
                List<SkillExtInfoEntity> defaults = LoadDefaults();
                if (defaults.Count > 0)
                {
                    // Names are compared ignoring case, so a default "Foo" is skipped when the
                    // project has "foo"; a null name counts as the empty string.
                    var names = new HashSet<string>(
                        loaded.Select(e => e.SkillName ?? string.Empty),
                        StringComparer.OrdinalIgnoreCase);
                    foreach (SkillExtInfoEntity d in defaults)
                    {
                        // Defaults without a name are dropped, and Add returning false drops a
                        // name already seen, so each name appears once.
                        if (string.IsNullOrWhiteSpace(d.SkillName)) { continue; }
                        if (!names.Add(d.SkillName)) { continue; }
                        // A new entity receives the default's fields; its ProjectCode is left for
                        // the loop below to set.
                        loaded.Add(Clone(d));
                    }
                }
            }

            foreach (SkillExtInfoEntity e in loaded)
            {
                // This overwrites whatever ProjectCode the file held, so every returned entry
                // carries the code of the folder it was read from.
                e.ProjectCode = projectCode;
            }

            return loaded;
        }

        /// <summary>
        /// 指定プロジェクトフォルダ配下に SkillExtInfo を保存する（常に .jsonc）
        /// install 配下で内容がデフォルトと一致する場合はファイルを作らない・既存は削除する。
        /// </summary>
        public static void Save(string projectPath, List<SkillExtInfoEntity> data)
        {
            JsonRepository repo = Repository(projectPath);
            if (JsonRepository.IsInstallFolder(projectPath) && IsSameAsDefaults(data))
            {
                try
                {
                    // Both the current and the old file name are cleared, because the repository
                    // for this folder is given both names.
                    DeleteIfExists(repo.FilePath);
                    DeleteIfExists(Path.Combine(projectPath, OldFileName));
                    return;
                }
                catch (Exception ex)
                {
                    // A failed delete is logged, and the data is then written as usual, so the
                    // next Load does not return the old entries.
                    new ErrorService().LogNoStop(ex, "Json_SkillExtInfo.Save");
                }
            }

            // The directory is created first, because timeline may not exist yet in a new project
            // folder.
            repo.EnsureDirectoryExists();
            repo.Save(data);
        }

        private static bool IsSameAsDefaults(List<SkillExtInfoEntity> data)
        {
            List<SkillExtInfoEntity> defaults = LoadDefaults();
            // Both sides are sorted by skill name ignoring case, so order does not matter: [B, A]
            // and [A, B] both become [A, B] before comparison.
            var sortedData = data.OrderBy(e => e.SkillName ?? string.Empty, StringComparer.OrdinalIgnoreCase).ToList();
            var sortedDefaults = defaults.OrderBy(e => e.SkillName ?? string.Empty, StringComparer.OrdinalIgnoreCase).ToList();
            return JsonHelper.AreEqual(sortedData, sortedDefaults);
        }

        /// <summary>
        /// 旧：リポジトリ直下の SkillExtInfo.jsonc / SkillExtInfo.json を
        ///     PROJECT の Folder テーブルの各 ProjectCode のプロジェクトへ移行する
        /// </summary>
        public static void MigrateToProjects(List<ProjectFolder> projects)
        {
            // Reads the legacy file at the repository root; an empty result means nothing is
            // migrated and nothing is deleted.
            List<SkillExtInfoEntity> all = LegacyRepo.LoadList<SkillExtInfoEntity>();
            if (all.Count == 0) { return; }

            int moved = 0;
            // Projects without a code or a path are skipped, and entries meant for them stay
            // counted as not moved.
            foreach (ProjectFolder project in projects.Where(p => !string.IsNullOrWhiteSpace(p.ProjectCode) && !string.IsNullOrWhiteSpace(p.Path)))
            {
                string projectPath = ResolveProjectPath(project.Path);
                // Legacy entries are assigned to a project by ProjectCode, ignoring case.
                List<SkillExtInfoEntity> mine = all.Where(e => string.Equals(e.ProjectCode, project.ProjectCode, StringComparison.OrdinalIgnoreCase)).ToList();
                if (mine.Count == 0) { continue; }

                // The target is loaded first so its existing entries are kept; in the install
                // folder, this list also includes merged defaults.
                List<SkillExtInfoEntity> current = Load(projectPath);
                foreach (SkillExtInfoEntity entry in mine)
                {
                    // A legacy entry replaces any entry with the same project code and skill name,
                    // both compared ignoring case.
                    current.RemoveAll(e => string.Equals(e.ProjectCode, entry.ProjectCode, StringComparison.OrdinalIgnoreCase)
                                          && string.Equals(e.SkillName, entry.SkillName, StringComparison.OrdinalIgnoreCase));
                    current.Add(entry);
                    moved++;
                }
                // Save is used, so the install-folder default check also applies to migrated data.
                Save(projectPath, current);
            }

            // 全件移動できたら旧ファイル（リポジトリ直下）を削除し、起動フォルダ直下の旧ファイルも掃除する
            if (moved == all.Count)
            {
                // Legacy files stay whenever some entry found no project; for example, 5 entries
                // with 4 moved leaves both files in place.
                DeleteIfExists(LegacyRepo.FilePath);
                DeleteIfExists(Path.Combine(AppContext.BaseDirectory, "SkillExtInfo.json"));
            }
        }

        private static JsonRepository Repository(string projectPath) =>
            new JsonRepository(projectPath, FileName, OldFileName);

        private static List<SkillExtInfoEntity> LoadDefaults()
        {
            try
            {
                string path = Path.Combine(AppContext.BaseDirectory, DefaultFileName);
                // A missing default file yields an empty list, which Load treats as nothing to
                // add.
                if (!File.Exists(path)) { return new(); }
                string json = File.ReadAllText(path);
                return JsonHelper.Deserialize<List<SkillExtInfoEntity>>(json, path) ?? new();
            }
            catch (Exception ex)
            {
                // Read and parse errors are logged without stopping and also give an empty list.
                new ErrorService().LogNoStop(ex, "Json_SkillExtInfo.LoadDefaults");
                return new();
            }
        }

        private static SkillExtInfoEntity Clone(SkillExtInfoEntity src)
        {
            return new SkillExtInfoEntity
            {
                SkillName = src.SkillName,
                Description = src.Description,
                IsCommand = src.IsCommand,
                IsCommon = src.IsCommon,
                ReferenceProjectCode = src.ReferenceProjectCode,
                Remarks = src.Remarks,
                DependencySkills = src.DependencySkills,
                ExtraRules = src.ExtraRules,
            };
        }

        private static void DeleteIfExists(string path)
        {
            if (File.Exists(path)) { File.Delete(path); }
        }

        private static string ResolveProjectPath(string path)
        {
            // Relative project paths are taken from the executable's folder; for example,
            // "projects/a" becomes a full path under the base directory.
            if (!Path.IsPathRooted(path)) { return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, path)); }
            return path;
        }

        private static string ResolveProjectCode(string projectPath)
        {
            // Path.GetFullPath completes a relative projectPath from the current directory. The
            // project list is reread from DataService on each call, and the first project whose
            // resolved full path matches, ignoring case, supplies the code.
            string fullPath = Path.GetFullPath(projectPath);
            List<ProjectFolder> projects = new DataService().Load();
            return projects.FirstOrDefault(p => string.Equals(Path.GetFullPath(p.ResolvedPath), fullPath, StringComparison.OrdinalIgnoreCase))?.ProjectCode ?? string.Empty;
        }
    }
}
