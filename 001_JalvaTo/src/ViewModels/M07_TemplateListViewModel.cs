/*
 * Backs a window that lists the template files in one project's timeline/Template folder with
 * metadata for each file, and lets the user create, copy, rename, delete, open and schedule those
 * files. The metadata comes from one Template*.jsonc file in the same folder. The chosen file name
 * is kept in Json_Setting and its contents are loaded into _templateData, while TemplateFiles
 * holds one editable row per file plus one row per metadata entry whose file is missing. Grid
 * edits live on the row entities and reach _templateData only through SyncCollectionToData during
 * a save, so the user-started reload paths first ask about unsaved changes. Rename and delete
 * write the JSONC file at once; copy and insert only mark the data dirty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using JalvaTo.Tools;
using System.Collections.ObjectModel;
using System.Windows.Input;
using JalvaTo.Data;
using JalvaTo.Entities;
using JalvaTo.Models.Common;
using JalvaTo.Services.Common;
using JalvaTo.Constants;
using JalvaTo.Views;

namespace JalvaTo.ViewModels
{
    public class M07_TemplateListViewModel : NotifyPropertyChangedBase
    {
        /// <summary>
        /// Root folder of the project; the template folder, the CLI arguments and the agent
        /// launcher lookup are all built from it.
        /// </summary>
        private readonly string _projectPath;
        /// <summary>
        /// Shown in WindowTitle and ProjectFolderDisplay, and used as the prefix of scheduled task
        /// names.
        /// </summary>
        private readonly string _projectFolderName;
        /// <summary>
        /// Backing field; four command CanExecute delegates test it through SelectedItem for null.
        /// </summary>
        private TimelineTemplateFileEntity? _selectedItem;
        /// <summary>
        /// Metadata keyed by template file name, as read from the selected JSONC file. LoadKbnData
        /// replaces the whole dictionary, so anything changed here but not yet saved is lost on
        /// each reload.
        /// </summary>
        private Dictionary<string, TimelineTemplate> _templateData = new();

        /// <summary>
        /// Rows bound to the grid; LoadTemplates installs TemplateFileFilter on the default
        /// collection view over this collection.
        /// </summary>
        public ObservableCollection<TimelineTemplateFileEntity> TemplateFiles { get; } = new();
        /// <summary>
        /// Names of the Template*.jsonc metadata files found in the folder, rebuilt by
        /// LoadTemplateFileList.
        /// </summary>
        public ObservableCollection<string> TemplateFileList { get; } = new();
        /// <summary>
        /// LoadTemplateFileList writes this field directly, which skips the setter's save prompt
        /// and reload. While it is empty, GetCurrentTemplatePath falls back to Template.jsonc.
        /// </summary>
        private string _selectedTemplateFileName = string.Empty;
        /// <summary>
        /// Both search texts are read by TemplateFileFilter; their setters refresh the view
        /// whenever the text changes.
        /// </summary>
        private string _searchFileName = string.Empty;
        private string _searchKey = string.Empty;

        /// <summary>
        /// LoadTemplateFileList must run before LoadTemplates, because it picks
        /// _selectedTemplateFileName, and that name decides which JSONC file LoadTemplates reads
        /// metadata from.
        /// </summary>
        public M07_TemplateListViewModel(string projectPath, string projectFolderName)
        {
            _projectPath = projectPath;
            _projectFolderName = projectFolderName;
            TemplateListIcon = ImageLoader.LoadIcon("icons8-clock-30.png");
            AddIcon = ImageLoader.LoadIcon("icons8-add-32.png");
            SaveIcon = ImageLoader.LoadIcon("icons8-save-30.png");
            RefreshIcon = ImageLoader.LoadIcon("icons8-refresh-30.png");
            OpenFolderIcon = ImageLoader.LoadIcon("icons8-opened-folder-48.png");
            OpenFileIcon = ImageLoader.LoadIcon("note_template_en.png");
            AiAgentCliIcon = ImageLoader.LoadIcon("icons8-cmd-48.png");
            HelpIcon = ImageLoader.LoadIcon("icons8-help-40.png");
            AddTemplateCommand = new RelayCommand(AddTemplate);
            SaveCommand = new RelayCommand(SaveTemplateData);
            RefreshCommand = new RelayCommand(RefreshData);
            // Four commands are disabled while no row is selected; the other handlers either need
            // no selection or check SelectedItem themselves, some with a warning and some
            // silently.
            OpenTemplateInAiAgentCommand = new RelayCommand(OpenTemplateInAiAgent, () => SelectedItem != null);
            OpenTemplateFolderCommand = new RelayCommand(OpenTemplateFolder);
            OpenTemplateFileCommand = new RelayCommand(OpenTemplateFile);
            RegisterTaskScheduleCommand = new RelayCommand(RegisterTaskSchedule);
            CopySchtasksCommand = new RelayCommand(CopySchtasks, () => SelectedItem != null);
            RenameTemplateFileCommand = new RelayCommand(RenameTemplateFile, () => SelectedItem != null);
            DeleteTemplateFileCommand = new RelayCommand(DeleteTemplateFile, () => SelectedItem != null);
            CopyTemplateRowCommand = new RelayCommand(CopyTemplateRow);
            InsertTemplateRowCommand = new RelayCommand(InsertTemplateRow);
            DeleteTemplateRowCommand = new RelayCommand(DeleteTemplateRow);
            CreateNewTemplateFileCommand = new RelayCommand(CreateNewTemplateFile);
            ShowHelpCommand = new RelayCommand(ShowHelp);
            // The ObservableCollection constructor copies the values once here, so later changes
            // to Kbns.KbnFilterItemList don't show up in this list, unlike KbnOptionItems, which
            // reads the list on each access.
            KbnOptionValues = new ObservableCollection<string>(
                Kbns.KbnFilterItemList.Select(x => x.Value));
            LoadTemplateFileList();
            LoadTemplates();
        }

        #region プロパティ（ビュー用）
        public Captions Captions => Captions.Default;
        public string WindowTitle => $"M07:{Captions.LBL0700}[{_projectFolderName}]";
        /// <summary>
        /// Empty when no folder name is set; otherwise the name followed by the path in
        /// parentheses, e.g. "Foo (C:\P\Foo)".
        /// </summary>
        public string? ProjectFolderDisplay => string.IsNullOrEmpty(_projectFolderName)
            ? ""
            : _projectFolderName + " (" + _projectPath + ")";

        /// <summary>
        /// Absolute folder that holds both the template files and the JSONC metadata files;
        /// GetCurrentTemplatePath builds a path to the same folder relative to the project.
        /// </summary>
        public string TemplateFolderPath => Path.Combine(_projectPath, "timeline", "Template");

        public ImageSource TemplateListIcon { get; }
        public ImageSource HelpIcon { get; }

        public IEnumerable<SelectableFilterItem> KbnOptionItems => Kbns.KbnFilterItemList;

        public ObservableCollection<string> KbnOptionValues { get; }
        /// <summary>
        /// The view assigns these callbacks, and every call site invokes them with ?. so a missing
        /// callback is skipped. CommitPendingEdits is called before entity values are read or rows
        /// are replaced, so that an edit still open in the grid reaches the entities first.
        /// </summary>
        public Action? ClearSortDirections { get; set; }
        public Action? CommitPendingEdits { get; set; }

        public ImageSource AddIcon { get; }
        public ImageSource SaveIcon { get; }
        public ImageSource RefreshIcon { get; }
        public ImageSource OpenFolderIcon { get; }
        public ImageSource OpenFileIcon { get; }
        public ImageSource AiAgentCliIcon { get; }

        /// <summary>
        /// Raises the change notification only when a different reference is assigned.
        /// </summary>
        public TimelineTemplateFileEntity? SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (_selectedItem != value)
                {
                    _selectedItem = value;
                    OnPropertyChanged(nameof(SelectedItem));
                }
            }
        }
        /// <summary>
        /// Switching metadata files reloads the grid from the new file, so unsaved changes are
        /// settled first: Yes saves them, No discards them, and Cancel keeps the current file.
        /// </summary>
        public string SelectedTemplateFileName
        {
            get => _selectedTemplateFileName;
            set
            {
                // Null or empty values are ignored, so the selected file can't be cleared through
                // this setter.
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }
                if (_selectedTemplateFileName != value)
                {
                    if (IsDirty)
                    {
                        var result = MessageBox.Show(
                            Messages.MSG_CONFIRM_SAVE_BEFORE_CLOSE,
                            Captions.Default.LBL0002,
                            MessageBoxButton.YesNoCancel,
                            MessageBoxImage.Question);
                        // Raising the notification without changing the field makes the bound view
                        // read the old name back and revert its selection.
                        if (result == MessageBoxResult.Cancel)
                        {
                            OnPropertyChanged(nameof(SelectedTemplateFileName));
                            return;
                        }
                        if (result == MessageBoxResult.Yes)
                        {
                            // Runs while _selectedTemplateFileName still holds the old name, so
                            // the pending data is written to the file being left, not to the one
                            // being opened.
                            SaveTemplateDataInternal();
                        }
                        else
                        {
                            // Only the flag is reset here; the unsaved values themselves are
                            // dropped when LoadTemplates reloads below.
                            ClearDirty();
                        }
                    }

                    _selectedTemplateFileName = value;
                    OnPropertyChanged(nameof(SelectedTemplateFileName));
                    // The choice is persisted so that LoadTemplateFileList selects it again the
                    // next time the list is built.
                    var settings = Json_Setting.Load()!;
                    settings.SelectedTemplateFileName = value;
                    Json_Setting.Save(settings);
                    LoadTemplates();
                }
            }
        }

        /// <summary>
        /// Project-relative path of the metadata file, e.g. "timeline/Template/Template_A.jsonc".
        /// When no file name has been selected, as when the folder held no Template*.jsonc file, it
        /// falls back to Template.jsonc.
        /// </summary>
        private string GetCurrentTemplatePath()
        {
            if (!string.IsNullOrEmpty(_selectedTemplateFileName))
            {
                return @"timeline/Template/" + _selectedTemplateFileName;
            }
            return @"timeline/Template/Template.jsonc";
        }
        /// <summary>
        /// Rebuilds TemplateFileList from disk and picks the selected name without going through
        /// the setter, so no prompt or reload happens here. The constructor reloads the rows
        /// directly afterwards, and CreateNewTemplateFile does so through the setter.
        /// </summary>
        private void LoadTemplateFileList()
        {
            string folderPath = Path.Combine(_projectPath, "timeline", "Template");

            // Creating the folder first keeps Directory.GetFiles from failing on a project that
            // has no template folder yet.
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            TemplateFileList.Clear();

            // Only Template*.jsonc files count as metadata files. Sorting by the name without
            // extension puts "Template.jsonc" before "Template_A.jsonc", because "Template" is a
            // prefix of "Template_A".
            var fileNames = Directory
                .GetFiles(folderPath, "Template*.jsonc")
                .Select(Path.GetFileName)
                .Where(x => x != null) // nullを除外
                .Select(x => x!)
                .OrderBy(x => Path.GetFileNameWithoutExtension(x));

            foreach (var file in fileNames)
            {
                TemplateFileList.Add(file);
            }

            // 設定に保存されたテンプレートファイルが一覧にあれば、それを選択する
            var settings = Json_Setting.Load()!;
            // The saved name wins if it is still in the list, otherwise the first name is used;
            // with an empty list the previous value is left unchanged.
            if (!string.IsNullOrEmpty(settings.SelectedTemplateFileName) && TemplateFileList.Contains(settings.SelectedTemplateFileName))
            {
                _selectedTemplateFileName = settings.SelectedTemplateFileName;
            }
            // 指定されている無ければ、最初のアイテムを選択する
            else if (TemplateFileList.Count > 0)
            {
                _selectedTemplateFileName = TemplateFileList[0];
            }
            // Notifies directly because the field was set without the setter, so the bound
            // selector shows the chosen name.
            OnPropertyChanged(nameof(SelectedTemplateFileName));
        }

        /// <summary>
        /// Creates a new, empty metadata file and switches the window to it.
        /// </summary>
        private void CreateNewTemplateFile()
        {
            CommitPendingEdits?.Invoke();
            string folderPath = Path.Combine(_projectPath, "timeline", "Template");
            Directory.CreateDirectory(folderPath);

            // Loops until the user enters a name not yet on disk or cancels the dialog; blank
            // input simply reopens the dialog.
            string fileName;
            while (true)
            {
                var dialog = new D10_FileRenameDialog(
                    "Template_New.jsonc",
                    "M07:" + Captions.Default.LBL0840,
                    Captions.Default.LBL0840);
                dialog.Owner = Application.Current.MainWindow;
                if (dialog.ShowDialog() != true)
                    return;

                var enteredName = dialog.FileName?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(enteredName))
                    continue;

                // The name is normalized to match the Template*.jsonc pattern that
                // LoadTemplateFileList scans for. For example, "Weekly" becomes "Weekly.jsonc" and
                // then "Template_Weekly.jsonc", while "template_x" keeps its prefix because the
                // test ignores case.
                fileName = enteredName;
                if (!fileName.EndsWith(".jsonc", StringComparison.OrdinalIgnoreCase))
                {
                    fileName += ".jsonc";
                }
                if (!fileName.StartsWith("Template", StringComparison.OrdinalIgnoreCase))
                {
                    fileName = "Template_" + fileName;
                }
                // The existence check uses the normalized name, so a clash is caught even when the
                // user typed the name without prefix or extension.
                if (!File.Exists(Path.Combine(folderPath, fileName)))
                {
                    break;
                }

                MessageBox.Show(
                    Messages.MSG_FILE_ALREADY_EXISTS,
                    Captions.Default.LBL0006,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            var emptyTemplates = new Dictionary<string, TimelineTemplate>();
            // Writes an empty dictionary so the file exists on disk and appears when the list is
            // rescanned.
            Json_TimelineTemplate.Save(_projectPath, emptyTemplates, @"timeline/Template/" + fileName);

            LoadTemplateFileList();
            // Goes through the setter, which asks about unsaved changes, persists the choice and
            // reloads the rows. If the user cancels there, the new file stays on disk but is not
            // selected.
            SelectedTemplateFileName = fileName;
        }

        public string SearchFileName
        {
            get => _searchFileName;
            set
            {
                if (_searchFileName != value)
                {
                    _searchFileName = value;
                    OnPropertyChanged(nameof(SearchFileName));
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

        /// <summary>
        /// Re-runs TemplateFileFilter over every row of the default view; LoadTemplates installs
        /// the filter itself.
        /// </summary>
        private void ApplyFilters()
        {
            CollectionViewSource.GetDefaultView(TemplateFiles).Refresh();
        }

        /// <summary>
        /// Row predicate for the grid view. The file name must start with SearchFileName, and
        /// SearchKey must occur in one of five text fields, both checks ignoring case. A blank
        /// search text skips its check.
        /// </summary>
        private bool TemplateFileFilter(object obj)
        {
            if (obj is not TimelineTemplateFileEntity item)
                return false;

            if (!string.IsNullOrWhiteSpace(_searchFileName))
            {
                if (!item.FileName.StartsWith(_searchFileName, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            if (!string.IsNullOrWhiteSpace(_searchKey))
            {
                var key = _searchKey;
                // A row is dropped only when all five fields are non-null and none contains the
                // key, because a null field turns its comparison into false and keeps the row. For
                // example, key "daily" keeps a row whose Summary is "Daily run", since IndexOf
                // returns 0 there.
                if (
                    item.Kbn?.IndexOf(key, StringComparison.OrdinalIgnoreCase) < 0 &&
                    item.Version?.IndexOf(key, StringComparison.OrdinalIgnoreCase) < 0 &&
                    item.Summary?.IndexOf(key, StringComparison.OrdinalIgnoreCase) < 0 &&
                    item.TargetList?.IndexOf(key, StringComparison.OrdinalIgnoreCase) < 0 &&
                    item.Remarks?.IndexOf(key, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return false;
                }
            }

            return true;
        }

        #endregion

        #region コマンド
        public ICommand AddTemplateCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand OpenTemplateFolderCommand { get; }
        public ICommand OpenTemplateInAiAgentCommand { get; }
        public ICommand OpenTemplateFileCommand { get; }
        public ICommand CopySchtasksCommand { get; }
        public ICommand RegisterTaskScheduleCommand { get; }
        public ICommand RenameTemplateFileCommand { get; }
        public ICommand DeleteTemplateFileCommand { get; }
        public ICommand CopyTemplateRowCommand { get; }
        public ICommand InsertTemplateRowCommand { get; }
        public ICommand DeleteTemplateRowCommand { get; }
        public ICommand CreateNewTemplateFileCommand { get; }
        public ICommand ShowHelpCommand { get; }
        #endregion

        #region コマンド処理

        /// <summary>
        /// Reloads rows and metadata from disk after settling unsaved changes, then selects the
        /// previously selected file again by exact, case-sensitive name. If that file is gone,
        /// SelectedItem ends up null.
        /// </summary>
        public void RefreshData()
        {
            CommitPendingEdits?.Invoke();
            if (IsDirty)
            {
                var result = MessageBox.Show(
                    Messages.MSG_CONFIRM_SAVE_BEFORE_CLOSE,
                    Captions.Default.LBL0002,
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    SaveTemplateDataInternal();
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

            // Captured before LoadTemplates replaces every entity, because the old reference can't
            // be reused; the row is found again by its name instead.
            string? savedFileName = SelectedItem?.FileName;
            LoadTemplates();
            if (savedFileName != null)
            {
                SelectedItem = TemplateFiles.FirstOrDefault(f => f.FileName == savedFileName);
            }
        }

        /// <summary>
        /// Rebuilds TemplateFiles: first one row per file in the template folder in name order,
        /// then one row per metadata entry that has no matching file. Row numbers run on across
        /// both parts, so two files and one orphan entry get RowNo 1, 2 and 3.
        /// </summary>
        private void LoadTemplates()
        {
            using (CursorHelper.BeginWait())
            {
                TemplateFiles.SafeClear();
                var templateFolder = TemplateFolderPath;
                // Without the folder the grid stays empty, and _templateData and the view filter
                // are left as they were.
                if (!Directory.Exists(templateFolder))
                {
                    return;
                }

                // Reloads _templateData from the selected JSONC file and drops anything not yet
                // saved; callers that can hold unsaved edits ask the user before getting here.
                LoadKbnData();

                // Case-insensitive, so a metadata key that differs from a file name only in case
                // is not listed again as a missing file.
                var fileNamesSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int rowNo = 1;

                foreach (var filePath in Directory.GetFiles(templateFolder).OrderBy(Path.GetFileName))
                {
                    var fileName = Path.GetFileName(filePath);
                    // Files for which Json_TimelineTemplate.IsDataFile returns true get no row.
                    if (fileName == null || Json_TimelineTemplate.IsDataFile(fileName))
                        continue;

                    fileNamesSet.Add(fileName);

                    var fileInfo = new FileInfo(filePath);
                    // A zero-length file is flagged the same way as a missing one.
                    bool isEmpty = fileInfo.Length == 0;

                    var entity = new TimelineTemplateFileEntity
                    {
                        RowNo = rowNo++,
                        FileName = fileName,
                        IsMissingOrEmpty = isEmpty,
                    };

                    // Text fields fall back to "" when the stored value is null; files without an
                    // entry keep the entity's own defaults.
                    if (_templateData.TryGetValue(fileName, out var data))
                    {
                        entity.Kbn = data.Kbn ?? "";
                        entity.Version = data.Version ?? "";
                        entity.Summary = data.Summary ?? "";
                        entity.Prompt = data.Prompt;
                        entity.WorkBreakdown = data.WorkBreakdown;
                        entity.SubAgent = data.SubAgent;
                        entity.Scheduler = data.Scheduler;
                        entity.TargetList = data.TargetList ?? "";
                        entity.Remarks = data.Remarks ?? "";
                    }

                    TemplateFiles.Add(entity);
                }

                // Not existing entries
                foreach (var kvp in _templateData.OrderBy(x => x.Key))
                {
                    // Entries with metadata but no file are appended after all files, sorted by
                    // key and flagged IsMissingOrEmpty.
                    if (!fileNamesSet.Contains(kvp.Key))
                    {
                        TemplateFiles.Add(new TimelineTemplateFileEntity
                        {
                            RowNo = rowNo++,
                            FileName = kvp.Key,
                            Kbn = kvp.Value.Kbn ?? "",
                            Version = kvp.Value.Version ?? "",
                            Summary = kvp.Value.Summary ?? "",
                            Prompt = kvp.Value.Prompt,
                            WorkBreakdown = kvp.Value.WorkBreakdown,
                            SubAgent = kvp.Value.SubAgent,
                            Scheduler = kvp.Value.Scheduler,
                            TargetList = kvp.Value.TargetList ?? "",
                            Remarks = kvp.Value.Remarks ?? "",
                            IsMissingOrEmpty = true
                        });
                    }
                }

                // The filter is assigned again on each load, after all rows are in place.
                CollectionViewSource.GetDefaultView(TemplateFiles).Filter = TemplateFileFilter;
                ResetDefaultSort();
            }
        }
        /// <summary>
        /// Commits any open edit before resetting the view's sort, then lets the view clear its own
        /// sort state through ClearSortDirections.
        /// </summary>
        private void ResetDefaultSort()
        {
            CommitPendingEdits?.Invoke();
            CollectionViewSortHelper.ResetViewSort(TemplateFiles);
            ClearSortDirections?.Invoke();
        }

        /// <summary>
        /// Both this method and SaveKbnData resolve GetCurrentTemplatePath at call time, so they
        /// target whichever metadata file is selected at that moment.
        /// </summary>
        private void LoadKbnData()
        {
            _templateData = Json_TimelineTemplate.Load(_projectPath, GetCurrentTemplatePath());
        }

        private void SaveKbnData()
        {
            Json_TimelineTemplate.Save(_projectPath, _templateData, GetCurrentTemplatePath());
        }

        /// <summary>
        /// Copies every row into _templateData, overwriting any entry of the same name and storing
        /// null text fields as "". Nothing is removed here, so entries without a row stay as they
        /// were.
        /// </summary>
        private void SyncCollectionToData()
        {
            foreach (var item in TemplateFiles)
            {
                _templateData[item.FileName] = new TimelineTemplate
                {
                    Kbn = item.Kbn ?? "",
                    Version = item.Version ?? "",
                    Summary = item.Summary ?? "",
                    Prompt = item.Prompt,
                    WorkBreakdown = item.WorkBreakdown,
                    SubAgent = item.SubAgent,
                    Scheduler = item.Scheduler,
                    TargetList = item.TargetList ?? "",
                    Remarks = item.Remarks ?? ""
                };
            }
        }

        /// <summary>
        /// The order matters: open grid edits reach the entities, the entities reach _templateData,
        /// the dictionary is written to the selected JSONC file, and only then is the dirty flag
        /// cleared.
        /// </summary>
        public void SaveTemplateDataInternal()
        {
            CommitPendingEdits?.Invoke();
            SyncCollectionToData();
            SaveKbnData();
            ClearDirty();
        }

        /// <summary>
        /// Asks for confirmation, saves and reports success; answering No leaves the data dirty and
        /// unsaved.
        /// </summary>
        private void SaveTemplateData()
        {
            var confirm = MessageBox.Show(
                Messages.MSG_CONFIRM_SAVE,
                Captions.Default.LBL0002,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
                return;

            SaveTemplateDataInternal();
            MessageBox.Show(Messages.MSG_SAVED_DATA, Captions.Default.LBL0003, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Sets the Kbn of one file's metadata directly in _templateData, creating an empty entry
        /// when the file has none, and marks the data dirty. A null or empty file name is ignored,
        /// and a null kbn is stored as "".
        /// </summary>
        public void SetKbn(string fileName, string kbn)
        {
            if (string.IsNullOrEmpty(fileName)) return;
            
            if (!_templateData.TryGetValue(fileName, out var data))
            {
                data = new TimelineTemplate();
                _templateData[fileName] = data;
            }
            data.Kbn = kbn ?? "";
            SetDirty();
        }

        /// <summary>
        /// Creates a new Markdown template file, opens it in its associated application and adds
        /// its row at its name-ordered position without reloading.
        /// </summary>
        private void AddTemplate()
        {
            string templateFolder = TemplateFolderPath;
            Directory.CreateDirectory(templateFolder);

            string fileName;
            string filePath;
            // Loops until a name not yet on disk is entered or the dialog is cancelled. ".md" is
            // appended when missing, so "Daily" becomes "Daily.md". Unlike in
            // PromptForNewFileName, the input is not trimmed.
            while (true)
            {
                var dialog = new D10_FileRenameDialog(
                    Captions.Default.LBL0817,
                    "D10:" + Captions.Default.LBL0709,
                    Captions.Default.LBL0709);
                dialog.Owner = Application.Current.MainWindow;
                if (dialog.ShowDialog() != true)
                    return;
                fileName = dialog.FileName;
                if (string.IsNullOrWhiteSpace(fileName))
                    continue;

                if (!fileName.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
                {
                    fileName += ".md";
                }

                filePath = Path.Combine(templateFolder, fileName);
                if (!File.Exists(filePath))
                {
                    break;
                }

                MessageBox.Show(
                    Messages.MSG_FILE_ALREADY_EXISTS,
                    Captions.Default.LBL0006,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            // The new file starts with a Markdown heading holding its own name, e.g. "# Daily.md".
            File.WriteAllText(filePath, "# " + fileName + "\n\n");
            Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });

            // Add to collection and sort
            var entity = new TimelineTemplateFileEntity
            {
                RowNo = TemplateFiles.Count + 1,
                FileName = fileName
            };
            // Finds the slot after every name that compares less than or equal, ignoring case.
            // With rows "a.md" and "c.md" and new "b.md", i=0 sets insertIndex to 1 and i=1 breaks
            // at "c.md", so the row goes between them.
            int insertIndex = 0;
            for (int i = 0; i < TemplateFiles.Count; i++)
            {
                if (string.Compare(TemplateFiles[i].FileName, fileName, StringComparison.OrdinalIgnoreCase) > 0)
                    break;
                insertIndex = i + 1;
            }
            TemplateFiles.Insert(insertIndex, entity);
            SelectedItem = entity;
        }

        /// <summary>
        /// Reads the agent id from the project's configuration; an empty id uses the factory's
        /// default launcher.
        /// </summary>
        private IAgentLauncher ResolveAgentLauncher()
        {
            var projectConfigData = new DataService().LoadProjectFolder(_projectPath);
            var agentId = projectConfigData.Agent;
            return string.IsNullOrEmpty(agentId) ? AgentLauncherFactory.CreateDefault() : AgentLauncherFactory.Create(agentId);
        }

        /// <summary>
        /// Checks that a row is selected and its file exists, then asks the project's agent
        /// launcher to open the project with a prompt that names the file. As an async void method
        /// it returns to the command at the await, and the wait cursor stays until the launcher
        /// finishes.
        /// </summary>
        private async void OpenTemplateInAiAgent()
        {
            if (SelectedItem == null)
            {
                MessageBox.Show(
                    Messages.MSG_SELECT_TEMPLATE,
                    Captions.Default.LBL0006,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            string filePath = Path.Combine(TemplateFolderPath, SelectedItem.FileName);
            if (!File.Exists(filePath))
            {
                MessageBox.Show(
                    string.Format(Messages.MSG_FILE_NOT_FOUND, SelectedItem.FileName),
                    Captions.Default.LBL0006,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The file is named relative to the project with backslashes and formatted into the
            // localized IF_MSG003 message, which becomes the prompt text.
            string agentFileName = $@"timeline\Template\{SelectedItem.FileName}";
            string prompt = string.Format(Messages.Localization.GetString("IF_MSG003"), agentFileName);

            using (CursorHelper.BeginWait())
            {
                await ResolveAgentLauncher().OpenProjectWithPrompt(_projectPath, prompt);
            }
        }

        /// <summary>
        /// Creates the folder when missing, so Explorer is always started on a folder that exists.
        /// </summary>
        private void OpenTemplateFolder()
        {
            string templateFolder = TemplateFolderPath;
            if (!Directory.Exists(templateFolder))
            {
                Directory.CreateDirectory(templateFolder);
            }
            Process.Start("explorer.exe", templateFolder);
        }

        /// <summary>
        /// Opens the selected file through the shell with its associated application; a row whose
        /// file is missing gets a not-found warning instead.
        /// </summary>
        private void OpenTemplateFile()
        {
            if (SelectedItem == null)
            {
                MessageBox.Show(
                    Messages.MSG_SELECT_TEMPLATE,
                    Captions.Default.LBL0006,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            string filePath = Path.Combine(TemplateFolderPath, SelectedItem.FileName);
            if (File.Exists(filePath))
            {
                Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
            }
            else
            {
                MessageBox.Show(
                    string.Format(Messages.MSG_FILE_NOT_FOUND, SelectedItem.FileName),
                    Captions.Default.LBL0006,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Builds text for pasting into a command prompt. The /tr value is quoted, so its inner
        /// quotes are written as \" for schtasks. With project folder Foo at C:\P\Foo and file
        /// Daily.md: /tn "Foo-Daily" /tr "\"...\JalvaTo_CLI.exe\" \"C:\P\Foo\" --timeline_template
        /// \"Daily.md\"" /sc daily /st 12:00.
        /// </summary>
        private void CopySchtasks()
        {
            if (SelectedItem == null) return;

            string cliExePath = Path.Combine(AppContext.BaseDirectory, "JalvaTo_CLI.exe");
            string taskName = $"{_projectFolderName}-{Path.GetFileNameWithoutExtension(SelectedItem.FileName)}";
            // Double quotes inside the paths are escaped as well, so they can't end the quoted /tr
            // value early.
            string escapedProjectPath = _projectPath.Replace("\"", "\\\"");
            string escapedCliExePath = cliExePath.Replace("\"", "\\\"");
            string taskRunCommand = $"\\\"{escapedCliExePath}\\\" \\\"{escapedProjectPath}\\\" --timeline_template \\\"{SelectedItem.FileName}\\\"";
            // The task runs daily at 12:00 and gets the same name as the one RegisterTaskSchedule
            // builds, so pasting this command targets the same task.
            string schtasksCmd = $"schtasks /create /tn \"{taskName}\" /tr \"{taskRunCommand}\" /sc daily /st 12:00";

            Clipboard.SetText(schtasksCmd);
        }

        /// <summary>
        /// Registers the same daily task as CopySchtasks by running schtasks directly after a
        /// confirmation. Exit code 0 counts as success and offers to open the Task Scheduler
        /// console; any other code is shown in an error message.
        /// </summary>
        private void RegisterTaskSchedule()
        {
            if (SelectedItem == null)
            {
                MessageBox.Show(
                    Messages.MSG_SELECT_TEMPLATE,
                    Captions.Default.LBL0006,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show(
                Messages.MSG_CONFIRM_REGISTER_TASK,
                Captions.Default.LBL0002,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;
            
            using (CursorHelper.BeginWait())
            {
                string cliExePath = Path.Combine(AppContext.BaseDirectory, "JalvaTo_CLI.exe");
                string taskName = $"{_projectFolderName}-{Path.GetFileNameWithoutExtension(SelectedItem.FileName)}";
                // Inner quotes escaped as \" for schtasks, as in CopySchtasks (paths may hold spaces).
                string taskRunCommand = $"\\\"{cliExePath}\\\" \\\"{_projectPath}\\\" --timeline_template \\\"{SelectedItem.FileName}\\\"";
                
                // Started without the shell; the UI thread then blocks in WaitForExit until
                // schtasks ends, while the wait cursor is shown.
                var psi = new ProcessStartInfo("schtasks")
                {
                    Arguments = $"/create /tn \"{taskName}\" /tr \"{taskRunCommand}\" /sc daily /st 12:00",
                    UseShellExecute = false,
                };
                using var process = Process.Start(psi);
                // If no process was started, the method returns without any message.
                if (process == null) return;

                process.WaitForExit();
                
                if (process.ExitCode == 0)
                {
                    MessageBox.Show(
                        string.Format(Messages.MSG_REGISTERED_TASK, taskName),
                        Captions.Default.LBL0003,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    var openTaskScheduler = MessageBox.Show(
                        Messages.MSG_CONFIRM_OPEN_TASK_SCHEDULER,
                        Captions.Default.LBL0002,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    if (openTaskScheduler != MessageBoxResult.Yes)
                        return;

                    try
                    {
                        // Shell execution lets Windows open the .msc file with its registered
                        // console; a launch failure is shown as a warning instead of propagating.
                        Process.Start(new ProcessStartInfo("taskschd.msc") { UseShellExecute = true });
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(
                            string.Format(Messages.MSG_UNEXPECTED_ERROR, ex.Message),
                            Captions.Default.LBL0006,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
                else
                {
                    MessageBox.Show(
                        string.Format(Messages.MSG_REGISTER_TASK_ERROR, process.ExitCode),
                        Captions.Default.LBL0003,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        private void ShowHelp()
        {
            HelpService.Show(HelpFileNames.M07_TemplateList);
        }

        /// <summary>
        /// Renames the selected template. The file is moved on disk when it exists, and its
        /// metadata moves to the new name both in the JSONC file, which is saved at once, and in
        /// _templateData. A blank name or one equal to the old name ignoring case does nothing, so
        /// a case-only rename is not possible.
        /// </summary>
        private void RenameTemplateFile()
        {
            if (SelectedItem == null) return;

            string oldName = SelectedItem.FileName;
            var dialog = new D10_FileRenameDialog(oldName, null, null);
            dialog.Owner = Application.Current.MainWindow;
            if (dialog.ShowDialog() != true)
                return;

            string newName = dialog.FileName;
            if (string.IsNullOrWhiteSpace(newName) || newName.Equals(oldName, StringComparison.OrdinalIgnoreCase))
                return;

            string templateFolder = TemplateFolderPath;
            string oldPath = Path.Combine(templateFolder, oldName);
            string newPath = Path.Combine(templateFolder, newName);
            // Both existence checks are taken before anything changes, so the branches below see
            // the state from before the move.
            bool hasRenameableFile = File.Exists(oldPath);
            bool hasTargetFile = File.Exists(newPath);

            using (CursorHelper.BeginWait())
            {
                if (hasRenameableFile)
                {
                    // An existing file with the new name blocks the rename before anything has
                    // been changed.
                    if (hasTargetFile)
                    {
                        MessageBox.Show(
                            Messages.MSG_FILE_ALREADY_EXISTS,
                            Captions.Default.LBL0006,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }
                    File.Move(oldPath, newPath);
                }

                // Update kbn data
                var kbnDict = Json_TimelineTemplate.Load(_projectPath, GetCurrentTemplatePath());
                // The JSONC file is read fresh from disk, so this save writes only the rename and
                // leaves out other unsaved edits held in _templateData.
                if (kbnDict.TryGetValue(oldName, out var kbnData))
                {
                    // When the old file is absent but a file with the new name exists and already
                    // has metadata, that entry is kept. The move was skipped in this case too, so
                    // nothing has changed yet.
                    if (!hasRenameableFile && hasTargetFile && kbnDict.ContainsKey(newName))
                    {
                        MessageBox.Show(
                            Messages.MSG_FILE_ALREADY_EXISTS,
                            Captions.Default.LBL0006,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    kbnDict.Remove(oldName);
                    kbnDict.Remove(newName);
                    kbnDict[newName] = kbnData;
                    Json_TimelineTemplate.Save(_projectPath, kbnDict, GetCurrentTemplatePath());
                }
                
                // The in-memory copy follows the same move; otherwise a later save would write the
                // entry back under the old name as well.
                if (_templateData.TryGetValue(oldName, out var data))
                {
                    _templateData.Remove(oldName);
                    _templateData.Remove(newName);
                    _templateData[newName] = data;
                }

                // Re-position in collection
                var existingEntity = TemplateFiles.FirstOrDefault(x => x.FileName.Equals(newName, StringComparison.OrdinalIgnoreCase));
                // A row that already uses the new name, such as a metadata-only row or the target
                // file's row, is removed so only the renamed row remains.
                if (existingEntity != null)
                {
                    TemplateFiles.Remove(existingEntity);
                }
                // The selected row is kept rather than recreated: it is taken out, renamed and put
                // back at its name-ordered position, found with the same scan as in AddTemplate.
                var currentEntity = SelectedItem;
                int oldIndex = TemplateFiles.IndexOf(currentEntity);
                TemplateFiles.RemoveAt(oldIndex);
                currentEntity.FileName = newName;

                int insertIndex = 0;
                for (int i = 0; i < TemplateFiles.Count; i++)
                {
                    if (string.Compare(TemplateFiles[i].FileName, newName, StringComparison.OrdinalIgnoreCase) > 0)
                        break;
                    insertIndex = i + 1;
                }
                TemplateFiles.Insert(insertIndex, currentEntity);
            }
        }

        /// <summary>
        /// Deletes the selected template after confirmation: the file if present, its entry in the
        /// JSONC file (saved at once), its entry in _templateData and its row. The dirty flag is
        /// not touched.
        /// </summary>
        private void DeleteTemplateFile()
        {
            if (SelectedItem == null) return;

            string oldName = SelectedItem.FileName;
            var confirm = MessageBox.Show(
                string.Format(Messages.MSG_CONFIRM_DELETE, oldName),
                Captions.Default.LBL0002,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes)
                return;

            using (CursorHelper.BeginWait())
            {
                string templateFolder = TemplateFolderPath;
                string filePath = Path.Combine(templateFolder, oldName);
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                // Remove from kbn data
                var kbnDict = Json_TimelineTemplate.Load(_projectPath, GetCurrentTemplatePath());
                // As in RenameTemplateFile, the dictionary was reloaded from disk, so this save
                // writes only the removal.
                if (kbnDict.ContainsKey(oldName))
                {
                    kbnDict.Remove(oldName);
                    Json_TimelineTemplate.Save(_projectPath, kbnDict, GetCurrentTemplatePath());
                }
                if (_templateData.ContainsKey(oldName))
                {
                    _templateData.Remove(oldName);
                }

                // The row is looked up by exact, case-sensitive name.
                var item = TemplateFiles.FirstOrDefault(x => x.FileName == oldName);
                if (item != null)
                {
                    TemplateFiles.Remove(item);
                }
            }
        }

        /// <summary>
        /// Duplicates the selected row. It asks for a name starting from a unique copy name, copies
        /// the file or writes a heading-only file when the source is missing, and inserts a row
        /// with the same metadata right below the source. That metadata lives only in the row until
        /// the next save, hence SetDirty.
        /// </summary>
        private void CopyTemplateRow()
        {
            TimelineTemplateFileEntity? sourceItem = SelectedItem;
            if (sourceItem is null)
                return;

            CommitPendingEdits?.Invoke();

            string templateFolder = TemplateFolderPath;
            Directory.CreateDirectory(templateFolder);

            // A null result means the dialog was cancelled; any other name was checked against all
            // rows and files just before File.Copy runs.
            string? fileName = PromptForNewFileName(GetUniqueCopyFileName(sourceItem.FileName));
            if (fileName is null)
                return;

            string sourcePath = Path.Combine(templateFolder, sourceItem.FileName);
            string targetPath = Path.Combine(templateFolder, fileName);
            if (File.Exists(sourcePath))
            {
                File.Copy(sourcePath, targetPath);
            }
            else
            {
                File.WriteAllText(targetPath, "# " + fileName + "\n\n");
            }

            var newEntity = new TimelineTemplateFileEntity
            {
                FileName = fileName,
                Kbn = sourceItem.Kbn,
                Version = sourceItem.Version,
                Summary = sourceItem.Summary,
                Prompt = sourceItem.Prompt,
                WorkBreakdown = sourceItem.WorkBreakdown,
                SubAgent = sourceItem.SubAgent,
                Scheduler = sourceItem.Scheduler,
                TargetList = sourceItem.TargetList,
                Remarks = sourceItem.Remarks,
                IsMissingOrEmpty = false
            };

            // Inserted right after the source, not in name order as AddTemplate does.
            int sourceIndex = TemplateFiles.IndexOf(sourceItem);
            TemplateFiles.Insert(sourceIndex + 1, newEntity);
            SelectedItem = newEntity;
            SetDirty();
        }

        private void InsertTemplateRow()
        {
            // 新規アイテムを生成し、TemplateFiles上の選択行の直下に配置する。
            TimelineTemplateFileEntity? selectedItem = SelectedItem;
            if (selectedItem is null)
                return;

            CommitPendingEdits?.Invoke();

            string templateFolder = TemplateFolderPath;
            Directory.CreateDirectory(templateFolder);

            // The default name is the LBL0817 caption, made unique against rows and files.
            string? fileName = PromptForNewFileName(GetUniqueNewFileName());
            if (fileName is null)
                return;

            string filePath = Path.Combine(templateFolder, fileName);

            // 空のテンプレートファイルを実体化し、挿入した新規行を選択状態に置く。
            File.WriteAllText(filePath, "# " + fileName + "\n\n");

            var newEntity = new TimelineTemplateFileEntity
            {
                FileName = fileName,
                IsMissingOrEmpty = false
            };

            int selectedIndex = TemplateFiles.IndexOf(selectedItem);
            TemplateFiles.Insert(selectedIndex + 1, newEntity);
            SelectedItem = newEntity;
            SetDirty();
        }

        private void DeleteTemplateRow()
        {
            DeleteTemplateFile();
        }

        /// <summary>
        /// Builds the default name for a copy from the source name without extension, a fixed
        /// suffix and ".md", then makes it unique. Without a usable source name, the base of the
        /// LBL0817 caption is used instead.
        /// </summary>
        private string GetUniqueCopyFileName(string? sourceFileName)
        {
            string baseName = Path.GetFileNameWithoutExtension(sourceFileName);
            if (string.IsNullOrWhiteSpace(baseName))
            {
                baseName = Path.GetFileNameWithoutExtension(Captions.Default.LBL0817);
            }

            // ".md" is used here even when the source file has another extension.
            string candidate = baseName + "_コピー.md";
            return GetUniqueFileName(candidate);
        }

        private string GetUniqueNewFileName()
        {
            return GetUniqueFileName(Captions.Default.LBL0817);
        }

        /// <summary>
        /// Returns the candidate unchanged when neither a row nor a file uses it. Otherwise it
        /// tries base_1, base_2 and so on with the candidate's extension, or ".md" when it has
        /// none. With "x.md" and "x_1.md" taken, "x_2.md" is returned. Rows are compared ignoring
        /// case.
        /// </summary>
        private string GetUniqueFileName(string candidate)
        {
            string name = candidate;
            string baseName = Path.GetFileNameWithoutExtension(candidate);
            string extension = Path.GetExtension(candidate);
            if (string.IsNullOrEmpty(extension))
            {
                extension = ".md";
            }
            int index = 1;

            while (TemplateFiles.Any(item => item.FileName.Equals(name, StringComparison.OrdinalIgnoreCase)) ||
                   File.Exists(Path.Combine(TemplateFolderPath, name)))
            {
                name = $"{baseName}_{index}{extension}";
                index++;
            }

            return name;
        }

        /// <summary>
        /// Shows the rename dialog until the user enters a name that no row and no file in the
        /// folder uses, or cancels, which returns null. ".md" is appended when missing, and a
        /// rejected name becomes the next default so the user can edit it.
        /// </summary>
        private string? PromptForNewFileName(string initialName)
        {
            string fileName = initialName;
            while (true)
            {
                var dialog = new D10_FileRenameDialog(
                    fileName,
                    "D10:" + Captions.Default.LBL0709,
                    Captions.Default.LBL0709);
                dialog.Owner = Application.Current.MainWindow;
                if (dialog.ShowDialog() != true)
                    return null;
                // Input is trimmed; blank input reopens the dialog with the previous default.
                string inputFileName = dialog.FileName?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(inputFileName))
                    continue;

                if (!inputFileName.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
                {
                    inputFileName += ".md";
                }

                if (TemplateFiles.Any(x => x.FileName.Equals(inputFileName, StringComparison.OrdinalIgnoreCase)) ||
                    File.Exists(Path.Combine(TemplateFolderPath, inputFileName)))
                {
                    MessageBox.Show(
                        Messages.MSG_FILE_ALREADY_EXISTS,
                        Captions.Default.LBL0006,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    fileName = inputFileName;
                    continue;
                }

                fileName = inputFileName;
                break;
            }

            return fileName;
        }
        #endregion
    }
}
