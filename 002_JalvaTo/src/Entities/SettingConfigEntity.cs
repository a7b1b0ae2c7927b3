namespace JalvaTo.Entities;

/// <summary>
/// プロジェクト設定情報エンティティ。
/// </summary>
public class SettingConfigEntity
{
    /// <summary>作業者名</summary>
    public string Author { get; set; } = string.Empty;

    /// <summary>最終採番フィーチャーID</summary>
    public string LastFeatureId { get; set; } = string.Empty;

    /// <summary>選択中プロジェクトフォルダパス</summary>
    public string SelectedFolderPath { get; set; } = string.Empty;

    /// <summary>言語コード（例: "ja"、"en"、"zh"）</summary>
    public string Language { get; set; } = "ja";

    /// <summary>選択中ハーネスWBSファイル名</summary>
    public string SelectedHarnessWBSFileName { get; set; } = string.Empty;

    /// <summary>選択中テンプレートファイル名</summary>
    public string SelectedTemplateFileName { get; set; } = string.Empty;

    /// <summary>デフォルトにするエージェントのコマンド</summary>
    public string DefaultAgent { get; set; } = string.Empty;
}
