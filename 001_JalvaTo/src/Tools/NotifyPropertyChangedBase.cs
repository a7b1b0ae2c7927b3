using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace JalvaTo.Tools;

/// <summary>
/// Base of the entities, models and view models: raises PropertyChanged and tracks unsaved changes.
/// </summary>
public abstract class NotifyPropertyChangedBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private bool _isDirty;

    /// <summary>
    /// True while there are changes not yet saved. Not serialized.
    /// </summary>
    [JsonIgnore]
    public bool IsDirty
    {
        get { return _isDirty; }
        private set
        {
            if (_isDirty == value)
            {
                return;
            }
            _isDirty = value;
            OnPropertyChanged(nameof(IsDirty));
        }
    }

    /// <summary>
    /// Marks the object as having unsaved changes.
    /// </summary>
    public void SetDirty()
    {
        IsDirty = true;
    }

    /// <summary>
    /// Marks the object as saved (no unsaved changes).
    /// </summary>
    public void ClearDirty()
    {
        IsDirty = false;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
