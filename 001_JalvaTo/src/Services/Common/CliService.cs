/*
 * Runs the program as a command-line tool when it is started with a project folder argument, and
 * otherwise tells the caller to start the GUI. In CLI mode it checks the folder and the
 * `--timeline_template` file, then writes one timeline file per target into timeline/ready. After
 * writing each file it starts an AI agent command on that file and waits for it to finish. The
 * agent is taken from the project's own setting, then the configured default, then the first
 * enabled and installed entry in a fixed order. The parent console is attached at the start of
 * `TryExecute` and released on every path out of it.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using JalvaTo;
using JalvaTo.Entities;
using JalvaTo.Data;
using static JalvaTo.Tools.Messages;

namespace JalvaTo.Services.Common
{
    /// <summary>
    /// Holds no state between calls, so agent settings, project settings and template data are
    /// re-read from the Json_* loaders on each run.
    /// </summary>
    public static class CliService
    {
        // Windows で GUI サブシステムの実行ファイルから標準出力ハンドルを取得するために必要
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int dwProcessId);

        /// <summary>
        /// Releases the console attached in TryExecute; every return path of TryExecute calls it,
        /// including the one that returns false.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool FreeConsole();

        /// <summary>
        /// Passing -1 to AttachConsole selects the console of the parent process, which is the
        /// Win32 meaning of this value.
        /// </summary>
        private const int ATTACH_PARENT_PROCESS = -1;

        /// <summary>
        /// Category tag passed to every LogService call in this class, so CLI-mode entries can be
        /// told apart from launcher entries.
        /// </summary>
        private const string LogKbn = "JalvaTo_CLI";

        // 既定AIエージェントが未指定の場合、opencode > claude > codex > copilot > agy の順で
        // 有効かつPATH上に存在する先頭のものを選ぶ。
        private static readonly string[] DefaultAgentDisplayOrder = new[] { "opencode", "claude", "codex", "copilot", "agy" };

        /// <summary>
        /// 引数を解析して CLI モードで動作するかどうかを判定し、実行する。
        /// CLI モードで処理した場合は true を返し、呼び出し元はアプリを起動しない。
        /// </summary>
        public static bool TryExecute(string[] args)
        {
            // With no arguments, the method returns before attaching a console, so a normal
            // double-click start goes straight to the GUI.
            if (args == null || args.Length == 0) return false;

            // GUI サブシステムでビルドされた exe では、起動コンソールへ既定では接続されない。
            // 親プロセスのコンソールに紐付けて標準出力/エラー出力を再取得する。
            // （コンソール親が無い場合は失敗するが、CLI出力が届かないだけで処理自体は継続する）
            AttachConsole(ATTACH_PARENT_PROCESS);

            // These stay null unless a matching token is found; a null targets lets
            // CreateTimelineFromTemplate fall back to the template's stored list.
            string? projectPath = null;
            string? templateName = null;
            string? targets = null;

            // Only the flags listed here take a value (--lang is read by Program.Main). Any token that does not start with
            // "--", "-" or "/" is taken as the project path, and the last such token wins. A flag
            // given as the final token with no value after it is ignored.
            for (int i = 0; i < args.Length; i++)
            {
                // Example: `C:\proj --timeline_template t.md --targets a,b` gives projectPath
                // `C:\proj`, templateName `t.md` and targets `a,b`; `++i` consumes each value so
                // it is not also taken as the path.
                if (args[i] == "--timeline_template" && i + 1 < args.Length)
                    templateName = args[++i];
                else if (args[i] == "--targets" && i + 1 < args.Length)
                    targets = args[++i];
                else if (args[i] == "--lang" && i + 1 < args.Length)
                    i++;
                else if (!args[i].StartsWith("--") && !args[i].StartsWith("-") && !args[i].StartsWith("/"))
                    projectPath = args[i];
            }

            // Flags without a path still fall through to return false, so the GUI starts.
            if (!string.IsNullOrEmpty(projectPath))
            {
                var log = new LogService();
                // The log line rebuilds the command line; arguments containing a space are wrapped
                // in quotes, and no other escaping is done.
                var exeName = Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]);
                var quotedArgs = string.Join(" ", args.Select(a => a.Contains(' ') ? $"\"{a}\"" : a));
                log.Log(LogKbn, "Start", $"{exeName} {quotedArgs}");
                // Each error path sets ExitCode to -1 but still returns true, so the caller treats
                // the run as handled and does not open the GUI.
                if (!Directory.Exists(projectPath))
                {
                    var msg = string.Format(Localization.GetString("CLI_MSG014"), projectPath);
                    new ErrorService().Log(new Exception(msg), "CliService.TryExecute");
                    Console.Error.WriteLine(msg);
                    Environment.ExitCode = -1;
                    FreeConsole();
                    return true;
                }

                if (string.IsNullOrEmpty(templateName))
                {
                    var msg = Localization.GetString("CLI_MSG015");
                    new ErrorService().Log(new Exception(msg), "CliService.TryExecute");
                    Console.Error.WriteLine(msg);
                    Environment.ExitCode = -1;
                    FreeConsole();
                    return true;
                }

                // Failures inside CreateTimelineFromTemplate set ExitCode themselves; TryExecute
                // returns true either way.
                CreateTimelineFromTemplate(projectPath, templateName, targets);
                FreeConsole();
                return true;
            }

            FreeConsole();
            return false;
        }

        /// <summary>
        /// Copies the template at `projectPath/timeline/Template/templateName` into timeline/ready
        /// under generated file names, then hands each new file to RunOpenCode.
        /// </summary>
        private static void CreateTimelineFromTemplate(string projectPath, string templateName, string? targets)
        {
            var templatePath = Path.Combine(projectPath, "timeline", "Template", templateName);
            if (!File.Exists(templatePath))
            {
                var msg = string.Format(Localization.GetString("CLI_MSG010"), templatePath);
                new ErrorService().Log(new Exception(msg), "CliService.CreateTimelineFromTemplate");
                Console.Error.WriteLine(msg);
                Environment.ExitCode = -1;
                return;
            }

            // The template is read once and the same content is reused for every target.
            var content = File.ReadAllText(templatePath);
            var now = DateTime.Now;
            // Six digits: two-digit year, then month, then day. This string forms part of each
            // file name and scopes the sequence lookup.
            var yymmdd = now.ToString("yyMMdd");
            // This fixed tanto value goes into every file name and into GetNextSeq, so CLI-created
            // files keep their own numbering.
            const string tanto = "BAT";

            // If the template setting has no kbn, the template file name without its extension is
            // used; for example, `daily.md` gives `daily`.
            var kbn = GetTemplateKbn(projectPath, templateName);
            if (string.IsNullOrEmpty(kbn))
                kbn = Path.GetFileNameWithoutExtension(templateName);

            // An explicit `--targets` value overrides the template's stored list; an empty value
            // also falls back to it.
            var targetList = targets;
            if (string.IsNullOrEmpty(targetList))
                targetList = GetTemplateTargetList(projectPath, templateName);

            // For example, ` a, ,b ` splits into `a` and `b`; a list with only blanks gives zero
            // entries and takes the single-file branch.
            var targetsArray = !string.IsNullOrEmpty(targetList)
                ? targetList.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                : Array.Empty<string>();

            if (targetsArray.Length > 0)
            {
                // The next number is fetched once and then incremented locally, so targets get
                // consecutive numbers: starting at 5 gives 005, 006, 007. D3 pads to three digits,
                // and 1000 would print as four.
                var seq = GetNextSeq(projectPath, yymmdd, tanto);
                foreach (var target in targetsArray)
                {
                    var entity = new TimelineFileEntity
                    {
                        YYMMDD = yymmdd,
                        Tanto = tanto,
                        Seq = seq.ToString("D3"),
                        Kbn = kbn
                    };
                    var newFileName = entity.ToFileName();
                    seq++;

                    // The target is prefixed with a tab, so the file's first line begins with the
                    // target followed by the template text.
                    var outputLine = target + "\t" + content;

                    var timelineReadyPath = Path.Combine(projectPath, "timeline", "ready");
                    Directory.CreateDirectory(timelineReadyPath);
                    var outputPath = Path.Combine(timelineReadyPath, newFileName);
                    File.WriteAllText(outputPath, outputLine);
                    new LogService().Log(LogKbn, "Step1", string.Format(Localization.GetString("CLI_MSG021"), newFileName, target, templateName));
                    Console.WriteLine(Localization.GetString("CLI_MSG011"), outputPath);
                    // RunOpenCode blocks until the agent exits, so the next target's file is not
                    // written until the previous agent run has finished.
                    RunOpenCode(projectPath, newFileName);
                }
            }
            else
            {
                // Without targets, exactly one file is written, with the template content
                // unchanged.
                var seq = GetNextSeq(projectPath, yymmdd, tanto);
                var entity = new TimelineFileEntity
                {
                    YYMMDD = yymmdd,
                    Tanto = tanto,
                    Seq = seq.ToString("D3"),
                    Kbn = kbn
                };
                var fileName = entity.ToFileName();

                var timelineReadyPath = Path.Combine(projectPath, "timeline", "ready");
                Directory.CreateDirectory(timelineReadyPath);
                var outputPath = Path.Combine(timelineReadyPath, fileName);
                File.WriteAllText(outputPath, content);
                new LogService().Log(LogKbn, "Step1", string.Format(Localization.GetString("CLI_MSG022"), fileName, templateName));
                Console.WriteLine(Localization.GetString("CLI_MSG011"), outputPath);
                RunOpenCode(projectPath, fileName);
            }
        }

        /// <summary>
        /// Formats the localized prompt with the file's path relative to the project, in backslash
        /// form. It then picks the agent, falling back to `opencode` and the `run &lt;message&gt;`
        /// argument template when the setting or its fields are missing. The agent runs in the
        /// project folder and is waited on.
        /// </summary>
        private static void RunOpenCode(string projectPath, string fileName)
        {
            var promptText = string.Format(Localization.GetString("IF_MSG002"), "\\timeline\\ready\\" + fileName);
            var setting = FindDefaultAgentSetting(projectPath);
            var command = setting?.Command;
            if (string.IsNullOrWhiteSpace(command))
                command = "opencode";

            var promptArg = setting?.NonInteractivePromptArg;
            if (string.IsNullOrWhiteSpace(promptArg))
                promptArg = "run <message>";
            // The message is filled into the prompt template; the agent's CommandOptions are then
            // merged with it by CombineWithOptions.
            var promptArgs = AgentCommandBuilder.BuildArgs(promptArg, null, promptText, null);
            var args = AgentCommandBuilder.CombineWithOptions(setting?.CommandOptions, promptArgs);

            var log = new LogService();
            // Because UseShellExecute is false and nothing is redirected, the agent shares this
            // process's console.
            var psi = new ProcessStartInfo(AgentCommandResolver.ResolveForShell(command), args)
            {
                UseShellExecute = false,
                WorkingDirectory = projectPath
            };

            // The logged and printed command uses the unresolved command name, not the path
            // returned by ResolveForShell.
            var commandLine = string.IsNullOrEmpty(args) ? command : $"{command} {args}";
            using var process = Process.Start(psi);
            // A null process is logged with -1, but ExitCode is not changed.
            if (process == null)
            {
                log.LogCommand(LogKbn, "Step1", commandLine, -1, "Process.Start returned null");
                return;
            }
            log.LogCommand(LogKbn, "Step2/Start", commandLine, null);
            Console.WriteLine(Localization.GetString("CLI_MSG016"), $"{commandLine} ({projectPath})");
            // There is no timeout, so a hanging agent blocks the whole CLI run.
            process.WaitForExit();
            log.LogCommand(LogKbn, "Step2/End", commandLine, process.ExitCode);
        }

        private static string LoadProjectAgent(string projectPath)
        {
            try
            {
                // A missing project file, a null Agent or any exception all yield an empty string,
                // which sends FindDefaultAgentSetting to its next source.
                return Json_ProjectFolder.LoadForProject(projectPath)?.Agent ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        // 指定があれば常にそれを返す（無効・未インストールでも尊重）。未指定時のみ自動判定。
        private static AgentSettingEntity? FindDefaultAgentSetting(string projectPath)
        {
            try
            {
                var settings = Json_AiAgents.Load();
                var projectAgent = LoadProjectAgent(projectPath);
                if (!string.IsNullOrWhiteSpace(projectAgent))
                {
                    // Matches on Command without regard to case. If no entry matches, a bare
                    // entity carrying only the trimmed command is used, so RunOpenCode applies the
                    // default prompt template and no options.
                    var match = settings.FirstOrDefault(a => string.Equals(a.Command, projectAgent, StringComparison.OrdinalIgnoreCase));
                    return match ?? new AgentSettingEntity { Command = projectAgent.Trim() };
                }

                // A configured DefaultAgent returns its matching entry, or null if none matches.
                // It is not checked for being enabled or installed, and the display order is not
                // consulted.
                var config = Json_Setting.Load();
                if (!string.IsNullOrWhiteSpace(config.DefaultAgent))
                    return settings.FirstOrDefault(a => string.Equals(a.Command, config.DefaultAgent, StringComparison.OrdinalIgnoreCase));

                // Only entries that are enabled and found on PATH qualify; the first one in
                // DefaultAgentDisplayOrder wins.
                foreach (var id in DefaultAgentDisplayOrder)
                {
                    var candidate = settings.FirstOrDefault(a =>
                        a.IsEnabled && string.Equals(a.Command, id, StringComparison.OrdinalIgnoreCase));
                    if (candidate != null && IsAgentInstalled(candidate.Command))
                        return candidate;
                }
                return null;
            }
            catch
            {
                // Any failure loading settings yields null, which makes RunOpenCode use opencode.
                return null;
            }
        }

        // where.exe で存在確認（ウィンドウ非表示）
        private static bool IsAgentInstalled(string command)
        {
            // A command counts as installed only when where.exe exits with 0 and prints a
            // non-blank path.
            if (string.IsNullOrWhiteSpace(command))
                return false;
            try
            {
                var psi = new ProcessStartInfo("where.exe", command.Trim())
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using var p = Process.Start(psi);
                if (p == null) return false;
                // Standard output is read to the end before WaitForExit, so a full pipe buffer
                // cannot stall the child. Standard error is redirected but never read.
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode == 0 && !string.IsNullOrWhiteSpace(output);
            }
            catch
            {
                return false;
            }
        }

        private static string? GetTemplateKbn(string projectPath, string templateName)
        {
            return Json_TimelineTemplate.GetKbn(projectPath, templateName);
        }

        private static string? GetTemplateTargetList(string projectPath, string templateName)
        {
            return Json_TimelineTemplate.GetTargetList(projectPath, templateName);
        }

        private static int GetNextSeq(string projectPath, string date, string tanto = "")
        {
            // All four stage folders are searched, so a number already used by a file in any stage
            // is not handed out again for the same date and tanto.
            var folders = new[] { "draft", "ready", "done", "abort" };
            return TimelineFileEntity.GetNextSeq(projectPath, date, folders, tanto, null);
        }
    }
}
