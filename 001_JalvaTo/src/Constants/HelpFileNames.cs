/*
 * Maps help Markdown file names, kept in Japanese as constants, to the name for the current UI
 * language. GetLocalized returns the Japanese name unchanged when the language is "ja". For any
 * other language it looks the name up in a private Japanese-to-Chinese table and falls back to the
 * input when there is no entry. Each constant has an entry in that table, so any constant passed
 * in is translated.
 */
namespace JalvaTo.Constants;

/// <summary>
/// ヘルプ MD ファイル名の定数。
/// 日本語ファイル名を正本とし、GetLocalized で言語に応じたファイル名へ変換する。
/// </summary>
public static class HelpFileNames
{
    // ========== ヘルプファイル名定数 ==========
    public const string Default = "使用説明書.md";
    public const string M02_TimelineLog = "使用説明書_M02_Timelineログ表示.md";
    public const string M03_CommonSkill = "使用説明書_M03_共有スキル一覧.md";
    public const string M04_ExternalRef = "使用説明書_M04_参照プロジェクトフォルダ一覧.md";
    public const string M05_Harness = "使用説明書_M05_Harness.md";
    public const string M06_VersionDtl = "使用説明書_M06_Sessionコマンド_Skill改版明細.md";
    public const string M07_TemplateList = "使用説明書_M07_テンプレート一覧.md";
    public const string M08_HarnessWBS = "使用説明書_M08_ADR一覧.md";
    public const string M09_FrequentPrmt = "使用説明書_M09_常用Prompt一覧.md";
    public const string D01_License = "使用説明書_D01_ライセンス入力.md";
    public const string D02_TimelineNew = "使用説明書_D02_Timeline新規作成.md";
    public const string D04_Help = "使用説明書_D04_ヘルプ.md";
    public const string D05_IDInput = "使用説明書_D05_ID入力.md";
    public const string D07_KbnChange = "使用説明書_D07_Timeline区分変更.md";
    public const string D08_MergePreview = "使用説明書_D08_マージプレビュー.md";
    public const string D09_FolderChange = "使用説明書_D09_Timeline格納フォルダ変更.md";
    public const string D10_Rename = "使用説明書_D10_ファイル名変更.md";
    public const string D11_Setting = "使用説明書_D11_設定.md";
    public const string D12_SkillViewer = "使用説明書_D12_SkillViewerDialog.md";
    public const string D13_CodeViewer = "使用説明書_D13_CodeViewerDialog.md";
    public const string D14_AuthorChange = "使用説明書_D14_TimelineAuthorChangeDialog.md";
    public const string D21_FeatureIdChange = "使用説明書_D21_TimelineFeatureIdChangeDialog.md";
    public const string D15_ColumnWidth = "使用説明書_D15_DataGrid列幅設定.md";
    public const string D16 = "使用説明書_D16.md";
    public const string CLI = "使用説明書_JalvaTo_CLI.md";
    public const string Architecture = "アーキテクチャ構成.md";
    public const string ClassSpec = "クラス仕様書.md";
    public const string ScreenSpec = "画面仕様書.md";

    /// <summary>ヘルプファイル名を言語に応じて正規化する（ja モード時は入力値をそのまま返す）。</summary>
    public static string GetLocalized(string jaName)
    {
        // Any language other than "ja" goes through the table below, not only Chinese.
        if (Tools.Messages.Localization.CurrentLanguage == "ja")
            return jaName;

        // The lookup is exact and case-sensitive under the default string comparer. For example, a
        // non-ja call with D11_Setting returns "用户手册_D11_设置.md", while a name not in the table,
        // such as one with a folder prefix, comes back unchanged. Callers must pass a non-null
        // name here, because TryGetValue throws ArgumentNullException for a null key, whereas the
        // ja branch returns null as is.
        return JaToZh.TryGetValue(jaName, out var zh) ? zh : jaName;
    }

    /// <summary>
    /// The keys are the constants themselves rather than copied literals, so changing a constant's
    /// value keeps its entry reachable. As a static field initializer, the table is built once
    /// before the class is first used and is only read afterwards.
    /// </summary>
    private static readonly Dictionary<string, string> JaToZh = new()
    {
        [Default] = "用户手册.md",
        [M02_TimelineLog] = "用户手册_M02_Timeline日志显示.md",
        [M03_CommonSkill] = "用户手册_M03_共享技能一览.md",
        [M04_ExternalRef] = "用户手册_M04_引用项目文件夹一览.md",
        [M05_Harness] = "用户手册_M05_Harness.md",
        [M06_VersionDtl] = "用户手册_M06_Session命令_Skill改版明细.md",
        [M07_TemplateList] = "用户手册_M07_模板一览.md",
        [M08_HarnessWBS] = "用户手册_M08_ADR一覧.md",
        [M09_FrequentPrmt] = "用户手册_M09_常用Prompt一覧.md",
        [D01_License] = "用户手册_D01_许可证输入.md",
        [D02_TimelineNew] = "用户手册_D02_Timeline新建.md",
        [D04_Help] = "用户手册_D04_帮助.md",
        [D05_IDInput] = "用户手册_D05_ID输入.md",
        [D07_KbnChange] = "用户手册_D07_Timeline分类变更.md",
        [D08_MergePreview] = "用户手册_D08_合并预览.md",
        [D09_FolderChange] = "用户手册_D09_Timeline存储文件夹变更.md",
        [D10_Rename] = "用户手册_D10_文件名变更.md",
        [D11_Setting] = "用户手册_D11_设置.md",
        [D12_SkillViewer] = "用户手册_D12_SkillViewerDialog.md",
        [D13_CodeViewer] = "用户手册_D13_CodeViewerDialog.md",
        [D14_AuthorChange] = "用户手册_D14_TimelineAuthorChangeDialog.md",
        [D21_FeatureIdChange] = "用户手册_D21_TimelineFeatureIdChangeDialog.md",
        [D15_ColumnWidth] = "用户手册_D15_DataGrid列幅設定.md",
        [D16] = "用户手册_D16.md",
        [CLI] = "用户手册_JalvaTo_CLI.md",
        [Architecture] = "架构组成.md",
        [ClassSpec] = "类规范.md",
        [ScreenSpec] = "画面规格书.md",
    };
}
