using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace JalvaTo.Tools;

/// <summary>
/// Reads and writes the program's JSONC files. Comments and trailing commas are read; keys are
/// written as the properties are named (PascalCase) and read without regard to case. A parse
/// failure throws InvalidOperationException naming the file.
/// </summary>
public static class JsonHelper
{
    private static readonly JsonSerializerOptions Options = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static T? Deserialize<T>(string json, string sourcePath)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, Options);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"JSON parse error: {sourcePath}: {ex.Message}", ex);
        }
    }

    public static Dictionary<string, string>? DeserializeDictionary(string json, string path)
        => Deserialize<Dictionary<string, string>>(json, path);

    /// <summary>A missing file gives an empty list.</summary>
    public static List<T> LoadList<T>(string path)
    {
        if (!File.Exists(path)) return [];
        return Deserialize<List<T>>(File.ReadAllText(path), path) ?? [];
    }

    /// <summary>A missing file gives a new T.</summary>
    public static T Load<T>(string path) where T : new()
    {
        if (!File.Exists(path)) return new T();
        return Deserialize<T>(File.ReadAllText(path), path) ?? new T();
    }

    /// <summary>Writes indented UTF-8. The folder must exist.</summary>
    public static void Save<T>(string path, T data)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(data, Options), new UTF8Encoding(false));
    }

    /// <summary>Value equality: both sides serialize to the same JSON.</summary>
    public static bool AreEqual<T>(T a, T b)
        => JsonSerializer.Serialize(a, Options) == JsonSerializer.Serialize(b, Options);

    /// <summary>When newPath is missing and oldPath exists, newPath is made as a copy of oldPath.</summary>
    public static void EnsureMigrated(string newPath, string oldPath)
    {
        if (!File.Exists(newPath) && File.Exists(oldPath))
            File.Copy(oldPath, newPath);
    }
}
