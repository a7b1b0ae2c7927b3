namespace JalvaTo.Entities;

/// <summary>
/// AI エージェントの検出結果 (カテゴリ・パス・存在有無) を表す。
/// </summary>
public class AiAgentInfoEntity
{
    /// <summary>
    /// エージェントのカテゴリ識別子 (例: "Claude", "Managed Agents") を取得または設定する。
    /// </summary>
    public string Category { get; set; } = string.Empty;

    /// <summary>
    /// エージェントのインストール先フルパスを取得または設定する。
    /// 検出手段(コマンド名解決・既知のインストール先)は呼び出し側の実装詳細に委ね、
    /// パス文字列のみをIFとする。
    /// </summary>
    public string Path { get; set; } = string.Empty;

    /// <summary>
    /// インストールの存在有無を取得または設定する。
    /// </summary>
    public bool Exists { get; set; }
}
