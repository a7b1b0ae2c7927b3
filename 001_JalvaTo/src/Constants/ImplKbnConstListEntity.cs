/*
 * Defines the CONST004 implementation-category list with three fixed keys, C, N and I, whose
 * display names are filled in later by Kbns.RefreshDisplayNames.
 */
using JalvaTo.Entities;
namespace JalvaTo.Constants;

/// <summary>
/// 実装区分リストの内部実装。区分候補キーと識別値のみ静的一覧とし、表示名は resx 側で保持する。
/// </summary>
public class ImplKbnConstListEntity : ConstListEntity
{
    public const string Command = "C";
    public const string Unsupported = "N";
    public const string Internal = "I";

    public override string ConstId => "CONST004";

    /// <summary>
    /// Each option repeats the list's ConstId.
    /// </summary>
    public override List<ConstOptionEntity> Options { get; } = new()
    {
        new ConstOptionEntity { ConstId = "CONST004", Key = Command },
        new ConstOptionEntity { ConstId = "CONST004", Key = Unsupported },
        new ConstOptionEntity { ConstId = "CONST004", Key = Internal },
    };
}
