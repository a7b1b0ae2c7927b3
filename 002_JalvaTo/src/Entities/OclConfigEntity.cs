namespace JalvaTo.Entities;

/// <summary>
/// OCL設定エンティティ（.oclファイルのデータモデル）
/// </summary>
public class OclConfigEntity
{
    /// <summary>プロジェクトコード</summary>
    public string ProjectCode { get; set; } = string.Empty;

    /// <summary>
    /// プロジェクトフォルダのパス
    /// </summary>
    public string Path { get; set; } = string.Empty;
}
