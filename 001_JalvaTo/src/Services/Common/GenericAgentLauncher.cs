/*
 * Starts an agent command-line tool, named by the command given to the constructor, using the
 * argument patterns stored for that command in the agent settings. Every public call first looks
 * up the setting; if there is none, it does nothing and returns a completed task or false. The
 * Open methods build the project arguments, add a prompt or session-restore part through
 * AgentCommandBuilder, and launch through the shell without waiting. ExportSessionAsync and
 * DeleteSessionAsync instead run the tool with redirected output, wait for it to exit, and decide
 * success from the exit code.
 */
using System.Diagnostics;
using JalvaTo.Data;
using JalvaTo.Entities;

namespace JalvaTo.Services.Common;

/// <summary>
/// エージェント設定の定義に従ってコマンドライン引数を組み立てて起動する。
/// </summary>
public class GenericAgentLauncher : IAgentLauncher
{
    private const string LogKbn = "CLI";
    private readonly string _command;
    private readonly LogService _logger = new();

    public GenericAgentLauncher(string command) => _command = command;

    /// <summary>
    /// The agent list is read again on every call, so edited settings take effect without a
    /// restart. The first entry whose Command matches, ignoring case, is used. Any load failure
    /// becomes null, and callers treat that as "do nothing".
    /// </summary>
    private AgentSettingEntity? FindSetting()
    {
        try
        {
            return Json_AiAgents.Load().FirstOrDefault(a => string.Equals(a.Command, _command, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// An empty path or a missing setting returns without launching anything and without writing a
    /// log entry.
    /// </summary>
    public Task OpenProject(string path)
    {
        if (string.IsNullOrEmpty(path)) return Task.CompletedTask;
        var setting = FindSetting();
        if (setting == null) return Task.CompletedTask;

        var cmd = AgentCommandBuilder.BuildProjectCommand(setting.ProjectFolderArg, path, setting.SupportsWorkFolder);
        // The setting's CommandOptions come first, then the project-folder arguments.
        var fullArgs = AgentCommandBuilder.CombineWithOptions(setting.CommandOptions, cmd.Args);
        Launch(fullArgs, cmd.WorkingDirectory, "OpenProject");
        return Task.CompletedTask;
    }

    public Task OpenSessionCommand(SessionCommandEntity cmd, string projectPath)
    {
        // A null command or one with an empty Body does nothing.
        if (cmd == null || string.IsNullOrEmpty(cmd.Body)) return Task.CompletedTask;
        LaunchWithPrompt(projectPath, cmd.Body, "OpenSessionCommand");
        return Task.CompletedTask;
    }

    public Task OpenSkill(string skillName, string projectPath)
    {
        if (string.IsNullOrEmpty(skillName) || string.IsNullOrEmpty(projectPath)) return Task.CompletedTask;
        // The prompt sent is built from the skill name, e.g. "Use review skill." for skillName
        // "review".
        LaunchWithPrompt(projectPath, $"Use {skillName} skill.", "OpenSkill");
        return Task.CompletedTask;
    }

    public Task OpenProjectWithPrompt(string path, string prompt)
    {
        if (string.IsNullOrEmpty(path)) return Task.CompletedTask;
        LaunchWithPrompt(path, prompt, "OpenProjectWithPrompt");
        return Task.CompletedTask;
    }

    public Task OpenProjectWithSessionId(string path, string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return Task.CompletedTask;

        var setting = FindSetting();
        if (setting == null) return Task.CompletedTask;

        var cmd = AgentCommandBuilder.BuildProjectCommand(setting.ProjectFolderArg, path, setting.SupportsWorkFolder);
        var restoreParts = AgentCommandBuilder.BuildArgs(setting.SessionRestoreArg, null, null, sessionId);
        // The argument order is options, then project arguments, then the restore part that
        // carries sessionId.
        var fullArgs = AgentCommandBuilder.CombineWithOptions(setting.CommandOptions, cmd.Args, restoreParts);
        Launch(fullArgs, cmd.WorkingDirectory, "OpenProjectWithSessionId");
        return Task.CompletedTask;
    }

    /// <summary>
    /// SessionExportArg を使ってセッションをエクスポートする（UI を開かず）。
    /// </summary>
    public async Task<bool> ExportSessionAsync(string sessionId, string outputPath, string? projectPath = null)
    {
        if (string.IsNullOrEmpty(sessionId) || string.IsNullOrEmpty(outputPath)) return false;

        var setting = FindSetting();
        if (setting == null || string.IsNullOrWhiteSpace(setting.SessionExportArg)) return false;
        if (setting.SessionExportImpl == "N" || setting.SessionExportImpl == "I") return false;  // N=非サポート・I=IF推測値のため非サポート扱い

        // sessionId goes into the fourth argument of BuildArgs, the same slot the restore and
        // delete calls use.
        var parts = AgentCommandBuilder.BuildArgs(setting.SessionExportArg, null, null, sessionId);
        var combined = AgentCommandBuilder.CombineWithOptions(setting.CommandOptions, parts);
        // If options and export arguments together are blank, there is nothing to run, so the
        // method returns false.
        if (string.IsNullOrWhiteSpace(combined)) return false;

        var cliLog = _command + " " + combined;

        // 出力ファイルの親ディレクトリを事前に作成して、ファイルが存在しないエラーを防ぐ
        var outDir = Path.GetDirectoryName(outputPath);
        // A bare file name has no directory part, so in that case nothing is created.
        if (!string.IsNullOrEmpty(outDir)) Directory.CreateDirectory(outDir);

        var psi = AgentCommandResolver.BuildRedirectStartInfo(_command, combined);

        // The working directory is changed only when projectPath names an existing folder;
        // otherwise psi keeps whatever BuildRedirectStartInfo set.
        if (!string.IsNullOrEmpty(projectPath) && Directory.Exists(projectPath))
            psi.WorkingDirectory = projectPath;

        Process? p = null;
        try
        {
            p = Process.Start(psi);
            if (p == null)
            {
                _logger.LogCommand(LogKbn, "Start", cliLog, -1, "Process.Start returned null");
                return false;
            }
            // Reading standard output starts before standard error is awaited, so both pipes are
            // drained at the same time and a full pipe cannot block the child process.
            var outputRead = p.StandardOutput.ReadToEndAsync();
            var error = await p.StandardError.ReadToEndAsync();
            var output = await outputRead;
            await p.WaitForExitAsync();
            _logger.LogCommand(LogKbn, "Start", cliLog, p.ExitCode, error);
            // With a non-zero exit code, false is returned and no output file is written. On
            // success the tool's standard output becomes the file content.
            if (p.ExitCode != 0) return false;
            await File.WriteAllTextAsync(outputPath, output);
            return true;
        }
        catch (Exception ex)
        {
            // A missing command or an unwritable output file is logged and reported as false.
            _logger.LogCommand(LogKbn, "Start", cliLog, -1, ex.Message);
            return false;
        }
        finally
        {
            p?.Dispose();
        }
    }

    /// <summary>
    /// SessionDeleteArg を使ってセッションを削除する（UI を開かず）。
    /// </summary>
    public async Task<bool> DeleteSessionAsync(string sessionId, string? projectPath = null)
    {
        if (string.IsNullOrEmpty(sessionId)) return false;

        var setting = FindSetting();
        if (setting == null || string.IsNullOrWhiteSpace(setting.SessionDeleteArg)) return false;
        if (setting.SessionDeleteImpl == "N" || setting.SessionDeleteImpl == "I") return false;  // N=非サポート・I=IF推測値のため非サポート扱い

        var parts = AgentCommandBuilder.BuildArgs(setting.SessionDeleteArg, null, null, sessionId);
        var combined = AgentCommandBuilder.CombineWithOptions(setting.CommandOptions, parts);
        if (string.IsNullOrWhiteSpace(combined)) return false;

        var cliLog = _command + " " + combined;
        var psi = AgentCommandResolver.BuildRedirectStartInfo(_command, combined);

        if (!string.IsNullOrEmpty(projectPath) && Directory.Exists(projectPath))
            psi.WorkingDirectory = projectPath;

        // Here Process.Start is outside the try, so an exception from starting the process reaches
        // the caller instead of becoming false.
        var p = Process.Start(psi);
        try
        {
            if (p == null)
            {
                _logger.LogCommand(LogKbn, "Start", cliLog, -1, "Process.Start returned null");
                return false;
            }
            var outputRead = p.StandardOutput.ReadToEndAsync();
            var error = await p.StandardError.ReadToEndAsync();
            // Standard output is still drained so the process can exit, but its text is not used.
            await outputRead;
            await p.WaitForExitAsync();
            _logger.LogCommand(LogKbn, "Start", cliLog, p.ExitCode, error);
            // Success depends only on the exit code; standard error text is logged but does not
            // decide the result.
            return p.ExitCode == 0;
        }
        finally
        {
            p?.Dispose();
        }
    }

    // ===== 内部 =====

    private void LaunchWithPrompt(string projectPath, string body, string contextName)
    {
        // A missing setting skips the launch silently. The body is passed to BuildArgs in its
        // third slot, together with the setting's PromptArg.
        var setting = FindSetting();
        if (setting == null) return;

        var cmd = AgentCommandBuilder.BuildProjectCommand(setting.ProjectFolderArg, projectPath, setting.SupportsWorkFolder);
        var promptParts = AgentCommandBuilder.BuildArgs(setting.PromptArg, null, body, null);
        var fullArgs = AgentCommandBuilder.CombineWithOptions(setting.CommandOptions, cmd.Args, promptParts);
        Launch(fullArgs, cmd.WorkingDirectory, contextName);
    }

    /// <summary>
    /// Shell execution gives no access to output or exit code, so the launch is logged with a null
    /// exit code. Disposing the Process object at the end of the method only releases the handle;
    /// the launched tool keeps running.
    /// </summary>
    private void Launch(string args, string workingDirectory, string contextName)
    {
        var cliForLog = string.IsNullOrEmpty(args) ? _command : _command + " " + args;
        // The command name goes through ResolveForShell before it is used as the file to start.
        var psi = new ProcessStartInfo(AgentCommandResolver.ResolveForShell(_command), args)
        {
            UseShellExecute = true,
        };
        if (!string.IsNullOrEmpty(workingDirectory))
            psi.WorkingDirectory = workingDirectory;

        using var process = Process.Start(psi);
        if (process == null)
        {
            _logger.LogCommand(LogKbn, "Start", cliForLog, -1, "Process.Start returned null");
            return;
        }
        _logger.LogCommand(LogKbn, "Start", cliForLog, null, null); // UseShellExecute=True: can't capture diagnostics
    }
}
