/*
 * Starts an external agent CLI, by default "copilot", to open a project, run a prompt or skill, or
 * resume a session, and can export or delete sessions. Each action looks up the Json_AiAgents
 * entry whose Command matches _command. With a setting, AgentCommandBuilder composes arguments
 * from its templates and CommandOptions; without one, fixed fallback arguments are built here.
 * Interactive launches use shell execute and are not awaited, while export and delete run with
 * redirected output, wait for exit and log the exit code and stderr. Export either runs the
 * configured command or converts a locally found transcript with CopilotSessionConverter.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;

using JalvaTo.Data;
using JalvaTo.Entities;
using JalvaTo.Tools;

namespace JalvaTo.Services.Common;

public class CopilotLauncher : IAgentLauncher
{
    /// <summary>
    /// Category tag passed to every LogCommand call in this class.
    /// </summary>
    private const string LogKbn = "CLI";
    /// <summary>
    /// Executable name, used both to start the process and as the key for the settings lookup.
    /// </summary>
    private readonly string _command;
    private readonly LogService _logger = new LogService();

    /// <summary>
    /// The default constructor targets the "copilot" command.
    /// </summary>
    public CopilotLauncher() : this("copilot")
    {
    }

    public CopilotLauncher(string command)
    {
        this._command = command;
    }

    public Task OpenProject(string path)
    {
        // The Open* methods run synchronously and return an already completed task; invalid input
        // just launches nothing.
        if (string.IsNullOrEmpty(path))
            return Task.CompletedTask;

        // Settings are re-read from disk on each call; a read failure also leads to the fallback
        // path.
        var setting = this.FindSetting();
        if (setting == null)
        {
            // 後方互換: 設定がない場合は従来挙動
            this.Launch(BuildPathArgs(path), "OpenProject");
            return Task.CompletedTask;
        }

        // BuildProjectCommand yields both argument text and a working directory; Launch applies
        // the directory only when it is non-empty.
        var projectCmd = AgentCommandBuilder.BuildProjectCommand(
            setting.ProjectFolderArg, path, setting.SupportsWorkFolder);
        // Uses the setting already in hand for CommandOptions, whereas the other Open* methods go
        // through ApplyOptions, which reads settings again.
        var argsOnly = AgentCommandBuilder.CombineWithOptions(setting.CommandOptions, projectCmd.Args);
        this.Launch(argsOnly, "OpenProject", projectCmd.WorkingDirectory);
        return Task.CompletedTask;
    }

    public Task OpenSessionCommand(SessionCommandEntity cmd, string projectPath)
    {
        // A null command or empty body launches nothing.
        if (cmd == null || string.IsNullOrEmpty(cmd.Body))
            return Task.CompletedTask;

        var setting = this.FindSetting();
        if (setting == null)
        {
            // 後方互換: 設定がない場合は従来挙動
            var fallback = CombineFallback(
                BuildPathArgs(projectPath),
                BuildMessageArgs(cmd.Body));
            // Fallback example: path C:\p and body hi give -C "C:\p" "hi".
            this.Launch(fallback, "OpenSessionCommand");
            return Task.CompletedTask;
        }

        var projectCmd = AgentCommandBuilder.BuildProjectCommand(
            setting.ProjectFolderArg, projectPath, setting.SupportsWorkFolder);
        // The body goes in the third BuildArgs slot, with the other two as null.
        var promptCmd = AgentCommandBuilder.BuildArgs(setting.PromptArg, null, cmd.Body, null);
        var combined = this.ApplyOptions(projectCmd.Args, promptCmd);
        this.Launch(combined, "OpenSessionCommand", projectCmd.WorkingDirectory);
        return Task.CompletedTask;
    }

    public Task OpenSkill(string skillName, string projectPath)
    {
        // Both the skill name and the project path are required.
        if (string.IsNullOrEmpty(skillName) || string.IsNullOrEmpty(projectPath))
            return Task.CompletedTask;

        // For skill "docs" the prompt is "Use docs skill.".
        var message = $"Use {skillName} skill.";

        var setting = this.FindSetting();
        if (setting == null)
        {
            // 後方互換: 設定がない場合は従来挙動
            var fallback = CombineFallback(
                BuildPathArgs(projectPath),
                BuildMessageArgs(message));
            this.Launch(fallback, "OpenSkill");
            return Task.CompletedTask;
        }

        var projectCmd = AgentCommandBuilder.BuildProjectCommand(
            setting.ProjectFolderArg, projectPath, setting.SupportsWorkFolder);
        var promptCmd = AgentCommandBuilder.BuildArgs(setting.PromptArg, null, message, null);
        var combined = this.ApplyOptions(projectCmd.Args, promptCmd);
        this.Launch(combined, "OpenSkill", projectCmd.WorkingDirectory);
        return Task.CompletedTask;
    }

    public Task OpenProjectWithPrompt(string path, string prompt)
    {
        // Only the path is checked; prompt is passed on as given.
        if (string.IsNullOrEmpty(path))
            return Task.CompletedTask;

        var setting = this.FindSetting();
        if (setting == null)
        {
            // 後方互換: 設定がない場合は従来挙動
            var fallback = CombineFallback(
                BuildPathArgs(path),
                BuildMessageArgs(prompt));
            this.Launch(fallback, "OpenProjectWithPrompt");
            return Task.CompletedTask;
        }

        var projectCmd = AgentCommandBuilder.BuildProjectCommand(
            setting.ProjectFolderArg, path, setting.SupportsWorkFolder);
        var promptCmd = AgentCommandBuilder.BuildArgs(setting.PromptArg, null, prompt, null);
        var combined = this.ApplyOptions(projectCmd.Args, promptCmd);
        this.Launch(combined, "OpenProjectWithPrompt", projectCmd.WorkingDirectory);
        return Task.CompletedTask;
    }

    public Task OpenProjectWithSessionId(string path, string sessionId)
    {
        // Only the session id is required; the path may be empty.
        if (string.IsNullOrEmpty(sessionId))
            return Task.CompletedTask;

        var setting = this.FindSetting();
        if (setting == null)
        {
            // 後方互換: 設定がない場合は従来挙動（projectPath を渡さない）
            var fallback = CombineFallback(
                BuildSessionArgs(sessionId));
            // Fallback example: session abc gives --resume "abc", with no project argument.
            this.Launch(fallback, "OpenProjectWithSessionId");
            return Task.CompletedTask;
        }

        var projectCmd = AgentCommandBuilder.BuildProjectCommand(
            setting.ProjectFolderArg, path, setting.SupportsWorkFolder);
        // The session id fills the fourth BuildArgs slot.
        var restoreCmd = AgentCommandBuilder.BuildArgs(
            setting.SessionRestoreArg, null, null, sessionId);
        var combined = this.ApplyOptions(projectCmd.Args, restoreCmd);
        this.Launch(combined, "OpenProjectWithSessionId", projectCmd.WorkingDirectory);
        return Task.CompletedTask;
    }

    public async Task<bool> ExportSessionAsync(string sessionId, string outputPath, string? projectPath = null)
    {
        if (string.IsNullOrEmpty(sessionId) || string.IsNullOrEmpty(outputPath))
            return false;

        var setting = this.FindSetting();
        // With no setting at all this check is false, and export goes on to the transcript route.
        if (setting?.SessionExportImpl == "N")
        {
            this._logger.LogCommand(LogKbn, "Start", $"{this._command} export {sessionId}", -1, "SessionExportImpl is N (not supported)");
            return false;
        }

        // SessionExportImpl が "C" で SessionExportArg があればコマンドで出力し、
        // それ以外はトランスクリプトからローカルで組み立てる。
        if (setting?.SessionExportImpl == "C" && !string.IsNullOrWhiteSpace(setting.SessionExportArg))
        {
            // A failure on the command route is logged and returns false; it does not fall back to
            // the transcript.
            try { return await this.ExportViaCommandAsync(sessionId, outputPath, projectPath, setting); }
            catch (Exception ex)
            {
                this._logger.LogCommand(LogKbn, "Start", $"{this._command} export {sessionId}", -1, ex.Message);
                return false;
            }
        }

        // Reached when there is no setting, when the mode is neither "N" nor "C", or when "C" has
        // no export argument.
        var transcript = CopilotSessionConverter.FindTranscript(sessionId);
        if (string.IsNullOrEmpty(transcript))
        {
            this._logger.LogCommand(LogKbn, "Start", $"{this._command} export {sessionId}", -1, "Transcript not found");
            return false;
        }

        try
        {
            var exportObj = CopilotSessionConverter.ConvertTranscript(transcript, sessionId);
            // The output folder is created first, so a path into a new directory works.
            var parent = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(parent))
                Directory.CreateDirectory(parent);
            JsonHelper.Save(outputPath, exportObj);
        }
        catch (Exception ex)
        {
            this._logger.LogCommand(LogKbn, "Start", $"{this._command} export {sessionId}", -1, ex.Message);
            return false;
        }

        // Success is logged with exit code 0 even though no process ran on this route.
        this._logger.LogCommand(LogKbn, "Start", $"{this._command} export {sessionId}", 0, null);
        return true;
    }

    private async Task<bool> ExportViaCommandAsync(
        string sessionId,
        string outputPath,
        string? projectPath,
        AgentSettingEntity setting)
    {
        var argBlock = AgentCommandBuilder.BuildArgs(
            setting.SessionExportArg, null, null, sessionId);
        var combinedArgs = AgentCommandBuilder.CombineWithOptions(setting.CommandOptions, argBlock);
        // Empty combined arguments return false without starting a process or logging.
        if (string.IsNullOrWhiteSpace(combinedArgs))
            return false;

        var parent = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(parent))
            Directory.CreateDirectory(parent);

        var cli = $"{this._command} {combinedArgs}";
        var psi = AgentCommandResolver.BuildRedirectStartInfo(this._command, combinedArgs);
        // The working directory is set only when the project folder exists.
        if (!string.IsNullOrEmpty(projectPath) && Directory.Exists(projectPath))
            psi.WorkingDirectory = projectPath;

        using var process = Process.Start(psi);
        if (process == null)
        {
            this._logger.LogCommand(LogKbn, "Start", cli, -1, "Process.Start returned null");
            return false;
        }

        // stdout is read concurrently with stderr so neither pipe fills up and stalls the child
        // process.
        var outputRead = process.StandardOutput.ReadToEndAsync();
        var error = await process.StandardError.ReadToEndAsync();
        var output = await outputRead;
        await process.WaitForExitAsync();

        // stderr text is logged as the message whatever the exit code.
        this._logger.LogCommand(LogKbn, "Start", cli, process.ExitCode, error);

        // A non-zero exit writes no output file.
        if (process.ExitCode != 0)
            return false;

        // The command's stdout is written as the export, unchanged.
        await File.WriteAllTextAsync(outputPath, output);
        return true;
    }

    public async Task<bool> DeleteSessionAsync(string sessionId, string? projectPath = null)
    {
        if (string.IsNullOrEmpty(sessionId))
            return false;

        var setting = this.FindSetting();
        // Deletion is refused when there is no setting, no delete argument, or the mode is "N" or
        // "I".
        if (setting == null
            || string.IsNullOrWhiteSpace(setting.SessionDeleteArg)
            || setting.SessionDeleteImpl == "N"
            || setting.SessionDeleteImpl == "I")
        {
            this._logger.LogCommand(LogKbn, "Start", $"{this._command} (delete not supported)", -1, "SessionDeleteArg is not configured");
            return false;
        }

        var argBlock = AgentCommandBuilder.BuildArgs(
            setting.SessionDeleteArg, null, null, sessionId);
        var combinedArgs = AgentCommandBuilder.CombineWithOptions(setting.CommandOptions, argBlock);
        // Empty combined arguments return false without logging.
        if (string.IsNullOrWhiteSpace(combinedArgs))
            return false;

        var cli = $"{this._command} {combinedArgs}";
        var psi = AgentCommandResolver.BuildRedirectStartInfo(this._command, combinedArgs);
        if (!string.IsNullOrEmpty(projectPath) && Directory.Exists(projectPath))
            psi.WorkingDirectory = projectPath;

        using var process = Process.Start(psi);
        if (process == null)
        {
            this._logger.LogCommand(LogKbn, "Start", cli, -1, "Process.Start returned null");
            return false;
        }

        // Same concurrent pipe reading as ExportViaCommandAsync; stdout is drained and discarded.
        var outputRead = process.StandardOutput.ReadToEndAsync();
        var error = await process.StandardError.ReadToEndAsync();
        await outputRead;
        await process.WaitForExitAsync();

        this._logger.LogCommand(LogKbn, "Start", cli, process.ExitCode, error);
        // Success means exit code 0.
        return process.ExitCode == 0;
    }

    private void Launch(string args, string contextName, string? workingDirectory = null)
    {
        // The cli text is used only for logging.
        var cli = string.IsNullOrEmpty(args) ? this._command : $"{this._command} {args}";
        // With shell execute no output is redirected and the process is not waited on; disposing
        // the Process object below releases only the handle, and the child keeps running.
        var psi = new ProcessStartInfo(AgentCommandResolver.ResolveForShell(this._command), args)
        {
            UseShellExecute = true
        };
        if (!string.IsNullOrEmpty(workingDirectory))
        {
            psi.WorkingDirectory = workingDirectory;
        }
        using var process = Process.Start(psi);
        if (process == null)
        {
            this._logger.LogCommand(LogKbn, "Start", cli, -1, "Process.Start returned null");
            return;
        }

        // The exit code is logged as null because the launch is not awaited.
        this._logger.LogCommand(LogKbn, "Start", cli, null, null);
    }

    // ---------------------------------------------------------------------
    // 引数構築ヘルパー（設定なし時の後方互換用）
    // ---------------------------------------------------------------------

    /// <summary>コマンドに対応するエージェント設定を取得する。見つからない、または読込に失敗した場合は null を返す。</summary>
    private AgentSettingEntity? FindSetting()
    {
        // Any exception while loading settings yields null, which sends callers to the fallback
        // arguments.
        try
        {
            var settings = Json_AiAgents.Load();
            // The first entry whose Command matches ignoring case wins.
            return settings.FirstOrDefault(a =>
                string.Equals(a.Command, this._command, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string BuildPathArgs(string projectPath)
    {
        // Double quotes are escaped, and trailing backslashes doubled so they do not escape the
        // closing quote. C:\a"b becomes -C "C:\a\"b", and C:\ becomes -C "C:\\".
        var escapedPath = projectPath.Replace("\"", "\\\"");
        escapedPath = System.Text.RegularExpressions.Regex.Replace(escapedPath, @"(\\+)$", "$1$1");
        return $"-C \"{escapedPath}\"";
    }

    private static string BuildMessageArgs(string body)
    {
        // Line breaks become spaces so the message stays one argument, and quotes are escaped;
        // backslashes are left as they are. For example, say "hi", a newline, then ok gives "say
        // \"hi\" ok".
        var escaped = body.Replace("\r\n", " ")
                          .Replace("\n", " ")
                          .Replace("\r", " ")
                          .Replace("\"", "\\\"");
        return $"\"{escaped}\"";
    }

    private static string BuildSessionArgs(string sessionId)
    {
        // Only double quotes are escaped in the session id.
        var escapedId = sessionId.Replace("\"", "\\\"");
        return $"--resume \"{escapedId}\"";
    }

    /// <summary>
    /// CommandOptions を data 設定から解決し、複数引数ブロックを結合する。
    /// </summary>
    private string ApplyOptions(params string?[] blocks)
    {
        // A missing setting passes null options, so only the blocks themselves are combined.
        var setting = this.FindSetting();
        return AgentCommandBuilder.CombineWithOptions(setting?.CommandOptions, blocks);
    }

    private static string CombineFallback(params string?[] blocks)
    {
        // Each block is trimmed, and null or empty blocks are dropped before joining with single
        // spaces: (" -C \"x\" ", null) gives -C "x".
        return string.Join(" ", blocks.Select(b => b?.Trim() ?? string.Empty).Where(b => !string.IsNullOrEmpty(b)));
    }
}
