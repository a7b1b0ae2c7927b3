/*
 * Writes error and warning entries to one shared log file, error.log, in a "log" folder under the
 * application base directory. Both Log overloads build a single text entry and pass it to
 * AppendLine, which does the locking and retrying. LogNoStop adds a "[NoStop]" marker to the
 * context and then calls the matching Log overload, so every entry ends up in the same file.
 */
using System.Runtime.CompilerServices;
using System.Text;

namespace JalvaTo.Services.Common;

public class ErrorService
{
    /// <summary>
    /// Static, so every ErrorService instance in the process takes the same lock and entries from
    /// different threads do not interleave.
    /// </summary>
    private static readonly object _writeLock = new();
    private readonly string _logDir;

    public ErrorService()
    {
        _logDir = Path.Combine(AppContext.BaseDirectory, "log");
    }

    /// <summary>
    /// Tries the write up to 5 times and sleeps 50 ms after each IOException. On the fifth try the
    /// catch filter is false, so that IOException reaches the caller. Other exception types are
    /// never retried.
    /// </summary>
    private static void AppendLine(string filePath, string line)
    {
        const int maxRetry = 5;
        for (var i = 0; i < maxRetry; i++)
        {
            try
            {
                lock (_writeLock)
                {
                    // FileShare.ReadWrite lets other handles keep the file open while this one
                    // appends.
                    using var fs = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    var bytes = Encoding.UTF8.GetBytes(line);
                    fs.Write(bytes, 0, bytes.Length);
                }
                break;
            }
            catch (IOException) when (i < maxRetry - 1)
            {
                System.Threading.Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// The entry is the timestamp, "ERROR:", the exception type and message, and an optional
    /// context, followed by the stack trace and inner details on later lines. The directory is
    /// created on every call, so deleting the log folder while the program runs does not break
    /// logging.
    /// </summary>
    public void Log(Exception exception, string? context = null)
    {
        Directory.CreateDirectory(_logDir);
        var filePath = Path.Combine(_logDir, "error.log");

        var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        var exCaption = $"{exception.GetType().Name}: {exception.Message}";
        var logEntry = $"[{timestamp}] ERROR: {exCaption}";

        if (!string.IsNullOrEmpty(context))
            logEntry += $" | Context: {context}";

        // Stack trace
        logEntry += $"\nStackTrace: {exception.StackTrace}";
        // Inner exception chain + Data
        logEntry += BuildInnerDetails(exception);

        AppendLine(filePath, logEntry + Environment.NewLine);
    }

    /// <summary>
    /// Each piece starts with "\n", so the result can be added straight after the stack trace. It
    /// lists the outer exception's Data entries, then each inner exception in turn with its
    /// message, stack trace and Data, until InnerException is null.
    /// </summary>
    private static string BuildInnerDetails(Exception exception)
    {
        var sb = new StringBuilder();

        if (exception.Data.Count > 0)
        {
            foreach (System.Collections.DictionaryEntry d in exception.Data)
                sb.Append($"\nData: {d.Key}={d.Value}");
        }

        var inner = exception.InnerException;
        while (inner != null)
        {
            sb.Append($"\nInner {inner.GetType().Name}: {inner.Message}");
            sb.Append($"\nInner StackTrace: {inner.StackTrace}");
            if (inner.Data.Count > 0)
            {
                foreach (System.Collections.DictionaryEntry d in inner.Data)
                    sb.Append($"\nInner Data: {d.Key}={d.Value}");
            }
            inner = inner.InnerException;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Warning entries carry the calling file path, line number and member name, taken from the
    /// caller attributes. The parameters exist so a wrapper can pass the original caller's location
    /// through.
    /// </summary>
    public void Log(string message, string? context = null, [CallerFilePath] string? filePath = null, [CallerMemberName] string? memberName = null, [CallerLineNumber] int lineNumber = 0)
    {
        Directory.CreateDirectory(_logDir);
        var logFile = Path.Combine(_logDir, "error.log");

        var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        var logEntry = $"[{timestamp}] WARN: {message} | {filePath}:{lineNumber} {memberName}";

        if (!string.IsNullOrEmpty(context))
            logEntry += $" | Context: {context}";

        AppendLine(logFile, logEntry + Environment.NewLine);
    }

    /// <summary>ログに記録するが画面にはエラー表示しない（処理は継続する）。</summary>
    public void LogNoStop(Exception exception, string context)
    {
        Log(exception, "[NoStop]" + context);
    }

    /// <summary>警告ログを記録（画面にエラー表示しない）。</summary>
    public void LogNoStop(string message, string context, [CallerFilePath] string? filePath = null, [CallerMemberName] string? memberName = null, [CallerLineNumber] int lineNumber = 0)
    {
        // The caller information is passed on explicitly, so the entry shows where LogNoStop was
        // called rather than this line.
        Log(message, "[NoStop]" + context, filePath, memberName, lineNumber);
    }
}
