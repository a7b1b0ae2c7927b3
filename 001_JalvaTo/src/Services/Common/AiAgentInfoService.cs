/*
 * Locates agent executables on PATH and reports where each agent keeps its data and how much disk
 * that data uses. Every executable lookup goes through GetExePathCore, which runs where.exe and
 * returns the first reported path or an empty string. Callers therefore test for an empty result
 * rather than catch errors. Folder paths for the "opencode" agent follow XDG environment
 * variables, with Windows folders as the fallback, while the other agents use fixed folders under
 * the user profile. Every size method sums bytes, divides by 1024 × 1024, rounds once to one
 * decimal place away from zero, and counts a missing file or folder as zero.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using JalvaTo.Data;

namespace JalvaTo.Services.Common
{
    /// <summary>
    /// AI エージェントの情報を管理するサービス。
    /// 起動対象を opencode 固定とし、実行パス解決・データパス・サイズ計算を担います。
    /// </summary>
    public class AiAgentInfoService
    {
        #region 定数
        /// <summary>
        /// AgentId, AgentDisplayName, GetExePath and the opencode folder and size methods use this
        /// id. Each of the other constants feeds only its own Get...ExePath method.
        /// </summary>
        private const string TargetAgentId = "opencode";
        private const string ClaudeAgentId = "claude";
        private const string CodexAgentId = "codex";
        private const string CopilotAgentId = "copilot";
        private const string AgyAgentId = "agy";
        #endregion

        #region プロパティ
        /// <summary>
        /// Fixed to "opencode", whatever DefaultAgent holds or whichever agents are installed.
        /// </summary>
        public string AgentId => TargetAgentId;

        public string AgentDisplayName
        {
            // Reloads the agents file on every read and matches Command with case-sensitive
            // ordinal equality, unlike the case-insensitive lookup in ClaudeCodeLauncher. An entry
            // saved as "OpenCode" is therefore not found, and the id itself is shown. A missing
            // entry or an empty DisplayName also yields "opencode".
            get
            {
                var agents = Json_AiAgents.Load();
                var agent = agents.FirstOrDefault(a => a.Command == TargetAgentId);
                if (!string.IsNullOrEmpty(agent?.DisplayName))
                    return agent.DisplayName;
                return TargetAgentId;
            }
        }
        #endregion

        /// <summary>
        /// opencode の実行パスを取得する。
        /// 見つからない場合は空文字列を返す。
        /// </summary>
        public string GetExePath()
        {
            return GetExePathCore(GetCommandName());
        }

        /// <summary>
        /// Claude Code の実行パスを取得する。
        /// </summary>
        public string GetClaudeExePath()
        {
            return GetExePathCore(GetCommandName(ClaudeAgentId));
        }

        /// <summary>
        /// codex の実行パスを取得する。
        /// </summary>
        public string GetCodexExePath()
        {
            return GetExePathCore(GetCommandName(CodexAgentId));
        }

        /// <summary>
        /// GitHub Copilot CLI の実行パスを取得する。
        /// </summary>
        public string GetCopilotExePath()
        {
            return GetExePathCore(GetCommandName(CopilotAgentId));
        }

        /// <summary>
        /// Antigravity CLI の実行パスを取得する。
        /// </summary>
        public string GetAgyExePath()
        {
            return GetExePathCore(GetCommandName(AgyAgentId));
        }

        /// <summary>
        /// 指定コマンドが PATH 上で解決できるか（インストールされているか）を判定する。
        /// </summary>
        public static bool IsInstalled(string command)
        {
            // Null, empty and whitespace-only commands return false without starting a process.
            // Any other command is trimmed first, so " codex " is looked up as "codex".
            if (string.IsNullOrWhiteSpace(command)) return false;
            return !string.IsNullOrEmpty(GetExePathCore(command.Trim()));
        }

        /// <summary>
        /// インストール確認を行うエージェントコマンドの優先順。
        /// opencode → claude → codex → copilot → agy の順（一覧表示順と揃える）。
        /// </summary>
        public static readonly string[] DisplayOrder = new[] { "opencode", "claude", "codex", "copilot", "agy" };

        /// <summary>
        /// DefaultAgent 未設定時に使う、インストール済みの先頭エージェントを返す。
        /// 見つからない場合は空文字列（呼び出し側で "opencode" にフォールバック）。
        /// </summary>
        public static string ResolveFirstInstalled()
        {
            // The first hit wins, so the array order decides the default. With "claude" and
            // "codex" installed but not "opencode", the result is "claude".
            foreach (var command in DisplayOrder)
            {
                if (IsInstalled(command)) return command;
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns an empty string on every failure path: the process cannot start, where.exe exits
        /// non-zero as it does when nothing matches, or any exception is thrown.
        /// </summary>
        private static string GetExePathCore(string command)
        {
            try
            {
                var psi = new ProcessStartInfo("where.exe", command)
                {
                    UseShellExecute        = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError  = true,
                    CreateNoWindow         = true,
                };
                using var proc = Process.Start(psi);
                if (proc == null) return string.Empty;
                // Output is read to the end before WaitForExit, so the child cannot stall on a
                // full stdout pipe while this thread waits for it to exit.
                var output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                if (proc.ExitCode != 0) return string.Empty;
                // where.exe prints one match per line with CRLF endings, and splitting on '\n'
                // then trimming removes the trailing '\r'. When a command resolves to several
                // files, such as C:\a\tool.cmd and C:\b\tool.exe, only the first line,
                // C:\a\tool.cmd, is returned.
                return output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                             .Select(l => l.Trim())
                             .FirstOrDefault(l => l.Length > 0) ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// opencode のデータフォルダを取得する。
        /// XDG_DATA_HOME が設定されていればその下、未設定なら
        /// %USERPROFILE%\.local\share\opencode を優先して返す（CLI が実際に使うパス）。
        /// </summary>
        public static string GetDataFolderPath()
        {
            // Three steps, and the first match wins. A non-empty XDG_DATA_HOME is used without
            // checking that the folder exists, so D:\data gives D:\data\opencode. Next comes the
            // profile's .local\share\opencode, but only if it exists. Last is
            // LocalApplicationData\opencode, returned whether or not it exists.
            var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (!string.IsNullOrEmpty(xdg))
                return Path.Combine(xdg, TargetAgentId);

            // CLI が実際に使うパス（Linux/macOS 互換パスを優先）
            var xdgDefault = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".local", "share", TargetAgentId);
            if (Directory.Exists(xdgDefault))
                return xdgDefault;

            // フォールバック: Windows ネイティブパス
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                TargetAgentId);
        }

        /// <summary>
        /// opencode の設定フォルダを取得する。
        /// XDG_CONFIG_HOME が設定されていればその下、未設定なら
        /// %USERPROFILE%\.config\opencode を優先して返す。
        /// </summary>
        public static string GetConfigFolderPath()
        {
            // Same order as GetDataFolderPath. XDG_CONFIG_HOME is used unchecked, then the
            // profile's .config\opencode only if present. The final fallback is ApplicationData,
            // not LocalApplicationData.
            var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            if (!string.IsNullOrEmpty(xdg))
                return Path.Combine(xdg, TargetAgentId);

            var xdgDefault = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".config", TargetAgentId);
            if (Directory.Exists(xdgDefault))
                return xdgDefault;

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                TargetAgentId);
        }

        /// <summary>
        /// opencode.db のサイズを MB 単位で返す（小数点以下1桁、四捨五入）。
        /// ファイルが存在しない場合は 0.0 を返す。
        /// </summary>
        public static double GetDbSizeMb()
        {
            var folder = GetDataFolderPath();
            // WAL 有効時は .db に加えて .db-wal / .db-shm もディスクを使うため合算する
            var suffixes = new[] { "", "-wal", "-shm" };
            long total = 0;
            foreach (var suffix in suffixes)
            {
                var f = new FileInfo(Path.Combine(folder, "opencode.db" + suffix));
                if (f.Exists) total += f.Length;
            }
            // Example: a total of 1,200,000 bytes is 1.144 MB and rounds to 1.1.
            return Math.Round(total / (1024.0 * 1024.0), 1, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// log フォルダ配下に保存されている *.log のサイズ合計を MB 単位で返す（小数点以下1桁、四捨五入）。
        /// フォルダが存在しない場合は 0.0 を返す。
        /// </summary>
        public static double GetLogSizeMb()
        {
            var dataFolder = GetDataFolderPath();
            var logFolder  = Path.Combine(dataFolder, "log");
            if (!Directory.Exists(logFolder)) return 0.0;
            // Only files matching *.log count, searched through all subfolders. Other files in the
            // log folder are ignored.
            var totalBytes = Directory.EnumerateFiles(logFolder, "*.log", SearchOption.AllDirectories)
                .Sum(f => new FileInfo(f).Length);
            return Math.Round(totalBytes / (1024.0 * 1024.0), 1, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// 起動対象のコマンド名を返す。
        /// </summary>
        private string GetCommandName()
        {
            return GetCommandName(TargetAgentId);
        }

        /// <summary>
        /// Returns the id unchanged, so the executable searched for is the agent id itself.
        /// </summary>
        private string GetCommandName(string agentId)
        {
            return agentId;
        }

        #region Claude Code 関連
        /// <summary>
        /// Claude Code の設定/データフォルダ（~/.claude）を返す。
        /// </summary>
        public static string GetClaudeDataFolderPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".claude");
        }

        /// <summary>
        /// Claude Code のセッション閲覧対象フォルダ（~/.claude）を返す（生データ）。
        /// </summary>
        public static string GetClaudeConfigFolderPath()
        {
            return GetClaudeDataFolderPath();
        }

        /// <summary>
        /// Claude Code のセッション記録本体フォルダ（~/.claude/projects）のサイズ（MB、四捨五入）。
        /// </summary>
        public static double GetClaudeProjectsSizeMb()
        {
            var folder = Path.Combine(GetClaudeDataFolderPath(), "projects");
            return GetFolderSizeMb(folder);
        }

        /// <summary>
        /// Claude Code のセッション参照管理フォルダ（~/.claude/sessions）と履歴のサイズ（MB、四捨五入）。
        /// </summary>
        public static double GetClaudeSessionsSizeMb()
        {
            var dataFolder = GetClaudeDataFolderPath();
            // The whole sessions tree and the single history.jsonl file are added together before
            // rounding, so the parts are never rounded separately. A missing sessions folder
            // contributes zero while the history file is still counted.
            long bytes = SumFolderBytes(Path.Combine(dataFolder, "sessions"));
            // 履歴ファイル（単一ファイル）
            var history = new FileInfo(Path.Combine(dataFolder, "history.jsonl"));
            if (history.Exists) bytes += history.Length;
            return Math.Round(bytes / (1024.0 * 1024.0), 1, MidpointRounding.AwayFromZero);
        }
        #endregion

        #region Codex 関連
        /// <summary>
        /// Codex のデータ/設定フォルダ（~/.codex）を返す。
        /// </summary>
        public static string GetCodexDataFolderPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".codex");
        }

        /// <summary>
        /// Returns the same folder as GetCodexDataFolderPath. The Claude, Copilot and agy Config
        /// methods likewise return their data folder.
        /// </summary>
        public static string GetCodexConfigFolderPath()
        {
            return GetCodexDataFolderPath();
        }

        public static double GetCodexSessionsSizeMb()
        {
            var sessions = Path.Combine(GetCodexDataFolderPath(), "sessions");
            return GetFolderSizeMb(sessions);
        }

        public static double GetCodexLogSizeMb()
        {
            var log = Path.Combine(GetCodexDataFolderPath(), "log");
            return GetFolderSizeMb(log);
        }
        #endregion

        #region Copilot CLI 関連
        /// <summary>
        /// Copilot CLI のデータ/設定フォルダ（~/.copilot）を返す。
        /// </summary>
        public static string GetCopilotDataFolderPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".copilot");
        }

        public static string GetCopilotConfigFolderPath()
        {
            return GetCopilotDataFolderPath();
        }

        /// <summary>
        /// Totals two state folders and one state file under the data folder, then rounds the sum
        /// once. Each missing part counts as zero.
        /// </summary>
        public static double GetCopilotSessionsSizeMb()
        {
            var dataFolder = GetCopilotDataFolderPath();
            long bytes = 0;
            bytes += SumFolderBytes(Path.Combine(dataFolder, "session-state"));
            bytes += SumFolderBytes(Path.Combine(dataFolder, "sidebar-sessions-state"));
            var openState = new FileInfo(Path.Combine(dataFolder, "open-sessions-state.json"));
            if (openState.Exists) bytes += openState.Length;
            return Math.Round(bytes / (1024.0 * 1024.0), 1, MidpointRounding.AwayFromZero);
        }

        public static double GetCopilotLogSizeMb()
        {
            // Uses the "logs" subfolder, whereas the Codex and agy log methods use "log".
            var log = Path.Combine(GetCopilotDataFolderPath(), "logs");
            return GetFolderSizeMb(log);
        }
        #endregion

        #region Antigravity CLI (agy) 関連
        /// <summary>
        /// Antigravity CLI のデータ/設定フォルダ（~/.gemini/antigravity-cli）を返す。
        /// </summary>
        public static string GetAgyDataFolderPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".gemini", "antigravity-cli");
        }

        public static string GetAgyConfigFolderPath()
        {
            return GetAgyDataFolderPath();
        }

        public static double GetAgyConversationsSizeMb()
        {
            var convs = Path.Combine(GetAgyDataFolderPath(), "conversations");
            return GetFolderSizeMb(convs);
        }

        public static double GetAgyLogSizeMb()
        {
            var log = Path.Combine(GetAgyDataFolderPath(), "log");
            return GetFolderSizeMb(log);
        }

        /// <summary>
        /// Rounds the recursive byte total the same way as the other size methods, so a missing
        /// folder gives 0.0.
        /// </summary>
        private static double GetFolderSizeMb(string folderPath)
        {
            long bytes = SumFolderBytes(folderPath);
            return Math.Round(bytes / (1024.0 * 1024.0), 1, MidpointRounding.AwayFromZero);
        }

        private static long SumFolderBytes(string folderPath)
        {
            // Counts every file in every subfolder. Without this existence check, EnumerateFiles
            // would throw DirectoryNotFoundException for an absent folder.
            if (!Directory.Exists(folderPath)) return 0L;
            return Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories)
                .Sum(f => new FileInfo(f).Length);
        }
        #endregion
    }
}
