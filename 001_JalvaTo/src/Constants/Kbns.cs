/*
 * Holds the shared constant-list instances and derives key arrays, folder checks and filter items
 * from them. The derived properties are rebuilt on every access, so they reflect whatever
 * RefreshDisplayNames has synced or applied to the shared lists. Call it before reading display
 * names or CONST001 keys, which start out empty.
 */
using JalvaTo.Entities;
using JalvaTo.Models.Common;

namespace JalvaTo.Constants;

/// <summary>Kbns - 区分・フォルダ関連の定数と派生一覧。
/// 1) KbnConstList - 区分候補リスト正本
/// 2) FolderTypeConstList - 区分対応フォルダリスト正本
/// 3) ProjectFolderKbnOptions - FolderType Key一覧
/// 4) TimelineKbnOptions - 区分付きKey+空文字一覧
/// 5) TimelineInputFolderOptions - TimelineFolderConstList のうち flg1 が立つフォルダの Key 一覧
/// 6) TimelineFolderConstList - タイムラインフォルダ正本
/// 7) TimelineFolders - TimelineFolderConstList の Key 一覧
/// 8) UnfinishedFolders - 未完了フォルダ（draft/ready）
/// 9) IsUnfinishedFolder - 未完了フォルダ（draft/ready）判定
/// 10) IsDeletableFolder - 削除可能フォルダ（draft/ready/abort）判定
/// 11) GetDisplayName - 単一D&D向け表示名（CONST001依存）
/// 12) KbnFilterItemList - native multi-select comboの項目リスト
/// 13) ImplKbnFilterItemList - 実装区分の絞込コンボ項目リスト（ImplKbnConstList を正本）
/// 14) RefreshDisplayNames - リソースからの表示名一元反映</summary>
public static class Kbns
{
    /// <summary>
    /// These single static instances are changed in place by RefreshDisplayNames and read by every
    /// derived member below.
    /// </summary>
    public static readonly TimelineKbnConstListEntity KbnConstList = new();
    public static readonly FolderTypeConstListEntity FolderTypeConstList = new();
    public static readonly TimelineFolderConstListEntity TimelineFolderConstList = new();
    public static readonly ImplKbnConstListEntity ImplKbnConstList = new();

    public static string[] ProjectFolderKbnOptions =>
        FolderTypeConstList.Options.Select(o => o.Key).ToArray();

    /// <summary>
    /// Puts an empty string ahead of the keys. Before key sync the CONST001 list is empty and this
    /// yields [""]; after syncing keys A and B it yields ["", "A", "B"].
    /// </summary>
    public static string[] TimelineKbnOptions =>
        new[] { "" }.Concat(KbnConstList.Options.Select(o => o.Key)).ToArray();

    /// <summary>
    /// With the current CONST003 options this yields ["draft", "ready"].
    /// </summary>
    public static string[] TimelineInputFolderOptions =>
        TimelineFolderConstList.Options.Where(o => o.flg1).Select(o => o.Key).ToArray();

    public static string[] TimelineFolders =>
        TimelineFolderConstList.Options.Select(o => o.Key).ToArray();

    /// <summary>
    /// These are hard-coded and not read from TimelineFolderConstList, so a change to the flg1
    /// folders is not reflected here or in IsUnfinishedFolder.
    /// </summary>
    public static string[] UnfinishedFolders => new[] { "draft", "ready" };

    public static bool IsUnfinishedFolder(string folder) =>
        folder == "draft" || folder == "ready";

    /// <summary>
    /// Comparisons are ordinal and case-sensitive, so "done", "Draft" and null all return false.
    /// </summary>
    public static bool IsDeletableFolder(string folder) =>
        folder == "draft" || folder == "ready" || folder == "abort";

    public static string GetDisplayName(string key) =>
        KbnConstList.GetDisplayNameWithKey(key);

    /// <summary>
    /// Label rule: key "A" with display name "Foo" gives "A:Foo", while an empty display name, or
    /// one equal to the key, gives just "A".
    /// </summary>
    public static SelectableFilterItem[] KbnFilterItemList =>
        KbnConstList.Options
            .Select(o => new SelectableFilterItem(
                string.IsNullOrEmpty(o.DisplayName) || o.Key == o.DisplayName
                    ? o.Key
                    : $"{o.Key}:{o.DisplayName}",
                o.Key,
                false))
            .ToArray();

    public static SelectableFilterItem[] ImplKbnFilterItemList =>
        ImplKbnConstList.Options
            .Select(o => new SelectableFilterItem(
                ImplKbnConstList.GetDisplayNameWithKey(o.Key),
                o.Key,
                false))
            .ToArray();

    /// <summary>
    /// リソースからの表示名を一元反映する。
    /// keyEnumerator 指定時は、区分・フォルダ種別のキーをリソースキーと同期してから反映する。
    /// </summary>
    public static void RefreshDisplayNames(Func<string, string> resourceGetter, Func<string, IEnumerable<string>>? keyEnumerator = null)
    {
        // Keys are synced before ApplyResource so that keys added by the sync get display names in
        // the same call. Only the category and folder-type lists are synced; the other two keep
        // their static keys.
        if (keyEnumerator != null)
        {
            var kbnKeys = keyEnumerator(KbnConstList.ConstId);
            KbnConstList.SyncFromResourceKeys(kbnKeys);

            var folderKeys = keyEnumerator(FolderTypeConstList.ConstId);
            FolderTypeConstList.SyncFromResourceKeys(folderKeys);
        }

        KbnConstList.ApplyResource(resourceGetter);
        FolderTypeConstList.ApplyResource(resourceGetter);
        TimelineFolderConstList.ApplyResource(resourceGetter);
        ImplKbnConstList.ApplyResource(resourceGetter);
    }
}
