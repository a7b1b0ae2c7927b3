namespace JalvaTo.Entities;

/// <summary>
/// プロジェクト情報エンティティ
/// </summary>
public class ProjectFolderEntity
{
    /// <summary>共通プロジェクトフラグ</summary>
    public bool IsCommon { get; set; }

    /// <summary>プロジェクト名</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>プロジェクトコード</summary>
    public string ProjectCode { get; set; } = string.Empty;

    /// <summary>エージェント</summary>
    public string Agent { get; set; } = string.Empty;

    /// <summary>フォルダ種別</summary>
    public string FolderType { get; set; } = string.Empty;

    /// <summary>グループ</summary>
    public string Group { get; set; } = string.Empty;

    /// <summary>説明</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>バージョン</summary>
    public string Version { get; set; } = string.Empty;
}
