namespace JalvaTo.Views;

/// <summary>
/// 上書き確認結果
/// </summary>
public enum OverwriteChoice
{
    /// <summary>
    /// Underlying values follow declaration order, 0 to 2, so add new members at the end.
    /// </summary>
    Yes,
    YesToAll,
    No
}
