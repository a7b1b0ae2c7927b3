using System.Text;
using JalvaTo.Tools;

// Localization, Environment.ExitCode, the console and the files beside the executable are
// shared by the whole process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalvaTo.Tests;

/// <summary>Test helpers: temp folders, the stubs/ folder on PATH, console capture.</summary>
internal static class TestEnv
{
    public static readonly string StubsDir = FindStubs();

    private static string FindStubs()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
        var stubs = Path.Combine(dir!.FullName, "stubs");
        // where.exe and the opencode stand-in are found on PATH, as on a user's machine.
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.Split(Path.PathSeparator).Contains(stubs))
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        return stubs;
    }

    public static string NewTempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "jalvato-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Runs the action with stdout and stderr captured; returns (out, err).</summary>
    public static (string Out, string Err) Capture(Action action)
    {
        _ = StubsDir;
        var oldOut = Console.Out;
        var oldErr = Console.Error;
        var o = new StringWriter();
        var e = new StringWriter();
        Console.SetOut(o);
        Console.SetError(e);
        try { action(); }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldErr);
            Messages.Localization.LoadLanguage("ja");
        }
        return (o.ToString(), e.ToString());
    }

    public static void WriteFile(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text, new UTF8Encoding(false));
    }
}

/// <summary>Keeps the named files beside the executable as they were: restored, or deleted if absent.</summary>
internal sealed class BesideExe(params string[] names) : IDisposable
{
    private readonly Dictionary<string, byte[]?> _saved = names
        .Select(n => Path.Combine(AppContext.BaseDirectory, n))
        .ToDictionary(p => p, p => File.Exists(p) ? File.ReadAllBytes(p) : null);

    public void Dispose()
    {
        foreach (var (path, bytes) in _saved)
            if (bytes == null) File.Delete(path); else File.WriteAllBytes(path, bytes);
    }
}
