/*
 * Launches an agent command, "claude" by default, for a project, a prompt, a saved session or a
 * skill, and exports or deletes sessions. Each operation first looks up this command's entry in
 * the saved agents list. With an entry, arguments come from its templates through
 * AgentCommandBuilder. Without one, prompts and session ids fall back to the class's own quoting
 * helpers. Interactive launches go through the shell and are not awaited, so their Tasks complete
 * at once, while export and delete by command run the agent with redirected output and await it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using JalvaTo.Data;
using JalvaTo.Entities;
using JalvaTo.Tools;

namespace JalvaTo.Services.Common
{
    public class ClaudeCodeLauncher : IAgentLauncher
    {
        private const string LogKbn = "CLI";

        /// <summary>
        /// The command name is used both to start the process and, compared case-insensitively, to
        /// find this agent's settings entry.
        /// </summary>
        private readonly string _command;

        public ClaudeCodeLauncher()
            : this("claude")
        {
        }

        public ClaudeCodeLauncher(string command)
        {
            _command = command;
        }

        private readonly LogService _logger = new LogService();

        public Task OpenProject(string path)
        {
            if (string.IsNullOrEmpty(path)) return Task.CompletedTask;
            var setting = FindSetting();
            // With a settings entry, the project folder is handled by the ProjectFolderArg
            // template, and the builder's working directory is used, falling back to path when it
            // returns none. Without an entry, the agent starts with no arguments inside path.
            if (setting != null)
            {
                var projectArgs = AgentCommandBuilder.BuildProjectCommand(setting.ProjectFolderArg, path, setting.SupportsWorkFolder);
                var args        = AgentCommandBuilder.CombineWithOptions(setting.CommandOptions, projectArgs.Args);
                Launch(args, projectArgs.WorkingDirectory ?? path, nameof(OpenProject));
                return Task.CompletedTask;
            }
            Launch(string.Empty, path, nameof(OpenProject));
            return Task.CompletedTask;
        }

        public Task OpenSessionCommand(SessionCommandEntity cmd, string projectPath)
        {
            // A null command or an empty body launches nothing. Otherwise the body goes through
            // ApplyPromptOptions exactly like a typed prompt.
            if (cmd == null || string.IsNullOrEmpty(cmd.Body)) return Task.CompletedTask;
            Launch(ApplyPromptOptions(cmd.Body), projectPath, nameof(OpenSessionCommand));
            return Task.CompletedTask;
        }

        public Task OpenSkill(string skillName, string projectPath)
        {
            if (string.IsNullOrEmpty(skillName) || string.IsNullOrEmpty(projectPath)) return Task.CompletedTask;
            var message = "Use " + skillName + " skill.";
            Launch(ApplyPromptOptions(message), projectPath, nameof(OpenSkill));
            return Task.CompletedTask;
        }

        public Task OpenProjectWithPrompt(string path, string prompt)
        {
            if (string.IsNullOrEmpty(path)) return Task.CompletedTask;
            // An empty prompt is allowed. Without a settings entry it becomes an empty argument
            // string, and the agent simply opens in path.
            Launch(ApplyPromptOptions(prompt), path, nameof(OpenProjectWithPrompt));
            return Task.CompletedTask;
        }

        public Task OpenProjectWithSessionId(string path, string sessionId)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(sessionId)) return Task.CompletedTask;
            Launch(ApplySessionOptions(sessionId), path, nameof(OpenProjectWithSessionId));
            return Task.CompletedTask;
        }

        public async Task<bool> ExportSessionAsync(string sessionId, string outputPath, string projectPath = null)
        {
            if (string.IsNullOrEmpty(sessionId) || string.IsNullOrEmpty(outputPath)) return false;
            var setting = FindSetting();
            // Decision order: "N" refuses, "C" with a non-blank SessionExportArg runs that
            // command, and anything else, including a missing settings entry, converts the
            // transcript with ClaudeSessionConverter.
            if (setting != null && setting.SessionExportImpl == "N")
            {
                _logger.LogCommand(LogKbn, "Start", _command + " export " + sessionId, -1, "SessionExportImpl is N (not supported)");
                return false;
            }

            if (setting != null && setting.SessionExportImpl == "C" && !string.IsNullOrWhiteSpace(setting.SessionExportArg))
            {
                // Exceptions from starting the process or writing the file are caught here, so a
                // failed command export returns false instead of throwing.
                try { return await ExportViaCommandAsync(sessionId, outputPath, projectPath, setting); }
                catch (Exception ex)
                {
                    _logger.LogCommand(LogKbn, "Start", _command + " export " + sessionId, -1, ex.Message);
                    return false;
                }
            }

            var transcript = ClaudeSessionConverter.FindTranscript(sessionId);
            if (string.IsNullOrEmpty(transcript))
            {
                _logger.LogCommand(LogKbn, "Start", _command + " export " + sessionId, -1, "Transcript not found");
                return false;
            }
            try
            {
                JsonNode customJson = ClaudeSessionConverter.ConvertTranscript(transcript, sessionId);
                var folder = Path.GetDirectoryName(outputPath);
                // The target folder is created first so JsonHelper.Save can write to a path whose
                // directory does not exist yet. A bare file name has no directory part and skips
                // this step.
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                JsonHelper.Save(outputPath, customJson);
            }
            catch (Exception ex)
            {
                _logger.LogCommand(LogKbn, "Start", _command + " export " + sessionId, -1, ex.Message);
                return false;
            }
            _logger.LogCommand(LogKbn, "Start", _command + " export " + sessionId, 0, null);
            return true;
        }

        private async Task<bool> ExportViaCommandAsync(string sessionId, string outputPath, string projectPath, AgentSettingEntity setting)
        {
            var args = AgentCommandBuilder.CombineWithOptions(setting.CommandOptions, AgentCommandBuilder.BuildArgs(setting.SessionExportArg, null, null, sessionId));
            // Returns before creating any folder or starting a process when the combined arguments
            // are blank.
            if (string.IsNullOrWhiteSpace(args)) return false;

            var folder = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

            var cli = _command + " " + args;
            var psi = AgentCommandResolver.BuildRedirectStartInfo(_command, args);
            if (!string.IsNullOrEmpty(projectPath) && Directory.Exists(projectPath))
                psi.WorkingDirectory = projectPath;
            using var process = Process.Start(psi);
            if (process == null)
            {
                _logger.LogCommand(LogKbn, "Start", cli, -1, "Process.Start returned null");
                return false;
            }

            // Stdout reading starts before stderr is awaited, so both pipes drain together.
            // Reading them one after the other could block the child on a full pipe and hang the
            // export.
            var outputRead = process.StandardOutput.ReadToEndAsync();
            var error = await process.StandardError.ReadToEndAsync();
            var output = await outputRead;
            await process.WaitForExitAsync();
            _logger.LogCommand(LogKbn, "Start", cli, process.ExitCode, error);

            if (process.ExitCode != 0) return false;
            // The command's stdout becomes the export file, written only on exit code 0. A failed
            // run therefore writes no file, though the folder created above remains.
            await File.WriteAllTextAsync(outputPath, output);
            return true;
        }

        private void Launch(string args, string workingDirectory, string contextName)
        {
            var cmdLine  = string.IsNullOrEmpty(args) ? _command : _command + " " + args;
            // UseShellExecute with no redirection lets the agent run on its own. The Process
            // object is disposed without waiting, so the log records a null exit code.
            var psi = new ProcessStartInfo(
                AgentCommandResolver.ResolveForShell(_command),
                args)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute  = true,
            };
            using var proc = Process.Start(psi);
            if (proc == null)
            { _logger.LogCommand(LogKbn, "Start", cmdLine, -1, "Process.Start returned null"); return; }
            _logger.LogCommand(LogKbn, "Start", cmdLine, null, null);
        }

        private AgentSettingEntity FindSetting()
        {
            try
            {
                // Any failure to load the agents file yields null, which sends callers down their
                // built-in argument paths. The file is reloaded on every call, so edits take
                // effect on the next operation.
                return Json_AiAgents.Load()
                    .FirstOrDefault(a => string.Equals(a.Command, _command,
                        StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string BuildPromptArgs(string body)
        {
            // Line breaks become spaces and double quotes are backslash-escaped before the whole
            // string is wrapped in quotes. Example: say "hi" followed by CRLF and now becomes "say
            // \"hi\" now".
            if (string.IsNullOrEmpty(body)) return "";
            var msg = body
                .Replace("\r\n", " ")
                .Replace("\n",   " ")
                .Replace("\r",   " ")
                .Replace("\"",   "\\\"");
            return "\"" + msg + "\"";
        }

        private static string BuildSessionArgs(string sessionId)
        {
            // Used only when no settings entry exists, with the --resume form hard-coded. Session
            // id abc gives --resume "abc". The only caller has already rejected empty ids.
            var id = sessionId.Replace("\"", "\\\"");
            return "--resume \"" + id + "\"";
        }

        public async Task<bool> DeleteSessionAsync(string sessionId, string projectPath = null)
        {
            if (string.IsNullOrEmpty(sessionId)) return false;
            var setting = FindSetting();
            if (setting != null && setting.SessionDeleteImpl == "N")
            {
                _logger.LogCommand(LogKbn, "Start", _command + " delete " + sessionId, -1, "SessionDeleteImpl is N (not supported)");
                return false;
            }

            if (setting != null && setting.SessionDeleteImpl == "C" && !string.IsNullOrWhiteSpace(setting.SessionDeleteArg))
            {
                var args = AgentCommandBuilder.CombineWithOptions(setting.CommandOptions, AgentCommandBuilder.BuildArgs(setting.SessionDeleteArg, null, null, sessionId));
                if (string.IsNullOrWhiteSpace(args)) return false;
                var cli = _command + " " + args;
                var psi = AgentCommandResolver.BuildRedirectStartInfo(_command, args);
                if (!string.IsNullOrEmpty(projectPath) && Directory.Exists(projectPath))
                    psi.WorkingDirectory = projectPath;
                using var process = Process.Start(psi);
                if (process == null)
                {
                    _logger.LogCommand(LogKbn, "Start", cli, -1, "Process.Start returned null");
                    return false;
                }
                // Stdout is drained alongside stderr only to keep the pipe from filling. Its
                // content is discarded, and success depends on exit code 0 alone.
                var outputRead = process.StandardOutput.ReadToEndAsync();
                var commandError = await process.StandardError.ReadToEndAsync();
                await outputRead;
                await process.WaitForExitAsync();
                _logger.LogCommand(LogKbn, "Start", cli, process.ExitCode, commandError);
                return process.ExitCode == 0;
            }

            // フォールバック: コマンド実装以外は内蔵機能でトランスクリプトの削除を試みる
            if (!ClaudeSessionConverter.TryDeleteTranscript(sessionId))
            {
                // Reached for any setting other than "N" or a usable "C", and when no settings
                // entry exists. A false result from TryDeleteTranscript is logged as a missing
                // transcript.
                _logger.LogCommand(LogKbn, "Start", _command + " delete " + sessionId, -1, "Transcript not found");
                return false;
            }
            _logger.LogCommand(LogKbn, "Start", _command + " delete " + sessionId, 0, null);
            return true;
        }

        private string ApplyPromptOptions(string body)
        {
            var setting = FindSetting();
            // With an entry, the PromptArg template (for example "[message]") and the body go to
            // AgentCommandBuilder.BuildArgs, and the result is combined with CommandOptions.
            // Without one, the plain quoted form from BuildPromptArgs is used.
            if (setting == null) return BuildPromptArgs(body);
            return AgentCommandBuilder.CombineWithOptions(setting.CommandOptions, AgentCommandBuilder.BuildArgs(setting.PromptArg, null, body, null));
        }

        private string ApplySessionOptions(string sessionId)
        {
            var setting = FindSetting();
            if (setting == null) return BuildSessionArgs(sessionId);
            return AgentCommandBuilder.CombineWithOptions(setting.CommandOptions, AgentCommandBuilder.BuildArgs(setting.SessionRestoreArg, null, null, sessionId));
        }
    }
}
