/*
 * Backs the window that names a new timeline file: the user edits date, person, feature ID,
 * sequence and Kbn, and FileName is rebuilt from them through TimelineFileEntity each time it is
 * read. Initialize must be called with the project folder before the sequence can be filled in and
 * the template list read; until then those steps return early or give only the placeholder. The
 * author and last feature ID are read once from setting.jsonc into static fields shared by all
 * instances. Edits to Tanto or FeatureId write them back at once. Templates are listed from the
 * project's timeline/Template folder and read when one is selected.
 */
using System.ComponentModel;
using System.IO;

using JalvaTo.Constants;
using JalvaTo.Data;
using JalvaTo.Entities;
using JalvaTo.Models.Common;
using JalvaTo.Tools;



namespace JalvaTo.ViewModels;

/// <summary>
/// TimelineInputWindowのViewModel
/// </summary>
public class D02_TimelineInputViewModel : NotifyPropertyChangedBase
{
    /// <summary>
    /// Today's date as six digits, two each for year, month and day, read once when the instance is
    /// created.
    /// </summary>
    private string _date = DateTime.Now.ToString("yyMMdd");
    /// <summary>
    /// These initializers can read the static fields because the static constructor has already run
    /// before any instance is built; a missing setting gives an empty string.
    /// </summary>
    private string _tanto = _author ?? "";
    private string _featureId = _lastFeatureId ?? "";
    private string _seq = "001";
    private string _kbn = "Request";
    /// <summary>
    /// _lastOutputFolder is set only by the OutputFolder setter, so the first instance in a process
    /// starts with "ready" and later ones reuse the last choice.
    /// </summary>
    private string _outputFolder = _lastOutputFolder ?? "ready";
    private bool _includeFeatureIdInFileName = false;
    private string _projectFolderName = "";
    private string? _projectPath;
    /// <summary>
    /// ToList gives each instance its own list of folder choices.
    /// </summary>
    public List<string> OutputFolderOptions { get; } =
        Kbns.TimelineInputFolderOptions.ToList();

    /// <summary>
    /// Statics shared by every instance: the config file path and the last author, feature ID and
    /// output folder, so a reopened window starts from the previous values.
    /// </summary>
    private static readonly string _configPath;
    private static string? _author;
    private static string? _lastFeatureId;
    private static string? _lastOutputFolder;
    private string? _selectedTemplate;

    public D02_TimelineInputViewModel()
    {
        // A caption change re-raises the Kbn list and selection so their labels refresh.
        // A weak subscription: the captions outlive this view model and do not keep it alive.
        PropertyChangedEventManager.AddHandler(Captions.Default, (_, __) =>
        {
            OnPropertyChanged(nameof(KbnOptionItems));
            OnPropertyChanged(nameof(SelectedKbnItem));
        }, string.Empty);
    }

    /// <summary>
    /// Runs once per process, before the first instance: loads setting.jsonc from the application
    /// folder and keeps only a non-blank Author and LastFeatureId; a missing file or a null result
    /// leaves both statics null.
    /// </summary>
    static D02_TimelineInputViewModel()
    {
        _configPath = Path.Combine(AppContext.BaseDirectory, "setting.jsonc");
        if (File.Exists(_configPath))
        {
            var config = JsonHelper.Deserialize<SettingConfigEntity>(File.ReadAllText(_configPath), _configPath);
            if (config is not null)
            {

                if (config.Author is { } rawAuthor && !string.IsNullOrWhiteSpace(rawAuthor))
                {
                    _author = rawAuthor;
                }

                if (!string.IsNullOrWhiteSpace(config.LastFeatureId))
                {
                    _lastFeatureId = config.LastFeatureId;
                }
            }
        }
    }



