/*
 * Loads the UI strings for one language from up to five .jsonc files and merges them into a single
 * lookup table. GetString returns the key itself when no string is found.
 */
using System.IO;
using System.Text.Json;
using JalvaTo.Tools;

namespace JalvaTo.Services.Common;

public class LocalizationService
{
    private Dictionary<string, string> _strings = [];
    private List<string> _orderedKeys = [];
    public string CurrentLanguage { get; private set; } = "ja";

    public static List<LanguageInfo> AvailableLanguages { get; } =
    [
        new("ja", "日本語"),
        new("zh", "中文"),
    ];

    public void LoadLanguage(string langCode)
    {
        // When several files define the same key, the later prefix wins on value, but the key
        // keeps the position where it first appeared. For example, a key found in both Msg and Lbl
        // takes its Lbl value but stays at its Msg position.
        string[] prefixes = ["Msg", "Lbl", "Const", "CLI_Msg", "IF_Msg"];

        var merged = new Dictionary<string, string>();
        var allKeys = new List<string>();
        foreach (var prefix in prefixes)
        {
            var filePath = ResolveResourcePath(langCode, prefix);
            // A file that is not found is skipped. If none is found, both tables become empty and
            // every GetString returns its key.
            if (filePath == null) continue;
            // Exceptions from reading or parsing are not caught here. Because the fields are only
            // assigned after the loop, such an exception leaves the previous language fully in
            // place.
            var json = File.ReadAllText(filePath);
            var dict = JsonHelper.DeserializeDictionary(json, filePath);
            if (dict != null)
            {
                foreach (var kvp in dict)
                {
                    if (!merged.ContainsKey(kvp.Key))
                        allKeys.Add(kvp.Key);
                    merged[kvp.Key] = kvp.Value;
                }
            }
        }

        _strings = merged;
        _orderedKeys = allKeys;
        CurrentLanguage = langCode;
    }

    /// <summary>
    /// The candidate paths are tried in order and the first that exists is used; the last one
    /// climbs four levels above the base directory.
    /// </summary>
    private static string? ResolveResourcePath(string langCode, string prefix)
    {
        string[] candidates =
        [
            Path.Combine(AppContext.BaseDirectory, "Resources", $"{prefix}_{langCode}.jsonc"),
            Path.Combine(AppContext.BaseDirectory, $"{prefix}_{langCode}.jsonc"),
            Path.Combine(Directory.GetCurrentDirectory(), "Resources", $"{prefix}_{langCode}.jsonc"),
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "Resources", $"{prefix}_{langCode}.jsonc"),
        ];
        foreach (var path in candidates)
        {
            if (File.Exists(path)) return path;
        }
        return null;
    }

    public string GetString(string key)
    {
        return _strings.TryGetValue(key, out var value) ? value : key;
    }

    public IReadOnlyList<string> GetKeysWithPrefix(string prefix)
    {
        // Only keys that begin with the prefix plus "-" match, returned in load order. For
        // example, "Lbl" matches "Lbl-Title" but not "LblTitle".
        var marker = prefix + "-";
        return _orderedKeys.Where(k => k.StartsWith(marker, StringComparison.Ordinal)).ToList();
    }
}

public record LanguageInfo(string Code, string DisplayName);
