/*
 * Turns a whitespace-separated command template into one argument string by replacing path,
 * message and session placeholders with quoted values, and orders option fragments so bare tokens
 * come first, then dash switches, then quoted or bracketed values. BuildProjectCommand and
 * BuildArgs both go through the private Build. Build normalizes dash characters in each token,
 * resolves placeholders, and pairs a flag with a placeholder that follows it. It also reports
 * whether a path value was written, so a project launch can pass the path as a working directory
 * instead. Quote escapes values for Windows command-line parsing, and Flatten turns message line
 * breaks into spaces. All members are static and share no state.
 */
namespace JalvaTo.Services.Common;

/// <summary>
/// Converts agent command templates into final argument strings.
/// </summary>
public static class AgentCommandBuilder
{
    /// <summary>
    /// Converts a project command template. When the template has no path placeholder and the agent
    /// supports a working folder, the path is returned as the working directory instead.
    /// </summary>
    /// <param name="template">User command template.</param>
    /// <param name="path">Target project or selected file path.</param>
    /// <param name="supportsWorkFolder">Whether launcher may pass path as a working-folder argument or shell .cwd.</param>
    /// <returns>Arguments and optional working directory for terminal launch.</returns>
    public static ProjectCommandResult BuildProjectCommand(string template, string path, bool supportsWorkFolder)
    {
        // An empty path returns empty args and no working directory, even when supportsWorkFolder
        // is true.
        if (string.IsNullOrEmpty(path))
        {
            return new ProjectCommandResult(string.Empty, null);
        }

        // A blank template gives no args, so the path can only reach the agent through the working
        // directory.
        if (string.IsNullOrWhiteSpace(template))
        {
            return new ProjectCommandResult(string.Empty, supportsWorkFolder ? path : null);
        }

        var built = Build(template, path, null, null);
        // Example: template "--continue" with path C:\p gives args "--continue" and working
        // directory C:\p. Template "[Path]" gives args "C:\p" in quotes and a null directory, so
        // the path is never passed both ways.
        if (!built.UsedPath && supportsWorkFolder)
        {
            return new ProjectCommandResult(built.Args, path);
        }

        return new ProjectCommandResult(built.Args, null);
    }

    /// <summary>
    /// Builds normalized command arguments from a user template.
    /// Supported tokens are [Path], [Message], and [session-id].
    /// Leading dash and long dash characters are normalized so -Dangerous and –Dangerous both work.
    /// </summary>
    /// <param name="template">User command template.</param>
    /// <param name="path">Target file or folder path.</param>
    /// <param name="message">Message to send.</param>
    /// <param name="sessionId">Session ID for resume operations.</param>
    /// <returns>Normalized argument string.</returns>
    public static string BuildArgs(string template, string path, string message, string sessionId)
    {
        return Build(template, path, message, sessionId).Args;
    }

    /// <summary>
    /// Joins command option fragments ordered by their classification.
    /// Empty option fragments are ignored.
    /// </summary>
    /// <param name="commandOptions">Optional command options.</param>
    /// <param name="blocks">Command option fragments.</param>
    /// <returns>Joined fragments with the options inserted before the first fragment of a later class.</returns>
    public static string CombineWithOptions(string commandOptions, params string[] blocks)
    {
        var activeBlocks = new List<string>();
        foreach (var block in blocks)
        {
            // Null and whitespace-only blocks trim to empty and are dropped before ordering.
            var trimmedBlock = block?.Trim() ?? string.Empty;
            if (!string.IsNullOrEmpty(trimmedBlock))
            {
                activeBlocks.Add(trimmedBlock);
            }
        }

        // ThenBy on the original index makes the sort stable within a class. Example: blocks
        // "\"x\"", "-a", "run" come out as run -a "x".
        activeBlocks = activeBlocks
            .Select((block, index) => new { block, index })
            .OrderBy(x => ClassifyBlock(x.block))
            .ThenBy(x => x.index)
            .Select(x => x.block)
            .ToList();

        var trimmedOptions = commandOptions?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(trimmedOptions))
        {
            return string.Join(" ", activeBlocks);
        }

