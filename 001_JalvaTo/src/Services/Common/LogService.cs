/*
 * Appends timestamped lines to one log file per day, in a log folder beside the application. Each
 * line is written as "kbn/ope:msg", and LogCommand adds the command line, exit code and error text
 * to the message. Each write reopens the file in append mode, so no handle is held open between
 * calls.
 */
using System.IO;
using System.Text;

namespace JalvaTo.Services.Common;

public class LogService
{
    public const string OpeStart = "Start";
    public const string OpeEnd = "End";
    /// <summary>
    /// The lock is static, so writes from every instance in the process are serialized. Other
    /// processes are not covered by it; FileShare.ReadWrite only lets them share the file.
    /// </summary>
    private static readonly object _writeLock = new();
    private readonly string _logDir;

    public LogService()
    {
        _logDir = Path.Combine(AppContext.BaseDirectory, "log");
    }

    public string LogDirectory => _logDir;

    public void Log(string kbn, string ope, string msg)
    {
        WriteLine($"{kbn}/{ope}:{msg}");
    }

    public void LogCommand(string kbn, string ope, string cli, int? exitCode, string? error = null)
    {
        // A null exit code, as from a launch that is not awaited, is written as -1.
        string code = exitCode?.ToString() ?? "-1";
        string err = string.IsNullOrEmpty(error) ? "(none)" : error;
        string msg = $"{cli} | ExitCode: {code} | Error: {err}";
        WriteLine($"{kbn}/{ope}:{msg}");
    }

    private void WriteLine(string message)
    {
        Directory.CreateDirectory(_logDir);
        // The file name comes from the local date at the moment of writing, so lines written after
        // midnight go into the next day's file.
        string fileName = $"{DateTime.Now:yyyyMMdd}.log";
        string filePath = Path.Combine(_logDir, fileName);
        string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
        AppendLine(filePath, line + Environment.NewLine);
    }

    private static void AppendLine(string filePath, string line)
    {
        const int maxRetries = 5;
        for (int i = 0; i < maxRetries; i++)
        {
            try
            {
                lock (_writeLock)
                {
                    using var fs = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    byte[] bytes = Encoding.UTF8.GetBytes(line);
                    fs.Write(bytes, 0, bytes.Length);
                }
                break;
            }
            catch (IOException) when (i < maxRetries - 1)
            {
                // Only the first four IOExceptions reach this wait of 50 ms before the next try;
                // the when filter lets a fifth propagate to the caller.
                Thread.Sleep(50);
            }
        }
    }
}
