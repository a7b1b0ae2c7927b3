/*
 * Lists, edits and imports agent skills stored as folders under <project>/.opencode/skills, each
 * holding a SKILL.md whose YAML front matter may carry a description line. Project folders come
 * from DataService. Per-project JSON metadata (Json_SkillExtInfo) is keyed by
 * "ProjectCode|SkillName" and overrides what SKILL.md says. Versions come from Json_VersionDetail.
 * LoadAll merges these three sources into grid rows for common projects. SaveDescription writes
 * the description back into SKILL.md and then upserts the JSON row. ImportSkillToProject copies a
 * skill folder between registered projects and records metadata and a version entry for the copy.
 */
using System.IO;
using System.Text.Json;

using JalvaTo.Entities;
using JalvaTo.Models.Common;
using JalvaTo.Tools;
using JalvaTo.Data;

namespace JalvaTo.Services.Common;

public class CommonSkillService
{
    /// <summary>
    /// Only LoadAll and ImportSkillToProject use this instance, and they reload the folder list on
    /// each call; ResolvePathFromCode builds its own DataService.
    /// </summary>
    private readonly DataService _dataService = new DataService();

    /// <summary>
    /// 共有ディレクトリからスキル一覧を取得する
    /// 共有プロジェクトのスキルのみ表示。非共有プロジェクトのスキルはプロジェクト内スキル画面で管理する。
    /// </summary>
    public List<SkillExtInfoEntity> LoadAll()
    {
        var list = new List<SkillExtInfoEntity>();
        // Only projects flagged IsCommon contribute; skills of other projects are not read here.
        var folders = this._dataService.Load()
            .Where(f => f.IsCommon)
            .ToList();

        foreach (var folder in folders)
        {
            var skillsDir = Path.Combine(folder.ResolvedPath, ".opencode", "skills");
            if (!Directory.Exists(skillsDir))
                continue;

            // スキル本体の読み込み（SKILL.md）
            var skillPaths = Directory.GetFiles(skillsDir, "SKILL.md", SearchOption.AllDirectories);
            // The search is recursive, and the skill name is the SKILL.md's immediate parent
            // folder, so skills/a/b/SKILL.md yields the skill "b".
            foreach (var skillPath in skillPaths)
            {
                var content = File.ReadAllText(skillPath);
                // The parent directory of a file found under skillsDir always exists, hence the
                // null-forgiving operator.
                var dirName = Path.GetFileName(Path.GetDirectoryName(skillPath))!;
                // An empty "description:" value comes back as "", not null, so the folder-name
                // fallback below applies only when the line or front matter is absent.
                var description = ParseDescription(content);
                // Version: Json_VersionDetail から最新版（多段階降順の1番目）
                var maxVer = GetLatestVersion(folder.ResolvedPath, folder.ProjectCode, dirName);
                // Version is the empty string when Json_VersionDetail has no row for this project
                // and skill.
                list.Add(new SkillExtInfoEntity
                {
                    ProjectCode = folder.ProjectCode,
                    SkillName = dirName,
                    Description = description ?? dirName,
                    OriginalDescription = description ?? dirName,
                    Version = maxVer
                });
            }

            // メタ情報の上書き（JSON）
            var metaMap = LoadAllMap(folder.ResolvedPath);
            // Only rows of the folder just scanned are matched; the map's key comparer ignores
            // case, so "ABC|x" finds a JSON row stored as "abc|X".
            foreach (var item in list.Where(i => string.Equals(i.ProjectCode, folder.ProjectCode, StringComparison.OrdinalIgnoreCase)))
            {
                var key = $"{item.ProjectCode}|{item.SkillName}";
                if (!metaMap.TryGetValue(key, out var meta))
                    continue;

                // Description takes the JSON value, while OriginalDescription keeps the SKILL.md
                // text, so both stay available on the row.
                item.Description = meta.Description;
                item.ReferenceProjectCode = meta.ReferenceProjectCode;
                item.Remarks = meta.Remarks;
                item.IsCommon = meta.IsCommon;
                item.DependencySkills = meta.DependencySkills;
                item.IsCommand = meta.IsCommand;
            }

        }
        // グリッド行番号を補完する
        for (int i = 0; i < list.Count; i++)
        {
            // RowNo is 1-based and follows folder order, then file enumeration order.
            list[i].RowNo = i + 1;
        }
        return list;
    }