        // The options string is placed as one unit after every block of the same or a lower class,
        // and before the first block of a higher class. It is classified only by its own first
        // character and is never split. Example: options "-y" with blocks "run" and "\"x\"" gives
        // run -y "x".
        var optionClass = ClassifyBlock(trimmedOptions);
        var insertIndex = activeBlocks.Count;
        for (var i = 0; i < activeBlocks.Count; i++)
        {
            if (ClassifyBlock(activeBlocks[i]) > optionClass)
            {
                insertIndex = i;
                break;
            }
        }
        activeBlocks.Insert(insertIndex, trimmedOptions);
        return string.Join(" ", activeBlocks);
    }

    /// <summary>
    /// Returns the ordering class of a command fragment:
    ///   0 = bare token
    ///   1 = dash-prefixed switch ('-Name')
    ///   2 = quoted or bracketed value ("..." or [ or { or &lt; start), or empty
    /// </summary>
    private static int ClassifyBlock(string block)
    {
        var trimmed = block.TrimStart();
        if (trimmed.Length == 0)
        {
            return 2;
        }
        var firstChar = trimmed[0];
        // Blocks are not dash-normalized here, so the long dash forms are checked directly.
        if (firstChar == '-' || firstChar == '–' || firstChar == '—' || firstChar == '―')
        {
            return 1;
        }
        if (firstChar == '"' || firstChar == '[' || firstChar == '<' || firstChar == '{')
        {
            return 2;
        }
        return 0;
    }

    private static BuildResult Build(string template, string path, string message, string sessionId)
    {
        if (string.IsNullOrWhiteSpace(template))
        {
            return new BuildResult(string.Empty, false);
        }

        // Runs of spaces and tabs count as one separator, so the output is always rejoined with
        // single spaces.
        var tokens = template.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        var result = new List<string>();
        var usedPath = false;

        for (var i = 0; i < tokens.Length; i++)
        {
            // Dashes are normalized before placeholder detection and flag checks, so later steps
            // only ever see '-'.
            var token = NormalizeDashes(tokens[i]);
            var kind = GetPlaceholderKind(token);
            if (kind != PlaceholderKind.None)
            {
                var value = ResolveValue(kind, path, message, sessionId);
                // A placeholder whose value is null or empty is dropped entirely rather than
                // emitted as an empty quoted string.
                if (!string.IsNullOrEmpty(value))
                {
                    result.Add(Quote(value, flatten: kind == PlaceholderKind.Message));
                    if (kind == PlaceholderKind.Path)
                    {
                        usedPath = true;
                    }
                }
                continue;
            }

            // A flag followed by a placeholder is consumed as a pair, and i++ skips the
            // placeholder. Example: "-m [Message]" with message "hi\nthere" becomes -m "hi there".
            // If the value is empty, only the flag is kept.
            var nextKind = i + 1 < tokens.Length ? GetPlaceholderKind(NormalizeDashes(tokens[i + 1])) : PlaceholderKind.None;
            if (IsFlag(token) && nextKind != PlaceholderKind.None)
            {
                var value = ResolveValue(nextKind, path, message, sessionId);
                i++;
                if (!string.IsNullOrEmpty(value))
                {
                    result.Add(token + " " + Quote(value, flatten: nextKind == PlaceholderKind.Message));
                    if (nextKind == PlaceholderKind.Path)
                    {
                        usedPath = true;
                    }
                }
                else
                {
                    result.Add(token);
                }
                continue;
            }

            result.Add(token);
        }

        return new BuildResult(string.Join(" ", result), usedPath);
    }

    private static string NormalizeDashes(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return token;
        }

        var normalized = token
            .Replace('–', '-')
            .Replace('—', '-')
            .Replace('―', '-');

        // Example: "-resume" or "–resume" becomes "--resume". The test is a prefix match, so any
        // token starting with -resume gains the extra dash.
        if (normalized.StartsWith("-resume", StringComparison.Ordinal) && !normalized.StartsWith("--", StringComparison.Ordinal))
        {
            return "-" + normalized;
        }

        return normalized;
    }

    private static bool IsFlag(string token)
    {
        // A lone "-" is not treated as a flag.
        return token.StartsWith("-", StringComparison.Ordinal) && token.Length > 1;
    }

    private static PlaceholderKind GetPlaceholderKind(string token)
    {
        // Any mix of brackets, angle brackets, braces and percent signs is stripped from both
        // ends, and the comparison ignores case. So "[Path]", "<path>", "{PATH}" and "%path%" all
        // match.
        var normalized = token.Trim().Trim('[', ']', '<', '>', '{', '}', '%').Trim().ToLowerInvariant();
        if (normalized == "path")
        {
            return PlaceholderKind.Path;
        }
        if (normalized == "message")
        {
            return PlaceholderKind.Message;
        }
        if (normalized == "session-id" || normalized == "sessionid" || normalized == "session_id")
        {
            return PlaceholderKind.SessionId;
        }
        return PlaceholderKind.None;
    }

    private static string? ResolveValue(PlaceholderKind kind, string path, string message, string sessionId)
    {
        return kind switch
        {
            PlaceholderKind.Path       => path,
            PlaceholderKind.Message    => message,
            PlaceholderKind.SessionId  => sessionId,
            _                          => null,
        };
    }

    private static string Quote(string value, bool flatten = false)
    {
        var text = flatten ? Flatten(value) : value;
        // The first pass doubles any backslashes in front of a quote and escapes the quote, so a"b
        // becomes a\"b. The second pass doubles trailing backslashes, so C:\dir\ becomes
        // "C:\dir\\" and the closing quote stays a delimiter.
        var escaped = System.Text.RegularExpressions.Regex.Replace(text, @"(\\*)""", "$1$1\\\"");
        escaped = System.Text.RegularExpressions.Regex.Replace(escaped, @"(\\+)$", "$1$1");
        return "\"" + escaped + "\"";
    }

    private static string Flatten(string value)
    {
        // \r\n is replaced first so that a CRLF pair becomes one space, not two.
        return value
            .Replace("\r\n", " ")
            .Replace("\n", " ")
            .Replace("\r", " ");
    }

    private enum PlaceholderKind
    {
        None,
        Path,
        Message,
        SessionId
    }

    /// <summary>
    /// UsedPath is true only when a non-empty path value was actually written into Args.
    /// </summary>
    private sealed record BuildResult(string Args, bool UsedPath);

    public sealed record ProjectCommandResult(string Args, string? WorkingDirectory);
}
