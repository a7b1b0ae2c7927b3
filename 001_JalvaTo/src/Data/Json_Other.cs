/*
 * Reads and writes the application's JSON settings files, stored either next to the executable or
 * under a given project folder. A small path-holding repository does this, handing parsing and
 * writing to JsonHelper. Every load first passes the current and older file names to
 * JsonHelper.EnsureMigrated when an older name is configured; saves skip that step, and
 * per-project writers create the target folder before saving. Agent settings get more handling:
 * entries come from the local AiAgents.jsonc, or from the Agents list of setting.jsonc when none
 * are found there. They are then normalized and topped up with commands that exist only in the
 * bundled defaults file. Saving agent settings that match those defaults removes the local file
 * instead of writing it.
 */
using JalvaTo.Entities;
using JalvaTo.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalvaTo.Data
{
    /// <summary>
    /// JSON ファイルの汎用リポジトリ基底クラス
    /// </summary>
    public class JsonRepository
    {
        /// <summary>
        /// Absolute target path, fixed at construction; every load and save in this class uses it.
        /// </summary>
        private readonly string _filePath;
        /// <summary>
        /// Stays null when no older name was given, which turns EnsureMigration into a no-op.
        /// </summary>
        private readonly string? _oldFilePath;

        public string FilePath { get { return _filePath; } }

        /// <summary>
        /// Resolves the name against AppContext.BaseDirectory, the executable's folder, and
        /// configures no older name.
        /// </summary>
        public JsonRepository(string fileName)
        {
            _filePath = Path.Combine(AppContext.BaseDirectory, fileName);
        }

        public JsonRepository(string fileName, string oldFileName)
        {
            _filePath = Path.Combine(AppContext.BaseDirectory, fileName);
            _oldFilePath = Path.Combine(AppContext.BaseDirectory, oldFileName);
        }

        /// <summary>プロジェクトフォルダ配下のファイルアクセスに使用</summary>
        public JsonRepository(string projectPath, string relativePath, string? oldRelativePath)
        {
            // relativePath may include subfolders such as harness/harness.jsonc; a rooted
            // relativePath would make Path.Combine discard projectPath entirely.
            _filePath = Path.Combine(projectPath, relativePath);
            if (oldRelativePath != null)
                _oldFilePath = Path.Combine(projectPath, oldRelativePath);
        }

        /// <summary>
        /// Called at the start of every load, so whatever the helper does with the older file has
        /// happened before the current file is read.
        /// </summary>
        public void EnsureMigration()
        {
            if (_oldFilePath != null)
                JsonHelper.EnsureMigrated(_filePath, _oldFilePath);
        }

        public List<T> LoadList<T>()
        {
            EnsureMigration();
            return JsonHelper.LoadList<T>(_filePath);
        }

        public T Load<T>() where T : new()
        {
            EnsureMigration();
            return JsonHelper.Load<T>(_filePath);
        }

        public Dictionary<string, TValue> LoadDictionary<TValue>()
        {
            EnsureMigration();
            return JsonHelper.Load<Dictionary<string, TValue>>(_filePath);
        }

        /// <summary>
        /// Unlike the loads, saving runs no migration and creates no folder, so callers writing
        /// under a project folder call EnsureDirectoryExists first.
        /// </summary>
        public void Save<T>(T data)
        {
            JsonHelper.Save(_filePath, data);
        }

        public void EnsureDirectoryExists()
        {
            // GetDirectoryName returns null for a root path, in which case nothing is created;
            // CreateDirectory also builds any missing parent folders.
            var dir = Path.GetDirectoryName(_filePath);
            if (dir != null && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }

        /// <summary>指定パスが EXE のインストールフォルダかどうか</summary>
        internal static bool IsInstallFolder(string projectPath)
        {
            try
            {
                var baseDir = AppContext.BaseDirectory;
                // Both paths are made absolute and stripped of trailing separators, then compared
                // ignoring case, so C:\Tools\App\ and c:\tools\app count as equal; any exception,
                // such as from an invalid path, yields false.
                return string.Equals(
                    Path.GetFullPath(projectPath).TrimEnd(Path.DirectorySeparatorChar),
                    Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }


    /// <summary>
    /// AiAgents.jsonc
    ///  [{}...]
    /// </summary>
    public static class Json_AiAgents
    {
        /// <summary>
        /// Built once for the class: AiAgents.jsonc beside the executable, with AiAgents.json as
        /// its older name.
        /// </summary>
        private static readonly JsonRepository Repo = new("AiAgents.jsonc", "AiAgents.json");
        /// <summary>
        /// Read directly from the executable's folder rather than through Repo, so it is never
        /// migrated or written by this class.
        /// </summary>
        private const string DefaultFileName = "AiAgents.default.jsonc";

        /// <summary>
        /// AiAgents設定を取得する。
        /// マージ規則: AiAgents.jsonc（HD）のエージェントがあればそれを優先し、AiAgents.default.jsonc（EXE側）の同 Command は AiAgents.jsonc に未登録のものだけ追加する。
        /// AiAgents.jsonc が未作成の場合は setting.jsonc から移行し、移行結果を AiAgents.jsonc に作成する。
        /// </summary>
        public static List<AgentSettingEntity> Load()
        {
            // Can throw InvalidOperationException when the local file exists but cannot be read or
            // parsed; Load does not catch it.
            var fromHd = LoadWithLegacyCommand();

            // An empty list means either no local file or a file holding an empty array; both
            // cases try migration from the settings file.
            if (fromHd.Count == 0)
            {
                // AiAgents.jsonc が未作成の場合のみ、setting.jsonc から移行する。
                var migrated = TryMigrateFromSetting();
                if (migrated.Count > 0)
                {
                    // Save may delete the local file instead of writing it when the migrated list
                    // equals the defaults, but the migrated list is still returned from this call.
                    Save(migrated);  // default との比較を経由して適切なファイルに保存
                    fromHd = migrated;
                }
            }

            // default は常に読み、HD の Command 構成と差分があれば追加する
            var fromDefault = LoadDefaults();

            // With no local entries the defaults are returned as loaded, including any whose
            // Command is blank.
            if (fromHd.Count == 0)
                return fromDefault;

            if (fromDefault.Count == 0)
                return fromHd;

            // The set ignores case and maps null local commands to empty strings, so a default
            // named Codex counts as present when the local list has codex.
            var knownCommands = new HashSet<string>(fromHd.Select(a => a.Command ?? string.Empty), StringComparer.OrdinalIgnoreCase);
            foreach (var item in fromDefault)
            {
                if (string.IsNullOrWhiteSpace(item.Command)) continue;
                // Trace: local [claude], defaults [Claude, gemini, blank] gives Claude rejected by
                // the set, gemini cloned and appended, blank skipped above, result [claude,
                // gemini]; local entries keep their order and come first, and a second default
                // gemini would be rejected because the first was added to the set.
                if (knownCommands.Add(item.Command))
                    fromHd.Add(Clone(item));
            }
            return fromHd;
        }

        /// <summary>
        /// EXE 側の AiAgents.default.jsonc（配布同梱の推奨既定）を読む。
        /// 存在しない・読めない場合は空リストを返し、HD 側だけで運用を続ける。
        /// </summary>
        private static List<AgentSettingEntity> LoadDefaults()
        {
            try
            {
                var path = Path.Combine(AppContext.BaseDirectory, DefaultFileName);
                if (!File.Exists(path)) return new List<AgentSettingEntity>();
                // A null deserialization result becomes an empty list; Impl fields are filled here
                // so defaults compare on the same footing as normalized local data in
                // IsSameAsDefaults.
                var defaults = JsonHelper.Deserialize<List<AgentSettingEntity>>(File.ReadAllText(path), path) ?? new List<AgentSettingEntity>();
                NormalizeImplFields(defaults);
                return defaults;
            }
            catch (Exception ex)
            {
                // Errors are logged without stopping, and the agent list then relies on local
                // entries alone.
                new Services.Common.ErrorService().LogNoStop(ex, "Json_AiAgents.LoadDefaults");
                return new List<AgentSettingEntity>();
            }
        }

        /// <summary>
        /// Builds a new entity from each listed property, so the returned list never holds the
        /// default object itself; a property not listed here is not carried over for default-only
        /// agents.
        /// </summary>
        private static AgentSettingEntity Clone(AgentSettingEntity src)
        {
            return new AgentSettingEntity
            {
                Command = src.Command,
                DisplayName = src.DisplayName,
                IsEnabled = src.IsEnabled,
                CommandOptions = src.CommandOptions,
                SupportsWorkFolder = src.SupportsWorkFolder,
                ProjectFolderArg = src.ProjectFolderArg,
                PromptArg = src.PromptArg,
                NonInteractivePromptArg = src.NonInteractivePromptArg,
                ModelSwitchArg = src.ModelSwitchArg,
                SessionRestoreArg = src.SessionRestoreArg,
                SessionExportArg = src.SessionExportArg,
                SessionDeleteArg = src.SessionDeleteArg,
                Remarks = src.Remarks,
                SessionExportImpl = src.SessionExportImpl,
                SessionDeleteImpl = src.SessionDeleteImpl,
            };
        }

        /// <summary>
        /// 読み込み：旧フォーマット（Id キー名・Remarks 未保存等）を吸収し Command を正とする。
        /// </summary>
        private static List<AgentSettingEntity> LoadWithLegacyCommand()
        {
            // Runs before the existence check below, so anything the migration does to the current
            // file is already visible to that check.
            Repo.EnsureMigration();

            var path = Repo.FilePath;
            if (!File.Exists(path))
                return new List<AgentSettingEntity>();

            try
            {
                // Older keys are rewritten on the raw JSON text before typed deserialization, then
                // empty Impl fields are inferred.
                var normalized = NormalizeLegacyCommand(File.ReadAllText(path));
                var list = JsonHelper.Deserialize<List<AgentSettingEntity>>(normalized, path) ?? new List<AgentSettingEntity>();
                NormalizeImplFields(list);
                return list;
            }
            catch (InvalidOperationException)
            {
                // InvalidOperationException passes through as it is; any other failure, including
                // a parse error from JsonNode.Parse, is rethrown as InvalidOperationException
                // carrying the path, with the original as inner exception.
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to load JSON file: {path}: {ex.Message}", ex);
            }
        }

        /// <summary>Id キー名から Command を補い Id キーを除去（旧データ移行用）</summary>
        private static string NormalizeLegacyCommand(string json)
        {
            var root = System.Text.Json.Nodes.JsonNode.Parse(json);
            // A root that is not an array, such as an object or a literal null, leaves the text
            // unchanged for typed deserialization to handle.
            if (root is not System.Text.Json.Nodes.JsonArray arr) return json;

            foreach (var node in arr)
            {
                if (node is not System.Text.Json.Nodes.JsonObject obj) continue;
                var command = obj["Command"]?.GetValue<string>();
                var legacyId = obj["Id"]?.GetValue<string>();
                // Example: {"Id":"codex"} becomes {"Command":"codex"}, while
                // {"Command":"claude","Id":"x"} keeps claude and only loses Id; array items that
                // are not objects are left alone.
                if (string.IsNullOrEmpty(command) && !string.IsNullOrEmpty(legacyId))
                    obj["Command"] = legacyId;
                obj.Remove("Id");
            }
            return root.ToJsonString();
        }

        // ==============================================================
        // 保存
        // ==============================================================
        /// <summary>
        /// AiAgents設定を保存する。
        /// HD の AiAgents.jsonc と EXE 側の AiAgents.default.jsonc が完全に同じ内容なら
        /// 重複防止で HD のファイルを削除し保存しない。差分があれば HD のみに書き込む（Default 側は触らない）。
        /// </summary>
        public static void Save(List<AgentSettingEntity> data)
        {
            // Because IsSameAsDefaults sorts both lists, the same entries in a different order
            // still count as identical, and the next Load then falls back to the defaults.
            if (IsSameAsDefaults(data))
            {
                // Deletion failures are logged rather than thrown, so Save returns normally even
                // if a file remains.
                DeleteIfExists(Repo.FilePath);
                // 旧 AiAgents.json も削除する
                DeleteIfExists(Path.Combine(AppContext.BaseDirectory, "AiAgents.json"));
                return;
            }

            Repo.Save(data);
        }

        // ==============================================================
        // AiAgents.jsonc の内容が同梱 AiAgents.default.jsonc と完全に同じ時は保存しない
        // ==============================================================
        private static bool IsSameAsDefaults(List<AgentSettingEntity> data)
        {
            var defaults = LoadDefaults();
            // Sorting by Command ignoring case, with null treated as empty, keeps order alone from
            // making the lists differ; JsonHelper.AreEqual makes the element comparison itself.
            var left = data.OrderBy(a => a.Command ?? string.Empty, StringComparer.OrdinalIgnoreCase).ToList();
            var right = defaults.OrderBy(a => a.Command ?? string.Empty, StringComparer.OrdinalIgnoreCase).ToList();
            return JsonHelper.AreEqual(left, right);
        }

        private static void DeleteIfExists(string path)
        {
            // A missing file is not an error; any failure is logged and swallowed.
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) { new Services.Common.ErrorService().LogNoStop(ex, "Json_AiAgents.DeleteIfExists"); }
        }

        // ==============================================================
        // setting.jsonc の "Agents" からの移行
        // ==============================================================
        private static List<AgentSettingEntity> TryMigrateFromSetting()
        {
            try
            {
                var appDir = AppContext.BaseDirectory;
                // setting.jsonc is checked before setting.json, and the first file with a
                // non-empty Agents list wins; the try wraps the whole loop, so an exception on the
                // first file ends the search and returns an empty list.
                foreach (var fileName in new[] { "setting.jsonc", "setting.json" })
                {
                    var settingPath = Path.Combine(appDir, fileName);
                    if (!File.Exists(settingPath))
                        continue;

                    var dto = JsonHelper.Load<SettingAgentsMigrationDto>(settingPath);
                    if (dto?.Agents != null && dto.Agents.Count > 0)
                        return dto.Agents.Select(ToEntity).ToList();
                }
            }
            catch (Exception ex)
            {
                new Services.Common.ErrorService().LogNoStop(ex, "Json_AiAgents.TryMigrateFromSetting");
            }
            return new List<AgentSettingEntity>();
        }

        private static AgentSettingEntity ToEntity(LegacyAgentDto dto)
        {
            // Command falls back to the older Id, then to empty; for example Id claude with an
            // empty Command gives Command claude. The string properties below turn null into
            // empty.
            var command = string.IsNullOrEmpty(dto.Command) ? dto.Id ?? string.Empty : dto.Command;
            var entity = new AgentSettingEntity
            {
                Command = command,
                DisplayName = dto.DisplayName ?? string.Empty,
                IsEnabled = dto.IsEnabled,
                CommandOptions = dto.CommandOptions ?? string.Empty,
                SupportsWorkFolder = dto.SupportsWorkFolder,
                ProjectFolderArg = dto.ProjectFolderArg ?? string.Empty,
                PromptArg = dto.PromptArg ?? string.Empty,
                NonInteractivePromptArg = dto.NonInteractivePromptArg ?? string.Empty,
                ModelSwitchArg = dto.ModelSwitchArg ?? string.Empty,
                SessionRestoreArg = dto.SessionRestoreArg ?? string.Empty,
                SessionExportArg = dto.SessionExportArg ?? string.Empty,
                SessionExportImpl = dto.SessionExportImpl ?? string.Empty,
                SessionDeleteArg = dto.SessionDeleteArg ?? string.Empty,
                SessionDeleteImpl = dto.SessionDeleteImpl ?? string.Empty,
                Remarks = dto.Remarks ?? string.Empty,
            };

            // Impl 空なら既定の組み込み扱いを算定
            NormalizeImplFields(new List<AgentSettingEntity> { entity });

            return entity;
        }

        /// <summary>旧データで Impl 空なら標準エージェントの Command/Arg から推定（保存・正規化向け）</summary>
        private static void NormalizeImplFields(List<AgentSettingEntity> list)
        {
            foreach (var e in list)
            {
                // Only empty Impl values are filled; existing values are never overwritten.
                if (string.IsNullOrEmpty(e.SessionExportImpl))
                    e.SessionExportImpl = InferImpl(e.Command, e.SessionExportArg);
                if (string.IsNullOrEmpty(e.SessionDeleteImpl))
                    e.SessionDeleteImpl = InferImpl(e.Command, e.SessionDeleteArg);
            }
        }

        private static string InferImpl(string command, string arg)
        {
            if (string.Equals(command, "claude", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "codex", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "copilot", StringComparison.OrdinalIgnoreCase))
                return "I";

            if (!string.IsNullOrWhiteSpace(arg))
                return "C";

            return "N";
        }

        private sealed class LegacyAgentDto
        {
            public string? Id { get; set; }
            public string? Command { get; set; }
            public string? DisplayName { get; set; }
            /// <summary>
            /// Initialized to true, so entries that omit these keys stay enabled unless the JSON
            /// sets them.
            /// </summary>
            public bool IsEnabled { get; set; } = true;
            public string? CommandOptions { get; set; }
            public bool SupportsWorkFolder { get; set; } = true;
            public string? ProjectFolderArg { get; set; }
            public string? PromptArg { get; set; }
            public string? NonInteractivePromptArg { get; set; }
            public string? ModelSwitchArg { get; set; }
            public string? SessionRestoreArg { get; set; }
            public string? SessionExportArg { get; set; }
            public string? SessionExportImpl { get; set; }
            public string? SessionDeleteArg { get; set; }
            public string? SessionDeleteImpl { get; set; }
            public string? Remarks { get; set; }
        }

        private sealed class SettingAgentsMigrationDto
        {
            /// <summary>
            /// Only the Agents key of the settings file is mapped here.
            /// </summary>
            public List<LegacyAgentDto> Agents { get; set; } = new();
        }
    }


    /// <summary>
    /// harness/harness.jsonc（プロジェクト単位で永続化）
    /// 指定した projectPath 配下の harness/harness.jsonc を読み書きする。
    /// </summary>
    public static class Json_Harness
    {
        /// <summary>
        /// A new repository on every call, so nothing is cached between projects; harness.json is
        /// paired as the older name.
        /// </summary>
        private static JsonRepository Repo(string projectPath)
            => new(projectPath, @"harness/harness.jsonc", @"harness/harness.json");

        public static List<HarnessEntity> Load(string projectPath)
        {
            var repo = Repo(projectPath);
            repo.EnsureMigration();
            return repo.LoadList<HarnessEntity>();
        }

        public static void Save(string projectPath, List<HarnessEntity> data)
        {
            var repo = Repo(projectPath);
            // Creates the harness folder first, because JsonRepository.Save does not.
            repo.EnsureDirectoryExists();
            repo.Save(data);
        }
    }

    /// <summary>
    /// harness/ADR.jsonc
    /// [{WBS.jsonc}]
    /// </summary>
    public static class Json_HarnessWBS
    {
        private const string FileName = @"harness/ADR.jsonc";
        private const string OldFileName = @"harness/ADR.json";

        public static List<HarnessWbsEntity> Load(string projectPath)
        {
            return Load(projectPath, FileName);
        }
        public static List<HarnessWbsEntity> Load(string projectPath, string fileName)
        {
            // An exact ordinal match decides this: only the default name is paired with its older
            // file, so any other name, including the same path written with backslashes, loads
            // without migration.
            var repo = fileName == FileName
                ? new JsonRepository(projectPath, FileName, OldFileName)
                : new JsonRepository(projectPath, fileName, null);  // プロジェクトごとのファイル名
            return repo.LoadList<HarnessWbsEntity>();
        }
        public static void Save(string projectPath, List<HarnessWbsEntity> data)
        {
            Save(projectPath, data, FileName);
        }

        public static void Save(string projectPath, List<HarnessWbsEntity> data, string fileName)
        {
            // Saving never pairs an older file name, even for the default file.
            var repo = new JsonRepository(projectPath, fileName, null);
            repo.EnsureDirectoryExists();
            repo.Save(data);
        }
    }

    /// <summary>
    /// ocl.jsonc（EXE と同ディレクトリ・EXE 永続、役割設定・役割⇔プロジェクト対応）
    /// [{OclConfigEntity}...]
    /// </summary>
    public static class Json_OclConfig
    {
        /// <summary>
        /// Fixed when the type initializes: ocl.jsonc beside the executable, with ocl.json as its
        /// older name.
        /// </summary>
        private static readonly JsonRepository Repo = new("ocl.jsonc", "ocl.json");

        public static List<OclConfigEntity> Load()
            => Repo.LoadList<OclConfigEntity>();

        public static void Save(List<OclConfigEntity> data)
            => Repo.Save(data);
    }

    /// <summary>
    /// setting.jsonc（ヘッダーボタン表示・色設定等）
    /// EXE と同ディレクトリに保存し、旧 setting.json があれば移行する。
    /// </summary>
    public static class Json_Setting
    {
        private static readonly JsonRepository Repo = new("setting.jsonc", "setting.json");

        public static SettingConfigEntity Load()
            => Repo.Load<SettingConfigEntity>() ?? new SettingConfigEntity();

        public static void Save(SettingConfigEntity data)
            => Repo.Save(data);
    }

    /// <summary>
    /// 新規プロジェクトの作成先フォルダ設定。
    /// EXE と同ディレクトリの projectfolder.jsonc を読み書きし、旧 projectfolder.json があれば移行する。
    /// </summary>
    public static class Json_ProjectFolder
    {
        private static readonly JsonRepository Repo = new JsonRepository("projectfolder.jsonc", "projectfolder.json");

        /// <summary>projectfolder.jsonc を読む</summary>
        public static List<ProjectFolderEntity> Load() => Repo.LoadList<ProjectFolderEntity>();

        public static void Save(List<ProjectFolderEntity> data)
            => Repo.Save<List<ProjectFolderEntity>>(data);

        // ---- Per-project folder ----

        /// <summary>プロジェクトの timeline/projectfolder.jsonc を読む。</summary>
        public static ProjectFolderEntity LoadForProject(string projectPath)
        {
            // Reads from the project's timeline folder, pairing projectfolder.json as the older
            // name; a null result becomes a new entity.
            var repo = new JsonRepository(projectPath, "timeline/projectfolder.jsonc", "timeline/projectfolder.json");
            return repo.Load<ProjectFolderEntity>() ?? new ProjectFolderEntity();
        }

        /// <summary>プロジェクトの timeline/projectfolder.jsonc を保存する。</summary>
        public static void SaveForProject(string projectPath, ProjectFolderEntity data)
        {
            var repo = new JsonRepository(projectPath, "timeline/projectfolder.jsonc", "timeline/projectfolder.json");
            // Creates the timeline folder before writing, since the save itself does not.
            repo.EnsureDirectoryExists();
            repo.Save(data);
        }
    }
}
