using JalvaTo.Tools;

namespace JalvaTo.Models.Common;

/// <summary>
/// 日付フィルタ用の選択可能項目(チェックボックス付き)
/// </summary>
public class SelectableFilterItem : NotifyPropertyChangedBase
{
    private bool _isSelected;

    /// <summary>
    /// 表示名
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// 比較・フィルタ用の値
    /// </summary>
    public string Value { get; }

    /// <summary>
    /// 選択状態
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Notifies only on an actual change.
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }

    /// <summary>
    /// 初期化(値は表示名と同値)
    /// </summary>
    /// <param name="name">表示名</param>
    /// <param name="isSelected">初期選択状態</param>
    public SelectableFilterItem(string name, bool isSelected = false) : this(name, name, isSelected) { }

    /// <summary>
    /// 初期化
    /// </summary>
    /// <param name="name">表示名</param>
    /// <param name="value">フィルタ用の値</param>
    /// <param name="isSelected">初期選択状態</param>
    public SelectableFilterItem(string name, string value, bool isSelected = false)
    {
        // Equals and GetHashCode use Value only. Items with different names but the same value
        // count as equal in Contains, Distinct or a hash set.
        Name = name;
        Value = value;
        // Assigned to the field directly, so no change notification is raised during construction.
        _isSelected = isSelected;
    }

    /// <summary>
    /// 等価性を値で判定する。
    /// </summary>
    /// <param name="obj">比較対象。</param>
    /// <returns>値が等しい場合 true。</returns>
    public override bool Equals(object? obj)
        => obj is SelectableFilterItem other && Value == other.Value;

    /// <summary>
    /// ハッシュコードを値から算出する。
    /// </summary>
    /// <returns>ハッシュコード。</returns>
    public override int GetHashCode() => Value?.GetHashCode() ?? 0;
}
