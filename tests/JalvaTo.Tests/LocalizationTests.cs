/*
 * Loads each shipped language into the shared Messages.Localization and checks that every key used
 * in the source has a text. That covers every MSG_ property, every caption key and every literal
 * GetString key. It also checks that the ja and zh resource files agree. The first test changes
 * process-wide language state, so its finally block reloads ja and refreshes the display names in
 * the same order the main window uses.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using JalvaTo.Constants;
using JalvaTo.Tools;

namespace JalvaTo.Tests;

/// <summary>The language switch with the shipped Resources: every key the code uses has a text in ja and zh.</summary>
public class LocalizationTests
{
    /// <summary>
    /// CallerFilePath fills in this file's path at compile time, and two folders up from it is the
    /// source root. The test therefore needs the source tree on disk where it was built.
    /// </summary>
    private static string SourceRoot([CallerFilePath] string file = "")
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));

    /// <summary>Caption properties and literal GetString keys named in the code and XAML.</summary>
    private static IEnumerable<string> KeysInCode()
    {
        var root = SourceRoot();
        // Scans both src trees for .cs and .xaml files. Group 1 catches Captions.LBL or
        // Captions.Default.LBL followed by four digits; group 2 catches the literal key inside
        // GetString("..."). Keys built at run time are not found.
        return new[] { "001_JalvaTo/src", "002_JalvaTo/src" }
            .SelectMany(d => Directory.EnumerateFiles(Path.Combine(root, d), "*.*", SearchOption.AllDirectories))
            .Where(f => f.EndsWith(".cs") || f.EndsWith(".xaml"))
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"Captions(?:\.Default)?\.(LBL\d{4})\b|GetString\(""([^""]+)""\)"))
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
            .Distinct();
    }

    [Fact]
    public void Switching_Language_GivesEveryUsedKeyAText_AndTheKbnAndFolderNames()
    {
        var messages = typeof(Messages).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Where(p => p.Name.StartsWith("MSG_")).ToList();
        var keys = KeysInCode().ToList();
        // These two known keys confirm that the scan reached both the caption form and the
        // GetString form.
        Assert.Contains("LBL0815", keys);
        Assert.Contains("CLI_MSG016", keys);
        var texts = new Dictionary<string, string>();
        try
        {
            foreach (var lang in new[] { "ja", "zh" })
            {
                // As the main window switches: load the language, then refresh the list names.
                Messages.Localization.LoadLanguage(lang);
                Kbns.RefreshDisplayNames(Messages.Localization.GetString, Messages.Localization.GetKeysWithPrefix);

                // A key counts as missing when GetString returns the key itself. Prefixing the
                // language makes a failure name both the language and the key.
                var missing = messages.Select(p => p.Name).Concat(keys).Where(k => Messages.Localization.GetString(k) == k);
                Assert.Equal([], missing.Select(k => lang + ":" + k));

                Assert.NotEmpty(Kbns.KbnConstList.Options);
                Assert.All(new ConstListEntity[] { Kbns.KbnConstList, Kbns.TimelineFolderConstList, Kbns.ImplKbnConstList },
                    list => Assert.All(list.Options, o => Assert.NotEqual("", o.DisplayName)));
                texts[lang] = Messages.MSG_SAVED_DATA + Kbns.TimelineFolderConstList.GetDisplayName("ready");
            }
            Assert.NotEqual(texts["ja"], texts["zh"]);
        }
        finally
        {
            Messages.Localization.LoadLanguage("ja");
            Kbns.RefreshDisplayNames(Messages.Localization.GetString, Messages.Localization.GetKeysWithPrefix);
        }
    }

    [Fact]
    public void JapaneseAndChineseFiles_HaveTheSameKeysInOrder_WithTheSamePlaceholders()
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "Resources");
        var pairs = Directory.GetFiles(dir, "*_ja.jsonc").Select(ja => (ja, zh: ja.Replace("_ja.jsonc", "_zh.jsonc"))).ToList();
        Assert.Equal(5, pairs.Count);
        foreach (var (ja, zh) in pairs)
        {
            var a = JsonHelper.DeserializeDictionary(File.ReadAllText(ja), ja)!;
            var b = JsonHelper.DeserializeDictionary(File.ReadAllText(zh), zh)!;
            Assert.Equal(a.Keys, b.Keys);
            // Holes lists each {n} placeholder once, sorted, so "{1} of {0}, {0}" gives "{0},{1}".
            // The two languages must use the same set for each key.
            static string Holes(string s) => string.Join(",", Regex.Matches(s, @"\{\d+\}").Select(m => m.Value).Distinct().Order());
            Assert.Equal(a.Keys.Select(k => k + Holes(a[k])), b.Keys.Select(k => k + Holes(b[k])));
        }
    }
}
