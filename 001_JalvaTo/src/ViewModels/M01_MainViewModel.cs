/*
 * Backs the main window: it loads the project folder list from DataService, tracks the selected
 * folder, and rebuilds SessionCommands for that folder from scanned command files, stored metadata
 * and version lookups. Edits to the folder list only change memory and mark the model dirty, and
 * SaveData and SaveSessionCommandMeta write them back. Most actions first pass CheckLicenseOrWarn,
 * and RelayCommand predicates update when CommandManager.InvalidateRequerySuggested runs.
 * Non-modal tool windows are cached as a view model, a window and a project path, and are rebuilt
 * when the selected project changes. The view is expected to supply CommitPendingEdits and
 * ClearSortDirections, which saving, refreshing and re-sorting invoke.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using JalvaTo.Constants;
using JalvaTo.Data;
using JalvaTo.Entities;
using JalvaTo.Models.Common;
using JalvaTo.Services;
using JalvaTo.Services.Common;
using JalvaTo.Tools;
using JalvaTo.Views;
using SIP.License;

namespace JalvaTo.ViewModels;

public class M01_MainViewModel : NotifyPropertyChangedBase
{
    /// <summary>
    /// Persists the folder list, the last selected folder path and the chosen language;
    /// SwitchLanguage uses its own separate instance for the language.
    /// </summary>
    private readonly DataService _dataService = new();
    /// <summary>
    /// Starts from the factory default and is replaced in ShowAuthorSetting once a default agent
    /// has been saved.
    /// </summary>
    private IAgentLauncher _agentLauncher = AgentLauncherFactory.CreateDefault();
    private readonly CommandFileService _commandFileService = new();
    private readonly CommonSkillService _commonSkillService = new();

    private ObservableCollection<ProjectFolder> _projectFolders = new();
    private ObservableCollection<SessionCommandEntity> _sessionCommands = new();
    private bool _showSkill = true;
    /// <summary>
    /// Holds a duplicate project code message built by LoadData until ShowPendingDuplicateWarning
    /// displays it, so the caller decides when the box appears.
    /// </summary>
    private string _pendingDuplicateWarning = string.Empty;

    private ImageSource? _addIcon;
    /// <summary>
    /// Every icon property below is assigned once in the constructor; the private setters raise
    /// change notification so bindings pick up the loaded image.
    /// </summary>
    public ImageSource? AddIcon
    {
        get => _addIcon;
        private set { _addIcon = value; OnPropertyChanged(nameof(AddIcon)); }
    }

    private ImageSource? _saveIcon;
    public ImageSource? SaveIcon
    {
        get => _saveIcon;
        private set { _saveIcon = value; OnPropertyChanged(nameof(SaveIcon)); }
    }

    private ImageSource? _refreshIcon;
    public ImageSource? RefreshIcon
    {
        get => _refreshIcon;
        private set { _refreshIcon = value; OnPropertyChanged(nameof(RefreshIcon)); }
    }

    private ImageSource? _openProjectIcon;
    public ImageSource? OpenProjectIcon
    {
        get => _openProjectIcon;
        private set { _openProjectIcon = value; OnPropertyChanged(nameof(OpenProjectIcon)); }
    }

    private ImageSource? _openFolderIcon;
    public ImageSource? OpenFolderIcon
    {
        get => _openFolderIcon;
        private set { _openFolderIcon = value; OnPropertyChanged(nameof(OpenFolderIcon)); }
    }

    private ImageSource? _newTimelineIcon;
    public ImageSource? NewTimelineIcon
    {
        get => _newTimelineIcon;
        private set { _newTimelineIcon = value; OnPropertyChanged(nameof(NewTimelineIcon)); }
    }

    private ImageSource? _showTimelineLogIcon;
    public ImageSource? ShowTimelineLogIcon
    {
        get => _showTimelineLogIcon;
        private set { _showTimelineLogIcon = value; OnPropertyChanged(nameof(ShowTimelineLogIcon)); }
    }

    private ImageSource? _helpIcon;
    public ImageSource? HelpIcon
    {
        get => _helpIcon;
        private set { _helpIcon = value; OnPropertyChanged(nameof(HelpIcon)); }
    }

    private ImageSource? _inquiryIcon;
    public ImageSource? InquiryIcon
    {
        get => _inquiryIcon;
        private set { _inquiryIcon = value; OnPropertyChanged(nameof(InquiryIcon)); }
    }

    private ImageSource? _importIcon;
    public ImageSource? ImportIcon
    {
        get => _importIcon;
        private set { _importIcon = value; OnPropertyChanged(nameof(ImportIcon)); }
    }

    private ImageSource? _commonSkillIcon;
    public ImageSource? CommonSkillIcon
    {
        get => _commonSkillIcon;
        private set { _commonSkillIcon = value; OnPropertyChanged(nameof(CommonSkillIcon)); }
    }

    private ImageSource? _harnessIcon;
    public ImageSource? HarnessIcon
    {
        get => _harnessIcon;
        private set { _harnessIcon = value; OnPropertyChanged(nameof(HarnessIcon)); }
    }

    private ImageSource? _harnessWbsIcon;
    public ImageSource? HarnessWbsIcon
    {
        get => _harnessWbsIcon;
        private set { _harnessWbsIcon = value; OnPropertyChanged(nameof(HarnessWbsIcon)); }
    }

    private ImageSource? _templateListIcon;
    public ImageSource? TemplateListIcon
    {
        get => _templateListIcon;
        private set { _templateListIcon = value; OnPropertyChanged(nameof(TemplateListIcon)); }
    }

    private ImageSource? _aiAgentSettingIcon;
    public ImageSource? AiAgentSettingIcon
    {
        get => _aiAgentSettingIcon;
        private set { _aiAgentSettingIcon = value; OnPropertyChanged(nameof(AiAgentSettingIcon)); }
    }

    /// <summary>
    /// Builds a new list from Kbns on each read; SwitchLanguage raises this property after Kbns
    /// refreshes its display names so bound choices show the new language.
    /// </summary>
    public List<string> ProjectFolderKbnOptions => Kbns.ProjectFolderKbnOptions.ToList();

    /// <summary>
    /// Reads the agent JSON on every get and falls back to the factory defaults when the file
    /// yields no agents; only enabled agents are offered. The property is re-raised when the agent
    /// setting window closes, so the list reloads then.
    /// </summary>
    public List<AgentSettingEntity> ProjectFolderAgentOptions
    {
        get
        {
            var agents = Json_AiAgents.Load();
            if (agents.Count == 0)
            {
                agents = AgentLauncherFactory.GetDefaultAgents();
            }
            return agents.Where(a => a.IsEnabled).ToList();
        }
    }

    public string WindowTitle => "M01:" + string.Format(Captions.Default.LBL0164, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0");
    public Captions Captions => Captions.Default;

    /// <summary>
    /// Replaced wholesale only by LoadData; the reference check means assigning the same instance
    /// raises no notification.
    /// </summary>
    public ObservableCollection<ProjectFolder> ProjectFolders
    {
        get => _projectFolders;
        private set
        {
            if (_projectFolders != value)
            {
                _projectFolders = value;
                OnPropertyChanged(nameof(ProjectFolders));
            }
        }
    }

    private ProjectFolder? _selectedProjectFolder;
    /// <summary>
    /// A new selection triggers a full rescan of that folder's command files through
    /// UpdateSessionCommands, so setting it does file I/O under a wait cursor.
    /// </summary>
    public ProjectFolder? SelectedProjectFolder
    {
        get => _selectedProjectFolder;
        set
        {
            if (_selectedProjectFolder != value)
            {
                _selectedProjectFolder = value;
                OnPropertyChanged(nameof(SelectedProjectFolder));
                UpdateSessionCommands();
            }
        }
    }

    /// <summary>
    /// UpdateSessionCommands always assigns a fresh collection here rather than editing the
    /// existing one.
    /// </summary>
    public ObservableCollection<SessionCommandEntity> SessionCommands
    {
        get => _sessionCommands;
        set
        {
            if (_sessionCommands != value)
            {
                _sessionCommands = value;
                OnPropertyChanged(nameof(SessionCommands));
            }
        }
    }

    private SessionCommandEntity? _selectedSessionCommandEntity;
    /// <summary>
    /// Requery is forced so the commands whose predicates test this selection (open, remove,
    /// version detail, external references) enable or disable at once.
    /// </summary>
    public SessionCommandEntity? SelectedSessionCommand
    {
        get => _selectedSessionCommandEntity;
        set
        {
            if (_selectedSessionCommandEntity != value)
            {
                _selectedSessionCommandEntity = value;
                OnPropertyChanged(nameof(SelectedSessionCommand));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    private bool _isLicenseValid;
    /// <summary>
    /// Gate read by CheckLicenseOrWarn; while it is false every gated action shows the license
    /// warning instead of running.
    /// </summary>
    public bool IsLicenseValid
    {
        get => _isLicenseValid;
        set
        {
            if (_isLicenseValid != value)
            {
                _isLicenseValid = value;
                OnPropertyChanged(nameof(IsLicenseValid));
            }
        }
    }

    /// <summary>
    /// Passed to the command scan, so changing it rescans the folder; it also flips which of the
    /// two grid columns is shown.
    /// </summary>
    public bool ShowSkill
    {
        get => _showSkill;
        set
        {
            if (_showSkill != value)
            {
                _showSkill = value;
                OnPropertyChanged(nameof(ShowSkill));
                OnPropertyChanged(nameof(IsSkillColumnVisible));
                OnPropertyChanged(nameof(IsCommandColumnVisible));
                UpdateSessionCommands();
            }
        }
    }

    /// <summary>
    /// The two visibilities are exact opposites: when ShowSkill is true the skill column collapses
    /// and the command column shows.
    /// </summary>
    public Visibility IsSkillColumnVisible => _showSkill ? Visibility.Collapsed : Visibility.Visible;
    public Visibility IsCommandColumnVisible => _showSkill ? Visibility.Visible : Visibility.Collapsed;

    public ICommand BrowseAddFolderCommand { get; }
    public ICommand RemoveFolderCommand { get; }
    public ICommand RegenerateProjectCodeCommand { get; }
    public ICommand MoveUpCommand { get; }
    public ICommand MoveDownCommand { get; }
    public ICommand OpenProjectCommand { get; }
    public ICommand OpenProjectWithFolderPickCommand { get; }
    public ICommand OpenFolderInExplorerCommand { get; }
    public ICommand OpenSessionCommand { get; }
    public ICommand RemoveSessionCommand { get; }
    public ICommand NewTimelineCommand { get; }
    public ICommand ShowTimelineLogCommand { get; }
    public ICommand ShowHelpCommand { get; }
    public ICommand OpenSupportUrlCommand { get; }
    public ICommand ShowLicenseDialogCommand { get; }

    public ICommand ShowAuthorSettingCommand { get; }
    public ICommand ShowAiAgentInfoCommand { get; }
    public ICommand ShowAiAgentSettingCommand { get; }
    public ICommand SwitchToJapaneseCommand { get; }
    public ICommand SwitchToChineseCommand { get; }

    public ICommand SaveCommand { get; }

    public ICommand ShowCommonSkillCommand { get; }
    public ICommand ImportCommonSkillCommand { get; }
    public ICommand ShowExternalRefListCommand { get; }

    public ICommand ShowHarnessCommand { get; }

    public ICommand ShowTemplateListCommand { get; }

    public ICommand ShowFrequentPromptListCommand { get; }

    public ICommand ShowHarnessWBSListCommand { get; }

    public ICommand ShowVersionDetailCommand { get; }

    public ICommand RefreshCommand { get; }

    public ICommand ToolbarOpenProjectCommand { get; }
    public ICommand ToolbarOpenFolderInExplorerCommand { get; }
    public ICommand ToolbarNewTimelineCommand { get; }
    public ICommand ToolbarShowTimelineLogCommand { get; }

    public string CurrentLanguage => Messages.Localization.CurrentLanguage;
    /// <summary>
    /// Linear search of the available languages by code; when the current code is not in that list
    /// the LBL0008 caption is shown instead.
    /// </summary>
    public string LanguageDisplay
    {
        get
        {
            foreach (var lang in LocalizationService.AvailableLanguages)
            {
                if (lang.Code == CurrentLanguage)
                    return lang.DisplayName;
            }
            return Captions.Default.LBL0008;
        }
    }
    /// <summary>
    /// Compare against the exact codes that the two switch commands pass to SwitchLanguage.
    /// </summary>
    public bool IsJapanese => CurrentLanguage == "ja";
    public bool IsChinese => CurrentLanguage == "zh";

    /// <summary>
    /// Both hooks are set by the view and invoked with null checks, so nothing happens while they
    /// are unset. CommitPendingEdits runs before saves, refreshes and re-sorts so values still
    /// being edited in a grid reach the collections first.
    /// </summary>
    public Action? ClearSortDirections { get; set; }
    public Action? CommitPendingEdits { get; set; }

    /// <summary>
    /// Each tool window keeps a view model, its window and the project path it was built for; a
    /// path change drops both so the next open starts fresh, while a closed window with an
    /// unchanged path reuses the old view model.
    /// </summary>
    private M02_TimelineLogViewerViewModel? _timelineLogVm;
    private M02_TimelineLogViewerDialog? _timelineLogDialog;
    private string? _timelineLogProjectPath;

    private M05_HarnessViewModel? _harnessVm;
    private M05_HarnessWindow? _harnessWindow;
    private string? _harnessProjectPath;

    private M06_VersionDetailViewModel? _versionDetailVm;
    private M06_VersionDetailWindow? _versionDetailWindow;
    private string? _versionDetailProjectPath;

    private M07_TemplateListViewModel? _templateListVm;
    private M07_TemplateListWindow? _templateListWindow;
    private string? _templateListProjectPath;

    private M09_FrequentPromptListViewModel? _frequentPromptListVm;
    private M09_FrequentPromptListWindow? _frequentPromptListWindow;
    private string? _frequentPromptListProjectPath;

    /// <summary>
    /// The agent setting window is not tied to a project, so it has no path field and its view
    /// model is kept for the life of this object.
    /// </summary>
    private M10_AiAgentSettingViewModel? _aiAgentSettingVm;
    private M10_AiAgentSettingWindow? _aiAgentSettingWindow;

    private M08_HarnessWBSListViewModel? _harnessWbsListVm;
    private M08_HarnessWBSListWindow? _harnessWbsListWindow;
    private string? _harnessWbsListProjectPath;

    /// <summary>
    /// Loads icons, wires commands and loads data. Commands that need a selection get a can-execute
    /// predicate, while the license check happens inside the actions, so those buttons stay enabled
    /// and warn when clicked.
    /// </summary>
    public M01_MainViewModel()
    {
        AddIcon = ImageLoader.LoadIcon("icons8-add-32.png");
        SaveIcon = ImageLoader.LoadIcon("icons8-save-30.png");
        RefreshIcon = ImageLoader.LoadIcon("icons8-refresh-30.png");
        OpenProjectIcon = ImageLoader.LoadIcon("icons8-cmd-48.png");
        OpenFolderIcon = ImageLoader.LoadIcon("icons8-opened-folder-48.png");
        NewTimelineIcon = ImageLoader.LoadIcon("icons8-task-48.png");
        ShowTimelineLogIcon = ImageLoader.LoadIcon("icons8-to-do-list-32.png");
        HelpIcon = ImageLoader.LoadIcon("icons8-help-40.png");
        InquiryIcon = ImageLoader.LoadIcon("icons8-user-manual-48.png");
        ImportIcon = ImageLoader.LoadIcon("gather.png");
        CommonSkillIcon = ImageLoader.LoadIcon("deploy.png");
        HarnessIcon = ImageLoader.LoadIcon("icons8-horse-racing-48.png");
        HarnessWbsIcon = ImageLoader.LoadIcon("icons8-puzzle-40.png");
        TemplateListIcon = ImageLoader.LoadIcon("icons8-doc_clock-48.png");
        AiAgentSettingIcon = ImageLoader.LoadIcon("chatbot.png");

        BrowseAddFolderCommand = new RelayCommand(BrowseAddFolder);
        RemoveFolderCommand = new RelayCommand(RemoveFolder, () => SelectedProjectFolder != null);
        RegenerateProjectCodeCommand = new RelayCommand(RegenerateProjectCode, () => SelectedProjectFolder != null);
        MoveUpCommand = new RelayCommand(MoveUp, () => CanMoveUp());
        MoveDownCommand = new RelayCommand(MoveDown, () => CanMoveDown());
        OpenProjectCommand = new RelayCommand(OpenProject, () => SelectedProjectFolder != null);
        OpenProjectWithFolderPickCommand = new RelayCommand(OpenProjectWithFolderPick);
        OpenFolderInExplorerCommand = new RelayCommand(OpenFolderInExplorer, () => SelectedProjectFolder != null);
        OpenSessionCommand = new RelayCommand(OpenSession, () => SelectedSessionCommand != null);
        RemoveSessionCommand = new RelayCommand(RemoveSession, () => SelectedSessionCommand != null);
        NewTimelineCommand = new RelayCommand(NewTimeline, () => SelectedProjectFolder != null);
        ShowTimelineLogCommand = new RelayCommand(ShowTimelineLog, () => SelectedProjectFolder != null);
        ShowHelpCommand = new RelayCommand(ShowHelp);
        OpenSupportUrlCommand = new RelayCommand(OpenSupportUrl);
        ShowLicenseDialogCommand = new RelayCommand(ShowLicenseDialog);
        ShowAuthorSettingCommand = new RelayCommand(ShowAuthorSetting);
        ShowAiAgentInfoCommand = new RelayCommand(ShowAiAgentInfo);
        ShowAiAgentSettingCommand = new RelayCommand(ShowAiAgentSetting);
        SwitchToJapaneseCommand = new RelayCommand(() => SwitchLanguage("ja"));
        SwitchToChineseCommand = new RelayCommand(() => SwitchLanguage("zh"));

        SaveCommand = new RelayCommand(SaveDataWithConfirm);

        RefreshCommand = new RelayCommand(RefreshData);

        ShowCommonSkillCommand = new RelayCommand(ShowCommonSkill);
        ImportCommonSkillCommand = new RelayCommand(ImportCommonSkill, () => SelectedProjectFolder != null);
        ShowExternalRefListCommand = new RelayCommand(ShowExternalRefList, () => SelectedSessionCommand != null && SelectedSessionCommand.IsCommon);
        ShowVersionDetailCommand = new RelayCommand(ShowVersionDetail, () => SelectedSessionCommand != null);

        ShowHarnessCommand = new RelayCommand(ShowHarness);

        ShowTemplateListCommand = new RelayCommand(ShowTemplateList);

        ShowFrequentPromptListCommand = new RelayCommand(ShowFrequentPromptList);

        ShowHarnessWBSListCommand = new RelayCommand(ShowHarnessWBSList);

        ToolbarOpenProjectCommand = new RelayCommand(ToolbarOpenProject);
        ToolbarOpenFolderInExplorerCommand = new RelayCommand(ToolbarOpenFolderInExplorer);
        ToolbarNewTimelineCommand = new RelayCommand(ToolbarNewTimeline);
        ToolbarShowTimelineLogCommand = new RelayCommand(ToolbarShowTimelineLog);

        // LoadData runs before any window can own a message box, so a duplicate code found here
        // only waits in _pendingDuplicateWarning until ShowPendingDuplicateWarning is called.
        LoadData();
    }

    /// <summary>
    /// Reloads the folder list, renumbers rows, records the first duplicate project code, restores
    /// the saved selection and resets sorting, in that order.
    /// </summary>
    private void LoadData()
    {
        ProjectFolders = new ObservableCollection<ProjectFolder>(_dataService.Load());
        UpdateProjectFolderRowNos();
        _pendingDuplicateWarning = string.Empty;
        // Codes are compared ignoring case, so "AB12" on folder A and "ab12" on folder B give one
        // warning naming the code with both names; the loop stops at the first duplicate, so later
        // ones are not reported.
        var nameByProjectCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in ProjectFolders)
        {
            // Folders with an empty code are skipped, so several blank codes never count as
            // duplicates.
            if (string.IsNullOrEmpty(f.ProjectCode))
                continue;

            if (nameByProjectCode.TryGetValue(f.ProjectCode, out var existingName))
            {
                _pendingDuplicateWarning = string.Format(Messages.MSG_DUPLICATE_ID,
                    $"{f.ProjectCode}（{existingName}／{f.Name}）");
                break;
            }
            nameByProjectCode[f.ProjectCode] = f.Name;
        }

        // The saved path is matched to Path exactly and with case; no match gives null, and a
        // changed selection rescans session commands through the setter.
        var savedPath = _dataService.LoadSelectedFolderPath();
        if (savedPath != null)
        {
            SelectedProjectFolder = ProjectFolders.FirstOrDefault(f => f.Path == savedPath);
        }
        ResetDefaultSort();
    }

    /// <summary>
    /// Shows the stored message once and then clears it, so a second call does nothing until
    /// LoadData finds a duplicate again.
    /// </summary>
    public void ShowPendingDuplicateWarning()
    {
        if (string.IsNullOrEmpty(_pendingDuplicateWarning))
            return;

        MessageBox.Show(_pendingDuplicateWarning, Captions.Default.LBL0005, MessageBoxButton.OK, MessageBoxImage.Warning);
        _pendingDuplicateWarning = string.Empty;
    }

    /// <summary>
    /// RowNo is 1-based display order and must be recomputed after every insert, remove or move,
    /// since it is not derived from position.
    /// </summary>
    private void UpdateProjectFolderRowNos()
    {
        for (int i = 0; i < ProjectFolders.Count; i++)
        {
            ProjectFolders[i].RowNo = i + 1;
        }
    }

    /// <summary>
    /// Writes the whole list as it is; validation, confirmation and clearing the dirty flag are
    /// left to the callers.
    /// </summary>
    public void SaveData()
    {
        CommitPendingEdits?.Invoke();
        _dataService.Save(ProjectFolders.ToList());
    }

    /// <summary>
    /// プロジェクトフォルダ一覧の保存前チェック（未入力・重複Name）。違反時は警告表示して false。
    /// </summary>
    public bool ValidateProjectFoldersForSave()
    {
        // First pass checks required fields folder by folder, Path before Name, and stops at the
        // first gap, so only one warning is shown per save attempt.
        foreach (var folder in ProjectFolders)
        {
            if (string.IsNullOrWhiteSpace(folder.Path))
            {
                ShowRequiredFieldWarning(Captions.Default.LBL0116);
                return false;
            }

            if (string.IsNullOrEmpty(folder.Name?.Trim()))
            {
                ShowRequiredFieldWarning(Captions.Default.LBL0114);
                return false;
            }
        }

        // Runs only after every Name is known to be non-blank. Names are trimmed and compared
        // case-sensitively, so " Alpha" and "Alpha" collide but "alpha" and "Alpha" do not.
        var existingNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var folder in ProjectFolders)
        {
            var name = folder.Name.Trim();
            if (!existingNames.Add(name))
            {
                MessageBox.Show(string.Format(Messages.MSG_DUPLICATE_NAME, name), Captions.Default.LBL0005, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Formats the shared required-field message with the localized caption of the missing column.
    /// </summary>
    private static void ShowRequiredFieldWarning(string fieldName)
    {
        MessageBox.Show(
            string.Format(Messages.MSG_REQUIRED_FIELD, fieldName),
            Captions.Default.LBL0005,
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// Writes one metadata entry per listed command for the selected folder only.
    /// ReferenceFolderPath is turned back into a project code by matching a folder's ResolvedPath
    /// ignoring case, and the code is empty when no folder matches; IsCommand is the inverse of
    /// IsSkill.
    /// </summary>
    public void SaveSessionCommandMeta()
    {
        CommitPendingEdits?.Invoke();
        // Pending edits are committed before this check, so they are flushed even when no folder
        // is selected.
        if (SelectedProjectFolder == null) return;
        var metaList = SessionCommands.Select(cmd => new SkillExtInfoEntity
        {
            ProjectCode = SelectedProjectFolder.ProjectCode,
            SkillName = cmd.Name,
            IsCommon = cmd.IsCommon,
            ReferenceProjectCode = ProjectFolders.FirstOrDefault(f =>
                string.Equals(f.ResolvedPath, cmd.ReferenceFolderPath, StringComparison.OrdinalIgnoreCase))?.ProjectCode ?? string.Empty,
            Remarks = cmd.Remarks,
            DependencySkills = cmd.DependencySkills,
            ExtraRules = cmd.ExtraRules,
            IsCommand = !cmd.IsSkill,
        }).ToList();

        _commandFileService.SaveMeta(SelectedProjectFolder.ResolvedPath, SelectedProjectFolder.ProjectCode, metaList);
    }

    /// <summary>
    /// Stores Path rather than ResolvedPath because LoadData restores the selection by comparing
    /// Path; null is passed when nothing is selected.
    /// </summary>
    public void SaveSelectionForRestart()
    {
        _dataService.SaveSelectedFolderPath(SelectedProjectFolder?.Path);
    }

    /// <summary>
    /// Order: license, validation, then confirmation; only Yes saves both the folder list and the
    /// selected folder's metadata and clears the dirty flag. The wait cursor lasts until the
    /// completion message is closed.
    /// </summary>
    private void SaveDataWithConfirm()
    {
        if (!CheckLicenseOrWarn()) return;
        if (!ValidateProjectFoldersForSave()) return;
        var result = MessageBox.Show(Messages.MSG_CONFIRM_SAVE, Captions.Default.LBL0002,
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result == MessageBoxResult.Yes)
        {
            using (CursorHelper.BeginWait())
            {
                SaveData();
                SaveSessionCommandMeta();
                ClearDirty();
                MessageBox.Show(Messages.MSG_SAVED_DATA, Captions.Default.LBL0003,
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }

    /// <summary>
    /// Pending edits are committed before IsDirty is read. Yes saves then reloads, No discards the
    /// unsaved changes by clearing the flag and reloading, and Cancel leaves everything untouched.
    /// </summary>
    public void RefreshData()
    {
        CommitPendingEdits?.Invoke();
        if (!CheckLicenseOrWarn()) return;

        if (IsDirty)
        {
            var result = MessageBox.Show(Messages.MSG_CONFIRM_SAVE_BEFORE_CLOSE, Captions.Default.LBL0002,
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                SaveData();
                SaveSessionCommandMeta();
                ClearDirty();
            }
            else if (result == MessageBoxResult.Cancel)
            {
                return;
            }
            else
            {
                ClearDirty();
            }
        }

        using (CursorHelper.BeginWait())
        {
            // The path is captured first because LoadData builds new folder objects, so the old
            // reference cannot be reselected; the folder is found again by its Path.
            var currentPath = SelectedProjectFolder?.Path;
            LoadData();
            if (currentPath != null)
            {
                SelectedProjectFolder = ProjectFolders.FirstOrDefault(f => f.Path == currentPath);
            }
            // Rescans explicitly because the setter only rescans when the reference changes, which
            // does not happen when the selection stays null.
            UpdateSessionCommands();
            ShowPendingDuplicateWarning();
        }
    }

    /// <summary>
    /// Rebuilds the session list for the selected folder in three passes: merge metadata and the
    /// folder's own versions, look up versions in each referenced folder, then set the update flag
    /// and the reference display names. The current selection is cleared first because the old
    /// entries are discarded.
    /// </summary>
    private void UpdateSessionCommands()
    {
        using (CursorHelper.BeginWait())
        {
            SelectedSessionCommand = null;
            var list = new ObservableCollection<SessionCommandEntity>();
            if (SelectedProjectFolder != null)
            {
                var commands = _commandFileService.Scan(SelectedProjectFolder.ResolvedPath, ShowSkill);
                var entMeta = _commandFileService.LoadMeta(SelectedProjectFolder.ResolvedPath, SelectedProjectFolder.ProjectCode);
                // ToDictionary throws if the stored metadata holds two entries with the same
                // SkillName, which aborts the whole rebuild.
                var metaByName = entMeta.ToDictionary(m => m.SkillName, m => m);

                var maxVersionByName = CommonSkillService.BuildMaxVersionLookup(SelectedProjectFolder.ResolvedPath);
                var projectCodeByResolvedPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var displayNameByResolved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var resolvedPathByCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var displayNameByCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Folders without a project code are left out of all four lookups; if two folders
                // share a path or code, the later one in list order wins.
                foreach (var folder in ProjectFolders)
                {
                    if (!string.IsNullOrEmpty(folder.ProjectCode))
                    {
                        projectCodeByResolvedPath[folder.ResolvedPath] = folder.ProjectCode;
                        displayNameByResolved[folder.ResolvedPath] = folder.Name;
                        resolvedPathByCode[folder.ProjectCode] = folder.ResolvedPath;
                        displayNameByCode[folder.ProjectCode] = folder.Name;
                    }
                }

                var distinctReferencePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Command bodies are read once here and searched per command below instead of
                // rescanning files for each one.
                var allBody = _commandFileService.ScanCommandBodies(SelectedProjectFolder.ResolvedPath);
                for (int i = 0; i < commands.Count; i++)
                {
                    var cmd = commands[i];
                    cmd.RowNo = i + 1;
                    // Matches the text "<name> skill" anywhere and ignoring case, so a command
                    // named "review" is flagged by a body containing "Review Skill" and also by
                    // "prereview skill".
                    cmd.HasCommand = allBody.Any(b => b.Contains(cmd.Name + " skill", StringComparison.OrdinalIgnoreCase));
                    if (metaByName.TryGetValue(cmd.Name, out var ent))
                    {
                        cmd.IsCommon = ent.IsCommon;
                        // Metadata stores a project code; it is turned into that folder's resolved
                        // path, and when no folder has that code the raw code is kept, which is
                        // why the display name lookup below also tries codes.
                        cmd.ReferenceFolderPath = resolvedPathByCode.TryGetValue(ent.ReferenceProjectCode, out var rp)
                            ? rp
                            : ent.ReferenceProjectCode;
                        cmd.Remarks = ent.Remarks;
                        cmd.DependencySkills = ent.DependencySkills;
                        cmd.ExtraRules = ent.ExtraRules;
                        // Stored descriptions override the scanned one only when non-empty, so
                        // clearing it in metadata falls back to the file's description.
                        if (!string.IsNullOrEmpty(ent.Description))
                        {
                            cmd.Description = ent.Description;
                        }
                    }
                    // The folder's own highest version replaces the scanned version when the
                    // lookup has an entry for this name.
                    if (maxVersionByName.TryGetValue(cmd.Name, out var maxVer))
                    {
                        cmd.Version = maxVer;
                    }
                    if (!string.IsNullOrEmpty(cmd.ReferenceFolderPath))
                        distinctReferencePaths.Add(cmd.ReferenceFolderPath);
                }

                // One version lookup is built per distinct referenced folder, not per command.
                // Keys combine path and name, e.g. "D:\shared|deploy", so two commands with the
                // same name in different referenced folders stay apart.
                var refrVersionByPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var refrPath in distinctReferencePaths)
                {
                    var refrMax = CommonSkillService.BuildMaxVersionLookup(refrPath);
                    foreach (var c in commands)
                    {
                        if (!string.IsNullOrEmpty(c.ReferenceFolderPath)
                            && string.Equals(c.ReferenceFolderPath, refrPath, StringComparison.OrdinalIgnoreCase)
                            && refrMax.TryGetValue(c.Name, out var refrVer))
                        {
                            refrVersionByPath[refrPath + "|" + c.Name] = refrVer;
                        }
                    }
                }

                for (int i = 0; i < commands.Count; i++)
                {
                    var cmd = commands[i];
                    // The update flag is computed only when both the local version and the
                    // referenced folder's version are known; otherwise it keeps whatever the scan
                    // set, and IsNewerThan receives the referenced version first.
                    if (!string.IsNullOrEmpty(cmd.Version)
                        && !string.IsNullOrEmpty(cmd.ReferenceFolderPath))
                    {
                        var key = cmd.ReferenceFolderPath + "|" + cmd.Name;
                        if (refrVersionByPath.TryGetValue(key, out var refrVer)
                            && !string.IsNullOrEmpty(refrVer))
                        {
                            cmd.HasVersionUpdate = VersionHelper.IsNewerThan(refrVer, cmd.Version);
                        }
                    }
                    // The display name is tried by resolved path, then by project code for
                    // references left as raw codes, and falls back to the stored value itself.
                    if (!string.IsNullOrEmpty(cmd.ReferenceFolderPath)
                        && (displayNameByResolved.TryGetValue(cmd.ReferenceFolderPath, out var dispName)
                            || displayNameByCode.TryGetValue(cmd.ReferenceFolderPath, out dispName)))
                    {
                        cmd.ReferenceFolderDisplayName = dispName;
                    }
                    else
                    {
                        cmd.ReferenceFolderDisplayName = cmd.ReferenceFolderPath;
                    }
                    list.Add(cmd);
                }
            }
            // Assigned once at the end so bindings see a single collection swap; with no folder
            // selected this is an empty list.
            SessionCommands = list;
        }
    }
    /// <summary>
    /// Clears any column sort on both grids' views and lets the view reset its sort arrows, after
    /// committing pending edits so an edit is not lost when the view re-sorts.
    /// </summary>
    private void ResetDefaultSort()
    {
        CommitPendingEdits?.Invoke();
        CollectionViewSortHelper.ResetViewSort(ProjectFolders);
        CollectionViewSortHelper.ResetViewSort(SessionCommands);
        ClearSortDirections?.Invoke();
    }

    /// <summary>
    /// Adds a folder picked by the user. Stored data for that folder is loaded; a missing name
    /// becomes the last path segment (C:\work\app gives "app") and a missing code becomes a new
    /// GUID as 32 hex digits without hyphens.
    /// </summary>
    private void BrowseAddFolder()
    {
        if (!CheckLicenseOrWarn()) return;
        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog() == true)
        {
            var entity = _dataService.LoadProjectFolder(dialog.FolderName);

            if (string.IsNullOrEmpty(entity.Name))
            {
                entity.Name = Path.GetFileName(dialog.FolderName);
            }
            if (string.IsNullOrEmpty(entity.ProjectCode))
            {
                entity.ProjectCode = Guid.NewGuid().ToString("N");
            }

            var newFolder = new ProjectFolder(entity) { Path = dialog.FolderName };

            // The new folder goes just below the current selection, or at the end when nothing is
            // selected.
            if (SelectedProjectFolder != null)
            {
                var index = ProjectFolders.IndexOf(SelectedProjectFolder);
                ProjectFolders.Insert(index + 1, newFolder);
            }
            else
            {
                ProjectFolders.Add(newFolder);
            }

            UpdateProjectFolderRowNos();
            // Selecting the new folder rescans its commands before validation runs.
            SelectedProjectFolder = newFolder;

            // The whole list is validated with the new entry in it, so a name equal to an existing
            // one shows the duplicate warning and the entry is taken back out without marking the
            // list dirty.
            if (!ValidateProjectFoldersForSave())
            {
                ProjectFolders.Remove(newFolder);
                UpdateProjectFolderRowNos();
                return;
            }

            SetDirty();
        }
    }

    /// <summary>
    /// Removal only changes the in-memory list and marks it dirty; nothing is written until the
    /// user saves.
    /// </summary>
    private void RemoveFolder()
    {
        if (!CheckLicenseOrWarn()) return;
        if (SelectedProjectFolder == null) return;
        var result = MessageBox.Show(string.Format(Messages.MSG_CONFIRM_DELETE, SelectedProjectFolder.Name), Captions.Default.LBL0002,
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result == MessageBoxResult.Yes)
        {
            ProjectFolders.Remove(SelectedProjectFolder);
            UpdateProjectFolderRowNos();
            SetDirty();
        }
    }

    /// <summary>
    /// Replaces the selected folder's project code with a new GUID after showing the old and new
    /// values, then saves the whole folder list at once, including any other unsaved edits, and
    /// clears the dirty flag.
    /// </summary>
    private void RegenerateProjectCode()
    {
        if (!CheckLicenseOrWarn()) return;
        if (SelectedProjectFolder == null)
        {
            MessageBox.Show(Messages.MSG_SELECT_PROJECT_FOLDER, Captions.Default.LBL0002,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var oldCode = SelectedProjectFolder.ProjectCode;
        var newCode = Guid.NewGuid().ToString("N");
        var confirmMessage = string.Format(
            Messages.MSG_CONFIRM_REGENERATE_PROJECT_CODE,
            SelectedProjectFolder.Name,
            oldCode,
            newCode);

        var confirm = MessageBox.Show(confirmMessage, Captions.Default.LBL0002,
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        using var wait = CursorHelper.BeginWait();
        try
        {
            // The code is assigned before SaveData, so if saving throws, the new code stays in
            // memory and the error is logged and shown instead.
            SelectedProjectFolder.ProjectCode = newCode;
            SaveData();
            ClearDirty();
            RefreshCommandStates();
            MessageBox.Show(
                string.Format(Messages.MSG_PROJECT_CODE_REGENERATED, SelectedProjectFolder.Name),
                Captions.Default.LBL0003,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            new ErrorService().Log(ex, "M01_MainViewModel.RegenerateProjectCode");
            MessageBox.Show(
                string.Format(Messages.MSG_SAVE_ERROR, ex.Message),
                Captions.Default.LBL0006,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Up is allowed from index 1 onward and down up to Count - 2; with three folders, the one at
    /// index 2 cannot move down.
    /// </summary>
    private bool CanMoveUp()
    {
        if (SelectedProjectFolder == null) return false;
        int index = ProjectFolders.IndexOf(SelectedProjectFolder);
        return index > 0;
    }

    private bool CanMoveDown()
    {
        if (SelectedProjectFolder == null) return false;
        int index = ProjectFolders.IndexOf(SelectedProjectFolder);
        return index < ProjectFolders.Count - 1;
    }

    private void MoveUp()
    {
        if (!CanMoveUp()) return;
        int index = ProjectFolders.IndexOf(SelectedProjectFolder!);
        ProjectFolders.Move(index, index - 1);
        UpdateProjectFolderRowNos();
        SetDirty();
    }

    private void MoveDown()
    {
        if (!CanMoveDown()) return;
        int index = ProjectFolders.IndexOf(SelectedProjectFolder!);
        ProjectFolders.Move(index, index + 1);
        UpdateProjectFolderRowNos();
        SetDirty();
    }

    /// <summary>
    /// Index-based move for callers outside this class; out-of-range or equal indexes are ignored.
    /// ObservableCollection.Move removes then inserts, so moving 0 to 2 in [A, B, C] gives [B, C,
    /// A].
    /// </summary>
    public void MoveFolder(int sourceIndex, int targetIndex)
    {
        if (sourceIndex < 0 || sourceIndex >= ProjectFolders.Count) return;
        if (targetIndex < 0 || targetIndex >= ProjectFolders.Count) return;
        if (sourceIndex == targetIndex) return;
        ProjectFolders.Move(sourceIndex, targetIndex);
        UpdateProjectFolderRowNos();
        SetDirty();
    }

    /// <summary>
    /// The launcher comes from the folder's own Agent setting, not from _agentLauncher. The wait
    /// cursor is held until the awaited launch finishes because the using declaration spans the
    /// whole method.
    /// </summary>
    private async void OpenProject()
    {
        if (!CheckLicenseOrWarn()) return;
        if (SelectedProjectFolder == null) return;
        using var wait = CursorHelper.BeginWait();
        var folder = SelectedProjectFolder;

        var agent = AgentLauncherFactory.Create(folder.Agent);
        await agent.OpenProject(folder.ResolvedPath);
    }

    /// <summary>
    /// Opens any folder the user picks, starting in the selected folder when it exists on disk; the
    /// agent still comes from the selected folder and is null when none is selected.
    /// </summary>
    private async void OpenProjectWithFolderPick()
    {
        if (!CheckLicenseOrWarn()) return;
        var dialog = new OpenFolderDialog();
        if (SelectedProjectFolder != null && Directory.Exists(SelectedProjectFolder.ResolvedPath))
        {
            dialog.InitialDirectory = SelectedProjectFolder.ResolvedPath;
        }
        if (!dialog.ShowDialog().GetValueOrDefault())
        {
            return;
        }

        var agentId = SelectedProjectFolder?.Agent;
        using var wait = CursorHelper.BeginWait();
        await AgentLauncherFactory.Create(agentId).OpenProject(dialog.FolderName);
    }

    private void OpenFolderInExplorer()
    {
        if (!CheckLicenseOrWarn()) return;
        if (SelectedProjectFolder == null) return;
        // Explorer receives the resolved path as its argument.
        System.Diagnostics.Process.Start("explorer.exe", SelectedProjectFolder.ResolvedPath);
    }

    private async void OpenSession()
    {
        if (!CheckLicenseOrWarn()) return;
        if (SelectedSessionCommand == null || SelectedProjectFolder == null) return;
        using var wait = CursorHelper.BeginWait();
        var folder = SelectedProjectFolder;

        // Skills are opened by name, while commands pass the whole entity to the launcher.
        if (SelectedSessionCommand.IsSkill)
        {
            await AgentLauncherFactory.Create(folder.Agent).OpenSkill(SelectedSessionCommand.Name, folder.ResolvedPath);
        }
        else
        {
            await AgentLauncherFactory.Create(folder.Agent).OpenSessionCommand(SelectedSessionCommand, folder.ResolvedPath);
        }
    }

    /// <summary>
    /// Deletes the command through CommandFileService immediately rather than on save, then rescans
    /// so the list reflects what is left on disk.
    /// </summary>
    private void RemoveSession()
    {
        if (!CheckLicenseOrWarn()) return;
        if (SelectedProjectFolder == null || SelectedSessionCommand == null) return;
        var result = MessageBox.Show(string.Format(Messages.MSG_CONFIRM_DELETE, SelectedSessionCommand.Name), Captions.Default.LBL0002,
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result == MessageBoxResult.Yes)
        {
            _commandFileService.RemoveCommand(SelectedProjectFolder.ResolvedPath, SelectedSessionCommand.Name);
            UpdateSessionCommands();
            MessageBox.Show(Messages.MSG_DELETED_SESSION, Captions.Default.LBL0003,
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Creates a file at &lt;resolved path&gt;\timeline\&lt;OutputFolder&gt;\&lt;FileName&gt; from
    /// the chosen template, e.g. D:\proj\timeline\2024\a.md. CreateDirectory does nothing when the
    /// folder already exists, WriteAllText overwrites an existing file of that name, and the file
    /// is then opened with its shell-associated program.
    /// </summary>
    private void NewTimeline()
    {
        if (!CheckLicenseOrWarn()) return;
        if (SelectedProjectFolder == null) return;

        var vm = new D02_TimelineInputViewModel();
        vm.Initialize(SelectedProjectFolder.ResolvedPath, SelectedProjectFolder.Name);

        var dialog = new D02_TimelineInputDialog(vm);
        if (dialog.ShowDialog() != true) return;

        var fullPath = Path.Combine(SelectedProjectFolder.ResolvedPath, "timeline", vm.OutputFolder);
        Directory.CreateDirectory(fullPath);

        var fileName = vm.FileName;
        var content = vm.SelectedTemplateContent;
        var filePath = Path.Combine(fullPath, fileName);
        File.WriteAllText(filePath, content);

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(filePath) { UseShellExecute = true });
    }

    private void ShowTimelineLog()
    {
        if (!CheckLicenseOrWarn()) return;
        if (SelectedProjectFolder == null) return;

        var projectPath = SelectedProjectFolder.ResolvedPath;

        // The cache is dropped when the project path differs, compared with case, so a window for
        // another project is never reused.
        if (_timelineLogProjectPath != projectPath)
        {
            _timelineLogVm = null;
            _timelineLogDialog = null;
        }

        // A closed window is recreated around the cached view model, so its state survives closing
        // and reopening for the same project; an open one is only brought to the front.
        if (_timelineLogDialog == null || !_timelineLogDialog.IsVisible)
        {
            if (_timelineLogVm == null)
            {
                _timelineLogVm = new M02_TimelineLogViewerViewModel(projectPath, SelectedProjectFolder.Name);
            }
            _timelineLogDialog = new M02_TimelineLogViewerDialog(_timelineLogVm);
            _timelineLogDialog.Closed += (_, _) => _timelineLogDialog = null;
            _timelineLogDialog.Show();
        }
        else
        {
            _timelineLogDialog.Activate();
        }

        if (_timelineLogVm != null)
        {
            // Reassigned on every call; the provider yields the selected folder's agent only while
            // the selection still points at this project, comparing paths ignoring case, and null
            // otherwise.
            _timelineLogVm.CurrentProjectAgentProvider = () =>
            {
                var selected = SelectedProjectFolder;
                return selected != null && string.Equals(selected.ResolvedPath, projectPath, StringComparison.OrdinalIgnoreCase)
                    ? selected.Agent
                    : null;
            };
        }

        _timelineLogProjectPath = projectPath;
    }

    private void ShowHelp()
    {
        HelpService.Show();
    }

    /// <summary>
    /// UseShellExecute lets the shell open the address in the default browser.
    /// </summary>
    private void OpenSupportUrl()
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            "https://support.example/inquiry?formType=INQ&anno=1")
        { UseShellExecute = true });
    }

    /// <summary>
    /// Opens the common skill window modally with no project path or name, unlike
    /// ImportCommonSkill, which passes the selected folder.
    /// </summary>
    private void ShowCommonSkill()
    {
        if (!CheckLicenseOrWarn()) return;
        var dialog = new M03_CommonSkillWindow(
            Application.Current.MainWindow,
            null!,
            null);
        dialog.ShowDialog();
    }

    private void ImportCommonSkill()
    {
        if (!CheckLicenseOrWarn()) return;
        if (SelectedProjectFolder == null) return;
        var dialog = new M03_CommonSkillWindow(
            Application.Current.MainWindow,
            SelectedProjectFolder.ResolvedPath,
            SelectedProjectFolder.Name);
        dialog.ShowDialog();
    }

    /// <summary>
    /// Only commands marked common may list external references; a new modal window and view model
    /// are built on each call.
    /// </summary>
    private void ShowExternalRefList()
    {
        if (!CheckLicenseOrWarn()) return;
        if (SelectedSessionCommand == null || SelectedProjectFolder == null) return;
        if (!SelectedSessionCommand.IsCommon) return;
        var vm = new M04_ExternalRefListViewModel(
            SelectedProjectFolder.ResolvedPath,
            SelectedProjectFolder.Name,
            SelectedSessionCommand.Name,
            SelectedSessionCommand.Version,
            SelectedSessionCommand.Description);
        var window = new M04_ExternalRefListWindow(Application.Current.MainWindow) { DataContext = vm };
        window.ShowDialog();
    }

    /// <summary>
    /// Unlike the other tool windows, this one is rebuilt on every call so it shows the currently
    /// selected command.
    /// </summary>
    private void ShowVersionDetail()
    {
        if (!CheckLicenseOrWarn()) return;
        if (SelectedSessionCommand == null || SelectedProjectFolder == null) return;

        var projectPath = SelectedProjectFolder.ResolvedPath;

        if (_versionDetailProjectPath != projectPath)
        {
            _versionDetailVm = null;
            _versionDetailWindow = null;
        }

        // Close raises Closed right away, whose handler clears both cached fields, so the view
        // model below is created anew with the current command.
        if (_versionDetailWindow != null && _versionDetailWindow.IsVisible)
        {
            _versionDetailWindow.Close();
        }

        if (_versionDetailVm == null)
        {
            _versionDetailVm = new M06_VersionDetailViewModel(
                projectPath,
                SelectedProjectFolder.Name,
                SelectedSessionCommand.Name,
                SelectedSessionCommand.Version,
                SelectedSessionCommand.Description);
        }

        _versionDetailWindow = new M06_VersionDetailWindow(_versionDetailVm);
        _versionDetailWindow.Closed += (_, _) =>
        {
            _versionDetailVm = null;
            _versionDetailWindow = null;
        };
        _versionDetailWindow.Show();
        _versionDetailProjectPath = projectPath;
    }

    /// <summary>
    /// Works without a selection by passing an empty path and name; switching between no selection
    /// and a folder counts as a project change and discards the cache.
    /// </summary>
    private void ShowHarness()
    {
        if (!CheckLicenseOrWarn()) return;
        var projectPath = SelectedProjectFolder?.ResolvedPath ?? "";
        var projectName = SelectedProjectFolder?.Name ?? "";

        if (_harnessProjectPath != projectPath)
        {
            _harnessVm = null;
            _harnessWindow = null;
        }

        if (_harnessWindow == null || !_harnessWindow.IsVisible)
        {
            if (_harnessVm == null)
            {
                _harnessVm = new M05_HarnessViewModel(projectPath, projectName);
            }
            _harnessWindow = new M05_HarnessWindow(_harnessVm);
            _harnessWindow.Closed += (_, _) => _harnessWindow = null;
            _harnessWindow.Show();
        }
        else
        {
            _harnessWindow.Activate();
        }

        _harnessProjectPath = projectPath;
    }

    /// <summary>
    /// Same cache, reuse and reopen behaviour as ShowHarness, keyed by the selected folder's
    /// resolved path or an empty string.
    /// </summary>
    private void ShowTemplateList()
    {
        if (!CheckLicenseOrWarn()) return;
        var projectPath = SelectedProjectFolder?.ResolvedPath ?? "";
        var projectName = SelectedProjectFolder?.Name ?? "";

        if (_templateListProjectPath != projectPath)
        {
            _templateListVm = null;
            _templateListWindow = null;
        }

        if (_templateListWindow == null || !_templateListWindow.IsVisible)
        {
            if (_templateListVm == null)
            {
                _templateListVm = new M07_TemplateListViewModel(projectPath, projectName);
            }
            _templateListWindow = new M07_TemplateListWindow(_templateListVm);
            _templateListWindow.Closed += (_, _) => _templateListWindow = null;
            _templateListWindow.Show();
        }
        else
        {
            _templateListWindow.Activate();
        }

        _templateListProjectPath = projectPath;
    }

    /// <summary>
    /// Same cache pattern as ShowHarness; a closed window for the same project is rebuilt around
    /// the existing view model.
    /// </summary>
    private void ShowFrequentPromptList()
    {
        if (!CheckLicenseOrWarn()) return;
        var projectPath = SelectedProjectFolder?.ResolvedPath ?? "";
        var projectName = SelectedProjectFolder?.Name ?? "";

        if (_frequentPromptListProjectPath != projectPath)
        {
            _frequentPromptListVm = null;
            _frequentPromptListWindow = null;
        }

        if (_frequentPromptListWindow == null || !_frequentPromptListWindow.IsVisible)
        {
            if (_frequentPromptListVm == null)
            {
                _frequentPromptListVm = new M09_FrequentPromptListViewModel(projectPath, projectName);
            }
            _frequentPromptListWindow = new M09_FrequentPromptListWindow(_frequentPromptListVm);
            _frequentPromptListWindow.Closed += (_, _) => _frequentPromptListWindow = null;
            _frequentPromptListWindow.Show();
        }
        else
        {
            _frequentPromptListWindow.Activate();
        }

        _frequentPromptListProjectPath = projectPath;
    }

    /// <summary>
    /// Same cache pattern as ShowHarness, keyed on the resolved path of the selected folder.
    /// </summary>
    private void ShowHarnessWBSList()
    {
        if (!CheckLicenseOrWarn()) return;
        var projectPath = SelectedProjectFolder?.ResolvedPath ?? "";
        var projectName = SelectedProjectFolder?.Name ?? "";

        if (_harnessWbsListProjectPath != projectPath)
        {
            _harnessWbsListVm = null;
            _harnessWbsListWindow = null;
        }

        if (_harnessWbsListWindow == null || !_harnessWbsListWindow.IsVisible)
        {
            if (_harnessWbsListVm == null)
            {
                _harnessWbsListVm = new M08_HarnessWBSListViewModel(projectPath, projectName);
            }
            _harnessWbsListWindow = new M08_HarnessWBSListWindow(_harnessWbsListVm);
            _harnessWbsListWindow.Closed += (_, _) => _harnessWbsListWindow = null;
            _harnessWbsListWindow.Show();
        }
        else
        {
            _harnessWbsListWindow.Activate();
        }

        _harnessWbsListProjectPath = projectPath;
    }

    /// <summary>
    /// Left ungated by the license check so a key can be entered; after the dialog succeeds the
    /// license is checked again, the flag is updated and all command predicates are re-evaluated.
    /// </summary>
    private void ShowLicenseDialog()
    {
        var dialog = new D01_LicenseInputDialog();
        if (dialog.ShowDialog() == true)
        {
            LicenseCheckService.Check();
            IsLicenseValid = LicenseCheckService.LicenseValid;
            RefreshCommandStates();
        }
    }

    /// <summary>
    /// Only non-blank values overwrite the saved author and default agent, so leaving a field empty
    /// keeps the previous setting; the stored launcher is replaced with the chosen agent or an
    /// empty id.
    /// </summary>
    private void ShowAuthorSetting()
    {
        var dialog = new D11_SettingDialog();
        if (dialog.ShowDialog() == true)
        {
            var setting = Json_Setting.Load();
            if (!string.IsNullOrWhiteSpace(dialog.Author))
            {
                setting.Author = dialog.Author;
            }
            if (!string.IsNullOrEmpty(dialog.SelectedAgentId))
            {
                setting.DefaultAgent = dialog.SelectedAgentId;
            }
            Json_Setting.Save(setting);
            _agentLauncher = AgentLauncherFactory.Create(dialog.SelectedAgentId ?? string.Empty);
        }
    }

    private void ShowAiAgentInfo()
    {
        var dialog = new D17_AiAgentInfoDialog();
        dialog.ShowDialog();
    }

    /// <summary>
    /// Keeps one view model for all openings; when the window closes, the agent options are
    /// re-raised so the folder grid reloads the agent list from the JSON.
    /// </summary>
    private void ShowAiAgentSetting()
    {
        if (!CheckLicenseOrWarn()) return;
        if (_aiAgentSettingWindow == null || !_aiAgentSettingWindow.IsVisible)
        {
            if (_aiAgentSettingVm == null)
            {
                _aiAgentSettingVm = new M10_AiAgentSettingViewModel();
            }
            _aiAgentSettingWindow = new M10_AiAgentSettingWindow(_aiAgentSettingVm);
            _aiAgentSettingWindow.Closed += (_, _) =>
            {
                _aiAgentSettingWindow = null;
                OnPropertyChanged(nameof(ProjectFolderAgentOptions));
            };
            _aiAgentSettingWindow.Show();
        }
        else
        {
            _aiAgentSettingWindow.Activate();
        }
    }

    /// <summary>
    /// Forces WPF to re-run every command's can-execute predicate.
    /// </summary>
    public void RefreshCommandStates()
    {
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Shows the license warning and returns false when the flag is unset; callers return at once
    /// on false.
    /// </summary>
    private bool CheckLicenseOrWarn()
    {
        if (!IsLicenseValid)
        {
            MessageBox.Show(Messages.MSG_REQUIRED_LICENSE_KEY, Captions.Default.LBL0004,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Loads the language first, then rebuilds Kbns display names from the new strings, saves the
    /// choice, and raises each language-bound property; captions are invalidated last so all text
    /// bindings refresh.
    /// </summary>
    private void SwitchLanguage(string langCode)
    {
        if (langCode == null) return;
        Messages.Localization.LoadLanguage(langCode);
        Kbns.RefreshDisplayNames(Messages.Localization.GetString, Messages.Localization.GetKeysWithPrefix);
        var dataService = new DataService();
        dataService.SaveLanguage(langCode);
        OnPropertyChanged(nameof(CurrentLanguage));
        OnPropertyChanged(nameof(LanguageDisplay));
        OnPropertyChanged(nameof(IsJapanese));
        OnPropertyChanged(nameof(IsChinese));
        OnPropertyChanged(nameof(ProjectFolderKbnOptions));
        OnPropertyChanged(nameof(WindowTitle));
        Captions.Default.InvalidateAll();
    }

    /// <summary>
    /// The toolbar variants have no can-execute predicate, so they stay enabled and explain a
    /// missing selection with a message; the license is checked again inside the called method.
    /// </summary>
    private void ToolbarOpenProject()
    {
        if (!CheckLicenseOrWarn()) return;
        if (SelectedProjectFolder == null)
        {
            MessageBox.Show(Messages.MSG_SELECT_PROJECT_FOLDER, Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        OpenProject();
    }

    /// <summary>
    /// Same guard as ToolbarOpenProject before opening the selected folder in Explorer.
    /// </summary>
    private void ToolbarOpenFolderInExplorer()
    {
        if (!CheckLicenseOrWarn()) return;
        if (SelectedProjectFolder == null)
        {
            MessageBox.Show(Messages.MSG_SELECT_PROJECT_FOLDER, Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        OpenFolderInExplorer();
    }

    /// <summary>
    /// Same guard as ToolbarOpenProject before starting a new timeline file.
    /// </summary>
    private void ToolbarNewTimeline()
    {
        if (!CheckLicenseOrWarn()) return;
        if (SelectedProjectFolder == null)
        {
            MessageBox.Show(Messages.MSG_SELECT_PROJECT_FOLDER, Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        NewTimeline();
    }

    /// <summary>
    /// Same guard as ToolbarOpenProject before showing the timeline log window.
    /// </summary>
    private void ToolbarShowTimelineLog()
    {
        if (!CheckLicenseOrWarn()) return;
        if (SelectedProjectFolder == null)
        {
            MessageBox.Show(Messages.MSG_SELECT_PROJECT_FOLDER, Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        ShowTimelineLog();
    }
}
