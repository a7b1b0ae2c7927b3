/*
 * Turns Markdown text or a Markdown file into a complete HTML page for preview. A leading block
 * between --- markers is split off when it looks like key: value data. The body is rendered with
 * Markdig. Image sources are rewritten to absolute file URIs wrapped in links, and tables are
 * wrapped in a scrolling div. The frontmatter is then prepended as a definition list. The result
 * is substituted into a fixed template whose doubled braces are collapsed before its placeholders
 * are filled. Instances hold no state, and Convert builds a fresh pipeline on every call.
 */
using Markdig;
using System.IO;
using System.Text;

namespace JalvaTo.Services;

/// <summary>
/// Converts Markdown text to styled HTML for preview in WebView2.
/// Supports UTF-8, code blocks, tables, images, and YAML frontmatter rendering.
/// </summary>
public class MarkdownConverter
{
    /// <summary>
    /// Extracts YAML frontmatter (between --- markers) from Markdown text.
    /// </summary>
    /// <param name="markdown">Raw Markdown text.</param>
    /// <returns>A tuple of (yaml, body) where yaml is null if no frontmatter found.</returns>
    private static (string? Yaml, string Body) ParseFrontmatter(string markdown)
    {
        // Example: "---\ntitle: X\n---\nBody" gives yaml "title: X" and body "Body". The search
        // starts at index 3 to skip the opening marker. closeIdx > 3 rejects "------". The closing
        // marker is the next "---" anywhere, not necessarily on a line of its own.
        if (markdown.StartsWith("---"))
        {
            var closeIdx = markdown.IndexOf("---", 3, StringComparison.Ordinal);
            if (closeIdx > 3)
            {
                var yaml = markdown[3..closeIdx].Trim();
                // Without a recognizable key, the whole text is returned unchanged, so a leading
                // thematic break stays ordinary Markdown.
                if (ContainsYamlKey(yaml))
                {
                    var body = markdown[(closeIdx + 3)..].TrimStart();
                    return (yaml, body);
                }
            }
        }
        return (null, markdown);
    }

