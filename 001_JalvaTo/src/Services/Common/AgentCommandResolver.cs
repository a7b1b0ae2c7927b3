/*
 * Finds the concrete file behind an agent command name. Rooted or separator-containing names are
 * checked directly. Otherwise each PATH directory is searched for .exe, and also for .cmd and .bat
 * when scripts are allowed. ResolveForShell returns the file found or the name unchanged.
 * BuildRedirectStartInfo prefers a real .exe, runs a .cmd or .bat through cmd.exe /c, and
 * otherwise uses the name as given, always with output redirected. Every call hits the file
 * system; nothing is cached.
 */
using System.Text;

namespace JalvaTo.Services.Common;

/// <summary>
/// Resolves command names for launcher execution.
/// Process launch prefers real executables so UseShellExecute=false can run agent CLIs.
/// </summary>
public static class AgentCommandResolver
{
    /// <summary>
    /// Order matters: within one directory, the first extension that exists wins.
    /// </summary>
    private static readonly string[] ShellPriorityExtensions = { ".exe", ".cmd", ".bat" };

    /// <summary>
    /// Resolves a command name for shell launch (prefers .exe first, then scripts).
    /// </summary>
    public static string ResolveForShell(string command)
    {
        return FindExecutable(command, includeScript: true) ?? command;
    }

    /// <summary>
    /// Creates ProcessStartInfo for stdout/stderr capture with UTF-8 output.
    /// </summary>
    public static System.Diagnostics.ProcessStartInfo BuildRedirectStartInfo(string command, string args)
    {
        // This first lookup accepts only .exe files, so a .exe later in PATH beats a script
        // earlier in PATH.
        var exePath = FindExecutable(command, includeScript: false);
        if (!string.IsNullOrEmpty(exePath) && exePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return CreateRedirectStartInfo(exePath, args);
        }

        // This second walk runs only when no .exe was found, so in practice it finds a .cmd or
        // .bat, or nothing.
        var scriptPath = FindExecutable(command, includeScript: true);
        if (!string.IsNullOrEmpty(scriptPath)
            && (scriptPath.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
                || scriptPath.EndsWith(".bat", StringComparison.OrdinalIgnoreCase)))
        {
            // Example: C:\bin\tool.cmd with args "-a" becomes cmd.exe /c ""C:\bin\tool.cmd" -a".
            // cmd strips the outer quote pair, so the inner quotes still protect a path with
            // spaces.
            return CreateRedirectStartInfo("cmd.exe", $"/c \"\"{scriptPath}\" {args}\"");
        }

        // Falls back to the command as given and lets the process start resolve it.
        return CreateRedirectStartInfo(exePath ?? command, args);
    }

    private static System.Diagnostics.ProcessStartInfo CreateRedirectStartInfo(string fileName, string args)
    {
        return new System.Diagnostics.ProcessStartInfo(fileName, args)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            CreateNoWindow = true
        };
    }

    /// <summary>
    /// Searches PATH for an executable file.
    /// Returns null when only script shims (.cmd/.bat) are found and includeScript is false.
    /// </summary>
    private static string? FindExecutable(string command, bool includeScript)
    {
        if (string.IsNullOrEmpty(command))
        {
            return null;
        }

        if (Path.IsPathRooted(command))
        {
            return ResolveRootedPath(command, includeScript);
        }

        // A relative name that contains a separator is resolved against the current directory, not
        // PATH.
        if (command.Contains(Path.DirectorySeparatorChar) || command.Contains(Path.AltDirectorySeparatorChar))
        {
            return ResolveRootedPath(Path.GetFullPath(command), includeScript);
        }

        var extensions = includeScript ? ShellPriorityExtensions : [".exe"];
        var pathValue = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;

        foreach (var directory in pathValue.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // Quotes around PATH entries are removed, and missing directories are skipped.
            var trimmedDirectory = directory.Trim().Trim('"');
            if (string.IsNullOrEmpty(trimmedDirectory) || !Directory.Exists(trimmedDirectory))
            {
                continue;
            }

            foreach (var extension in extensions)
            {
                // Appended extensions are tried before the exact name, so "tool.exe" checks
                // "tool.exe.exe" first.
                var candidate = Path.Combine(trimmedDirectory, command + extension);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            // The exact name is accepted only if its extension is in the allowed list, so
            // extension-less files are never returned.
            var exactPath = Path.Combine(trimmedDirectory, command);
            var exactExtension = Path.GetExtension(exactPath);
            if (!string.IsNullOrEmpty(exactExtension)
                && extensions.Contains(exactExtension, StringComparer.OrdinalIgnoreCase)
                && File.Exists(exactPath))
            {
                return exactPath;
            }
        }

        return null;
    }

    private static string? ResolveRootedPath(string fullPath, bool includeScript)
    {
        var extension = Path.GetExtension(fullPath);
        // With an explicit extension, the file must exist and the extension must be allowed; no
        // other extension is appended.
        if (!string.IsNullOrEmpty(extension))
        {
            if (File.Exists(fullPath)
                && (extension.Equals(".exe", StringComparison.OrdinalIgnoreCase)
                    || (includeScript
                        && (extension.Equals(".cmd", StringComparison.OrdinalIgnoreCase)
                            || extension.Equals(".bat", StringComparison.OrdinalIgnoreCase)))))
            {
                return fullPath;
            }

            return null;
        }

        // With no extension, .exe is tried first, then .cmd and .bat only when scripts are
        // allowed.
        var exePath = fullPath + ".exe";
        if (File.Exists(exePath))
        {
            return exePath;
        }

        if (includeScript)
        {
            var cmdPath = fullPath + ".cmd";
            if (File.Exists(cmdPath))
            {
                return cmdPath;
            }

            var batPath = fullPath + ".bat";
            if (File.Exists(batPath))
            {
                return batPath;
            }
        }

        return null;
    }
}
