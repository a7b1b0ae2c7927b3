/*
 * Holds one AI agent command definition as bindable properties. These cover the command and
 * options used to launch it, the CLI argument names for project folder, prompt, model and session
 * operations, and a UI-only row number. Every persisted setter stores the value and calls
 * OnPropertyChanged, even when the value is unchanged. The two session Impl setters also clear
 * their matching Arg when the mode is anything but "C", so for each Impl/Arg pair the order of
 * assignment decides what is kept. RowNo is excluded from JSON and reports only real changes.
 */
using System.Text.Json.Serialization;
using JalvaTo.Tools;

namespace JalvaTo.Entities;

/// <summary>
/// AI エージェントコマンドの設定エンティティ
/// </summary>
public class AgentSettingEntity : NotifyPropertyChangedBase
{
    #region 永続化フィールド

    private string _command = string.Empty;

    /// <summary>
    /// 実行コマンド (例: "claude", "codex", "gh copilot")
    /// </summary>
    public string Command
    {
        get => _command;
        set { _command = value; OnPropertyChanged(nameof(Command)); }
    }

    /// <summary>
    /// DisplayName starts empty and its getter returns the stored value as is; the fallback to
    /// Command named in its summary is not applied anywhere in this class.
    /// </summary>
    private string _displayName = string.Empty;

    /// <summary>
    /// 一覧画面に表示する名称 (空の場合は Command を使用)
    /// </summary>
    public string DisplayName
    {
        get => _displayName;
        set { _displayName = value; OnPropertyChanged(nameof(DisplayName)); }
    }

    /// <summary>
    /// New entries start enabled, and SupportsWorkFolder below also defaults to true.
    /// </summary>
    private bool _isEnabled = true;

