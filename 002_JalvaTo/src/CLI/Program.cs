/*
 * Runs the command-line entry: it picks the UI language from a --lang option, loads localized
 * strings, ensures timeline defaults are installed, then either prints localized help or passes
 * all arguments to CliService.TryExecute. The result is reported only through
 * Environment.ExitCode. It stays 0 on success and becomes 1 when TryExecute returns false or any
 * exception escapes; both failure paths log through ErrorService and write a message to standard
 * error.
 */
namespace JalvaTo.CLI;

using JalvaTo.Tools;
using static JalvaTo.Tools.Messages;

using JalvaTo.Services.Common;

/// <summary>
/// JalvaTo CLIエントリーポイント。
/// </summary>
public static class Program
{
    /// <summary>
    /// エントリーポイント
    /// JalvaTo_CLI.exe "C:\MyProject" --timeline_template "ErrLog.md"
    /// JalvaTo_CLI.exe "C:\MyProject" --timeline_template "Review.md" --targets "ModuleA,ModuleB,ModuleC"
    /// </summary>
    public static void Main(string[] args)
    {
        try
        {
            // --lang オプションでUI言語を事前決定（他の初期化より前に処理）
            var cliLang = "ja";
            // Scans every argument, so --lang may appear anywhere; if it is given more than once
            // the last one wins, and a trailing --lang with no value is ignored.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--lang" && i + 1 < args.Length)
                {
                    // Moves past the value so it is not itself tested as an option name.
                    i++;
                    // Only "jp" and "zh" are recognised; "ja", "en" or anything else falls back to
                    // "ja". For example, --lang ZH gives "zh" after lowercasing, and "jp" maps to
                    // "ja".
                    cliLang = args[i].ToLowerInvariant() switch
                    {
                        "jp" => "ja",
                        "zh" => "zh",
                        _    => "ja",
                    };
                }
            }
            // Must run before any GetString call below, including the help text and the failure
            // message.
            Localization.LoadLanguage(cliLang);

            // Called on every run, even when only help is shown.
            TimelineBootstrapService.EnsureInstalledDefaults();

            // ヘルプ表示（引数なしまたは明示的なヘルプ要求時のみ）
            if (args.Length == 0 || args.Any(a => a == "--help" || a == "-h" || a == "/?"))
            {
                new LogService().Log("JalvaTo_CLI", "Start", "JalvaTo_CLI " + string.Join(" ", args));
                // Lines are joined with a fixed CRLF rather than the platform newline.
                var nl = "\r\n";
                // The first help message goes to standard error and the rest to standard output.
                Console.Error.WriteLine(Localization.GetString("CLI_MSG001"));
                Console.WriteLine(Localization.GetString("CLI_MSG002")
                    + $"{nl}  {Localization.GetString("CLI_MSG023")}"
                    + $"{nl}  "
                    + $"{nl}{Localization.GetString("CLI_MSG003")}"
                    + $"{nl}{Localization.GetString("CLI_MSG006")}"
                    + $"{nl}{Localization.GetString("CLI_MSG007")}"
                    + $"{nl}{Localization.GetString("CLI_MSG017")}"
                    + $"{nl}{Localization.GetString("CLI_MSG008")}"
                    + $"{nl}{Localization.GetString("CLI_MSG013")}"
                    + nl
                    + $"{nl}{Localization.GetString("CLI_MSG004")}"
                    + $"{nl}  JalvaTo_CLI \"C:\\MyProject\" --timeline_template \"ErrLog.md\""
                    + $"{nl}  JalvaTo_CLI \"C:\\MyProject\" --timeline_template \"Review.md\""
                    + $"{nl}  JalvaTo_CLI \"C:\\MyProject\" --timeline_template \"Review.md\" --targets \"ModuleA,ModuleB,ModuleC\""
                    + nl
                    + $"{nl}{Localization.GetString("CLI_MSG005")}"
                    + $"{nl}  schtasks /create /tn \"JalvaTo_DailyErrLog\" /tr \"C:\\path\\to\\JalvaTo_CLI.exe \\\"C:\\MyProject\\\" --timeline_template ErrLog.md\" /sc daily /st 09:00");
                new LogService().Log("JalvaTo_CLI", "End", "ヘルプ表示");
                return;
            }

            if (!CliService.TryExecute(args))
            {
                var errMsg = Localization.GetString("CLI_MSG009");
                new ErrorService().Log(new Exception(errMsg), "JalvaTo_CLI.Main");
                Console.Error.WriteLine(errMsg);
                Environment.ExitCode = 1;
            }

            new LogService().Log("JalvaTo_CLI", "End", $"終了コード: {Environment.ExitCode}");
        }
        catch (Exception ex)
        {
            new ErrorService().Log(ex, "JalvaTo_CLI.Main");
            Console.Error.WriteLine("[FATAL] " + ex.Message);
            Environment.ExitCode = 1;
        }
    }
}
