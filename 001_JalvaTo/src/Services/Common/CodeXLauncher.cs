/*
 * Starts an AI agent command (`codex` unless another command is given) for GUI actions: opening a
 * project, sending a prompt, running a skill or session command, resuming, exporting and deleting
 * sessions. Each public method looks up the agent's entry in Json_AiAgents by command name. When
 * an entry exists, arguments come from its templates through AgentCommandBuilder, merged with its
 * CommandOptions. When no entry exists, fixed forms are used: `-C "path"`, a quoted message, or
 * `resume --id`. Interactive launches start through the shell and are not waited on, while export
 * and delete run with redirected output, are awaited and are logged with their exit code.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using JalvaTo.Entities;
using JalvaTo.Data;
using JalvaTo.Tools;

namespace JalvaTo.Services.Common
{
    /// <summary>
    /// Codex CLIの起動を抽象化するクラス。
    /// 将来Codex Desktopの対応を行う場合はこのクラスを修正することで
    /// UIの変更を最小にして対応可能な構造。
    ///
    /// Agent.jsonの設定フラグ:
    ///   ProjectFolderArg   → プロジェクトフォルダ指定（{folder}）
    ///   PromptArg          → プロンプト引数形式（{message}内で{session}も使用可）
    ///   SessionRestoreArg  → セッション復元引数形式（{session}）
    ///   SessionExportArg   → エクスポート引数形式（{session}）
    /// </summary>
    public class CodeXLauncher : IAgentLauncher
    {
        /// <summary>
        /// One logger per instance; every entry it writes is tagged with LogKbn.
        /// </summary>
        private readonly LogService _logger = new LogService();
        private const string LogKbn = "CLI";
        /// <summary>
        /// Serves both as the program that is started and as the key for finding the settings
        /// entry, compared without regard to case.
        /// </summary>
        private readonly string _command;

        /// <summary>
        /// Uses `codex` as the command when none is given.
        /// </summary>
        public CodeXLauncher() : this("codex") { }

        public CodeXLauncher(string command)
        {
            _command = command;
        }

        /// <summary>
        /// An empty path launches nothing. Unlike the other open methods, this one merges options
        /// from the setting it already loaded rather than calling ApplyOptions.
        /// </summary>
        public Task OpenProject(string path)
        {
            if (string.IsNullOrEmpty(path)) return Task.CompletedTask;
            var setting = FindSetting();
            if (setting != null)
            {
                var pc = AgentCommandBuilder.BuildProjectCommand(setting.ProjectFolderArg, path, setting.SupportsWorkFolder);
                var args = AgentCommandBuilder.CombineWithOptions(setting.CommandOptions, pc.Args);
                Launch(args, "OpenProject", pc.WorkingDirectory);
            }
            else
                Launch(BuildPathArgs(path), "OpenProject");
            return Task.CompletedTask;
        }

        public Task OpenSessionCommand(SessionCommandEntity cmd, string projectPath)
        {
            // A null command or empty body launches nothing. The returned Task is always already
            // completed, because Launch runs synchronously.
            if (cmd == null || string.IsNullOrEmpty(cmd.Body)) return Task.CompletedTask;
            var setting = FindSetting();
            if (setting == null)
            {
                // Fallback example: path `C:\p` and body `a` newline `b` give `-C "C:\p" "a b"`.
                Launch(CombineFallback(BuildPathArgs(projectPath), BuildMessageArgs(cmd.Body)), "OpenSessionCommand");
                return Task.CompletedTask;
            }
            var pc = AgentCommandBuilder.BuildProjectCommand(setting.ProjectFolderArg, projectPath, setting.SupportsWorkFolder);
            var prompt = AgentCommandBuilder.BuildArgs(setting.PromptArg, null, cmd.Body, null);
            // BuildProjectCommand may place the folder in the arguments or in the working
            // directory, depending on SupportsWorkFolder. ApplyOptions loads the settings a second
            // time to obtain CommandOptions.
            Launch(ApplyOptions(pc.Args, prompt), "OpenSessionCommand", pc.WorkingDirectory);
            return Task.CompletedTask;
        }

        public Task OpenSkill(string skillName, string projectPath)
        {
            if (string.IsNullOrEmpty(skillName) || string.IsNullOrEmpty(projectPath)) return Task.CompletedTask;
            // For example, skillName `x` gives the prompt `Use x skill.`
            var prompt = "Use " + skillName + " skill.";
            var setting = FindSetting();
            if (setting == null)
            {
                Launch(CombineFallback(BuildPathArgs(projectPath), BuildMessageArgs(prompt)), "OpenSkill");
                return Task.CompletedTask;
            }
            var pc = AgentCommandBuilder.BuildProjectCommand(setting.ProjectFolderArg, projectPath, setting.SupportsWorkFolder);
            var promptArgs = AgentCommandBuilder.BuildArgs(setting.PromptArg, null, prompt, null);
            Launch(ApplyOptions(pc.Args, promptArgs), "OpenSkill", pc.WorkingDirectory);
            return Task.CompletedTask;
        }

        public Task OpenProjectWithPrompt(string path, string prompt)
        {
            // Only the path is checked here; the prompt goes into the arguments as given.
            if (string.IsNullOrEmpty(path)) return Task.CompletedTask;
            var setting = FindSetting();
            if (setting == null)
            {
                Launch(CombineFallback(BuildPathArgs(path), BuildMessageArgs(prompt)), "OpenProjectWithPrompt");
                return Task.CompletedTask;
            }
            var pc = AgentCommandBuilder.BuildProjectCommand(setting.ProjectFolderArg, path, setting.SupportsWorkFolder);
            var promptArgs = AgentCommandBuilder.BuildArgs(setting.PromptArg, null, prompt, null);
            Launch(ApplyOptions(pc.Args, promptArgs), "OpenProjectWithPrompt", pc.WorkingDirectory);
            return Task.CompletedTask;
        }

        public Task OpenProjectWithSessionId(string path, string sessionId)
        {
            // Only the session id is required. The fallback ignores the path entirely and produces
            // `resume --id "id"`.
            if (string.IsNullOrEmpty(sessionId)) return Task.CompletedTask;
            var setting = FindSetting();
            if (setting == null)
            {
                Launch(CombineFallback(BuildSessionArgs(sessionId)), "OpenProjectWithSessionId");
                return Task.CompletedTask;
            }
            var pc = AgentCommandBuilder.BuildProjectCommand(setting.ProjectFolderArg, path, setting.SupportsWorkFolder);
            var restoreArgs = AgentCommandBuilder.BuildArgs(setting.SessionRestoreArg, null, null, sessionId);
            Launch(ApplyOptions(pc.Args, restoreArgs), "OpenProjectWithSessionId", pc.WorkingDirectory);
            return Task.CompletedTask;
        }

        /// <summary>
        /// How the export runs depends on SessionExportImpl: `N` refuses; `C` with a non-blank
        /// SessionExportArg runs the agent's own export command; any other case, including a
        /// missing setting, converts the local transcript. Every failure returns false after
        /// logging.
        /// </summary>
        public async Task<bool> ExportSessionAsync(string sessionId, string outputPath, string? projectPath = null)
        {
            if (string.IsNullOrEmpty(sessionId) || string.IsNullOrEmpty(outputPath)) return false;

            var setting = FindSetting();
            if (setting != null && setting.SessionExportImpl == "N")
            {
                _logger.LogCommand(LogKbn, "Start", _command + " export " + sessionId, -1, "SessionExportImpl is N (not supported)");
                return false;
            }

            // `C` with a blank SessionExportArg does not fail here; it falls through to transcript
            // conversion.
            if (setting != null && setting.SessionExportImpl == "C" && !string.IsNullOrWhiteSpace(setting.SessionExportArg))
            {
                try { return await ExportViaCommandAsync(sessionId, outputPath, projectPath, setting); }
                catch (Exception ex)
                {
                    _logger.LogCommand(LogKbn, "Start", _command + " export " + sessionId, -1, ex.Message);
                    return false;
                }
            }

            // An empty result from FindTranscript means there is nothing to convert, so the method
            // returns false before creating any folder.
            var transcriptPath = CodexSessionConverter.FindTranscript(sessionId);
            if (string.IsNullOrEmpty(transcriptPath))
            {
                _logger.LogCommand(LogKbn, "Start", _command + " export " + sessionId, -1, "Transcript not found");
                return false;
            }

            try
            {
                var converted = CodexSessionConverter.ConvertTranscript(transcriptPath, sessionId);
                var dir = Path.GetDirectoryName(outputPath);
                // A bare file name has no directory part, so nothing is created and the file is
                // saved relative to the current directory.
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                JsonHelper.Save(outputPath, converted);
            }
            catch (Exception ex)
            {
                _logger.LogCommand(LogKbn, "Start", _command + " export " + sessionId, -1, ex.Message);
                return false;
            }
            // Success is logged with exit code 0 even though no process ran on this path.
            _logger.LogCommand(LogKbn, "Start", _command + " export " + sessionId, 0);
            return true;
        }

        /// <summary>
        /// Runs the configured export command and saves its standard output as the export file. The
        /// file is written only after exit code 0, so a failed run leaves any existing file at
        /// outputPath untouched.
        /// </summary>
        private async Task<bool> ExportViaCommandAsync(string sessionId, string outputPath, string? projectPath,
            AgentSettingEntity setting)
        {
            var sessionArgs = AgentCommandBuilder.BuildArgs(setting.SessionExportArg, null, null, sessionId);
            var arguments = AgentCommandBuilder.CombineWithOptions(setting.CommandOptions, sessionArgs);
            // If the template and options produce no arguments, no process is started.
            if (string.IsNullOrWhiteSpace(arguments)) return false;

            var outputDir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(outputDir))
                Directory.CreateDirectory(outputDir);

            var cli = _command + " " + arguments;
            var startInfo = AgentCommandResolver.BuildRedirectStartInfo(_command, arguments);
            if (!string.IsNullOrEmpty(projectPath) && Directory.Exists(projectPath))
                startInfo.WorkingDirectory = projectPath;

            using var process = Process.Start(startInfo);
            if (process == null)
            {
                _logger.LogCommand(LogKbn, "Start", cli, -1, "Process.Start returned null");
                return false;
            }
            // The stdout read is started before stderr is awaited, so both pipes drain at once;
            // reading them one after the other could stall if the unread pipe filled.
            var outputRead = process.StandardOutput.ReadToEndAsync();
            var error = await process.StandardError.ReadToEndAsync();
            var output = await outputRead;
            // Waiting for exit comes after both streams have ended, so ExitCode is available for
            // the log line.
            await process.WaitForExitAsync();
            _logger.LogCommand(LogKbn, "Start", cli, process.ExitCode, error);
            if (process.ExitCode != 0) return false;

            await File.WriteAllTextAsync(outputPath, output);
            return true;
        }

        public async Task<bool> DeleteSessionAsync(string sessionId, string? projectPath = null)
        {
            if (string.IsNullOrEmpty(sessionId)) return false;

            var setting = FindSetting();
            // A missing setting, a blank SessionDeleteArg, or an Impl of `N` or `I` all mean no
            // command is run, and the result is false.
            if (setting == null || string.IsNullOrWhiteSpace(setting.SessionDeleteArg)
                || setting.SessionDeleteImpl == "N" || setting.SessionDeleteImpl == "I")
            {
                _logger.LogCommand(LogKbn, "Start", _command + " (delete not supported)", -1, "SessionDeleteArg is not configured");
                return false;
            }

            var deleteArgs = AgentCommandBuilder.BuildArgs(setting.SessionDeleteArg, null, null, sessionId);
            var arguments = AgentCommandBuilder.CombineWithOptions(setting.CommandOptions, deleteArgs);
            if (string.IsNullOrWhiteSpace(arguments)) return false;

            var cli = _command + " " + arguments;
            var startInfo = AgentCommandResolver.BuildRedirectStartInfo(_command, arguments);
            if (!string.IsNullOrEmpty(projectPath) && Directory.Exists(projectPath))
                startInfo.WorkingDirectory = projectPath;

            using var process = Process.Start(startInfo);
            if (process == null)
            {
                _logger.LogCommand(LogKbn, "Start", cli, -1, "Process.Start returned null");
                return false;
            }
            var outputRead = process.StandardOutput.ReadToEndAsync();
            var error = await process.StandardError.ReadToEndAsync();
            // Stdout is drained only so the child cannot block on a full pipe; its content is
            // discarded.
            await outputRead;
            await process.WaitForExitAsync();
            _logger.LogCommand(LogKbn, "Start", cli, process.ExitCode, error);
            // True is returned only for exit code 0.
            return process.ExitCode == 0;
        }

        // GUI操作からのCLI起動。入力結果を直接見ないため、PowerShell/cmd では実行ポリシーの影響なく .cmd を起動できるよう解決する。
        private void Launch(string args, string contextName, string? workingDirectory = null)
        {
            // The logged command line uses the unresolved command name.
            var cli = string.IsNullOrEmpty(args) ? _command : _command + " " + args;
            // With shell execute, output is not captured and the process is not waited on.
            // Disposing the Process object only releases the handle; the started program keeps
            // running.
            var startInfo = new ProcessStartInfo(AgentCommandResolver.ResolveForShell(_command), args)
            {
                UseShellExecute = true
            };
            if (!string.IsNullOrEmpty(workingDirectory))
                startInfo.WorkingDirectory = workingDirectory;
            using var process = Process.Start(startInfo);
            if (process == null)
            {
                _logger.LogCommand(LogKbn, "Start", cli, -1, "Process.Start returned null");
                return;
            }
            // Logged with a null exit code, since the launch does not wait for the process to end.
            _logger.LogCommand(LogKbn, "Start", cli, null);
        }

        private AgentSettingEntity? FindSetting()
        {
            try
            {
                // Settings are reloaded on every call. Any exception gives null, which makes
                // callers use the fixed fallback arguments.
                return Json_AiAgents.Load().FirstOrDefault(a => string.Equals(a.Command, _command, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return null;
            }
        }

        private static string BuildPathArgs(string projectPath)
        {
            // Embedded quotes become \". For example, C:\a"b becomes -C "C:\a\"b". Trailing
            // backslashes are doubled so they do not escape the closing quote: C:\ becomes "C:\\".
            var escaped = projectPath.Replace("\"", "\\\"");
            escaped = System.Text.RegularExpressions.Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "-C \"" + escaped + "\"";
        }

        /// <summary>
        /// Line breaks become spaces so the prompt stays one quoted argument, and inner quotes
        /// become \"; for example, `say "hi"` newline `now` becomes `"say \"hi\" now"`. Trailing
        /// backslashes are left as they are.
        /// </summary>
        private static string BuildMessageArgs(string body)
        {
            var normalized = body.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
            var escaped = normalized.Replace("\"", "\\\"");
            return "\"" + escaped + "\"";
        }

        private static string BuildSessionArgs(string sessionId)
        {
            // Quotes in the id are escaped the same way as in BuildMessageArgs.
            var escaped = sessionId.Replace("\"", "\\\"");
            return "resume --id \"" + escaped + "\"";
        }

        private string ApplyOptions(params string[] blocks)
        {
            // Loads the settings again; with no entry, the blocks are combined without options.
            var setting = FindSetting();
            return AgentCommandBuilder.CombineWithOptions(setting?.CommandOptions, blocks);
        }

        private static string CombineFallback(params string[] blocks)
        {
            // Trims each block, drops null and empty ones, and joins the rest with single spaces;
            // for example, `-C "x"` and an empty block give `-C "x"`.
            return string.Join(" ", blocks.Select(b => b?.Trim() ?? string.Empty).Where(b => !string.IsNullOrEmpty(b)));
        }
    }
}