    /// <summary>
    /// 有効化フラグ (実行可能かどうか)
    /// </summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        set { _isEnabled = value; OnPropertyChanged(nameof(IsEnabled)); }
    }

    private string _commandOptions = string.Empty;

    /// <summary>
    /// 入力オプション (例: "--dangerously-skip-permissions", "--sandbox workspace-write")
    /// </summary>
    public string CommandOptions
    {
        get => _commandOptions;
        set { _commandOptions = value; OnPropertyChanged(nameof(CommandOptions)); }
    }

    private bool _supportsWorkFolder = true;

    /// <summary>
    /// 作業フォルダ (project の workspace) 指定オプションのサポート
    /// </summary>
    public bool SupportsWorkFolder
    {
        get => _supportsWorkFolder;
        set { _supportsWorkFolder = value; OnPropertyChanged(nameof(SupportsWorkFolder)); }
    }

    #endregion 永続化フィールド

    #region エージェントオプション定義フィールド

    private string _projectFolderArg = string.Empty;

    /// <summary>
    /// プロジェクトフォルダを渡す CLI オプション名 (空は引数指定不可)
    /// </summary>
    public string ProjectFolderArg
    {
        get => _projectFolderArg;
        set { _projectFolderArg = value; OnPropertyChanged(nameof(ProjectFolderArg)); }
    }

    private string _promptArg = string.Empty;

    /// <summary>
    /// プロンプト(初期メッセージ)を渡す CLI オプション名 (空は引数指定不可)
    /// </summary>
    public string PromptArg
    {
        get => _promptArg;
        set { _promptArg = value; OnPropertyChanged(nameof(PromptArg)); }
    }

    private string _nonInteractivePromptArg = string.Empty;

    /// <summary>
    /// プロンプトを指定して非対話モードで実行する CLI オプション名 (空は引数指定不可)
    /// </summary>
    public string NonInteractivePromptArg
    {
        get => _nonInteractivePromptArg;
        set { _nonInteractivePromptArg = value; OnPropertyChanged(nameof(NonInteractivePromptArg)); }
    }

    private string _modelSwitchArg = string.Empty;

    /// <summary>
    /// セッション実行時(対話/非対話)にモデル名を指定するCLIオプション名
    /// (空は引数指定不可。モデル指定時に使用)
    /// </summary>
    public string ModelSwitchArg
    {
        get => _modelSwitchArg;
        set { _modelSwitchArg = value; OnPropertyChanged(nameof(ModelSwitchArg)); }
    }

    /// <summary>
    /// The %s and %q placeholders are stored exactly as typed; no substitution happens in this
    /// class.
    /// </summary>
    private string _sessionRestoreArg = string.Empty;

    /// <summary>
    /// セッション復旧(resume)用のCLIオプション名・引数パターン。
    /// 空: 未定義、%s: sessionId置換、%q: ダブルクォーテーション付きsessionId置換
    /// </summary>
    public string SessionRestoreArg
    {
        get => _sessionRestoreArg;
        set { _sessionRestoreArg = value; OnPropertyChanged(nameof(SessionRestoreArg)); }
    }

    private string _sessionExportArg = string.Empty;

    /// <summary>
    /// セッション出力(export)用のコマンドライン切り替え文字列。
    /// 空: 未定義、%s: sessionId置換、%q: ダブルクォーテーション付きsessionId置換
    /// </summary>
    public string SessionExportArg
    {
        get => _sessionExportArg;
        set { _sessionExportArg = value; OnPropertyChanged(nameof(SessionExportArg)); }
    }

    private string _sessionExportImpl = string.Empty;

    /// <summary>
    /// セッション出力(export)の実装方式。
    /// N:何もしない、C:コマンドライン切り替え文字列、E:外部実装(処理あり)
    /// </summary>
    public string SessionExportImpl
    {
        get => _sessionExportImpl;
        set
        {
            _sessionExportImpl = value;
            OnPropertyChanged(nameof(SessionExportImpl));
            // Any mode other than "C", including the default empty string, discards a non-empty
            // SessionExportArg through its property setter, so that clear raises its own
            // notification after this one. Example: Arg "export %s" followed by Impl "E" leaves
            // Arg empty, while setting Impl "N" first and Arg afterwards keeps the Arg.
            if (_sessionExportImpl != "C" && !string.IsNullOrEmpty(_sessionExportArg))
            {
                SessionExportArg = string.Empty;
            }
        }
    }

    private string _sessionDeleteArg = string.Empty;

    /// <summary>
    /// セッション削除用のCLIオプション名・引数パターン。
    /// 空: 未定義、%s: sessionId置換、%q: ダブルクォーテーション付きsessionId置換
    /// </summary>
    public string SessionDeleteArg
    {
        get => _sessionDeleteArg;
        set { _sessionDeleteArg = value; OnPropertyChanged(nameof(SessionDeleteArg)); }
    }

    private string _sessionDeleteImpl = string.Empty;

    /// <summary>
    /// セッション削除の実装方式。
    /// N:何もしない、C:コマンドライン切り替え文字列、E:外部実装(処理あり)
    /// </summary>
    public string SessionDeleteImpl
    {
        get => _sessionDeleteImpl;
        set
        {
            _sessionDeleteImpl = value;
            OnPropertyChanged(nameof(SessionDeleteImpl));
            // The same rule applies to deletion: only "C" keeps a previously set SessionDeleteArg,
            // so assign SessionDeleteImpl before SessionDeleteArg to keep both values.
            if (_sessionDeleteImpl != "C" && !string.IsNullOrEmpty(_sessionDeleteArg))
            {
                SessionDeleteArg = string.Empty;
            }
        }
    }

    private string _remarks = string.Empty;

    /// <summary>
    /// エージェントコマンドに関する MD 形式の備考
    /// </summary>
    public string Remarks
    {
        get => _remarks;
        set { _remarks = value; OnPropertyChanged(nameof(Remarks)); }
    }

    #endregion エージェントオプション定義フィールド

    #region UI 表示用フィールド

    private int _rowNo;

    /// <summary>
    /// 一覧表示用の行番号
    /// </summary>
    [JsonIgnore]
    public int RowNo
    {
        get => _rowNo;
        set
        {
            // Unlike the persisted properties, RowNo notifies only on a real change, and it is
            // left out of JSON because it only serves list display.
            if (_rowNo != value)
            {
                _rowNo = value;
                OnPropertyChanged(nameof(RowNo));
            }
        }
    }

    #endregion UI 表示用フィールド
}
