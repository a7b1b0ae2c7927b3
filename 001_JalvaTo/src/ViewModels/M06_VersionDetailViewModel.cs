/*
 * Edits the version history of one skill in a project: a list of version rows, each carrying its
 * own list of revision rows that name report files. The constructor finds the project code among
 * the entries DataService loads. LoadData then reads the project's version data, keeps the rows
 * for that code and skill, orders them highest version first and selects the top row. Changing the
 * selected version first writes the revision grid back into the previously selected version, then
 * fills the grid from the new one. Property-change handlers mark the data dirty. SaveData replaces
 * this skill's rows in the full data set and recomputes CurrentVersion.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using JalvaTo.Constants;
using JalvaTo.Data;
using JalvaTo.Entities;
using JalvaTo.Services.Common;
using JalvaTo.Tools;
using JalvaTo.Views;

namespace JalvaTo.ViewModels;

public class M06_VersionDetailViewModel : NotifyPropertyChangedBase
{
    /// <summary>
    /// Resolved once in the constructor and stamped on every new row. It stays an empty string when
    /// no entry matches the path, and then only rows whose ProjectCode is empty are loaded or
    /// replaced.
    /// </summary>
    private readonly string _projectCode;
    private VersionDetailEntity? _selectedItem;
    private RevisionDetailEntity? _selectedRevisionItem;
    /// <summary>
    /// Holds the open markdown viewer so a second request activates it instead of opening another;
    /// the Closed handler resets it to null.
    /// </summary>
    private D12_SkillViewerDialog? _skillViewer;

    public string WindowTitle => $"M06:{Captions.Default.LBL0600}";
    public Captions Captions => Captions.Default;
    public string ProjectFolderName { get; }
    public string ProjectFolderPath { get; }
    public string SkillName { get; }
    private string _currentVersion = string.Empty;
    public string CurrentVersion
    {
        get => _currentVersion;
        // Starts as the constructor argument and changes afterwards only in SaveData.
        private set { if (_currentVersion == value) return; _currentVersion = value; OnPropertyChanged(); }
    }
    public string SkillDescription { get; }
    /// <summary>
    /// AddItem and AddItemBelow use the first option, LBL0240, as the status of every new row.
    /// </summary>
    public List<string> ReleaseStatusOptions { get; } =
        new List<string> { Captions.Default.LBL0240, Captions.Default.LBL0241, Captions.Default.LBL0242 };

    public ImageSource? AddIcon { get; }
    public ImageSource? SaveIcon { get; }
    public ImageSource? RefreshIcon { get; }
    public ImageSource? AddFileIcon { get; }
    public ImageSource? NoteIcon { get; }
    public ImageSource? SkillFileIcon { get; }
    public ImageSource? SkillViewerIcon { get; }
    public ImageSource? OpenFolderIcon { get; }
    public ImageSource? HelpIcon { get; }
    public ImageSource? ExternalRefIcon { get; }

    /// <summary>
    /// The view supplies these hooks, and both may stay null because every call uses ?.Invoke.
    /// CommitPendingEdits runs before rows are added, saved, reloaded or re-sorted;
    /// ClearSortDirections runs after the sort reset.
    /// </summary>
    public Action? ClearSortDirections { get; set; }
    public Action? CommitPendingEdits { get; set; }

    public ObservableCollection<VersionDetailEntity> VersionDetails
    {
        get => _versionDetails;
        private set { if (_versionDetails != value) { _versionDetails = value; OnPropertyChanged(); } }
    }

    public VersionDetailEntity? SelectedItem
    {
        get => _selectedItem;
        // The order matters: SyncRevisionDetailsBack must run while _selectedItem still points to
        // the old version, or that version's added and removed revision rows would be lost.
        // Requerying commands re-evaluates the CanExecute checks that depend on the selection.
        set
        {
            if (_selectedItem != value)
            {
                SyncRevisionDetailsBack();
                _selectedItem = value;
                OnPropertyChanged();
                LoadRevisionDetails();
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public ObservableCollection<RevisionDetailEntity> RevisionDetails
    {
        get => _revisionDetails;
        private set { if (_revisionDetails != value) { _revisionDetails = value; OnPropertyChanged(); } }
    }

    public RevisionDetailEntity? SelectedRevisionItem
    {
        get => _selectedRevisionItem;
        set
        {
            if (_selectedRevisionItem != value)
            {
                _selectedRevisionItem = value;
                OnPropertyChanged();
                // Requerying re-evaluates DeleteRevisionDetailCommand and OpenReportMenuCommand,
                // which are enabled only while a revision is selected.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public ICommand AddCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand AddItemBelowCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand AddRevisionDetailCommand { get; }
    public ICommand DeleteRevisionDetailCommand { get; }
    public ICommand OpenReportCommand { get; }
    public ICommand OpenReportMenuCommand { get; }
    public ICommand OpenSkillFileCommand { get; }
    public ICommand SkillViewerCommand { get; }
    public ICommand OpenSkillFolderCommand { get; }
    public ICommand ShowHelpCommand { get; }
    public ICommand ShowExternalRefCommand { get; }

    private ObservableCollection<VersionDetailEntity> _versionDetails = new();
    private ObservableCollection<RevisionDetailEntity> _revisionDetails = new();
    
    public M06_VersionDetailViewModel(string projectPath, string projectName, string skillName, string currentVersion, string description)
    {
        ProjectFolderPath = projectPath;
        ProjectFolderName = projectName;
        SkillName = skillName;
        _currentVersion = currentVersion;
        SkillDescription = description;
        
        AddIcon = ImageLoader.LoadIcon("icons8-add-32.png");
        SaveIcon = ImageLoader.LoadIcon("icons8-save-30.png");
        RefreshIcon = ImageLoader.LoadIcon("icons8-refresh-30.png");
        AddFileIcon = ImageLoader.LoadIcon("icons8-add-file-48.png");
        NoteIcon = ImageLoader.LoadIcon("note_report_en.png");
        SkillFileIcon = ImageLoader.LoadIcon("note_skill_en.png");
        SkillViewerIcon = ImageLoader.LoadIcon("icons8-document2-64.png");
        OpenFolderIcon = ImageLoader.LoadIcon("icons8-opened-folder-48.png");
        HelpIcon = ImageLoader.LoadIcon("icons8-help-40.png");
        ExternalRefIcon = ImageLoader.LoadIcon("deploy.png");

        // A project entry matches when either its ResolvedPath or its Path equals projectPath,
        // ignoring case; the first match wins.
        var dataService = new DataService();
        _projectCode = dataService.Load()
            .FirstOrDefault(f => string.Equals(f.ResolvedPath, projectPath, StringComparison.OrdinalIgnoreCase)
                             || string.Equals(f.Path, projectPath, StringComparison.OrdinalIgnoreCase))
            ?.ProjectCode ?? "";
        
        // Only the commands built with a predicate depend on the selection. OpenReportCommand and
        // OpenReportMenuCommand run the same method, and when no revision is selected OpenReport
        // shows a message instead of opening a file.
        AddCommand = new RelayCommand(AddItem);
        DeleteCommand = new RelayCommand(DeleteItem, () => SelectedItem != null);
        AddItemBelowCommand = new RelayCommand(AddItemBelow, () => SelectedItem != null);
        SaveCommand = new RelayCommand(Save);
        RefreshCommand = new RelayCommand(RefreshData);
        AddRevisionDetailCommand = new RelayCommand(AddRevisionDetail);
        DeleteRevisionDetailCommand = new RelayCommand(DeleteRevisionDetail, () => SelectedRevisionItem != null);
        OpenReportCommand = new RelayCommand(OpenReport);
        OpenReportMenuCommand = new RelayCommand(OpenReport, () => SelectedRevisionItem != null);
        OpenSkillFileCommand = new RelayCommand(OpenSkillFile);
        SkillViewerCommand = new RelayCommand(ShowSkillViewer);
        OpenSkillFolderCommand = new RelayCommand(OpenSkillFolder);
        ShowHelpCommand = new RelayCommand(ShowHelp);
        ShowExternalRefCommand = new RelayCommand(ShowExternalRef);
        
        // Runs inside the constructor, so the view hooks are still null and the first load commits
        // no edits.
        LoadData();
    }

    /// <summary>
    /// Reference equality keeps two distinct rows apart even if the entity type compares equal by
    /// value, so each row object gets exactly one handler.
    /// </summary>
    private readonly HashSet<RevisionDetailEntity> _subscribedRevisions = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Renumbering is excluded, so moving rows after an insert or delete does not by itself count
    /// as an edit; every other property change marks the data dirty.
    /// </summary>
    private void SubscribeToVersionEntity(VersionDetailEntity entity)
    {
        entity.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(VersionDetailEntity.RowNo))
                SetDirty();
        };
    }

    private void LoadData()
    {
        using (CursorHelper.BeginWait())
        {
            var list = Json_VersionDetail.Load(ProjectFolderPath)
                .Where(e => e.ProjectCode == _projectCode && e.SkillName == SkillName)
                .ToList();

            // The arguments are swapped (b, a), so the sort is descending and the highest version
            // by VersionHelper comes first.
            list.Sort((a, b) => VersionHelper.Compare(b.Version, a.Version));

            // Row numbers are assigned before the rows are subscribed, so this numbering never
            // marks the data dirty.
            for (var i = 0; i < list.Count; i++)
                list[i].RowNo = i + 1;

            VersionDetails.SafeClear();
            foreach (var entity in list)
            {
                SubscribeToVersionEntity(entity);
                VersionDetails.Add(entity);
            }
            // The collection instance is reused, so its setter never fires; this notification is
            // raised explicitly.
            OnPropertyChanged(nameof(VersionDetails));

            // Selecting the first row goes through the SelectedItem setter, which loads that
            // version's revisions. With no rows, the previous selection is left as it was.
            if (VersionDetails.Count > 0)
                SelectedItem = VersionDetails[0];

            ResetDefaultSort();
        }
    }

    /// <summary>
    /// The new row goes to the top, so UpdateRowNos shifts every other row down by one. Selecting
    /// it writes the previous version's revisions back first. The "/" in the date format is the
    /// current culture's date separator.
    /// </summary>
    private void AddItem()
    {
        CommitPendingEdits?.Invoke();
        var newItem = new VersionDetailEntity
        {
            RowNo = 1,
            ProjectCode = _projectCode,
            SkillName = SkillName,
            Version = "",
            RevisionDate = DateTime.Today.ToString("yyyy/MM/dd"),
            ReleaseStatus = Captions.Default.LBL0240,
            Summary = "",
            Remarks = ""
        };
        VersionDetails.Insert(0, newItem);
        SubscribeToVersionEntity(newItem);
        UpdateRowNos();
        SelectedItem = newItem;
        SetDirty();
    }

    /// <summary>
    /// Inserts directly after the selection. For example, a selection at index 2 (row 3) puts the
    /// new row at index 3 with RowNo 4, and UpdateRowNos then renumbers the rows below it. The null
    /// guard covers calls that bypass CanExecute.
    /// </summary>
    private void AddItemBelow()
    {
        if (SelectedItem == null) return;
        CommitPendingEdits?.Invoke();
        var selectedIndex = VersionDetails.IndexOf(SelectedItem);
        var newItem = new VersionDetailEntity
        {
            RowNo = selectedIndex + 2,
            ProjectCode = _projectCode,
            SkillName = SkillName,
            Version = "",
            RevisionDate = DateTime.Today.ToString("yyyy/MM/dd"),
            ReleaseStatus = Captions.Default.LBL0240,
            Summary = "",
            Remarks = ""
        };
        VersionDetails.Insert(selectedIndex + 1, newItem);
        SubscribeToVersionEntity(newItem);
        UpdateRowNos();
        SelectedItem = newItem;
        SetDirty();
    }

    /// <summary>
    /// Clearing the selection after removal still runs the setter: it syncs the grid into the
    /// removed row, then empties the revision grid.
    /// </summary>
    private void DeleteItem()
    {
        if (SelectedItem == null) return;
        VersionDetails.Remove(SelectedItem);
        SelectedItem = null;
        UpdateRowNos();
        SetDirty();
    }

    /// <summary>
    /// Keeps RowNo equal to position plus one in the underlying collection after inserts and
    /// deletes.
    /// </summary>
    private void UpdateRowNos()
    {
        for (var i = 0; i < VersionDetails.Count; i++)
            VersionDetails[i].RowNo = i + 1;
    }

    /// <summary>
    /// Public, and also called by Save and RefreshData. The grid is synced first so that the
    /// selected version's revision edits reach its entity. LoadForUpdate reads the rows of every
    /// skill; this skill's rows are removed and re-added from the grid, so deleted versions are
    /// gone from the saved data.
    /// </summary>
    public void SaveData()
    {
        CommitPendingEdits?.Invoke();
        using (CursorHelper.BeginWait())
        {
            SyncRevisionDetailsBack();
            var allDetails = Json_VersionDetail.LoadForUpdate(ProjectFolderPath);
            allDetails.RemoveAll(e => e.ProjectCode == _projectCode && e.SkillName == SkillName);
            allDetails.AddRange(VersionDetails.ToList());
            Json_VersionDetail.Save(ProjectFolderPath, allDetails);
            // Recomputes the highest non-empty version. Example: versions "", "1.0", "2.0" skip
            // the empty one; the seed "" is replaced by "1.0", which is replaced by "2.0" when
            // Compare ranks it higher. If every version is empty, the result is string.Empty.
            CurrentVersion = VersionDetails.Select(e => e.Version)
                .Where(v => !string.IsNullOrEmpty(v))
                .Aggregate(string.Empty, (current, candidate) =>
                    string.IsNullOrEmpty(current) || VersionHelper.Compare(candidate, current) > 0 ? candidate : current);
            ClearDirty();
        }
    }

    private void Save()
    {
        if (MessageBox.Show(Messages.MSG_CONFIRM_SAVE, Captions.Default.LBL0002, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        SaveData();
        MessageBox.Show(Messages.MSG_SAVED_DATA, Captions.Default.LBL0003, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Copies the grid into a new list on the version entity; the revision row objects themselves
    /// are shared, not cloned.
    /// </summary>
    private void SyncRevisionDetailsBack()
    {
        if (_selectedItem != null)
        {
            _selectedItem.RevisionDetails = RevisionDetails.ToList();
        }
    }

    private void SubscribeToRevisionEntity(RevisionDetailEntity entity)
    {
        // A version's rows are listed again on each selection; each row is subscribed once.
        if (!_subscribedRevisions.Add(entity)) return;
        // ReportFile edits re-run the existence check for that row, which keeps the report
        // indicator current while typing.
        entity.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(RevisionDetailEntity.ReportFile))
                UpdateReportFileExistence(entity);

            // As with versions, renumbering alone does not mark the data as changed, and neither
            // does the report existence check.
            if (e.PropertyName != nameof(RevisionDetailEntity.RowNo) && e.PropertyName != nameof(RevisionDetailEntity.ReportFileExists))
                SetDirty();
        };
    }

    /// <summary>
    /// An empty file name counts as existing, so blank rows are not flagged. Otherwise the search
    /// order matches OpenReport: each timeline subfolder in Kbns.TimelineFolders order, then the
    /// project root. Both lookups must stay in step.
    /// </summary>
    private void UpdateReportFileExistence(RevisionDetailEntity entity)
    {
        if (string.IsNullOrEmpty(entity.ReportFile))
        {
            entity.ReportFileExists = true;
            return;
        }

        var exists = false;
        foreach (var folder in Kbns.TimelineFolders)
        {
            var dir = Path.Combine(ProjectFolderPath, "timeline", folder);
            if (Directory.Exists(dir) && File.Exists(Path.Combine(dir, entity.ReportFile)))
            {
                exists = true;
                break;
            }
        }

        if (!exists)
            exists = File.Exists(Path.Combine(ProjectFolderPath, entity.ReportFile));

        entity.ReportFileExists = exists;
    }

    /// <summary>
    /// Renumbers the version's stored list in its own order, then subscribes each row and re-checks
    /// its report file on every selection, so files added or removed on disk show up.
    /// </summary>
    private void LoadRevisionDetails()
    {
        if (_selectedItem != null)
        {
            var revisions = _selectedItem.RevisionDetails;
            for (var i = 0; i < revisions.Count; i++)
                revisions[i].RowNo = i + 1;

            RevisionDetails.SafeClear();
            foreach (var entity in revisions)
            {
                SubscribeToRevisionEntity(entity);
                UpdateReportFileExistence(entity);
                RevisionDetails.Add(entity);
            }
            OnPropertyChanged(nameof(RevisionDetails));
        }
        else
        {
            RevisionDetails.SafeClear();
            OnPropertyChanged(nameof(RevisionDetails));
        }

        ResetDefaultSort();
    }

    /// <summary>
    /// Runs after every load and every change of selection, so a column sort the user chose does
    /// not carry over to newly loaded rows.
    /// </summary>
    private void ResetDefaultSort()
    {
        CommitPendingEdits?.Invoke();
        CollectionViewSortHelper.ResetViewSort(VersionDetails);
        CollectionViewSortHelper.ResetViewSort(RevisionDetails);
        ClearSortDirections?.Invoke();
    }

    /// <summary>
    /// Yes saves, and Cancel aborts the refresh. Any other answer clears the dirty flag, so the
    /// unsaved edits are dropped without a second prompt.
    /// </summary>
    public void RefreshData()
    {
        CommitPendingEdits?.Invoke();
        if (IsDirty)
        {
            var result = MessageBox.Show(Messages.MSG_CONFIRM_SAVE_BEFORE_CLOSE,
                Captions.Default.LBL0002, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
                SaveData();
            else if (result == MessageBoxResult.Cancel)
                return;
            else
                ClearDirty();
        }
        // Reselection is by Version text: the first reloaded row with the same version is chosen,
        // or none when nothing matches, which then clears the revision grid.
        var savedVersion = SelectedItem?.Version;
        SyncRevisionDetailsBack();
        LoadData();
        if (savedVersion != null)
            SelectedItem = VersionDetails.FirstOrDefault(f => f.Version == savedVersion);
    }

    /// <summary>
    /// The row is appended at the end, so RowNo is Count + 1 and no renumbering is needed. The row
    /// reaches the version entity only when the selection changes or the data is saved.
    /// </summary>
    private void AddRevisionDetail()
    {
        if (_selectedItem == null)
        {
            MessageBox.Show(Messages.MSG_SELECT_VERSION, Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var nextRowNo = RevisionDetails.Count + 1;
        var newItem = new RevisionDetailEntity
        {
            RowNo = nextRowNo,
            ReportFile = "",
            Remarks = ""
        };
        RevisionDetails.Add(newItem);
        SubscribeToRevisionEntity(newItem);
        SelectedRevisionItem = newItem;
        SetDirty();
    }

    /// <summary>
    /// Renumbers the remaining rows to close the gap; for example, deleting row 2 of 4 turns rows 3
    /// and 4 into 2 and 3.
    /// </summary>
    private void DeleteRevisionDetail()
    {
        if (_selectedRevisionItem == null) return;
        RevisionDetails.Remove(_selectedRevisionItem);
        SelectedRevisionItem = null;
        for (var i = 0; i < RevisionDetails.Count; i++)
            RevisionDetails[i].RowNo = i + 1;
        SetDirty();
    }

    /// <summary>
    /// Collects every .md file under the skill folder, subfolders included, sorted by path. The
    /// folder and its files are checked before an open viewer is reused, so a missing folder warns
    /// even while the viewer is showing.
    /// </summary>
    private void ShowSkillViewer()
    {
        var skillDir = Path.Combine(ProjectFolderPath, ".opencode", "skills", SkillName);
        if (!Directory.Exists(skillDir))
        {
            MessageBox.Show(string.Format(Messages.MSG_FILE_NOT_FOUND, skillDir), Captions.Default.LBL0006, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var mdFiles = Directory.GetFiles(skillDir, "*.md", SearchOption.AllDirectories)
            .OrderBy(f => f).ToList();
        if (mdFiles.Count == 0)
        {
            MessageBox.Show(string.Format(Messages.MSG_FILE_NOT_FOUND, "*.md"), Captions.Default.LBL0006, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (_skillViewer != null && _skillViewer.IsVisible)
        {
            _skillViewer.Activate();
            return;
        }

        _skillViewer = new D12_SkillViewerDialog(mdFiles, null);
        _skillViewer.Closed += (_, _) => _skillViewer = null;
        _skillViewer.Show();
    }

    /// <summary>
    /// The shell opens the folder with its default handler; a missing folder shows a warning
    /// instead.
    /// </summary>
    private void OpenSkillFolder()
    {
        var skillDir = Path.Combine(ProjectFolderPath, ".opencode", "skills", SkillName);
        if (Directory.Exists(skillDir))
            Process.Start(new ProcessStartInfo(skillDir) { UseShellExecute = true });
        else
            MessageBox.Show(string.Format(Messages.MSG_FILE_NOT_FOUND, skillDir), Captions.Default.LBL0006, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void ShowHelp()
    {
        HelpService.Show(HelpFileNames.M06_VersionDtl);
    }

    /// <summary>
    /// Opens a modal window owned by the main window and passes the CurrentVersion from the last
    /// save or from construction, not any unsaved edit.
    /// </summary>
    private void ShowExternalRef()
    {
        var vm = new M04_ExternalRefListViewModel(ProjectFolderPath, ProjectFolderName, SkillName, CurrentVersion, SkillDescription);
        var dlg = new M04_ExternalRefListWindow(Application.Current.MainWindow)
        {
            DataContext = vm
        };
        dlg.ShowDialog();
    }

    /// <summary>
    /// The first existing match opens with the shell's default program, checking the timeline
    /// subfolders in order and then the project root; a missing file shows a warning with its name.
    /// </summary>
    private void OpenReport()
    {
        if (_selectedRevisionItem == null || string.IsNullOrEmpty(_selectedRevisionItem.ReportFile))
        {
            MessageBox.Show(Messages.MSG_SELECT_REPORT, Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var fileName = _selectedRevisionItem.ReportFile;
        
        foreach (var folder in Kbns.TimelineFolders)
        {
            var dir = Path.Combine(ProjectFolderPath, "timeline", folder);
            if (Directory.Exists(dir))
            {
                var filePath = Path.Combine(dir, fileName);
                if (File.Exists(filePath))
                {
                    Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
                    return;
                }
            }
        }
        
        var projectFilePath = Path.Combine(ProjectFolderPath, fileName);
        if (File.Exists(projectFilePath))
        {
            Process.Start(new ProcessStartInfo(projectFilePath) { UseShellExecute = true });
            return;
        }
        
        MessageBox.Show(string.Format(Messages.MSG_FILE_NOT_FOUND, fileName), Captions.Default.LBL0006, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Opens the skill's SKILL.md with its default program, or warns when it is not in the skill
    /// folder.
    /// </summary>
    private void OpenSkillFile()
    {
        var skillFile = Path.Combine(ProjectFolderPath, ".opencode", "skills", SkillName, "SKILL.md");
        if (File.Exists(skillFile))
            Process.Start(new ProcessStartInfo(skillFile) { UseShellExecute = true });
        else
            MessageBox.Show(string.Format(Messages.MSG_FILE_NOT_FOUND, "SKILL.md"), Captions.Default.LBL0006, MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
