/*
 * Backs a window that lists the skills flagged as common and imports the ticked ones into
 * projects. The constructor resolves the target project's code from the registered folder list.
 * LoadData then builds one row per common skill, filling in the display name, the imported version
 * and the latest version, and setting whether the row may be ticked. ImportSkill either imports
 * into the single target project or, when no target path was given, pushes each ticked skill to
 * the projects whose local copy references it and is older. Both import paths share
 * ConfirmOverwrite and its yes-to-all flag, reset at the start of each run, and both reload the
 * list afterwards.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using JalvaTo.Constants;
using JalvaTo.Entities;
using JalvaTo.Models.Common;
using JalvaTo.Data;
using JalvaTo.Services.Common;
using JalvaTo.Tools;
using JalvaTo.Views;

namespace JalvaTo.ViewModels
{
    public class M03_CommonSkillViewModel : NotifyPropertyChangedBase
    {
        public ImageSource RefreshIcon { get; }
        public ImageSource ImportIcon { get; }
        public ImageSource VersionIcon { get; }
        public ImageSource HelpIcon { get; }

        public string WindowTitle => "M03:" + Captions.LBL0300;

        public string ProjectFolderName { get; }
        /// <summary>
        /// Falls back to the LBL0318 caption when either the folder name or the target path is
        /// empty; otherwise the text reads "name (path)".
        /// </summary>
        public string ProjectFolderDisplay => string.IsNullOrEmpty(ProjectFolderName) || string.IsNullOrEmpty(_targetProjectPath) ? Captions.LBL0318 : ProjectFolderName + " (" + _targetProjectPath + ")";
        public Captions Captions => Captions.Default;

        private readonly CommonSkillService _service = new CommonSkillService();
        public ObservableCollection<SkillExtInfoEntity> SkillItems { get; } = new ObservableCollection<SkillExtInfoEntity>();
        private readonly string _targetProjectPath;
        /// <summary>
        /// Set only by the constructor. It stays null when there is no target path or no registered
        /// folder matches it, and LoadData then skips the imported-version lookup.
        /// </summary>
        private string _targetProjectCode;

        /// <summary>
        /// Holds a "Yes to all" answer for the rest of one import run so later overwrites are not
        /// asked about again; each import method clears it before looping.
        /// </summary>
        private bool _overwriteAllYes;
        private SkillExtInfoEntity _selectedItem;
        public SkillExtInfoEntity SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (!ReferenceEquals(_selectedItem, value))
                {
                    _selectedItem = value;
                    OnPropertyChanged(nameof(SelectedItem));
                }
            }
        }
        public bool HasSelectedItem => SelectedItem != null;

        /// <summary>
        /// Callback the view may assign; ResetDefaultSort invokes it after resetting the collection
        /// view's sort.
        /// </summary>
        public System.Action? ClearSortDirections { get; set; }

        /// <summary>
        /// An empty target path also switches ImportSkill to bulk mode and disables the own-skill
        /// locking in LoadData.
        /// </summary>
        public bool IsSelectionEnabled => !string.IsNullOrEmpty(_targetProjectPath);

        public ICommand RefreshCommand { get; }
        public ICommand ImportSkillCommand { get; }
        public ICommand ShowVersionDetailCommand { get; }
        public ICommand ShowHelpCommand { get; }

        public M03_CommonSkillViewModel(string targetProjectPath, string projectFolderName)
        {
            _targetProjectPath = targetProjectPath;
            ProjectFolderName = projectFolderName;
            RefreshIcon = ImageLoader.LoadIcon("icons8-refresh-30.png");
            ImportIcon = ImageLoader.LoadIcon("play-64.png");
            VersionIcon = ImageLoader.LoadIcon("version.png");
            HelpIcon = ImageLoader.LoadIcon("icons8-help-40.png");
            RefreshCommand = new RelayCommand(RefreshData);
            ImportSkillCommand = new RelayCommand(ImportSkill);
            ShowVersionDetailCommand = new RelayCommand(ShowVersionDetail);
            ShowHelpCommand = new RelayCommand(ShowHelp);
            if (!string.IsNullOrEmpty(_targetProjectPath))
            {
                var ds = new DataService();
                // A folder matches on either its resolved path or its raw Path,
                // case-insensitively, and the first match supplies the code.
                _targetProjectCode = ds.Load().FirstOrDefault(f => string.Equals(f.ResolvedPath, _targetProjectPath, System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(f.Path, _targetProjectPath, System.StringComparison.OrdinalIgnoreCase))?.ProjectCode;
            }
            LoadData();
        }

        private void LoadData()
        {
            // The using declaration keeps the wait cursor until LoadData returns.
            using var _ = CursorHelper.BeginWait();

            // Handlers are detached before the list is cleared so the old entities stop triggering
            // command requeries.
            foreach (var old in SkillItems) old.PropertyChanged -= OnSkillItemPropertyChanged;

            // 選択中の行を保存
            var savedSkillName = SelectedItem?.SkillName;
            // The selection is saved by name and project code, not by reference, because the
            // SelectedItem setter compares references and the rebuilt rows are different
            // instances.
            var savedProjectCode = SelectedItem?.ProjectCode;

            // 共有スキルの一覧。
            var items = _service.LoadAll().Where(i => i.IsCommon).ToList();

            // プロジェクトコード → 表示名 / フォルダパス。
            var ds = new DataService();
            var folders = ds.Load();
            // Both maps are case-insensitive, and a later folder with the same code overwrites an
            // earlier one, so the last registration wins.
            var projectNameByCode = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            var projectPathByCode = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var f in folders)
            {
                if (string.IsNullOrEmpty(f.ProjectCode)) continue;
                projectNameByCode[f.ProjectCode] = f.Name;
                projectPathByCode[f.ProjectCode] = f.ResolvedPath;
            }

            // Without a resolved project code the lookup is empty, so no row gets an
            // ImportedVersion.
            var importedVersionByName = !string.IsNullOrEmpty(_targetProjectCode)
                ? CommonSkillService.BuildMaxVersionLookup(_targetProjectPath, _targetProjectCode)
                : new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

            for (var i = 0; i < items.Count; i++)
            {
                // RowNo is 1-based and follows the service's order before any view sorting.
                items[i].RowNo = i + 1;
                // A code with no registered folder shows the raw code as the identifier.
                items[i].ProjectFolderIdentifier = projectNameByCode.TryGetValue(items[i].ProjectCode, out var fname) ? fname : items[i].ProjectCode;

                // 導入済バージョン：プロジェクト配下の非共有スキル情報ファイルからスキル名で検索
                if (importedVersionByName.TryGetValue(items[i].SkillName, out var importedVer))
                {
                    items[i].ImportedVersion = importedVer;
                }

                // 最新バージョン：共有スキルのフォルダコードキーに紐づくプロジェクトの「バージョン情報.json」から取得
                if (!string.IsNullOrEmpty(items[i].ProjectCode) && projectPathByCode.TryGetValue(items[i].ProjectCode, out var refPath))
                {
                    // Version is replaced only when the skill's code maps to a registered folder;
                    // otherwise the value loaded by the service stays.
                    items[i].Version = CommonSkillService.GetLatestVersion(refPath, items[i].ProjectCode, items[i].SkillName);
                }

                // 起動フォルダのプロジェクト自身が持つ共有スキルは選択不可にする
                var isOwnSkill = IsSelectionEnabled
                    && projectPathByCode.TryGetValue(items[i].ProjectCode, out var ownPath)
                    && string.Equals(Path.GetFullPath(ownPath), Path.GetFullPath(_targetProjectPath), System.StringComparison.OrdinalIgnoreCase);
                // Both paths pass through Path.GetFullPath before the case-insensitive compare. A
                // match means the skill belongs to the target project itself, so the row is locked
                // and unticked to keep it from being imported into its own project.
                items[i].IsSelectable = !isOwnSkill;
                if (isOwnSkill) items[i].IsSelected = false;
            }

            SkillItems.SafeClear();
            foreach (var item in items)
            {
                item.PropertyChanged += OnSkillItemPropertyChanged;
                SkillItems.Add(item);
            }
            // Raised explicitly even though the collection instance never changes.
            OnPropertyChanged(nameof(SkillItems));
            // Re-evaluates the commands' CanExecute after the rows were replaced.
            CommandManager.InvalidateRequerySuggested();
            ResetDefaultSort();

            // 保存しておいた選択を復元
            if (savedSkillName != null)
            {
                // If the saved row no longer exists, SelectedItem becomes null.
                SelectedItem = items.FirstOrDefault(i => i.SkillName == savedSkillName && i.ProjectCode == savedProjectCode);
            }
        }

        private void ResetDefaultSort()
        {
            CollectionViewSortHelper.ResetViewSort(SkillItems);
            ClearSortDirections?.Invoke();
        }

        private void OnSkillItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only ticking or unticking a row requeries commands; other property changes are
            // ignored.
            if (e.PropertyName == nameof(SkillExtInfoEntity.IsSelected))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public void RefreshData() => LoadData();

        private void ImportSkill()
        {
            using var _ = CursorHelper.BeginWait();
            // Import works on the ticked rows (IsSelected), not on the highlighted SelectedItem.
            var selected = SkillItems.Where(s => s.IsSelected).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show(Messages.MSG_SELECT_SKILL, Captions.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // プロジェクト未指定時は、古いバージョンを参照しているプロジェクトへ一括適用する
            if (string.IsNullOrEmpty(_targetProjectPath))
            {
                ImportSelectedToOutdatedProjects(selected);
                return;
            }

            int imported = 0;
            _overwriteAllYes = false;
            foreach (var skill in selected)
            {
                // ConfirmOverwrite is handed to the service as the overwrite callback, and only
                // calls that return true are counted.
                if (_service.ImportSkillToProject(_targetProjectPath, skill, ConfirmOverwrite))
                    imported++;
            }
            MessageBox.Show(string.Format(Messages.MSG_SKILL_IMPORTED, imported), Captions.LBL0003, MessageBoxButton.OK, MessageBoxImage.Information);
            // Reloading refreshes the imported versions shown for the new state.
            LoadData();
        }

        private void ImportSelectedToOutdatedProjects(List<SkillExtInfoEntity> targets)
        {
            // Any answer other than Yes cancels the whole bulk import.
            if (MessageBox.Show(Messages.MSG_CONFIRM_BULK_IMPORT, Captions.LBL0002, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            int imported = 0;
            _overwriteAllYes = false;

            var ds = new DataService();
            var folders = ds.Load();
            var pathByCode = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var f in folders)
            {
                if (!string.IsNullOrEmpty(f.ProjectCode)) pathByCode[f.ProjectCode] = f.ResolvedPath;
            }

            foreach (var skill in targets)
            {
                // A skill without a latest version has nothing to compare against, so it is
                // skipped.
                if (string.IsNullOrEmpty(skill.Version)) continue;

                // この共有スキルを参照しているプロジェクトを特定する
                // （スキル名と参照元プロジェクトコード(ReferenceProjectCode)が一致する非共有スキルのプロジェクトコード）
                var referenceProjectCodes = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                // Every registered folder's skill info file is read again for each ticked skill.
                foreach (var folder in folders)
                {
                    var local = Json_SkillExtInfo.Load(folder.ResolvedPath);
                    foreach (var e in local)
                    {
                        if (e.IsCommon) continue;
                        if (!string.Equals(e.SkillName, skill.SkillName, System.StringComparison.OrdinalIgnoreCase)) continue;
                        if (!string.Equals(e.ReferenceProjectCode, skill.ProjectCode, System.StringComparison.OrdinalIgnoreCase)) continue;
                        if (string.IsNullOrEmpty(e.ProjectCode)) continue;
                        // The HashSet removes duplicate codes, so each referencing project is
                        // considered at most once per skill.
                        referenceProjectCodes.Add(e.ProjectCode);
                    }
                }

                foreach (var projectCode in referenceProjectCodes)
                {
                    // Referencing codes that have no registered folder are skipped.
                    if (!pathByCode.TryGetValue(projectCode, out var projectPath)) continue;

                    // その参照先プロジェクトに取込済みの「同名スキルの最新バージョン」（新規導入時は空＝未導入）
                    var importedByName = CommonSkillService.BuildMaxVersionLookup(projectPath, projectCode);
                    importedByName.TryGetValue(skill.SkillName, out var importedVersion);

                    // 参照先プロジェクトの導入済バージョンより高い場合のみ（新規導入・バージョンアップ）導入
                    if (!VersionHelper.IsNewerThan(skill.Version, importedVersion)) continue;

                    if (_service.ImportSkillToProject(projectPath, skill, ConfirmOverwrite))
                        imported++;
                }
            }
            MessageBox.Show(string.Format(Messages.MSG_SKILL_IMPORTED, imported), Captions.LBL0003, MessageBoxButton.OK, MessageBoxImage.Information);
            LoadData();
        }

        /// <summary>
        /// Returns true for Yes or YesToAll. YesToAll also sets the flag so the rest of the run
        /// answers yes without a dialog. Any other choice returns false and that import is
        /// declined.
        /// </summary>
        private bool ConfirmOverwrite(string skillName, string targetProjectPath)
        {
            if (_overwriteAllYes) return true;
            var choice = D18_OverwriteConfirmDialog.Ask(string.Format(Messages.MSG_SKILL_OVERWRITE, skillName, targetProjectPath));
            if (choice == OverwriteChoice.YesToAll) { _overwriteAllYes = true; return true; }
            return choice == OverwriteChoice.Yes;
        }

        /// <summary>
        /// HasSelectedItem is computed, so the view must call this when the selection changes for
        /// bindings and commands to update.
        /// </summary>
        public void OnSelectedItemChanged()
        {
            OnPropertyChanged(nameof(HasSelectedItem));
            CommandManager.InvalidateRequerySuggested();
        }

        private void ShowHelp() => HelpService.Show(HelpFileNames.M03_CommonSkill);

        private M06_VersionDetailViewModel? _versionDetailVm;
        private M06_VersionDetailWindow? _versionDetailWindow;

        private void ShowVersionDetail()
        {
            if (SelectedItem == null)
            {
                MessageBox.Show(Messages.MSG_SELECT_SKILL_FOR_VERSION, Captions.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // 共有スキルの情報は SelectedItem.ProjectCode（フォルダコード）のプロジェクト配下に格納されているため、
            // フォルダパスと名前はそのプロジェクトの値を使用する
            string refProjectFolderPath = _targetProjectPath;
            string refProjectFolderName = ProjectFolderName;
            if (!string.IsNullOrEmpty(SelectedItem.ProjectCode))
            {
                var ds = new DataService();
                var matchedFolder = ds.Load().FirstOrDefault(f => string.Equals(f.ProjectCode, SelectedItem.ProjectCode, System.StringComparison.OrdinalIgnoreCase));
                if (matchedFolder != null)
                {
                    refProjectFolderPath = matchedFolder.Path;
                    refProjectFolderName = matchedFolder.Name;
                }
            }

            // A window that is missing or no longer visible is replaced by a new one; a visible
            // window is only brought to front.
            if (_versionDetailWindow == null || !_versionDetailWindow.IsVisible)
            {
                // An existing view model is reused, so its skill data comes from the time it was
                // created.
                if (_versionDetailVm == null)
                {
                    _versionDetailVm = new M06_VersionDetailViewModel(
                        refProjectFolderPath ?? "",
                        refProjectFolderName ?? "",
                        SelectedItem.SkillName,
                        SelectedItem.Version,
                        SelectedItem.Description
                    );
                }
                _versionDetailWindow = new M06_VersionDetailWindow(_versionDetailVm);
                // Clearing both fields on close lets the next call open a fresh window for the
                // skill selected then.
                _versionDetailWindow.Closed += (_, _) =>
                {
                    _versionDetailVm = null;
                    _versionDetailWindow = null;
                };
                _versionDetailWindow.Show();
            }
            else
            {
                // Activating does not switch the open window to the currently selected skill.
                _versionDetailWindow.Activate();
            }
        }
    }
}
