/*
 * Reads and writes a front-matter block of five known keys at the top of ready-folder Markdown
 * reports. Parse splits raw text into a case-insensitive key dictionary and a trimmed body, and
 * Format does the reverse. Load reads a file and hands its text to Parse. Keys fixes both the
 * accepted key set and the write order.
 */
using System.IO;
using System.Text;
using JalvaTo.Entities;
using JalvaTo.Tools;

namespace JalvaTo.Models;

/// <summary>
/// Ready フォルダの日報ファイルに付随するメタデータ(Flag)の読み書きを担う。
/// </summary>
public static class TimelineReadyMetadata
{
    #region TimelineReady.Static fields...

    public const string KeyFlag = "Flag";
    public const string KeyParentReport = "ParentReportFileName";
    public const string KeyFeatureId = "FeatureId";
    public const string KeyControlNo = "ControlNo";
    public const string KeyRemarks = "Remarks";

    /// <summary>
    /// This order is the order Format writes keys in; keys not listed here are neither read by
    /// Parse nor written by Format.
    /// </summary>
    public static readonly string[] Keys = [KeyFlag, KeyParentReport, KeyFeatureId, KeyControlNo, KeyRemarks];
    #endregion

    #region TimelineReady.Methods...
    /// <summary>
    /// Markdown生テキストからメタデータと本文を分離する。
    /// </summary>
    /// <param name="content">Markdown の生テキスト。</param>
    /// <returns>メタデータ辞書と本文の組。</returns>
    public static (Dictionary<string, string> Metadata, string Body) Parse(string content)
    {
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(content))
        {
            return (metadata, string.Empty);
        }

        string[] lines = content.Split(["\r\n", "\n"], StringSplitOptions.None);
        // If the first line is not an opening "---", or no closing one follows later, no metadata
        // is returned and the whole trimmed text becomes the body.
        if (lines.Length < 2 || lines[0].Trim() != "---")
        {
            return (metadata, content.Trim());
        }

        int closingIndex = -1;
        for (int i = 1; i < lines.Length; i++)
        {
            if (lines[i].Trim() == "---")
            {
                closingIndex = i;
                break;
            }
        }

        if (closingIndex == -1)
        {
            return (metadata, content.Trim());
        }

        // Once a block exists, every known key is seeded with an empty string, so callers find all
        // five keys even if the file lists fewer; without a block the dictionary stays empty.
        foreach (string key in Keys)
        {
            metadata[key] = string.Empty;
        }

        for (int i = 1; i < closingIndex; i++)
        {
            string line = lines[i].Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }

            int colon = line.IndexOf(':');
            if (colon <= 0)
            {
                continue;
            }

            // Only the first colon splits the line, so "Remarks: a:b" gives "a:b". Key lookup
            // ignores case, a repeated key keeps its last value, and unknown keys are dropped.
            string key = line[..colon].Trim();
            string value = line[(colon + 1)..].Trim();
            if (metadata.ContainsKey(key))
            {
                metadata[key] = value;
            }
        }

        string[] bodyLines = lines[(closingIndex + 1)..];
        string body = string.Join(Environment.NewLine, bodyLines);
        return (metadata, body.Trim());
    }

    /// <summary>
    /// メタデータと本文を Front Matter 付きの Markdown テキストに整形する。
    /// </summary>
    /// <param name="metadata">保存するメタデータ辞書。</param>
    /// <param name="body">保存する本文。</param>
    /// <returns>整形済みの Markdown テキスト。</returns>
    public static string Format(IDictionary<string, string>? metadata, string? body)
    {
        string bodyText = (body ?? string.Empty).Trim();
        if (metadata == null)
        {
            return bodyText;
        }

        var frontMatterBuilder = new StringBuilder();
        foreach (string key in Keys)
        {
            if (metadata.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value))
            {
                frontMatterBuilder.AppendLine($"{key}: {value.Trim()}");
            }
        }

        // If every value is blank, no front matter is written at all. Example: Flag "red", Remarks
        // "" and body "x" give ---, Flag: red, --- and x, each on its own line, with a trailing
        // newline.
        if (frontMatterBuilder.Length == 0)
        {
            return bodyText;
        }

        return $"---{Environment.NewLine}{frontMatterBuilder}---{Environment.NewLine}{bodyText}{Environment.NewLine}";
    }

    /// <summary>
    /// メタデータから指定キーの値を取得する。未設定なら空文字。
    /// </summary>
    /// <param name="metadata">メタデータ辞書。</param>
    /// <param name="key">取得するキー。</param>
    /// <returns>該当する値。未設定なら空文字。</returns>
    public static string Get(IDictionary<string, string> metadata, string key)
    {
        // A missing key and a null value both come back as an empty string.
        return metadata.TryGetValue(key, out string? value) ? value ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// ファイルを読み込んでメタデータと本文を返す。
    /// </summary>
    /// <param name="filePath">対象ファイルのパス。</param>
    /// <returns>読み込んだメタデータと本文の組。</returns>
    public static (Dictionary<string, string> Metadata, string Body) Load(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return (new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), string.Empty);
        }

        string raw = TimelineEncodingDetector.ReadAllText(filePath);
        return Parse(raw);
    }
    #endregion
}
