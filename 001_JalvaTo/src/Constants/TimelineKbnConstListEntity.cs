/*
 * Holds the CONST001 category list, which gets its keys only from Kbns.RefreshDisplayNames
 * syncing.
 */
using JalvaTo.Entities;

namespace JalvaTo.Constants

{
    /// <summary>
    /// 区分候補リストの内部実装
    /// </summary>
    public class TimelineKbnConstListEntity : ConstListEntity
    {
        public override string ConstId => "CONST001";

        // 素リストは空（リソースキー同期で投入される）
        public override List<ConstOptionEntity> Options { get; } = new();
    }
}
