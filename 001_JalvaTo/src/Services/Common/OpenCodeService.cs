/*
 * Starts an external agent command-line tool, "opencode" unless another command is given. It can
 * open a project, send a prompt or skill request, restore a session, or export and delete
 * sessions. Each call looks up the agent setting whose Command matches the command name, ignoring
 * case. With a setting, arguments come from its templates through AgentCommandBuilder; without
 * one, built-in fallback arguments are quoted here. Interactive launches go through the shell and
 * are not awaited, while export and delete run with redirected streams, wait for exit and count
 * only exit code zero as success, and every start is logged under the "CLI" category.
 */
using System.Diagnostics;
using System.IO;
using JalvaTo.Entities;

namespace JalvaTo.Services.Common;

public class OpenCodeService : IAgentLauncher
{
    private const string LogKbn = "CLI";
    private readonly LogService _logger = new();
    /// <summary>
    /// This name both starts the process and selects the setting, so it must match an AiAgents
    /// entry's Command for configured arguments to be used.
    /// </summary>
    private readonly string _command;

    public OpenCodeService()
        : this("opencode") { }

    public OpenCodeService(string command)
    {
        _command = command;
    }

    public Task OpenProject(string path)
    {
        if (string.IsNullOrEmpty(path)) return Task.CompletedTask;
        var setting = FindSetting();
        if (setting != null)
        {
            var cmd = AgentCommandBuilder.BuildProjectCommand(setting.ProjectFolderArg, path, setting.SupportsWorkFolder);
            // The setting's CommandOptions are joined with the project arguments, and the working
            // directory the builder produced is passed along.
            var args = AgentCommandBuilder.CombineWithOptions(setting.CommandOptions, cmd.Args);
            LaunchOpenCode(args, "OpenProject", cmd.WorkingDirectory);
            return Task.CompletedTask;
        }
        // Without a setting, only the quoted project path is passed.
        LaunchOpenCode(BuildOpenCodePathArgs(path), "OpenProject");
        return Task.CompletedTask;
    }

    public Task OpenSessionCommand(SessionCommandEntity cmd, string projectPath)
    {
        if (cmd == null || string.IsNullOrEmpty(cmd.Body)) return Task.CompletedTask;
        var setting = FindSetting();
        if (setting == null)
        {
            // The fallback puts --prompt before the path. Example: body "fix it" and path C:\p
            // give --prompt "fix it" "C:\p".
            LaunchOpenCode(CombineFallback(BuildOpenCodePromptArgs(cmd.Body), BuildOpenCodePathArgs(projectPath)), "OpenSessionCommand");
            return Task.CompletedTask;
        }
        var pcmd = AgentCommandBuilder.BuildProjectCommand(setting.ProjectFolderArg, projectPath, setting.SupportsWorkFolder);
        var promptArgs = AgentCommandBuilder.BuildArgs(setting.PromptArg, null, cmd.Body, null);
        // ApplyOptions loads the settings again to get CommandOptions, then joins them with the
        // project and prompt blocks.
        LaunchOpenCode(ApplyOptions(pcmd.Args, promptArgs), "OpenSessionCommand", pcmd.WorkingDirectory);
        return Task.CompletedTask;
    }

    public Task OpenSkill(string skillName, string projectPath)
    {
        if (string.IsNullOrEmpty(skillName) || string.IsNullOrEmpty(projectPath)) return Task.CompletedTask;
        // The skill is requested as plain prompt text: "review" becomes "Use review skill."
        var message = "Use " + skillName + " skill.";
        var setting = FindSetting();
        if (setting == null)
        {
            LaunchOpenCode(CombineFallback(BuildOpenCodePromptArgs(message), BuildOpenCodePathArgs(projectPath)), "OpenSkill");
            return Task.CompletedTask;
        }
        var pcmd = AgentCommandBuilder.BuildProjectCommand(setting.ProjectFolderArg, projectPath, setting.SupportsWorkFolder);
        var promptArgs = AgentCommandBuilder.BuildArgs(setting.PromptArg, null, message, null);
        LaunchOpenCode(ApplyOptions(pcmd.Args, promptArgs), "OpenSkill", pcmd.WorkingDirectory);
        return Task.CompletedTask;
    }

