/*
 * Edits the harness WBS rows stored in ADR*.jsonc files under the project's "harness" folder, plus
 * a list of tracking details for each row, for a WPF window. The constructor lists the files and
 * picks one from the saved settings. InitializeData then loads that file into WbsItems, whose
 * default collection view filters rows by code prefix and keyword. Selecting a row writes the
 * shared TrackingDetails collection back into the previously selected row and refills the
 * collection from the new row. Property-change handlers on loaded and added entities set the dirty
 * flag, which the file switch, refresh and save paths check or clear. The view supplies the
 * CommitPendingEdits, ClearSortDirections and FocusOnNewRowCode callbacks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using JalvaTo.Constants;
using JalvaTo.Data;
using JalvaTo.Entities;
using JalvaTo.Services.Common;
using JalvaTo.Tools;
using JalvaTo.Views;

namespace JalvaTo.ViewModels
{
    /// <summary>
    /// Holds one file's rows at a time; choosing another file or refreshing replaces WbsItems with
    /// a new collection rather than editing the old one.
    /// </summary>
    public class M08_HarnessWBSListViewModel : NotifyPropertyChangedBase
    {
        /// <summary>
        /// Root for the harness and timeline folders, and the key passed to LoadProjectFolder when
        /// resolving the agent launcher.
        /// </summary>
        private readonly string _projectPath;
        private readonly string _projectFolderName;
        /// <summary>
        /// Backing field that SyncTrackingDetailsBack and LoadTrackingDetails read directly, so the
        /// order of steps in the SelectedItem setter decides which row receives the detail edits.
        /// </summary>
        private HarnessWbsEntity? _selectedItem;
        private HarnessWbsDetailEntity? _selectedTrackingItem;
        /// <summary>
        /// Created once and reused by every harness window that ShowHarness opens; _harnessWindow
        /// is reset to null when its window closes.
        /// </summary>
        private M05_HarnessViewModel? _harnessVm;
        private M05_HarnessWindow? _harnessWindow;

        /// <summary>
        /// Reads the project folder record on every call, so a changed Agent setting takes effect
        /// at the next launch; a null or empty key uses the default launcher, and any other key
        /// goes to the factory.
        /// </summary>
        private IAgentLauncher ResolveAgentLauncher()
        {
            var dataService = new JalvaTo.Services.Common.DataService();
            var folder = dataService.LoadProjectFolder(_projectPath);
            var key = folder.Agent;
            if (string.IsNullOrEmpty(key)) { return AgentLauncherFactory.CreateDefault(); }
            return AgentLauncherFactory.Create(key);
        }

        /// <summary>
        /// Has a private setter and is notified by hand because LoadData swaps in a new instance;
        /// the filter must then be attached to that instance's default view again.
        /// </summary>
        public ObservableCollection<HarnessWbsEntity> WbsItems { get; private set; } = new ObservableCollection<HarnessWbsEntity>();
        /// <summary>
        /// A single instance that LoadTrackingDetails clears and refills in place for each selected
        /// row, so grid bindings keep pointing at the same collection.
        /// </summary>
        private ObservableCollection<HarnessWbsDetailEntity> _trackingDetails = new ObservableCollection<HarnessWbsDetailEntity>();
        /// <summary>
        /// Holds bare file names such as "ADR.jsonc", not paths; GetCurrentHarnessWBSPath adds the
        /// folder prefix.
        /// </summary>
        public ObservableCollection<string> HarnessWBSFileList { get; } = new ObservableCollection<string>();
        private string _selectedHarnessWBSFileName = string.Empty;
        private string _searchCode = string.Empty;
        private string _searchKey = string.Empty;

        /// <summary>
        /// Loads icons, creates commands and fills the file list, but loads no rows; the caller
        /// must call InitializeData afterwards.
        /// </summary>
        public M08_HarnessWBSListViewModel(string projectPath, string projectFolderName)
        {
            _projectPath = projectPath;
            _projectFolderName = projectFolderName;

            RefreshIcon = ImageLoader.LoadIcon("icons8-refresh-30.png");
            HelpIcon = ImageLoader.LoadIcon("icons8-help-40.png");
            HarnessFolderIcon = ImageLoader.LoadIcon("icons8-opened-folder-48.png");
            AddIcon = ImageLoader.LoadIcon("icons8-add-32.png");
            SaveIcon = ImageLoader.LoadIcon("icons8-save-30.png");
            AddFileIcon = ImageLoader.LoadIcon("icons8-add-file-48.png");
            NoteIcon = ImageLoader.LoadIcon("note_report_en.png");
            OpenCodeIcon = ImageLoader.LoadIcon("icons8-cmd-48.png");
            HarnessIcon = ImageLoader.LoadIcon("icons8-horse-racing-48.png");

            RefreshCommand = new RelayCommand(RefreshData);
            ShowHelpCommand = new RelayCommand(ShowHelp);
            OpenHarnessInOpenCodeCommand = new RelayCommand(OpenHarnessInOpenCode);
            OpenHarnessFolderCommand = new RelayCommand(OpenHarnessFolder);
            AddWbsPointCommand = new RelayCommand(AddWbsPoint);
            SaveCommand = new RelayCommand(SaveWbsWithConfirm);
            AddTrackingDetailCommand = new RelayCommand(AddTrackingDetail);
            DeleteTrackingDetailCommand = new RelayCommand(DeleteTrackingDetail);
            OpenReportCommand = new RelayCommand(OpenReport);
            OpenRulesCodeCommand = new RelayCommand(OpenRulesFile);
            CopyWbsRowCommand = new RelayCommand(CopyWbsRow);
            InsertWbsRowCommand = new RelayCommand(InsertWbsRow);
            DeleteWbsRowCommand = new RelayCommand(DeleteWbsRow);
            ShowHarnessCommand = new RelayCommand(ShowHarness);
            CreateNewWbsFileCommand = new RelayCommand(CreateNewWbsFile);

            // Writes the chosen name straight into the backing field, so the setter's dirty
            // prompt, settings save and reload do not run during construction.
            LoadHarnessWBSFileList();
        }

        /// <summary>
        /// コンストラクタ呼出後にWBSデータを読み込みます。
        /// </summary>
        public void InitializeData()
        {
            LoadData();
        }

        public JalvaTo.Tools.Captions Captions => JalvaTo.Tools.Captions.Default;
        public string WindowTitle => $"M08:{Captions.LBL0800}[{_projectFolderName}]";

        public string ProjectFolderPath => _projectPath;
        /// <summary>
        /// Gives "name (path)" when a folder name is set, and an empty string otherwise.
        /// </summary>
        public string ProjectFolderDisplay => string.IsNullOrEmpty(_projectFolderName) ? "" : _projectFolderName + " (" + _projectPath + ")";

        /// <summary>更新ボタンアイコン（Listデータ更新）</summary>
        public ImageSource RefreshIcon { get; }
        /// <summary>使い方説明書ヘルプボタンアイコン</summary>
        public ImageSource HelpIcon { get; }
        /// <summary>ADR_harness Folderを開くボタンアイコン</summary>
        public ImageSource HarnessFolderIcon { get; }
        /// <summary>ADR_harness OpenCode起動ボタンアイコン</summary>
        public ImageSource OpenCodeIcon { get; }
        /// <summary>ハーネスウィンドウ起動ボタンアイコン</summary>
        public ImageSource HarnessIcon { get; }
        /// <summary>追加ボタンアイコン</summary>
        public ImageSource AddIcon { get; }
        /// <summary>保存ボタンアイコン</summary>
        public ImageSource SaveIcon { get; }
        /// <summary>新規ADRファイル作成ボタンアイコン</summary>
        public ImageSource AddFileIcon { get; }
        /// <summary>報告書表示ボタンアイコン</summary>
        public ImageSource NoteIcon { get; }
        /// <summary>選択WBSアイテム</summary>
        public HarnessWbsEntity? SelectedItem
        {
            get => _selectedItem;
            set
            {
                // SyncTrackingDetailsBack must run while _selectedItem is still the old row; if
                // the assignment came first, the old row's detail edits would be written into the
                // new row.
                if (_selectedItem != value)
                {
                    SyncTrackingDetailsBack();
                    _selectedItem = value;
                    OnPropertyChanged(nameof(SelectedItem));
                    // Refills TrackingDetails from the new row and then raises the flags that
                    // depend on the selection, so the buttons reflect the new row.
                    LoadTrackingDetails();
                    OnPropertyChanged(nameof(IsOpenRulesCodeEnabled));
                    OnPropertyChanged(nameof(IsRowSelected));
                    OnPropertyChanged(nameof(IsDeleteRowEnabled));
                }
            }
        }

        /// <summary>実績記録リスト</summary>
        public ObservableCollection<HarnessWbsDetailEntity> TrackingDetails
        {
            get => _trackingDetails;
            private set
            {
                if (_trackingDetails != value)
                {
                    _trackingDetails = value;
                    OnPropertyChanged(nameof(TrackingDetails));
                }
            }
        }

        /// <summary>選択実績記録行</summary>
        public HarnessWbsDetailEntity? SelectedTrackingItem
        {
            get => _selectedTrackingItem;
            set
            {
                if (_selectedTrackingItem != value)
                {
                    _selectedTrackingItem = value;
                    OnPropertyChanged(nameof(SelectedTrackingItem));
                    OnPropertyChanged(nameof(IsTrackingSelected));
                }
            }
        }

        // Commands
        public ICommand RefreshCommand { get; }
        public ICommand ShowHelpCommand { get; }
        public ICommand OpenHarnessInOpenCodeCommand { get; }
        public ICommand OpenHarnessFolderCommand { get; }
        public ICommand AddWbsPointCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand AddTrackingDetailCommand { get; }
        public ICommand DeleteTrackingDetailCommand { get; }
        public ICommand OpenReportCommand { get; }
        public ICommand OpenRulesCodeCommand { get; }
        /// <summary>
        /// Called by the view model after a blank row is inserted or added, so the view can move
        /// focus to the new row's code cell.
        /// </summary>
        public Action? FocusOnNewRowCode { get; set; }
        public ICommand CopyWbsRowCommand { get; }
        public ICommand InsertWbsRowCommand { get; }
        public ICommand DeleteWbsRowCommand { get; }
        public ICommand ShowHarnessCommand { get; }
        public ICommand CreateNewWbsFileCommand { get; }

        /// <summary>
        /// For a selected row these two flags never agree: a row with a RulesFile can open its rule
        /// file but not be deleted, and a row without one can be deleted.
        /// </summary>
        public bool IsOpenRulesCodeEnabled => SelectedItem != null && !string.IsNullOrWhiteSpace(SelectedItem.RulesFile);
        public bool IsRowSelected => SelectedItem != null;
        public bool IsDeleteRowEnabled => SelectedItem != null && string.IsNullOrWhiteSpace(SelectedItem.RulesFile);
        public bool IsTrackingSelected => SelectedTrackingItem != null;

        public string SelectedHarnessWBSFileName
        {
            get => _selectedHarnessWBSFileName;
            set
            {
                // Null or empty values are ignored, so clearing the combo box selection neither
                // reloads nor changes the stored choice.
                if (string.IsNullOrEmpty(value)) { return; }
                if (_selectedHarnessWBSFileName != value)
                {
                    // With unsaved edits, Cancel raises PropertyChanged for the unchanged name so
                    // the bound combo box snaps back, Yes saves and No discards.
                    if (IsDirty)
                    {
                        var result = MessageBox.Show(Messages.MSG_CONFIRM_SAVE_BEFORE_CLOSE, Captions.Default.LBL0002, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                        if (result == MessageBoxResult.Cancel)
                        {
                            OnPropertyChanged(nameof(SelectedHarnessWBSFileName));
                            return;
                        }
                        // Saving here writes the file being left, because
                        // _selectedHarnessWBSFileName still holds the old name until the next
                        // step.
                        if (result == MessageBoxResult.Yes) { SaveWbsInternal(); }
                        else { ClearDirty(); }
                    }
                    _selectedHarnessWBSFileName = value;
                    OnPropertyChanged(nameof(SelectedHarnessWBSFileName));
                    // Persists the choice so the next construction can restore it in
                    // LoadHarnessWBSFileList.
                    var settings = Json_Setting.Load();
                    settings.SelectedHarnessWBSFileName = value;
                    Json_Setting.Save(settings);
                    LoadData();
                }
            }
        }

        /// <summary>
        /// Returns a path relative to the project; when no file is chosen, for example because the
        /// folder is empty, it falls back to harness/ADR.jsonc.
        /// </summary>
        private string GetCurrentHarnessWBSPath()
        {
            if (!string.IsNullOrEmpty(_selectedHarnessWBSFileName))
            {
                return @"harness/" + _selectedHarnessWBSFileName;
            }
            return @"harness/ADR.jsonc";
        }

        /// <summary>
        /// Creates the folder if it is absent, then lists ADR*.jsonc files sorted by name without
        /// extension. It keeps the name from settings if that file still exists, otherwise takes
        /// the first file, and with no files it leaves the current name unchanged.
        /// </summary>
        private void LoadHarnessWBSFileList()
        {
            var harnessPath = Path.Combine(_projectPath, "harness");
            if (!Directory.Exists(harnessPath))
            {
                Directory.CreateDirectory(harnessPath);
            }

            HarnessWBSFileList.Clear();
            foreach (var file in Directory.GetFiles(harnessPath, "ADR*.jsonc").Select(Path.GetFileName).OrderBy(x => Path.GetFileNameWithoutExtension(x)))
            {
                HarnessWBSFileList.Add(file!);
            }

            var settings = Json_Setting.Load();
            if (!string.IsNullOrEmpty(settings.SelectedHarnessWBSFileName) && HarnessWBSFileList.Contains(settings.SelectedHarnessWBSFileName))
            {
                _selectedHarnessWBSFileName = settings.SelectedHarnessWBSFileName;
            }
            else if (HarnessWBSFileList.Count > 0)
            {
                _selectedHarnessWBSFileName = HarnessWBSFileList[0];
            }

            // Raises the notification without going through the setter, which would prompt and
            // reload.
            OnPropertyChanged(nameof(SelectedHarnessWBSFileName));
        }

        /// <summary>
        /// Reopens the dialog until the user cancels or enters an unused name. A blank name reopens
        /// it silently and an existing name warns first. Names are normalized: "test" becomes
        /// "test.jsonc" and then "ADR_test.jsonc", while "adr2" only gains ".jsonc" because the
        /// prefix check ignores case.
        /// </summary>
        private void CreateNewWbsFile()
        {
            CommitPendingEdits?.Invoke();
            var harnessPath = Path.Combine(_projectPath, "harness");
            Directory.CreateDirectory(harnessPath);
            string newFileName;
            while (true)
            {
                var dialog = new D10_FileRenameDialog("ADR_New.jsonc", "M08:" + Captions.Default.LBL0840, Captions.Default.LBL0840);
                dialog.Owner = Application.Current.MainWindow;
                if (dialog.ShowDialog() != true) return;
                newFileName = dialog.FileName?.Trim() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(newFileName))
                {
                    if (!newFileName.EndsWith(".jsonc", StringComparison.OrdinalIgnoreCase))
                    {
                        newFileName += ".jsonc";
                    }
                    if (!newFileName.StartsWith("ADR", StringComparison.OrdinalIgnoreCase))
                    {
                        newFileName = "ADR_" + newFileName;
                    }
                    if (File.Exists(Path.Combine(harnessPath, newFileName)))
                    {
                        MessageBox.Show(Messages.MSG_FILE_ALREADY_EXISTS, Captions.Default.LBL0006, MessageBoxButton.OK, MessageBoxImage.Warning);
                        continue;
                    }
                    break;
                }
            }

            // Writing an empty list creates the file on disk, so the re-listing that follows
            // includes it.
            Json_HarnessWBS.Save(_projectPath, new List<HarnessWbsEntity>(), @"harness/" + newFileName);

            LoadHarnessWBSFileList();

            // Goes through the setter, so the unsaved-changes prompt for the current file appears
            // here, after the new file has been created, and the new file is then loaded and
            // remembered in settings.
            SelectedHarnessWBSFileName = newFileName;
        }

        public string SearchCode
        {
            get => _searchCode;
            set
            {
                if (_searchCode != value)
                {
                    _searchCode = value;
                    OnPropertyChanged(nameof(SearchCode));
                    // Each keystroke in the code box refreshes the view at once.
                    ApplyFilters();
                }
            }
        }

        public string SearchKey
        {
            get => _searchKey;
            set
            {
                if (_searchKey != value)
                {
                    _searchKey = value;
                    OnPropertyChanged(nameof(SearchKey));
                    ApplyFilters();
                }
            }
        }

        private void ApplyFilters()
        {
            // Refresh runs WbsItemFilter again over every row of the current collection's view.
            CollectionViewSource.GetDefaultView(WbsItems).Refresh();
        }

        /// <summary>
        /// Both criteria must pass, and a whitespace-only criterion is skipped. The code check is a
        /// case-insensitive prefix match, so "a1" matches "A1-02" but not "BA1". The keyword is a
        /// case-insensitive substring search over the listed text fields, with null fields never
        /// matching.
        /// </summary>
        private bool WbsItemFilter(object obj)
        {
            if (!(obj is HarnessWbsEntity item)) return false;

            if (!string.IsNullOrWhiteSpace(_searchCode))
            {
                if (!item.WbsCode.StartsWith(_searchCode, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            if (!string.IsNullOrWhiteSpace(_searchKey))
            {
                var searchTerm = _searchKey;
                const StringComparison comparison = StringComparison.OrdinalIgnoreCase;

                bool matches(string? target) => target != null && target.IndexOf(searchTerm, comparison) >= 0;

                bool anyMatch =
                    matches(item.Measure) ||
                    matches(item.TOCLvl1) || matches(item.TOCLvl2) ||
                    matches(item.TargetLvl1) || matches(item.TargetLvl2) || matches(item.TargetLvl3) ||
                    matches(item.Theme) || matches(item.ComplianceFunction) || matches(item.CommonParts) ||
                    matches(item.StandardProcessing) || matches(item.MachineCheck) || matches(item.RulesFile) ||
                    matches(item.Skill) || matches(item.ComplianceSample) || matches(item.Remarks);

                if (!anyMatch)
                    return false;
            }

            return true;
        }


        /// <summary>
        /// ADR_harness.jsoncファイルからハーネスデータを読込みます。
        /// </summary>
        private void LoadData()
        {
            // The wait cursor lasts until the method returns, including the view and sort reset.
            using var cursorWait = CursorHelper.BeginWait();

            var wbsEntities = Json_HarnessWBS.Load(_projectPath, GetCurrentHarnessWBSPath());

            var collection = new ObservableCollection<HarnessWbsEntity>();

            // RowNo is numbered from 1 in file order, and each row's rule file existence is
            // checked as it loads.
            for (int i = 0; i < wbsEntities.Count; i++)
            {
                wbsEntities[i].RowNo = i + 1;
                UpdateRulesFileExistence(wbsEntities[i]);
                SubscribeToWbsEntity(wbsEntities[i]);
                collection.Add(wbsEntities[i]);
            }

            WbsItems = collection;
            OnPropertyChanged(nameof(WbsItems));
            // Clears the flag after the fill, so property changes raised while loading do not
            // count as edits.
            ClearDirty();

            // A filter belongs to the view of one collection instance, so it has to be set again
            // on the new collection.
            CollectionViewSource.GetDefaultView(WbsItems).Filter = WbsItemFilter;
            ResetDefaultSort();
        }

        /// <summary>
        /// ソートをデフォルト状態（ソートなし）にリセットします。
        /// </summary>
        private void ResetDefaultSort()
        {
            // Pending cell edits are committed before the sort reset, so a value still being typed
            // is not lost when the view is rearranged.
            CommitPendingEdits?.Invoke();
            CollectionViewSortHelper.ResetViewSort(WbsItems);
            CollectionViewSortHelper.ResetViewSort(TrackingDetails);
            // The view clears its header sort arrows here to match the unsorted state.
            ClearSortDirections?.Invoke();
        }

        /// <summary>
        /// ヘッダの▲▼表示をクリアします。ResetDefaultSort内から呼ばれます。
        /// </summary>
        public Action? ClearSortDirections { get; set; }

        /// <summary>
        /// M08のDataGridで編集中のセルをCommit(未Commitのままだと保持されている値)を強制的に行います。
        /// </summary>
        public Action? CommitPendingEdits { get; set; }

        /// <summary>
        /// Commits edits, then asks about unsaved changes: Yes saves, No discards and Cancel
        /// aborts. It then reloads and reselects the first row with the previously selected
        /// WbsCode, or selects nothing if that code is gone.
        /// </summary>
        public void RefreshData()
        {
            CommitPendingEdits?.Invoke();
            if (IsDirty)
            {
                var result = MessageBox.Show(Messages.MSG_CONFIRM_SAVE_BEFORE_CLOSE, Captions.Default.LBL0002, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes) { SaveWbsInternal(); }
                else if (result == MessageBoxResult.Cancel) { return; }
                else { ClearDirty(); }
            }

            // Captured before LoadData, which replaces every entity and so breaks reference
            // matching; the code is used to match instead.
            var savedWbsCode = SelectedItem?.WbsCode;

            LoadData();

            if (savedWbsCode != null)
            {
                SelectedItem = WbsItems.FirstOrDefault(f => f.WbsCode == savedWbsCode);
            }
        }

        /// <summary>
        /// The using scope spans the await, so the wait cursor stays until OpenProject completes;
        /// the folder is created first so the agent always receives an existing path.
        /// </summary>
        private async void OpenHarnessInOpenCode()
        {
            var harnessPath = Path.Combine(_projectPath, "harness");
            if (!Directory.Exists(harnessPath)) { Directory.CreateDirectory(harnessPath); }
            using var wait = JalvaTo.Tools.CursorHelper.BeginWait();
            await ResolveAgentLauncher().OpenProject(harnessPath);
        }

        private void OpenHarnessFolder()
        {
            var path = Path.Combine(_projectPath, "harness");
            if (!Directory.Exists(path)) { Directory.CreateDirectory(path); }
            // Passes the folder path to Windows Explorer, creating the folder first if needed.
            Process.Start("explorer.exe", path);
        }

        /// <summary>
        /// Searches the timeline subfolders in Kbns.TimelineFolders order and opens the first
        /// match, then tries the project root, and warns if nothing is found.
        /// UpdateReportFileExistence uses the same order, so the warning icon agrees with what this
        /// finds.
        /// </summary>
        private void OpenReport()
        {
            if (_selectedTrackingItem == null || string.IsNullOrEmpty(_selectedTrackingItem.ReportFile))
            {
                MessageBox.Show(Messages.MSG_SELECT_REPORT, Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var fileName = _selectedTrackingItem.ReportFile;
            // 報告書タイムラインフォルダから順に探す
            foreach (var folder in Kbns.TimelineFolders)
            {
                var timelinePath = Path.Combine(_projectPath, "timeline", folder);
                if (!Directory.Exists(timelinePath)) continue;
                var path = Path.Combine(timelinePath, fileName);
                if (File.Exists(path))
                {
                    // 規約: プロセス起動(Process.Start)には必ず UseShellExecute = true を付与する
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                    return;
                }
            }
            // 旧構造（timeline直下）
            var oldPath = Path.Combine(_projectPath, fileName);
            if (File.Exists(oldPath))
            {
                Process.Start(new ProcessStartInfo(oldPath) { UseShellExecute = true });
                return;
            }
            MessageBox.Show(string.Format(Messages.MSG_FILE_NOT_FOUND, fileName), Captions.Default.LBL0006, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// The rule file name gains ".rule.md" inside the harness folder, so RulesFile "R01" opens
        /// harness/R01.rule.md with its associated application.
        /// </summary>
        private void OpenRulesFile()
        {
            var item = SelectedItem;
            if (item == null || string.IsNullOrWhiteSpace(item.RulesFile)) return;
            var filePath = Path.Combine(_projectPath, "harness", item.RulesFile + ".rule.md");
            if (File.Exists(filePath))
            {
                // 規約: プロセス起動(Process.Start)には必ず UseShellExecute = true を付与する
                Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
            }
            else
            {
                MessageBox.Show(string.Format(Messages.MSG_FILE_NOT_FOUND, item.RulesFile + ".rule.md"), Captions.Default.LBL0006, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Inserts a clone directly below the selected row and selects it. Its RowNo stays 0 until
        /// a save or reload renumbers the rows.
        /// </summary>
        private void CopyWbsRow()
        {
            var item = SelectedItem;
            if (item == null) { return; }
            // Committing first lets the clone include a value still being edited in the grid.
            CommitPendingEdits?.Invoke();

            var index = WbsItems.IndexOf(item);
            var newItem = item.Clone();
            newItem.RowNo = 0;
            WbsItems.Insert(index + 1, newItem);
            SubscribeToWbsEntity(newItem);
            UpdateRulesFileExistence(newItem);
            // Selecting the clone runs the setter, which writes the source row's detail edits back
            // and shows the clone's details.
            SelectedItem = newItem;
            SetDirty();
        }

        /// <summary>
        /// Puts a blank row directly below the selection; unlike AddWbsPoint, it does nothing when
        /// no row is selected.
        /// </summary>
        private void InsertWbsRow()
        {
            var item = SelectedItem;
            if (item == null) { return; }
            CommitPendingEdits?.Invoke();

            var index = WbsItems.IndexOf(item);
            var newItem = new HarnessWbsEntity
            {
                WbsCode = "",
                Measure = "",
                Status = "",
                UpdatedDate = ""
            };
            newItem.RowNo = 0;
            WbsItems.Insert(index + 1, newItem);
            SubscribeToWbsEntity(newItem);
            SelectedItem = newItem;
            SetDirty();
            FocusOnNewRowCode?.Invoke();
        }

        /// <summary>
        /// After removal the selection moves to the last row rather than a neighbour, and an
        /// emptied list leaves nothing selected.
        /// </summary>
        private void DeleteWbsRow()
        {
            var item = SelectedItem;
            if (item == null) { return; }

            WbsItems.Remove(item);
            SelectedItem = WbsItems.Count > 0 ? WbsItems[^1] : null;
            SetDirty();
        }

        public string AddWbsToolTip => Captions.LBL0803;

        public string SaveWbsToolTip => string.Format(Captions.LBL0804, _projectPath);

        /// <summary>
        /// Inserts a blank row below the selection, or appends it when nothing is selected, then
        /// selects it and asks the view to focus its code cell.
        /// </summary>
        private void AddWbsPoint()
        {
            var selected = SelectedItem;
            var newItem = new HarnessWbsEntity
            {
                WbsCode = "",
                Measure = "",
                Status = "",
                UpdatedDate = ""
            };
            newItem.RowNo = 0;
            // The handler is attached before insertion, so later edits to the new row set the
            // dirty flag.
            SubscribeToWbsEntity(newItem);

            if (selected != null)
            {
                var index = WbsItems.IndexOf(selected);
                WbsItems.Insert(index + 1, newItem);
            }
            else
            {
                WbsItems.Add(newItem);
            }
            SelectedItem = newItem;
            SetDirty();
            FocusOnNewRowCode?.Invoke();
        }

        /// <summary>
        /// Asks for confirmation, saves, then reports success; answering No leaves the data and
        /// dirty flag untouched.
        /// </summary>
        private void SaveWbsWithConfirm()
        {

            var result = MessageBox.Show(Messages.MSG_CONFIRM_SAVE, Captions.Default.LBL0002, MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes) { return; }

            SaveWbsInternal();

            MessageBox.Show(Messages.MSG_SAVED_DATA, Captions.Default.LBL0003, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Commits edits and writes the selected row's details back, then saves rows sorted by
        /// WbsCode and renumbered from 1. Codes B, A, C are saved as A(1), B(2), C(3), while
        /// WbsItems keeps its on-screen order until the next load.
        /// </summary>
        internal void SaveWbsInternal()
        {
            CommitPendingEdits?.Invoke();
            using var cursorWait = CursorHelper.BeginWait();
            SyncTrackingDetailsBack();
            var wbsEntities = WbsItems.OrderBy(x => x.WbsCode).ToList();
            for (int i = 0; i < wbsEntities.Count; i++)
            {
                wbsEntities[i].RowNo = i + 1;
            }
            Json_HarnessWBS.Save(_projectPath, wbsEntities, GetCurrentHarnessWBSPath());
            ClearDirty();
        }

        /// <summary>
        /// Grid edits change the shared TrackingDetails collection and not the entity's own list,
        /// so this copies the collection's current contents into the selected row as a new list.
        /// </summary>
        private void SyncTrackingDetailsBack()
        {
            if (_selectedItem != null)
            {
                _selectedItem.TrackingDetails = TrackingDetails.ToList();
            }
        }

        private void SubscribeToWbsEntity(HarnessWbsEntity entity)
        {
            // When RulesFile changes, the handler checks the file again and updates the open
            // button if the row is selected. Any property except RowNo sets the dirty flag,
            // including the RulesFileExists update that follows a RulesFile edit.
            entity.PropertyChanged += (_, e) =>
            {
                // RulesFileは変更があるたびにファイル存在を再確認する
                if (e.PropertyName == nameof(HarnessWbsEntity.RulesFile))
                {
                    UpdateRulesFileExistence(entity);
                    // Only the selected row's change affects IsOpenRulesCodeEnabled, so changes to
                    // other rows raise nothing.
                    if (ReferenceEquals(entity, _selectedItem))
                    {
                        OnPropertyChanged(nameof(IsOpenRulesCodeEnabled));
                    }
                }
                // RowNo変更は保存時の再採番で発生するため、ダーティフラグを立てない
                if (e.PropertyName != nameof(HarnessWbsEntity.RowNo))
                {
                    SetDirty();
                }
            };
        }

        /// <summary>
        /// WBS 行 (RulesFile Link) のファイル存在を確認し、RulesFileExists を更新します。
        /// RulesFile が空の場合は UI 上 Hyperlink 非表示のため「存在」扱いとして警告画像も非表示。
        /// </summary>
        private void UpdateRulesFileExistence(HarnessWbsEntity entity)
        {
            if (string.IsNullOrWhiteSpace(entity.RulesFile))
            {
                entity.RulesFileExists = true;
                return;
            }
            var filePath = Path.Combine(_projectPath, "harness", entity.RulesFile + ".rule.md");
            entity.RulesFileExists = File.Exists(filePath);
        }

        /// <summary>
        /// Compares by reference, so two details with equal values each get their own handler, and
        /// a detail already seen is skipped.
        /// </summary>
        private readonly HashSet<HarnessWbsDetailEntity> _subscribedDetails = new(ReferenceEqualityComparer.Instance);

        private void SubscribeToTrackingEntity(HarnessWbsDetailEntity entity)
        {
            // A row's details are listed again on each selection; each detail is subscribed once.
            if (!_subscribedDetails.Add(entity)) return;
            entity.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(HarnessWbsDetailEntity.ReportFile))
                {
                    // A new ReportFile value triggers a new existence check, so the hyperlink and
                    // warning icon follow the edit.
                    UpdateReportFileExistence(entity);
                }
                // The report existence check is not an edit, so it marks nothing dirty.
                if (e.PropertyName != nameof(HarnessWbsDetailEntity.RowNo) && e.PropertyName != nameof(HarnessWbsDetailEntity.ReportFileExists))
                {
                    SetDirty();
                }
            };
        }

        /// <summary>
        /// 実績記録のReportFileの存在を確認し、ReportFileExistsを更新します。
        /// 存在しないファイルに対してHyperlinkを無効化し、警告アイコンを表示するために使用します。
        /// </summary>
        private void UpdateReportFileExistence(HarnessWbsDetailEntity entity)
        {
            // An empty report name counts as existing, so no warning icon is shown for a row that
            // has no link.
            if (string.IsNullOrEmpty(entity.ReportFile))
            {
                entity.ReportFileExists = true;
                return;
            }
            // 報告書タイムラインフォルダを優先的に探す
            bool exists = false;
            // Timeline subfolders are checked in the same order OpenReport uses; missing folders
            // are skipped.
            foreach (var folder in Kbns.TimelineFolders)
            {
                var timelinePath = Path.Combine(_projectPath, "timeline", folder);
                if (!Directory.Exists(timelinePath)) continue;
                if (File.Exists(Path.Combine(timelinePath, entity.ReportFile)))
                {
                    exists = true;
                    break;
                }
            }
            // 旧構造（timeline直下）
            if (!exists)
            {
                // Checks the project root only when no timeline subfolder had the file.
                exists = File.Exists(Path.Combine(_projectPath, entity.ReportFile));
            }
            entity.ReportFileExists = exists;
        }

        /// <summary>
        /// Renumbers the selected row's details from 1 in list order and refills the shared
        /// collection. Because the handler ignores RowNo and ReportFileExists changes, simply
        /// selecting a row never sets the dirty flag.
        /// </summary>
        private void LoadTrackingDetails()
        {
            if (_selectedItem != null)
            {
                var details = _selectedItem.TrackingDetails;
                for (int i = 0; i < details.Count; i++)
                {
                    details[i].RowNo = i + 1;
                }
                _trackingDetails.SafeClear();
                foreach (var detail in details)
                {
                    SubscribeToTrackingEntity(detail);
                    UpdateReportFileExistence(detail);
                    _trackingDetails.Add(detail);
                }
                OnPropertyChanged(nameof(TrackingDetails));
            }
            else
            {
                _trackingDetails.SafeClear();
                OnPropertyChanged(nameof(TrackingDetails));
            }
        }

        /// <summary>
        /// Needs a selected row. The new detail is numbered after the existing ones, so three
        /// details give it RowNo 4, and it reaches the row's own list only when the next sync runs.
        /// </summary>
        private void AddTrackingDetail()
        {
            if (_selectedItem == null)
            {
                MessageBox.Show(Messages.MSG_SELECT_WBS_ITEM, Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var newDetail = new HarnessWbsDetailEntity { RowNo = TrackingDetails.Count + 1, ReportFile = "", Remarks = "" };
            TrackingDetails.Add(newDetail);
            SubscribeToTrackingEntity(newDetail);
            SelectedTrackingItem = newDetail;
            SetDirty();
        }

        /// <summary>
        /// Renumbers the remaining details in order, so removing the second of four leaves rows
        /// numbered 1, 2 and 3.
        /// </summary>
        private void DeleteTrackingDetail()
        {
            if (_selectedTrackingItem == null) { return; }
            TrackingDetails.Remove(_selectedTrackingItem);
            SelectedTrackingItem = null;
            for (int i = 0; i < TrackingDetails.Count; i++)
            {
                TrackingDetails[i].RowNo = i + 1;
            }
            SetDirty();
        }

        /// <summary>
        /// Keeps one harness window at a time: a visible window is brought to the front, otherwise
        /// a new window is built on the shared view model, so that model's state carries over when
        /// the window is reopened.
        /// </summary>
        private void ShowHarness()
        {
            if (_harnessWindow == null || !_harnessWindow.IsVisible)
            {
                if (_harnessVm == null)
                {
                    _harnessVm = new M05_HarnessViewModel(_projectPath, _projectFolderName);
                }
                _harnessWindow = new M05_HarnessWindow(_harnessVm);
                _harnessWindow.Closed += (_, _) => { _harnessWindow = null; };
                _harnessWindow.Show();
            }
            else
            {
                _harnessWindow.Activate();
            }
        }

        private void ShowHelp()
        {
            // Opens the help page for this window by its fixed help file name.
            Services.Common.HelpService.Show(HelpFileNames.M08_HarnessWBS);
        }
    }
}