    /// <summary>
    /// 特定プロジェクトのスキルメタ情報を読み込む
    /// </summary>
    public List<SkillExtInfoEntity> LoadByProject(string projectPath, string projectCode)
    {
        // Reads the project's whole JSON file and keeps only rows whose ProjectCode equals
        // projectCode ignoring case.
        var metas = Json_SkillExtInfo.Load(projectPath);
        return metas.Where(i => string.Equals(i.ProjectCode, projectCode, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// メタ情報を一括保存（削除を含む）
    /// </summary>
    public void SaveMeta(string projectPath, List<SkillExtInfoEntity> metaList)
    {
        // The whole list goes to Json_SkillExtInfo.Save in one call; SaveSingleToJson instead
        // loads the file and merges a single row.
        Json_SkillExtInfo.Save(projectPath, metaList);
    }

    /// <summary>
    /// SKILL.md の説明を更新して保存する
    /// </summary>
    public void SaveDescription(SkillExtInfoEntity entity)
    {
        // A null entity returns without touching disk.
        if (entity == null)
            return;

        // An unknown project code gives null, and then neither SKILL.md nor the JSON is written.
        var projectPath = ResolvePathFromCode(entity.ProjectCode);
        if (projectPath != null)
        {
            var skillPath = Path.Combine(projectPath, ".opencode", "skills", entity.SkillName, "SKILL.md");
            // A missing SKILL.md skips only the file rewrite; the JSON row is still saved below.
            if (File.Exists(skillPath))
            {
                var content = File.ReadAllText(skillPath);
                var updated = UpdateDescription(content, entity.Description);
                File.WriteAllText(skillPath, updated);
            }
        }

        if (projectPath != null)
        {
            SaveSingleToJson(projectPath, entity);
        }
    }

    /// <summary>
    /// Duplicate keys keep the last row read; keys compare case-insensitively.
    /// </summary>
    private static Dictionary<string, SkillExtInfoEntity> LoadAllMap(string projectPath)
    {
        var list = Json_SkillExtInfo.Load(projectPath);
        var map = new Dictionary<string, SkillExtInfoEntity>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in list)
        {
            var key = $"{item.ProjectCode}|{item.SkillName}";
            map[key] = item;
        }
        return map;
    }

    private static void SaveSingleToJson(string projectPath, SkillExtInfoEntity entity)
    {
        var metaList = Json_SkillExtInfo.Load(projectPath);
        // This lookup uses case-sensitive ==, unlike the case-insensitive comparisons elsewhere in
        // this class.
        var existing = metaList.FirstOrDefault(i => i.ProjectCode == entity.ProjectCode && i.SkillName == entity.SkillName);
        if (existing != null)
        {
            existing.Description = entity.Description;
            existing.ReferenceProjectCode = entity.ReferenceProjectCode;
            existing.Remarks = entity.Remarks;
            existing.IsCommand = entity.IsCommand;
            existing.IsCommon = entity.IsCommon;
            existing.DependencySkills = entity.DependencySkills;
        }
        else
        {
            // Only the two key fields and six metadata fields are stored; Version, RowNo and
            // OriginalDescription are not.
            metaList.Add(new SkillExtInfoEntity
            {
                ProjectCode = entity.ProjectCode,
                SkillName = entity.SkillName,
                Description = entity.Description,
                ReferenceProjectCode = entity.ReferenceProjectCode,
                Remarks = entity.Remarks,
                IsCommand = entity.IsCommand,
                IsCommon = entity.IsCommon,
                DependencySkills = entity.DependencySkills
            });
        }
        // Load, modify, save of the whole file; other rows are written back as loaded.
        Json_SkillExtInfo.Save(projectPath, metaList);
    }

    /// <summary>
    /// スキルメタ情報を追加または更新する（他コンポーネントからの呼び出し用公開メソッド）
    /// </summary>
    public void AddOrUpdate(string projectPath, SkillExtInfoEntity entity)
    {
        // Public entry to the same load-merge-save path that SaveDescription uses.
        SaveSingleToJson(projectPath, entity);
    }

    /// <summary>
    /// 参照先プロジェクトのスキルをインポート先プロジェクトにコピーし、メタ情報を設定する。
    /// フォルダコピー後、Json_VersionDetail からバージョンの概要・リリースステータスを参照して
    /// インポート先プロジェクトにのみバージョンエントリを作成する。
    /// 対象ディレクトリに既存フォルダがあった場合は confirmOverwrite コールバックで上書き確認し、
    /// 同意された場合のみインポートを実行する。
    /// </summary>
    public bool ImportSkillToProject(
        string targetProjectPath,
        SkillExtInfoEntity source,
        Func<string, string, bool>? confirmOverwrite = null)
    {
        // 参照先プロジェクトのフォルダパスを取得
        var folders = this._dataService.Load();
        // Source folder is found by project code, ignoring case.
        var sourcePath = folders
            .FirstOrDefault(f => string.Equals(f.ProjectCode, source.ProjectCode, StringComparison.OrdinalIgnoreCase))
            ?.ResolvedPath;

        // インポート先プロジェクトのコードを取得
        var targetProjectCode = folders
            .FirstOrDefault(f => string.Equals(Path.GetFullPath(f.ResolvedPath), Path.GetFullPath(targetProjectPath), StringComparison.OrdinalIgnoreCase))
            ?.ProjectCode;

        // The target project code is found by comparing full paths ignoring case, so
        // targetProjectPath must be a folder registered in DataService; otherwise nothing is
        // copied.
        if (sourcePath == null || targetProjectCode == null)
            return false;

        // コピー対象が存在するかどうか確認
        var sourceDir = Path.Combine(sourcePath, ".opencode", "skills", source.SkillName);
        // Built from targetProjectPath as passed, not from the registered ResolvedPath.
        var targetDir = Path.Combine(targetProjectPath, ".opencode", "skills", source.SkillName);

        // Returns before anything on disk changes when the source skill folder is missing.
        if (!Directory.Exists(sourceDir))
            return false;

        // 対象ディレクトリに既存のフォルダがある場合は上書き確認し、確認できなければ中止する
        if (Directory.Exists(targetDir))
        {
            // With no callback, an existing target folder always aborts the import; the callback
            // receives the skill name and the target path.
            if (confirmOverwrite == null || !confirmOverwrite(source.SkillName, targetProjectPath))
                return false;

            // The old folder is removed first so files that exist only in the previous copy do not
            // survive next to the new ones.
            DeleteDirectoryWithRetry(targetDir);
        }

        // フォルダをコピー
        CopyDirectory(sourceDir, targetDir);

        // インポート先プロジェクトのメタ情報を作成
        AddOrUpdate(targetProjectPath, new SkillExtInfoEntity
        {
            ProjectCode = targetProjectCode,
            SkillName = source.SkillName,
            Description = source.Description,
            IsCommand = false,
            IsCommon = false,
            ReferenceProjectCode = source.ProjectCode,
            Remarks = "",
            DependencySkills = source.DependencySkills
        });

        // Json_VersionDetail からバージョン所報を取得して、インポート先プロジェクトにバージョンエントリを作成する
        if (!string.IsNullOrEmpty(source.Version))
        {
            // source.Version is the latest version as filled by LoadAll; an empty version skips
            // the version entry entirely.
            SaveImportedVersionDetail(targetProjectPath, targetProjectCode, source, sourcePath);
        }

        // Reaching here means the copy and the metadata write both completed without throwing.
        return true;
    }

    /// <summary>
    /// ファイルロック等で IOException が発生しても数回リトライしながらディレクトリを削除する
    /// </summary>
    private static void DeleteDirectoryWithRetry(string directoryPath)
    {
        // Up to 5 attempts with 200 ms pauses, at most 800 ms of waiting. The when filter lets the
        // fifth IOException propagate, and other exception types are not retried.
        const int maxAttempts = 5;
        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            try
            {
                Directory.Delete(directoryPath, recursive: true);
                return;
            }
            catch (IOException) when (attempt < maxAttempts - 1)
            {
                // ファイルロックが解除されるまで数百ミリ秒待機してからリトライ
                System.Threading.Thread.Sleep(200);
            }
        }
    }

    /// <summary>
    /// インポート先プロジェクトにバージョン詳細エントリを作成する。
    /// 概要・リリースステータスは参照元プロジェクトの Json_VersionDetail から取得する。
    /// </summary>
    private static void SaveImportedVersionDetail(
        string targetProjectPath,
        string targetProjectCode,
        SkillExtInfoEntity source,
        string sourcePath)
    {
        // Null when the source has no row for this project, skill and version; the defaults below
        // then apply.
        var sourceDetail = Json_VersionDetail.Load(sourcePath)
            .FirstOrDefault(d =>
                string.Equals(d.ProjectCode, source.ProjectCode, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(d.SkillName, source.SkillName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(d.Version, source.Version, StringComparison.OrdinalIgnoreCase));

        var targetVersions = Json_VersionDetail.LoadForUpdate(targetProjectPath);
        // A version the target already records (a re-import) keeps its entry; no second one is added.
        if (targetVersions.Any(d =>
                string.Equals(d.ProjectCode, targetProjectCode, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(d.SkillName, source.SkillName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(d.Version, source.Version, StringComparison.OrdinalIgnoreCase)))
            return;
        // The entry is stamped with today's date in yyyy/MM/dd form. ReleaseStatus falls back to
        // caption LBL0240. Summary is caption LBL0815 followed by the source summary in
        // parentheses, or "()" when there is none.
        targetVersions.Add(new VersionDetailEntity
        {
            ProjectCode = targetProjectCode,
            SkillName = source.SkillName,
            Version = source.Version,
            RevisionDate = DateTime.Today.ToString("yyyy/MM/dd"),
            ReleaseStatus = sourceDetail?.ReleaseStatus ?? Captions.Default.LBL0240,
            Summary = Captions.Default.LBL0815 + "(" + (sourceDetail?.Summary ?? string.Empty) + ")",
            Remarks = "",
            DetailLogs = [],
            RevisionDetails = []
        });
        // Saves the whole list, the loaded rows plus the new entry.
        Json_VersionDetail.Save(targetProjectPath, targetVersions);
    }

    /// <summary>
    /// ディレクトリを再帰的にコピーする
    /// </summary>
    private static void CopyDirectory(string source, string target)
    {
        // CreateDirectory does nothing when the folder already exists, so copying into an existing
        // tree merges into it.
        Directory.CreateDirectory(target);

        // ファイルコピー
        foreach (var file in Directory.GetFiles(source))
        {
            var destFile = Path.Combine(target, Path.GetFileName(file));
            // Files of the same name in the target are overwritten.
            File.Copy(file, destFile, overwrite: true);
        }

        // サブディレクトリを再帰コピー
        foreach (var dir in Directory.GetDirectories(source))
        {
            var destDir = Path.Combine(target, Path.GetFileName(dir));
            // Recursion is depth-first, one call per subfolder.
            CopyDirectory(dir, destDir);
        }
    }

    /// <summary>
    /// 指定プロジェクト・スキルの最新バージョン番号を Json_VersionDetail から取得する（降順の1番目）
    /// </summary>
    public static string GetLatestVersion(string projectPath, string projectCode, string skillName)
    {
        // Linear scan: the first matching row seeds latest, and later rows replace it only when
        // VersionHelper.IsNewerThan reports them newer. Returns "" when no row matches.
        var versions = Json_VersionDetail.Load(projectPath);
        var latest = string.Empty;
        foreach (var v in versions)
        {
            if (string.Equals(v.ProjectCode, projectCode, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(v.SkillName, skillName, StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrEmpty(latest) || VersionHelper.IsNewerThan(v.Version, latest))
                    latest = v.Version;
            }
        }

        return latest;
    }

    /// <summary>
    /// Json_VersionDetail.json を参照し、スキルごとの最新バージョンを構築する。
    /// projectCodeFilter が指定された場合、そのプロジェクトのスキルのみ対象。
    /// </summary>
    public static Dictionary<string, string> BuildMaxVersionLookup(string projectPath, string? projectCodeFilter = null)
    {
        // Results are keyed by SkillName alone, case-insensitively. Without a filter, skills of
        // the same name in different projects collapse into one entry holding the newest version.
        // A null or empty filter means no filtering.
        var versions = Json_VersionDetail.Load(projectPath);
        var lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var v in versions)
        {
            if (!string.IsNullOrEmpty(projectCodeFilter) &&
                !string.Equals(v.ProjectCode, projectCodeFilter, StringComparison.OrdinalIgnoreCase))
                continue;

            // The first row seen for a skill sets its value; later rows replace it only when
            // newer.
            if (!lookup.TryGetValue(v.SkillName, out var existingVersion) ||
                VersionHelper.IsNewerThan(v.Version, existingVersion))
            {
                lookup[v.SkillName] = v.Version;
            }
        }

        return lookup;
    }

    private static string? ResolvePathFromCode(string projectCode)
    {
        // Creates a fresh DataService per call and takes the first folder whose code matches,
        // ignoring case.
        return new DataService().Load()
            .FirstOrDefault(f => string.Equals(f.ProjectCode, projectCode, StringComparison.OrdinalIgnoreCase))?.ResolvedPath;
    }

    /// <summary>
    /// SKILL.md の YAML フロントマターから description の値を取得する
    /// </summary>
    private static string? ParseDescription(string content)
    {
        // Splitting on "\r" and "\n" separately turns each CRLF into an extra empty line. That is
        // harmless here, since empty lines neither equal "---" nor start with "description:".
        var lines = content.Split(["\r", "\n"], StringSplitOptions.None);

        // 1行目は "---" でなければならない
        if (lines.Length < 2 || lines[0].Trim() != "---")
            return null;

        // 次の "---" まで走査してフロントマターを特定
        var frontMatterEnd = -1;
        // The closing delimiter is the first later line that trims to "---".
        for (var i = 1; i < lines.Length; i++)
        {
            if (lines[i].Trim() == "---")
            {
                frontMatterEnd = i;
                break;
            }
        }

        // Unclosed front matter is treated as having no description.
        if (frontMatterEnd == -1)
            return null;

        // フロントマター内から description: を探す
        for (var i = 1; i < frontMatterEnd; i++)
        {
            // Lines are trimmed on both sides, so indented keys and trailing spaces still match.
            var trimmed = lines[i].Trim();
            if (trimmed.StartsWith("description:", StringComparison.OrdinalIgnoreCase))
            {
                // Returns the raw rest of the line: "description: Builds docs" gives "Builds
                // docs". Quotes are kept, and a folded value such as "description: >" gives ">".
                return trimmed.Substring("description:".Length).Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// SKILL.md のフロントマター内の description 行を置き換える
    /// </summary>
    private static string UpdateDescription(string content, string newDescription)
    {
        // "\r\n" is listed first so a CRLF counts as one break. The rejoin below uses
        // Environment.NewLine, so the whole file is rewritten with that ending.
        var lines = content.Split(["\r\n", "\r", "\n"], StringSplitOptions.None);

        // 1行目は "---" でなければならない
        if (lines.Length < 2 || lines[0].Trim() != "---")
        {
            // フロントマターがない場合は先頭に追加
            return $"---\ndescription: {newDescription}\n---\n{content}";
        }

        // 次の "---" まで走査してフロントマターを特定
        var frontMatterEnd = -1;
        // Same delimiter search as ParseDescription, on the CRLF-aware split.
        for (var i = 1; i < lines.Length; i++)
        {
            if (lines[i].Trim() == "---")
            {
                frontMatterEnd = i;
                break;
            }
        }

        // With an opening but no closing "---", the content is returned unchanged, so the file
        // keeps its old text.
        if (frontMatterEnd == -1)
        {
            return content;
        }

        var replaced = false;
        for (var i = 1; i < frontMatterEnd; i++)
        {
            // Only the first matching line inside the front matter is replaced.
            var trimmed = lines[i].TrimStart();
            if (trimmed.StartsWith("description:", StringComparison.OrdinalIgnoreCase))
            {
                // The whole line is rewritten, dropping its indentation; newDescription is
                // inserted as-is, without YAML quoting.
                lines[i] = "description: " + newDescription;
                replaced = true;
                break;
            }
        }

        if (!replaced)
        {
            // description: がなければフロントマター内に追加
            var newLines = new List<string>(lines);
            // Inserting at frontMatterEnd places the new line just before the closing "---".
            newLines.Insert(frontMatterEnd, $"description: {newDescription}");
            return string.Join(Environment.NewLine, newLines);
        }

        // Unchanged lines are rejoined with Environment.NewLine.
        return string.Join(Environment.NewLine, lines);
    }
}
