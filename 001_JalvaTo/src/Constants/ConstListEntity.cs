using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaTo.Constants;

/// <summary>
/// 定数リストの抽象基底。
/// 選択肢 UI 用の一覧状態（ListFlg1 等）はインスタンス側ではなく、別途保持する。
/// </summary>
public abstract class ConstListEntity
{
    /// <summary>定数 ID（例: CONST001, CONST002）</summary>
    public abstract string ConstId { get; }

    /// <summary>選択肢一覧</summary>
    public abstract List<ConstOptionEntity> Options { get; }

    /// <summary>一覧表示用のキー（ConstId と同じ）</summary>
    public string ListDisplayKey => ConstId;

    // -------------------------
    // リソース管理
    // -------------------------

    /// <summary>
    /// Key から ConstOptionEntity を検索する
    /// </summary>
    public ConstOptionEntity? GetOption(string key)
    {
        // The key match is exact and case-sensitive, and the first match wins.
        return Options.FirstOrDefault(o => o.Key == key);
    }

    /// <summary>
    /// Key から DisplayName を取得する（見つからない場合は Key をそのまま返す）
    /// </summary>
    public string GetDisplayName(string key)
    {
        // A key with no option is returned unchanged.
        return GetOption(key)?.DisplayName ?? key;
    }

    /// <summary>
    /// Key から "{Key}:{DisplayName}" 形式の文字列を返す
    /// </summary>
    public string GetDisplayNameWithKey(string key)
    {
        string name = GetDisplayName(key);
        // An option with an empty DisplayName gives "2:". An unknown key "9" gives just "9".
        return name == key ? key : $"{key}:{name}";
    }

    /// <summary>
    /// リソースキー { ConstId}-{ Key}を参照して各 DisplayName を更新する
    /// 例: リソースキー { "CONST002-product" } → ConstList の DisplayName に設定
    /// </summary>
    /// <param name="resourceGetter">リソースキーを引数に文字列取得の delegate メソッド</param>
    public void ApplyResource(Func<string, string> resourceGetter)
    {
        foreach (ConstOptionEntity option in Options)
        {
            // For example, "CONST002-f" for key "f".
            string resourceKey = $"{ConstId}-{option.Key}";
            string? value = resourceGetter.Invoke(resourceKey);
            // An empty value, or one that echoes the resource key, leaves the current DisplayName
            // unchanged.
            if (!string.IsNullOrEmpty(value) && value != resourceKey)
            {
                option.DisplayName = value;
            }
        }
    }

    /// <summary>
    /// リソースキーに存在する { Key} 一覧から Options をソートして同期する
    /// リソースに存在しないキーは Options から除外する
    /// </summary>
    /// <param name="resourceKeys">Strings に存在するキー一覧（{ ConstId}-{Key} 形式）</param>
    public void SyncFromResourceKeys(IEnumerable<string> resourceKeys)
    {
        // The "ConstId-" prefix is stripped with an exact match. Keys without it are kept whole,
        // e.g. "CONST002-f" becomes "f".
        List<string> keysFromResource = resourceKeys
            .Select(k => k.StartsWith(ConstId + "-", StringComparison.Ordinal)
                ? k[(ConstId.Length + 1)..]
                : k)
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Distinct()
            .ToList();

        // With no usable keys, Options are left as they were, not cleared.
        if (keysFromResource.Count == 0)
        {
            return;
        }

        // 既存の Options のDisplayName（表示名）等の情報を残しつつ、
        // Strings のキー順で並び替える（Strings に無い Key は除外）
        var existingByKey = Options.ToDictionary(o => o.Key, StringComparer.Ordinal);
        // Cleared only after the lookup is built, so existing option objects and their DisplayName
        // are reused. Duplicate keys in Options make ToDictionary throw.
        Options.Clear();
        foreach (string key in keysFromResource)
        {
            if (existingByKey.TryGetValue(key, out ConstOptionEntity? option))
            {
                Options.Add(option);
            }
            else
            {
                // New options start with an empty DisplayName. ApplyResource must run after this
                // sync to fill them.
                Options.Add(new ConstOptionEntity
                {
                    ConstId = ConstId,
                    Key = key
                });
            }
        }
    }
}

/// <summary>
/// 選択肢一覧の 1 件を表すエンティティ
/// </summary>
public class ConstOptionEntity
{
    /// <summary>所属する定数 ID（例: CONST002）</summary>
    public string ConstId { get; init; } = string.Empty;

    /// <summary>キー（例: "2", "f"）</summary>
    public string Key { get; init; } = string.Empty;

    /// <summary>表示名（リソースから設定する、書き込み可能）</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>汎用フラグ 1</summary>
    public bool flg1 { get; init; }
}

/// <summary>
/// CONST002 共通定数（フォルダタイプ）
/// 本体 Entity 側には定義値を持たず、選択肢と DisplayName はリソースの {ConstId}-{Key} から解決する。
/// </summary>
public class FolderTypeConstListEntity : ConstListEntity
{
    public override string ConstId => "CONST002";

    /// <summary>
    /// Starts empty and is filled by SyncFromResourceKeys.
    /// </summary>
    public override List<ConstOptionEntity> Options { get; } = [];
}
