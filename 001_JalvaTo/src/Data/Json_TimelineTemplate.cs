/*
 * Reads and writes dictionaries of TimelineTemplate keyed by template name, stored in JSON files
 * under the project's timeline/Template folder. The main Template.jsonc is paired with the old
 * Template.json and goes through EnsureMigration before reading, while other Template*.jsonc files
 * are read on their own. LoadMerged combines all of them into one case-insensitive dictionary,
 * which GetKbn and GetTargetList use for single lookups.
 */
using JalvaTo.Entities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalvaTo.Data
{
    /// <summary>
    /// タイムラインテンプレート（Template_XXX.json）のファイル入出力
    /// </summary>
    public static class Json_TimelineTemplate
    {
        /// <summary>ファイル名がテンプレート「Template*.jsonc/json」かどうかを返す</summary>
        public static bool IsDataFile(string fileName) =>
            !string.IsNullOrEmpty(fileName) &&
            fileName.StartsWith("Template", StringComparison.OrdinalIgnoreCase) &&
            (fileName.EndsWith(".jsonc", StringComparison.OrdinalIgnoreCase) || fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase));
        private const string FileName = @"timeline/Template/Template.jsonc";

        /// <summary>旧形式（JSON）</summary>
        private const string OldFileName = @"timeline/Template/Template.json";

        public static Dictionary<string, TimelineTemplate> LoadAll(string projectPath) =>
            Load(projectPath, FileName);

        /// <summary>プロジェクトフォルダから指定ファイル名のテンプレートをロード（Template ディレクトリ内のファイル用）</summary>
        public static Dictionary<string, TimelineTemplate> Load(string projectPath, string fileName)
        {
            // Only the exact FileName string gets the old name and migration; the same path
            // spelled differently, for example with backslashes, is read as a plain file.
            JsonRepository repo = fileName == FileName
                ? new JsonRepository(projectPath, FileName, OldFileName)
                : new JsonRepository(projectPath, fileName, null);
            if (fileName == FileName) { repo.EnsureMigration(); }
            // A null result becomes an empty dictionary whose keys ignore case, matching the one
            // LoadMerged builds.
            return repo.LoadDictionary<TimelineTemplate>() ?? new Dictionary<string, TimelineTemplate>(StringComparer.OrdinalIgnoreCase);
        }

        public static void SaveAll(string projectPath, Dictionary<string, TimelineTemplate> data) =>
            Save(projectPath, data, FileName);

        /// <summary>プロジェクトフォルダに指定ファイル名でテンプレートを保存</summary>
        public static void Save(string projectPath, Dictionary<string, TimelineTemplate> data, string fileName)
        {
            // Writing uses fileName alone, with no old file name.
            JsonRepository repo = new JsonRepository(projectPath, fileName, null);
            repo.EnsureDirectoryExists();
            // キーでソートして保存
            var sorted = new Dictionary<string, TimelineTemplate>(data.Count, StringComparer.OrdinalIgnoreCase);
            // Keys are inserted in case-insensitive order; keys in data that differ only in case
            // collapse into one entry that keeps the first spelling and the later value.
            foreach (var kv in data.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)) { sorted[kv.Key] = kv.Value; }
            repo.Save(sorted);
        }

        /// <summary>指定プロジェクトのテンプレートから指定キーの Kbn を返す。見つからなければ空文字。</summary>
        public static string GetKbn(string projectPath, string templateName)
        {
            var dict = LoadMerged(projectPath);
            // Each lookup reloads and merges every template file; a name that is not found gives
            // an empty string.
            return dict.TryGetValue(templateName, out var t) ? t.Kbn : "";
        }

        /// <summary>指定プロジェクトのテンプレートから指定キーの TargetList を返す。見つからなければ空文字。</summary>
        public static string GetTargetList(string projectPath, string templateName)
        {
            var dict = LoadMerged(projectPath);
            // Uses the same merged, case-insensitive lookup as GetKbn.
            return dict.TryGetValue(templateName, out var t) ? t.TargetList : "";
        }

        /// <summary>指定プロジェクトの Template\Template*.jsonc をマージしてロードする（スキル選択ダイアログ用）</summary>
        public static Dictionary<string, TimelineTemplate> LoadMerged(string projectPath)
        {
            var merged = new Dictionary<string, TimelineTemplate>(StringComparer.OrdinalIgnoreCase);
            string templateDir = Path.Combine(projectPath, "timeline", "Template");
            if (!Directory.Exists(templateDir))
            {
                // Without the folder, only the main file is tried, through LoadAll and its
                // migration step.
                foreach (var kv in LoadAll(projectPath)) { merged[kv.Key] = kv.Value; }
                return merged;
            }

            // A legacy Template.json is migrated first, so the main file is among the *.jsonc listed.
            new JsonRepository(projectPath, FileName, OldFileName).EnsureMigration();
            // Only .jsonc files are merged, in file-name order; when several files define the same
            // name, ignoring case, the file read last supplies the value.
            foreach (string file in Directory.GetFiles(templateDir, "Template*.jsonc").OrderBy(Path.GetFileName))
            {
                string? fileName = Path.GetFileName(file);
                if (fileName is null) { continue; }
                // The relative path is rebuilt, so Template.jsonc equals FileName and again gets
                // its old-file pairing.
                foreach (var kv in Load(projectPath, $@"timeline/Template/{fileName}"))
                {
                    merged[kv.Key] = kv.Value;
                }
            }

            return merged;
        }
    }
}