    public Task OpenProjectWithPrompt(string path, string prompt)
    {
        // Only the path is required. An empty prompt in the fallback still produces --prompt "".
        if (string.IsNullOrEmpty(path)) return Task.CompletedTask;
        var setting = FindSetting();
        if (setting == null)
        {
            LaunchOpenCode(CombineFallback(BuildOpenCodePromptArgs(prompt), BuildOpenCodePathArgs(path)), "OpenProjectWithPrompt");
            return Task.CompletedTask;
        }
        var pcmd = AgentCommandBuilder.BuildProjectCommand(setting.ProjectFolderArg, path, setting.SupportsWorkFolder);
        var promptArgs = AgentCommandBuilder.BuildArgs(setting.PromptArg, null, prompt, null);
        LaunchOpenCode(ApplyOptions(pcmd.Args, promptArgs), "OpenProjectWithPrompt", pcmd.WorkingDirectory);
        return Task.CompletedTask;
    }

    public Task OpenProjectWithSessionId(string path, string sessionId)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(sessionId)) return Task.CompletedTask;
        var setting = FindSetting();
        if (setting == null)
        {
            // The fallback restores the session with --s "<id>" placed ahead of the path.
            LaunchOpenCode(CombineFallback(BuildOpenCodeSessionArgs(sessionId), BuildOpenCodePathArgs(path)), "OpenProjectWithSessionId");
            return Task.CompletedTask;
        }
        var pcmd = AgentCommandBuilder.BuildProjectCommand(setting.ProjectFolderArg, path, setting.SupportsWorkFolder);
        var restoreArgs = AgentCommandBuilder.BuildArgs(setting.SessionRestoreArg, null, null, sessionId);
        LaunchOpenCode(ApplyOptions(pcmd.Args, restoreArgs), "OpenProjectWithSessionId", pcmd.WorkingDirectory);
        return Task.CompletedTask;
    }

    public async Task<bool> ExportSessionAsync(string sessionId, string outputPath, string? projectPath = null)
    {
        if (string.IsNullOrEmpty(sessionId) || string.IsNullOrEmpty(outputPath)) return false;

        var dir = Path.GetDirectoryName(outputPath);
        // The output folder is created first, even if the export is later declined or fails.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        var setting = FindSetting();
        string innerCli;
        if (setting == null)
        {
            innerCli = $"session export \"{sessionId.Replace("\"", "\\\"")}\"";
        }
        else
        {
            // The setting's SessionExportImpl controls export: "N" disables it, "I" uses the
            // built-in "session export" syntax, and any other value uses the SessionExportArg
            // template.
            if (setting.SessionExportImpl == "N")
            {
                return false;
            }
            if (setting.SessionExportImpl == "I")
            {
                innerCli = $"session export \"{sessionId.Replace("\"", "\\\"")}\"";
            }
            else
            {
                if (string.IsNullOrWhiteSpace(setting.SessionExportArg)) return false;
                var exportArgs = AgentCommandBuilder.BuildArgs(setting.SessionExportArg, null, null, sessionId);
                innerCli = AgentCommandBuilder.CombineWithOptions(setting.CommandOptions, exportArgs);
                if (string.IsNullOrWhiteSpace(innerCli)) return false;
            }
        }

        var cli = _command + " " + innerCli;
        // The cli string is used only for logging. The process itself is built by
        // AgentCommandResolver from the command and the inner arguments.
        var psi = AgentCommandResolver.BuildRedirectStartInfo(_command, innerCli);
        if (!string.IsNullOrEmpty(projectPath) && Directory.Exists(projectPath))
        {
            // The working directory is set only when the project folder exists.
            psi.WorkingDirectory = projectPath;
        }

        Process? process = null;
        try
        {
            process = Process.Start(psi);
            if (process == null)
            {
                _logger.LogCommand(LogKbn, "Start", cli, -1, "Process.Start returned null");
                return false;
            }

            // Reading stdout starts before stderr is awaited, so both pipes drain together.
            // Reading one to its end first could leave the child blocked on a full buffer of the
            // other.
            var outputRead = process.StandardOutput.ReadToEndAsync();
            string error = await process.StandardError.ReadToEndAsync();
            string output = await outputRead;
            await process.WaitForExitAsync();

            _logger.LogCommand(LogKbn, "Start", cli, process.ExitCode, error);

            // On a non-zero exit, nothing is written and the captured output is dropped.
            if (process.ExitCode != 0)
            {
                return false;
            }

            // The output file receives stdout exactly as captured, replacing any existing file.
            await File.WriteAllTextAsync(outputPath, output);
            return true;
        }
        catch (Exception ex)
        {
            // A missing command or an unwritable output file is logged and reported as false.
            _logger.LogCommand(LogKbn, "Start", cli, -1, ex.Message);
            return false;
        }
        finally
        {
            process?.Dispose();
        }
    }

    public async Task<bool> DeleteSessionAsync(string sessionId, string? projectPath = null)
    {
        if (string.IsNullOrEmpty(sessionId)) return false;

        var setting = FindSetting();
        string innerCli;
        if (setting == null)
        {
            innerCli = $"session delete \"{sessionId.Replace("\"", "\\\"")}\"";
        }
        else
        {
            // With a setting, both "N" and "I" decline the delete. The built-in "session delete"
            // syntax is used only when no setting is found.
            if (setting.SessionDeleteImpl == "N" || setting.SessionDeleteImpl == "I")
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(setting.SessionDeleteArg)) return false;
            var deleteArgs = AgentCommandBuilder.BuildArgs(setting.SessionDeleteArg, null, null, sessionId);
            innerCli = AgentCommandBuilder.CombineWithOptions(setting.CommandOptions, deleteArgs);
            if (string.IsNullOrWhiteSpace(innerCli)) return false;
        }

        var cli = _command + " " + innerCli;
        var psi = AgentCommandResolver.BuildRedirectStartInfo(_command, innerCli);
        if (!string.IsNullOrEmpty(projectPath) && Directory.Exists(projectPath))
        {
            psi.WorkingDirectory = projectPath;
        }

        var process = Process.Start(psi);
        try
        {
            if (process == null)
            {
                _logger.LogCommand(LogKbn, "Start", cli, -1, "Process.Start returned null");
                return false;
            }

            var outputRead = process.StandardOutput.ReadToEndAsync();
            string error = await process.StandardError.ReadToEndAsync();
            // Stdout is drained but discarded; only stderr and the exit code are used.
            await outputRead;
            await process.WaitForExitAsync();

            _logger.LogCommand(LogKbn, "Start", cli, process.ExitCode, error);
            return process.ExitCode == 0;
        }
        finally
        {
            process?.Dispose();
        }
    }

    private void LaunchOpenCode(string args, string contextName, string? workingDirectory = null)
    {
        var cli = string.IsNullOrEmpty(args) ? _command : _command + " " + args;
        // With UseShellExecute on, nothing is redirected and the program runs on its own.
        var psi = new ProcessStartInfo(AgentCommandResolver.ResolveForShell(_command), args)
        {
            UseShellExecute = true
        };
        if (!string.IsNullOrEmpty(workingDirectory))
        {
            psi.WorkingDirectory = workingDirectory;
        }

        // The using statement disposes only the Process object; the launched program keeps
        // running.
        using var process = Process.Start(psi);
        if (process == null)
        {
            _logger.LogCommand(LogKbn, "Start", cli, -1, "Process.Start returned null");
            return;
        }

        // The launch is not awaited, so it is logged with a null exit code, which is written as
        // -1.
        _logger.LogCommand(LogKbn, "Start", cli, null, null);
    }

    private AgentSettingEntity? FindSetting()
    {
        try
        {
            // Settings are loaded on every call, so edits to them apply at the next launch.
            return Data.Json_AiAgents.Load().FirstOrDefault(a => string.Equals(a.Command, _command, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception)
        {
            // Any load error counts as "no setting", which switches the caller to the fallback
            // arguments.
            return null;
        }
    }

    private static string BuildOpenCodePathArgs(string projectPath)
    {
        // Example: the path C:\a "b"\ becomes "C:\a \"b\"\\" once quotes are escaped, the trailing
        // backslash is doubled and the whole is wrapped in quotes.
        var escaped = projectPath.Replace("\"", "\\\"");
        // Trailing backslashes are doubled so they do not escape the closing quote (C:\ gives "C:\\").
        escaped = System.Text.RegularExpressions.Regex.Replace(escaped, @"(\\+)$", "$1$1");
        return $"\"{escaped}\"";
    }

    private static string BuildOpenCodePromptArgs(string body)
    {
        // "\r\n" is replaced first so each line break becomes one space rather than two, so
        // "a\r\nb" becomes "a b". Quotes are escaped last.
        var sanitized = body
            .Replace("\r\n", " ")
            .Replace("\n", " ")
            .Replace("\r", " ")
            .Replace("\"", "\\\"");
        return $"--prompt \"{sanitized}\"";
    }

    private static string BuildOpenCodeSessionArgs(string sessionId)
    {
        var escaped = sessionId.Replace("\"", "\\\"");
        return $"--s \"{escaped}\"";
    }

    private string ApplyOptions(params string[] blocks)
    {
        // The settings are loaded again here, and when no setting is found, null options are
        // handed to the builder.
        return AgentCommandBuilder.CombineWithOptions(FindSetting()?.CommandOptions, blocks);
    }

    private static string CombineFallback(params string[] blocks)
    {
        // Blocks are trimmed, and null or blank ones are dropped, so they leave no extra spaces in
        // the joined string.
        return string.Join(" ", blocks.Select(b => b?.Trim() ?? string.Empty).Where(b => !string.IsNullOrEmpty(b)));
    }
}