    // --------------------------------------------------
    /// <summary>
    /// 日付
    /// </summary>
    public string Date
    {
        get => _date;
        set
        {
            if (_date != value)
            {
                _date = value;
                OnPropertyChanged(nameof(Date));
                // The next sequence number depends on the date, so it is recomputed before
                // FileName is re-raised; UpdateSeq writes through the Seq setter and does nothing
                // before Initialize.
                UpdateSeq();
                OnPropertyChanged(nameof(FileName));
                OnPropertyChanged(nameof(FileNameDisplay));
            }
        }
    }
    // --------------------------------------------------
    /// <summary>
    /// 担当者
    /// </summary>
    public string Tanto
    {
        get => _tanto;
        set
        {
            if (_tanto != value)
            {
                _tanto = value;
                // Blank input is stored as null, which SaveConfig writes as an empty author; the
                // file is rewritten on every change, before the notifications go out.
                _author = string.IsNullOrWhiteSpace(value) ? null : value;
                SaveConfig();
                OnPropertyChanged(nameof(Tanto));
                UpdateSeq();
                OnPropertyChanged(nameof(FileName));
                OnPropertyChanged(nameof(FileNameDisplay));
            }
        }
    }
    // --------------------------------------------------
    /// <summary>
    /// FeatureID
    /// </summary>
    public string FeatureId
    {
        get => _featureId;
        set
        {
            if (_featureId != value)
            {
                _featureId = value;
                // As with Tanto, the value is mirrored into the static field and saved at once, so
                // the next window and the next launch start from it.
                _lastFeatureId = string.IsNullOrWhiteSpace(value) ? null : value;
                SaveConfig();
                OnPropertyChanged(nameof(FeatureId));
                UpdateSeq();
                OnPropertyChanged(nameof(FileName));
                OnPropertyChanged(nameof(FileNameDisplay));
            }
        }
    }
    // --------------------------------------------------
    /// <summary>
    /// WBS 番号
    /// </summary>
    public string Seq
    {
        get => _seq;
        set
        {
            if (_seq != value)
            {
                // A hand-typed Seq stays until Date, Tanto, FeatureId or the include flag changes,
                // each of which recomputes it; a Kbn change does not.
                _seq = value;
                OnPropertyChanged(nameof(Seq));
                OnPropertyChanged(nameof(FileName));
                OnPropertyChanged(nameof(FileNameDisplay));
            }
        }
    }
    // --------------------------------------------------
    /// <summary>
    /// FeatureId をファイル名に含める
    /// </summary>
    public bool IncludeFeatureIdInFileName
    {
        get => _includeFeatureIdInFileName;
        set
        {
            if (_includeFeatureIdInFileName != value)
            {
                // Toggling changes which existing files count toward the next number, because
                // UpdateSeq passes the feature ID only when this is true.
                _includeFeatureIdInFileName = value;
                OnPropertyChanged(nameof(IncludeFeatureIdInFileName));
                UpdateSeq();
                OnPropertyChanged(nameof(FileName));
                OnPropertyChanged(nameof(FileNameDisplay));
            }
        }
    }
    // --------------------------------------------------
    /// <summary>
    /// 区分
    /// </summary>
    public string Kbn
    {
        get => _kbn;
        set
        {
            if (_kbn != value)
            {
                _kbn = value;
                OnPropertyChanged(nameof(Kbn));
                // SelectedKbnItem is derived from _kbn, so it is re-raised to keep the combo box
                // selection in step.
                OnPropertyChanged(nameof(SelectedKbnItem));
                OnPropertyChanged(nameof(FileName));
                OnPropertyChanged(nameof(FileNameDisplay));
            }
        }
    }
    // --------------------------------------------------
    /// <summary>
    /// 区分のヘッダー個数付きアイテム
    /// </summary>
    public SelectableFilterItem? SelectedKbnItem
    {
        // Gives null when no item's Value matches _kbn, which leaves the combo box with no
        // selection.
        get => KbnOptionItems.FirstOrDefault(i => i.Value == _kbn);
        set
        {
            // A null selection, as can happen while the list is refreshed, is ignored so Kbn keeps
            // its value; choosing the current value raises nothing.
            if (value is not null && _kbn != value.Value)
            {
                _kbn = value.Value;
                OnPropertyChanged(nameof(Kbn));
                OnPropertyChanged(nameof(FileName));
                OnPropertyChanged(nameof(FileNameDisplay));
            }
        }
    }
    // --------------------------------------------------
    /// <summary>
    /// 区分コンボボックス用の選択可能リスト
    /// </summary>
    public IEnumerable<SelectableFilterItem> KbnOptionItems => Kbns.KbnFilterItemList;
    // --------------------------------------------------
    /// <summary>
    /// 出力先フォルダ
    /// </summary>
    public string OutputFolder
    {
        get => _outputFolder;
        set
        {
            if (_outputFolder != value)
            {
                _outputFolder = value;
                // Kept in memory only: SaveConfig writes the author and feature ID but not this,
                // so the choice carries over between windows but not between launches.
                _lastOutputFolder = value;
                OnPropertyChanged(nameof(OutputFolder));
            }
        }
    }
    // --------------------------------------------------
    /// <summary>
    /// ファイル名 (表示用)
    /// </summary>
    public string FileNameDisplay => string.Format(Captions.Default.LBL9009, FileName);
    // --------------------------------------------------
    /// <summary>
    /// ファイル名 (保存用)
    /// </summary>
    public string FileName
    {
        get
        {
            // Built fresh on each read from the current properties; the feature ID part is empty
            // unless the include flag is set, and Seq is left-padded with zeros to at least three
            // characters, so "7" becomes "007" while "1234" stays as it is.
            TimelineFileEntity entity = new()
            {
                YYMMDD = Date,
                Tanto = Tanto ?? "",
                FeatureId = IncludeFeatureIdInFileName ? FeatureId ?? "" : "",
                Seq = (Seq ?? "").PadLeft(3, '0'),
                Kbn = Kbn ?? "",
            };
            return entity.ToFileName();
        }
    }
    // --------------------------------------------------
    /// <summary>
    /// ウィンドウのタイトル
    /// </summary>
    public string WindowTitle => $"D02:{Captions.Default.LBL9003}";
    // --------------------------------------------------
    public Captions Captions => Captions.Default;
    // --------------------------------------------------
    /// <summary>
    /// プロジェクトフォルダ名
    /// </summary>
    public string ProjectFolderName
    {
        get => _projectFolderName;
        private set
        {
            if (_projectFolderName != value)
            {
                _projectFolderName = value;
                OnPropertyChanged(nameof(ProjectFolderName));
            }
        }
    }
    // --------------------------------------------------
    /// <summary>
    /// テンプレートファイル一覧 (未選択項目付き)
    /// </summary>
    public List<string> TemplateFiles
    {
        get
        {
            // The first entry is the placeholder caption meaning no selection; it is returned
            // alone before Initialize or when the Template folder does not exist.
            var list = new List<string> { Captions.Default.LBL9013 };
            if (_projectPath is null) return list;
            var templateDir = Path.Combine(_projectPath, "timeline", "Template");
            if (!Directory.Exists(templateDir)) return list;
            // The folder is re-read on every get; only file names are kept, names that
            // Json_TimelineTemplate.IsDataFile accepts are dropped, and the rest are sorted.
            var names = Directory.GetFiles(templateDir)
                .Select(Path.GetFileName)
                .Where(n => n is not null &&
                            !Json_TimelineTemplate.IsDataFile(n))
                .OrderBy(n => n!);
            list.AddRange(names!);
            return list;
        }
    }
    // --------------------------------------------------
    /// <summary>
    /// 読込ボタンの有効状態 (未選択時は無効)
    /// </summary>
    public bool CanOpenTemplate
    {
        get
        {
            // Blank and the placeholder both mean nothing is selected; otherwise the button is
            // enabled only if the file exists at the moment this is read.
            if (string.IsNullOrWhiteSpace(_selectedTemplate) ||
                _selectedTemplate == Captions.Default.LBL9013) return false;
            if (_projectPath is null) return false;
            return File.Exists(Path.Combine(_projectPath, "timeline", "Template", _selectedTemplate));
        }
    }
    // --------------------------------------------------
    /// <summary>
    /// 選択中のテンプレートファイル名
    /// </summary>
    public string? SelectedTemplate
    {
        get => _selectedTemplate;
        set
        {
            if (_selectedTemplate != value)
            {
                _selectedTemplate = value;
                // Content and button state are both computed from _selectedTemplate, so they are
                // re-raised here.
                OnPropertyChanged(nameof(SelectedTemplate));
                OnPropertyChanged(nameof(SelectedTemplateContent));
                OnPropertyChanged(nameof(CanOpenTemplate));
            }
        }
    }
    // --------------------------------------------------
    /// <summary>
    /// 選択中テンプレートの絶対パス (未選択/存在しない場合は null)
    /// </summary>
    public string? GetSelectedTemplatePath()
    {
        // Uses the same checks as CanOpenTemplate, so a non-null result matches an enabled load
        // button.
        if (string.IsNullOrWhiteSpace(_selectedTemplate) ||
            _selectedTemplate == Captions.Default.LBL9013) return null;
        if (_projectPath is null) return null;
        var path = Path.Combine(_projectPath, "timeline", "Template", _selectedTemplate);
        return File.Exists(path) ? path : null;
    }
    // --------------------------------------------------
    /// <summary>
    /// 選択中テンプレートの JSON 内容 (未選択時は空文字)
    /// </summary>
    public string SelectedTemplateContent
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_selectedTemplate) ||
                _selectedTemplate == Captions.Default.LBL9013) return "";
            if (_projectPath is null) return "";
            var path = Path.Combine(_projectPath, "timeline", "Template", _selectedTemplate);
            // The whole file is read on each get; a file deleted after it was selected gives an
            // empty string rather than an exception.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }
    }
    // --------------------------------------------------
    /// <summary>
    /// プロジェクトフォルダから初期化処理
    /// </summary>
    public void Initialize(string projectPath, string folderName)
    {
        // The path is set first because UpdateSeq, reached through the Tanto and FeatureId
        // setters, returns early while it is null.
        _projectPath = projectPath;
        ProjectFolderName = folderName;
        // Reloads from the statics, which another window may have changed since this one was
        // created; a differing value also triggers SaveConfig.
        Tanto = _author ?? "";
        FeatureId = _lastFeatureId ?? "";
        // The setters act only on a changed value, so this call makes sure the sequence is
        // computed even when Tanto and FeatureId were already current.
        UpdateSeq();
    }
    // --------------------------------------------------
    /// <summary>
    /// Seq を next WBS 番号に自動更新
    /// </summary>
    private void UpdateSeq()
    {
        // With no project to scan, Seq keeps its current value.
        if (_projectPath is null) return;
        var folders = Kbns.TimelineFolders;
        // Matches FileName: the feature ID takes part in the search only when it will take part in
        // the name.
        var featureId = IncludeFeatureIdInFileName ? FeatureId : "";
        var next = TimelineFileEntity.GetNextSeq(_projectPath, Date, folders, Tanto, featureId);
        // D3 pads to at least three digits, so 5 becomes "005"; numbers above 999 keep all their
        // digits.
        Seq = next.ToString("D3");
    }
    // --------------------------------------------------
    /// <summary>
    /// OK ボタンの検証
    /// </summary>
    public bool Validate()
    {
        // Each field is checked only for being blank, not for its format.
        if (string.IsNullOrWhiteSpace(Date))
            return false;
        if (string.IsNullOrWhiteSpace(Seq))
            return false;
        if (string.IsNullOrWhiteSpace(Kbn))
            return false;
        if (string.IsNullOrWhiteSpace(OutputFolder))
            return false;
        // A feature ID needs a person: a non-blank FeatureId with a blank Tanto fails, while a
        // blank FeatureId needs nothing.
        if (!string.IsNullOrWhiteSpace(FeatureId) && string.IsNullOrWhiteSpace(Tanto))
            return false;

        return true;
    }
    // --------------------------------------------------
    /// <summary>
    /// 確定処理
    /// </summary>
    public void Confirm()
    {
        // Folders are created before the settings are saved; with no project path set, only the
        // save happens.
        EnsureTimelineFolders();
        SaveConfig();
    }
    // --------------------------------------------------
    /// <summary>
    /// timelineフォルダとその下位フォルダを作成
    /// </summary>
    private void EnsureTimelineFolders()
    {
        if (_projectPath is null) return;
        string timelinePath = Path.Combine(_projectPath, "timeline");
        // Directory.CreateDirectory does nothing for an existing folder and also creates missing
        // parent folders, so the existence checks only skip needless calls.
        string[] subFolders = ["Abort", "Done", "Draft", "Log", "Ready", "Template", "handling"];
        if (!Directory.Exists(timelinePath))
        {
            Directory.CreateDirectory(timelinePath);
        }
        foreach (var folder in subFolders)
        {
            var folderPath = Path.Combine(timelinePath, folder);
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }
        }
    }
    // --------------------------------------------------
    /// <summary>
    /// author / lastFeatureId を JalvaTo直下 setting.jsonc に保存
    /// </summary>
    private static void SaveConfig()
    {
        // _configPath sits in the application folder, so this directory normally exists already.
        var dir = Path.GetDirectoryName(_configPath);
        if (dir is not null && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
        var config = new SettingConfigEntity();
        // The existing file is loaded and only two fields are overwritten, so any other settings
        // it holds are kept; a null load falls back to a new default entity.
        if (File.Exists(_configPath))
        {
            var loaded = JsonHelper.Deserialize<SettingConfigEntity>(File.ReadAllText(_configPath), _configPath);
            if (loaded is not null) config = loaded;
        }
        // Null statics are written as empty strings, which the static constructor treats as unset
        // on the next launch.
        config.Author = _author ?? string.Empty;
        config.LastFeatureId = _lastFeatureId ?? string.Empty;
        JsonHelper.Save(_configPath, config);
    }
}