    private static bool ContainsYamlKey(string yaml)
    {
        // Blank lines and # comment lines are skipped. A line counts when the text before its
        // first colon is non-empty and made only of letters, digits, '-' or '_'. So "title: x"
        // qualifies, but "a b: c" does not.
        foreach (var rawLine in yaml.Split('\n'))
        {
            var trimmed = rawLine.TrimStart();
            if (trimmed.Length == 0 || trimmed[0] == '#')
            {
                continue;
            }
            var idx = trimmed.IndexOf(':');
            if (idx <= 0)
            {
                continue;
            }
            var key = trimmed[..idx];
            if (key.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_'))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Reads a Markdown file and converts it to HTML.
    /// </summary>
    /// <param name="mdFilePath">Path to the .md file.</param>
    /// <param name="bodyMaxWidthPx">Max width in px; null = no upper bound (100% width).</param>
    /// <returns>Full HTML document string.</returns>
    public string ConvertFile(string mdFilePath, int? bodyMaxWidthPx = 1200)
    {
        if (!File.Exists(mdFilePath))
        {
            // A missing file yields a bare paragraph fragment, not the full templated document.
            return $"<p style='color:red;'>{string.Format(Tools.Messages.MSG_FILE_NOT_FOUND, mdFilePath)}</p>";
        }

        var markdown = File.ReadAllText(mdFilePath, Encoding.UTF8);
        // The file's folder becomes sourceDir, which enables image path resolution in Convert.
        var sourceDir = Path.GetDirectoryName(mdFilePath);
        return Convert(markdown, sourceDir, bodyMaxWidthPx);
    }

    /// <summary>
    /// Renders YAML frontmatter content as a styled HTML definition list.
    /// </summary>
    private static string RenderFrontmatterAsHtml(string yaml)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<dl class=\"yaml-frontmatter\">");

        // The stack holds the parent keys of the currently open nested mappings, and assumes two
        // spaces of indent per level.
        var stack = new Stack<string>();
        foreach (var rawLine in yaml.Split('\n'))
        {
            var line = rawLine.TrimEnd();
            if (string.IsNullOrEmpty(line))
            {
                continue;
            }
            var indent = line.Length - line.TrimStart().Length;

            // Pop nested levels deeper than current indent
            while (indent <= (stack.Count - 1) * 2 && stack.Count > 0)
            {
                // Example: "a:" at indent 0 pushes a. "  b: 1" at indent 2 keeps it, since 2 <= 0
                // is false, and renders key a.b. A later "c: 2" at indent 0 pops a and renders c.
                stack.Pop();
            }

            var colonIdx = line.IndexOf(':');
            // Lines without a colon, such as "- item" list entries, are skipped entirely.
            if (colonIdx < 0)
            {
                continue;
            }

            var key = line[..colonIdx].Trim();
            var val = line[(colonIdx + 1)..].Trim();

            var fullKey = stack.Count > 0
                ? string.Join(".", stack.Reverse()) + "." + key
                : key;

            // An empty value means the key opens a nested mapping. It is pushed as a parent and
            // not rendered itself.
            if (string.IsNullOrEmpty(val))
            {
                stack.Push(key);
            }
            else
            {
                // Both key and value are HTML-encoded, so characters such as < and & in YAML show
                // as text.
                sb.AppendLine($"  <dt>{System.Net.WebUtility.HtmlEncode(fullKey)}</dt>");
                sb.AppendLine($"  <dd>{System.Net.WebUtility.HtmlEncode(val)}</dd>");
            }
        }

        sb.AppendLine("</dl>");
        return sb.ToString();
    }

    /// <summary>
    /// Full HTML template with CSS styling for Japanese-friendly documentation.
    /// CSS braces are written doubled as {{ }} and collapsed to single braces in Convert before the placeholders are substituted.
    /// The table CSS uses a div.table-scroll wrapper; when no horizontal scroll occurs, the behaviour matches plain table width:100%.
    /// The img CSS caps thumbnails at 320x240 and keeps aspect ratio via object-fit.
    /// The body-width placeholder is substituted before the body so that body HTML containing a literal {body} token (e.g. a code sample) isn't re-interpreted.
    ///   - null           : no upper bound, full panel width.
    ///   - int            : explicit max width in px.
    /// </summary>
    private static readonly string HtmlTemplate = @"<!DOCTYPE html>
<html lang=""ja"">
<head>
<meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
<style>
    body {{
        font-family: 'Segoe UI', Meiryo, sans-serif;
        font-size: 14px;
        line-height: 1.6;
        {bodyWidthCss}
        margin: 20px auto;
        padding: 0 20px;
        color: #333;
    }}
    h1 {{ font-size: 24px; border-bottom: 2px solid #2c6fbb; padding-bottom: 8px; margin-top: 32px; }}
    h2 {{ font-size: 20px; border-bottom: 1px solid #ddd; padding-bottom: 4px; margin-top: 28px; }}
    h3 {{ font-size: 17px; margin-top: 24px; }}
    h4 {{ font-size: 15px; margin-top: 20px; }}
    pre {{
        background: #f5f5f5;
        border: 1px solid #ddd;
        border-radius: 4px;
        padding: 12px;
        overflow-x: auto;
        font-size: 13px;
    }}
    code {{
        background: #f0f0f0;
        padding: 2px 6px;
        border-radius: 3px;
        font-size: 13px;
    }}
    pre code {{
        background: transparent;
        padding: 0;
    }}
    table {{
        border-collapse: collapse;
        width: 100%;
        margin: 16px 0;
    }}
    th, td {{
        border: 1px solid #ddd;
        padding: 8px 12px;
        text-align: left;
    }}
    th {{
        background: #f0f4f8;
        font-weight: 600;
    }}
    blockquote {{
        border-left: 4px solid #2c6fbb;
        margin: 16px 0;
        padding: 8px 16px;
        background: #f8f9fa;
    }}
    img {{
        max-width: 100%;
    }}
    img.md-thumb {{
        max-width: 320px;
        max-height: 240px;
        object-fit: contain;
        border: 1px solid #ddd;
        border-radius: 4px;
        padding: 4px;
        background: #fff;
        cursor: zoom-in;
    }}
    a.md-img-link:hover img.md-thumb {{
        border-color: #2c6fbb;
        box-shadow: 0 0 4px rgba(44, 111, 187, 0.4);
    }}
    div.table-scroll {{
        overflow-x: auto;
        margin: 16px 0;
    }}
    div.table-scroll table {{
        margin: 0;
    }}
    a {{ color: #2c6fbb; text-decoration: none; }}
    a:hover {{ text-decoration: underline; }}
    dl.yaml-frontmatter {{
        background: #f8f9fa;
        border: 1px solid #ddd;
        border-radius: 4px;
        padding: 12px 16px;
        margin-bottom: 24px;
        display: grid;
        grid-template-columns: auto 1fr;
        gap: 4px 12px;
    }}
    dl.yaml-frontmatter dt {{
        font-weight: 600;
        color: #2c6fbb;
        white-space: nowrap;
    }}
    dl.yaml-frontmatter dd {{
        margin: 0;
    }}
</style>
</head>
<body>
{body}
</body>
</html>";

    /// <summary>
    /// Converts Markdown text to a complete HTML document.
    /// </summary>
    /// <param name="markdown">Markdown source text.</param>
    /// <param name="sourceDir">Directory of the source .md file; when set, relative image paths are resolved to absolute file URIs.
    /// Null/empty leaves image paths untouched (callers with memory text only).</param>
    /// <param name="bodyMaxWidthPx">Max width of the rendered body in px; null = no upper bound, body spans the panel width.</param>
    /// <returns>Full HTML document string.</returns>
    public string Convert(string markdown, string? sourceDir = null, int? bodyMaxWidthPx = 1200)
    {
        // Frontmatter is removed before Markdig runs so that the YAML is not rendered as Markdown
        // paragraphs.
        var (frontmatter, body) = ParseFrontmatter(markdown);

        var pipeline = new MarkdownPipelineBuilder()
            .UseAdvancedExtensions()             // tables, strikethrough, etc.
            .UseSoftlineBreakAsHardlineBreak()   // single \n becomes <br>
            .Build();

        var htmlBody = Markdig.Markdown.ToHtml(body, pipeline);
        // Image rewriting and table wrapping run on the Markdig output only, before the
        // frontmatter HTML is prepended.
        htmlBody = ResolveImageSources(htmlBody, sourceDir);
        htmlBody = WrapTablesInScrollContainer(htmlBody);

        if (frontmatter != null)
        {
            var yamlHtml = RenderFrontmatterAsHtml(frontmatter);
            htmlBody = yamlHtml + "\n" + htmlBody;
        }

        // Braces are collapsed before any substitution, and {body} is filled last. Braces or a
        // {bodyWidthCss} token inside the rendered body therefore survive untouched.
        return HtmlTemplate
            .Replace("{{", "{")
            .Replace("}}", "}")
            .Replace("{bodyWidthCss}", BuildBodyWidthCss(bodyMaxWidthPx))
            .Replace("{body}", htmlBody);
    }

    /// <summary>
    /// Builds the CSS snippet for body width: null -> none, otherwise max-width Npx.
    /// </summary>
    private static string BuildBodyWidthCss(int? bodyMaxWidthPx)
    {
        // Example: 1200 gives "max-width: 1200px;". Any non-null value, including zero or a
        // negative number, is written as is.
        return bodyMaxWidthPx switch
        {
            null => "max-width: none;",
                _ => $"max-width: {bodyMaxWidthPx.GetValueOrDefault()}px;"
        };
    }

    /// <summary>
    /// Rewrites &lt;img src="..."&gt; references: relative paths are resolved against sourceDir, and each resolved image
    /// is wrapped in an anchor pointing to its file URI. Every image gets the md-thumb class.
    /// </summary>
    private static string ResolveImageSources(string htmlBody, string? sourceDir)
    {
        // Without sourceDir, images are left exactly as Markdig emitted them, with no md-thumb
        // class and no link.
        if (string.IsNullOrEmpty(sourceDir))
        {
            return htmlBody;
        }

        return ImgTagRegex.Replace(htmlBody, match =>
        {
            // Group 1 is the src as it appears in the HTML, so it may still contain entities and
            // percent escapes.
            var originalSrc = match.Groups[1].Value;
            var absoluteUri = ResolveToAbsoluteUri(originalSrc, sourceDir);
            if (absoluteUri == null)
            {
                // Web, data, file and fragment sources keep their src and gain the thumbnail
                // class, but are not wrapped in a link.
                return AddThumbClass(match.Value);
            }

            var newTag = System.Text.RegularExpressions.Regex.Replace(
                match.Value,
                @"\bsrc\s*=\s*""[^""]+""",
                "src=\"" + absoluteUri + "\"",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            newTag = AddThumbClass(newTag);

            return $"<a href=\"{absoluteUri}\" class=\"md-img-link\">{newTag}</a>";
        });
    }

    /// <summary>
    /// Only these prefixes are excluded; any other text is treated as a file path.
    /// </summary>
    private static bool IsUnresolvableSrc(string src) =>
        src.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || src.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || src.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
            || src.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
            || src.StartsWith("#", StringComparison.Ordinal);

    private static string? ResolveToAbsoluteUri(string src, string sourceDir)
    {
        if (IsUnresolvableSrc(src))
        {
            return null;
        }
        try
        {
            // HTML entities are decoded first, then percent escapes, so "a%20b.png" becomes "a
            // b.png" before the path is built.
            var decoded = Uri.UnescapeDataString(System.Net.WebUtility.HtmlDecode(src));
            // Relative paths are combined with sourceDir. GetFullPath then collapses segments such
            // as "..".
            var candidate = Path.IsPathRooted(decoded)
                ? Path.GetFullPath(decoded)
                : Path.GetFullPath(Path.Combine(sourceDir, decoded));
            return new Uri(candidate).AbsoluteUri;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or UriFormatException)
        {
            // Path or URI errors are logged without stopping the render, and the image keeps its
            // original src.
            new Services.Common.ErrorService().LogNoStop(ex, "MarkdownImageResolve");
            return null;
        }
    }

    private static string AddThumbClass(string imgTag)
    {
        // An existing class attribute is extended with md-thumb rather than duplicated.
        var m = System.Text.RegularExpressions.Regex.Match(imgTag, @"\bclass\s*=\s*""([^""]*)""", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (m.Success)
        {
            return imgTag.Replace(m.Value, "class=\"" + m.Groups[1].Value + " md-thumb\"");
        }
        // With no class attribute, one is inserted right after the tag name.
        return imgTag.Replace("<img", "<img class=\"md-thumb\"");
    }

    private static string WrapTablesInScrollContainer(string htmlBody)
    {
        // Only attribute-less table tags are matched, which is the form this method expects from
        // Markdig's output.
        return htmlBody
            .Replace("<table>", "<div class=\"table-scroll\"><table>")
            .Replace("</table>", "</table></div>");
    }

    /// <summary>
    /// Regex matching &lt;img ... src="..." ...&gt; in Markdig's HTML output (src always dquoted there).
    /// Group 1 is the raw src value. HTML-escaped entities (&amp;amp;, &amp;lt;, etc.) are preserved verbatim
    /// so the emitted HTML stays valid.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ImgTagRegex =
        new("<img\\b[^>]*?\\bsrc\\s*=\\s*\"([^\"]+)\"[^>]*>",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
}
