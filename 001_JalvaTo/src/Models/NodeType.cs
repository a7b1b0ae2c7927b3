namespace JalvaTo.Models;

/// <summary>
/// スキルツリーのノード種別
/// </summary>
public enum NodeType
{
    /// <summary>
    /// Underlying values follow declaration order, 0 to 2, so reordering changes any stored numeric
    /// value.
    /// </summary>
    RootNode,    // ルート直下
    ParentNode,  // 親ノード（プロジェクト/グループ）
    LeafNode     // 葉ノード（スキル）
}
