/*
 * Holds one AI tool's launch settings as a bindable row: each property setter stores the value and
 * raises a change notification through NotifyPropertyChangedBase, so a bound view refreshes. The
 * two session implementation setters also clear their paired argument when the implementation is
 * anything but "C", so an argument is kept only in that mode. RowNo is left out of JSON and is the
 * only property that skips notification when the value is unchanged.
 */
namespace JalvaTo.Entities;

using System.Text.Json.Serialization;
using JalvaTo.Tools;

/// <summary>
/// AIツール設定エンティティ（AIツール設定.json）
/// </summary>
public class AgentSettingEntity : NotifyPropertyChangedBase
{
    /// <summary>
    /// String fields start empty, so a new instance never exposes null, though the setters accept
    /// null as given.
    /// </summary>
    private string _command = string.Empty;
    private string _displayName = string.Empty;
    /// <summary>
    /// New entries default to enabled and to supporting a work folder, and JSON that omits these
    /// properties keeps the same defaults.
    /// </summary>
    private bool _isEnabled = true;
    private string _commandOptions = string.Empty;
    private bool _supportsWorkFolder = true;
    private string _projectFolderArg = string.Empty;
    private string _promptArg = string.Empty;
    private string _nonInteractivePromptArg = string.Empty;
    private string _modelSwitchArg = string.Empty;
    private string _sessionRestoreArg = string.Empty;
    private string _sessionExportArg = string.Empty;
    private string _sessionExportImpl = string.Empty;
    private string _sessionDeleteArg = string.Empty;
    private string _sessionDeleteImpl = string.Empty;
    private string _remarks = string.Empty;
    private int _rowNo;

    /// <summary>
    /// コマンド
    /// </summary>
    public string Command
    {
        get => _command;
        // Like every other setter here except RowNo, it notifies even when the new value equals
        // the old one.
        set
        {
            _command = value;
            OnPropertyChanged(nameof(Command));
        }
    }

    /// <summary>
    /// 表示名
    /// </summary>
    public string DisplayName
    {
        get => _displayName;
        set
        {
            _displayName = value;
            OnPropertyChanged(nameof(DisplayName));
        }
    }

    /// <summary>
    /// 有効
    /// </summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            _isEnabled = value;
            OnPropertyChanged(nameof(IsEnabled));
        }
    }

    /// <summary>
    /// コマンドオプション
    /// </summary>
    public string CommandOptions
    {
        get => _commandOptions;
        set
        {
            _commandOptions = value;
            OnPropertyChanged(nameof(CommandOptions));
        }
    }

    /// <summary>
    /// プロジェクトディレクトリ対応
    /// </summary>
    public bool SupportsWorkFolder
    {
        get => _supportsWorkFolder;
        set
        {
            _supportsWorkFolder = value;
            OnPropertyChanged(nameof(SupportsWorkFolder));
        }
    }

    /// <summary>
    /// プロジェクトディレクトリ引数
    /// </summary>
    public string ProjectFolderArg
    {
        get => _projectFolderArg;
        set
        {
            _projectFolderArg = value;
            OnPropertyChanged(nameof(ProjectFolderArg));
        }
    }

    /// <summary>
    /// プロンプト引数
    /// </summary>
    public string PromptArg
    {
        get => _promptArg;
        set
        {
            _promptArg = value;
            OnPropertyChanged(nameof(PromptArg));
        }
    }

    /// <summary>
    /// 非対話プロンプト引数
    /// </summary>
    public string NonInteractivePromptArg
    {
        get => _nonInteractivePromptArg;
        set
        {
            _nonInteractivePromptArg = value;
            OnPropertyChanged(nameof(NonInteractivePromptArg));
        }
    }

    /// <summary>
    /// モデル切り替え引数
    /// </summary>
    public string ModelSwitchArg
    {
        get => _modelSwitchArg;
        set
        {
            _modelSwitchArg = value;
            OnPropertyChanged(nameof(ModelSwitchArg));
        }
    }

    /// <summary>
    /// セッション復元引数
    /// </summary>
    public string SessionRestoreArg
    {
        get => _sessionRestoreArg;
        set
        {
            _sessionRestoreArg = value;
            OnPropertyChanged(nameof(SessionRestoreArg));
        }
    }

    /// <summary>
    /// セッション出力引数
    /// </summary>
    public string SessionExportArg
    {
        get => _sessionExportArg;
        set
        {
            _sessionExportArg = value;
            OnPropertyChanged(nameof(SessionExportArg));
        }
    }

    /// <summary>
    /// セッション出力実装
    /// </summary>
    public string SessionExportImpl
    {
        get => _sessionExportImpl;
        set
        {
            // Only this setter clears the argument, so an argument assigned after a non-C
            // implementation is kept. When JSON lists the implementation after the argument, a
            // non-C value wipes the argument on load.
            _sessionExportImpl = value;
            OnPropertyChanged(nameof(SessionExportImpl));
            // C（コマンド実行）以外のとき、コマンド引数をクリア
            if (_sessionExportImpl != "C" && !string.IsNullOrEmpty(_sessionExportArg))
            {
                // Clearing goes through the SessionExportArg property, so its notification fires
                // after this one. For example, with Arg "x", setting Impl to "" raises
                // SessionExportImpl, then SessionExportArg, and leaves Arg empty, while "C" keeps
                // "x". The test is case-sensitive, and a null Impl also clears.
                SessionExportArg = string.Empty;
            }
        }
    }

    /// <summary>
    /// セッション削除引数
    /// </summary>
    public string SessionDeleteArg
    {
        get => _sessionDeleteArg;
        set
        {
            _sessionDeleteArg = value;
            OnPropertyChanged(nameof(SessionDeleteArg));
        }
    }

    /// <summary>
    /// セッション削除実装
    /// </summary>
    public string SessionDeleteImpl
    {
        get => _sessionDeleteImpl;
        set
        {
            _sessionDeleteImpl = value;
            OnPropertyChanged(nameof(SessionDeleteImpl));
            // C（コマンド実行）以外のとき、コマンド引数をクリア
            if (_sessionDeleteImpl != "C" && !string.IsNullOrEmpty(_sessionDeleteArg))
            {
                // Same rule as the export pair: any value but "C", including "c" or null, empties
                // SessionDeleteArg through its setter, which raises a second notification.
                SessionDeleteArg = string.Empty;
            }
        }
    }

    /// <summary>
    /// 備考
    /// </summary>
    public string Remarks
    {
        get => _remarks;
        set
        {
            _remarks = value;
            OnPropertyChanged(nameof(Remarks));
        }
    }

    /// <summary>行番号（JSONには保存しない表示専用プロパティ）</summary>
    [JsonIgnore]
    public int RowNo
    {
        get => _rowNo;
        // The equality check means assigning the current number raises nothing; [JsonIgnore] keeps
        // it out of serialized JSON, so it is 0 after loading.
        set { if (_rowNo != value) { _rowNo = value; OnPropertyChanged(nameof(RowNo)); } }
    }
}
