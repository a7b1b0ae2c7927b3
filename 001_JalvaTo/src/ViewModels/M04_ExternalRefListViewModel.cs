/*
 * Backs a window that lists the projects referencing one common skill and updates them in bulk.
 * LoadData scans every registered folder's version details and skill info files. It keeps the
 * highest version of this skill per project code, finds the launching project's code by path, and
 * adds one row for each non-common entry of the skill whose reference code equals that code.
 * BatchImport imports the common skill into every row flagged HasUpdate, sharing
 * ConfirmOverwrite's yes-to-all flag for that run, then reloads the list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using JalvaTo.Constants;
using JalvaTo.Data;
using JalvaTo.Entities;
using JalvaTo.Models.Common;
using JalvaTo.Services.Common;
using JalvaTo.Tools;
using JalvaTo.Views;

namespace JalvaTo.ViewModels
{
    public class M04_ExternalRefListViewModel : NotifyPropertyChangedBase
    {
        public string WindowTitle => "M04:" + Captions.LBL0400;
        public Captions Captions => Captions.Default;

        public string ProjectFolderName { get; }
        public string ProjectFolderPath { get; }
        public string SkillVersion { get; }
        public string SkillName { get; }
        public string SkillDescription { get; }
        public ObservableCollection<ExternalRefProjectEntity> RefProjects { get; } = new ObservableCollection<ExternalRefProjectEntity>();

        public ImageSource RefreshIcon { get; }
        public ImageSource BatchImportIcon { get; }
        public ImageSource HelpIcon { get; }

        public ICommand RefreshCommand { get; }
        public ICommand BatchImportCommand { get; }
        public ICommand ShowHelpCommand { get; }

        private readonly CommonSkillService _commonSkillService = new CommonSkillService();
        private ExternalRefProjectEntity? _selectedItem;
        public ExternalRefProjectEntity? SelectedItem
        {
            get => _selectedItem;
            set { if (!ReferenceEquals(_selectedItem, value)) { _selectedItem = value; OnPropertyChanged(nameof(SelectedItem)); } }
        }

        public System.Action? ClearSortDirections { get; set; }

        public M04_ExternalRefListViewModel(string projectPath, string projectName, string skillName, string version, string description)
        {
            ProjectFolderName = projectName;
            ProjectFolderPath = projectPath;
            SkillVersion = version;
            SkillName = skillName;
            SkillDescription = description;
            RefreshIcon = ImageLoader.LoadIcon("icons8-refresh-30.png");
            BatchImportIcon = ImageLoader.LoadIcon("play-64.png");
            HelpIcon = ImageLoader.LoadIcon("icons8-help-40.png");
            RefreshCommand = new RelayCommand(RefreshData);
            BatchImportCommand = new RelayCommand(BatchImport);
            ShowHelpCommand = new RelayCommand(ShowHelp);
            // The rows are filled immediately on construction.
            LoadData();
        }

        private void ShowHelp() => HelpService.Show(HelpFileNames.M04_ExternalRef);

        public void RefreshData() => LoadData();

        private void BatchImport()
        {
            using var _ = CursorHelper.BeginWait();
            // Only rows whose HasUpdate is true are imported.
            var targets = RefProjects.Where(p => p.HasUpdate).ToList();
            if (targets.Count == 0)
            {
                // Even with no targets, the usual imported-count message appears, showing 0.
                MessageBox.Show(string.Format(Messages.MSG_SKILL_IMPORTED, 0), Captions.LBL0003, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            int imported = 0;
            // The first loaded skill whose name matches case-insensitively is used; if none
            // matches, the method returns without any message.
            var commonSkill = _commonSkillService.LoadAll().FirstOrDefault(s => string.Equals(s.SkillName, SkillName, System.StringComparison.OrdinalIgnoreCase));
            if (commonSkill == null) return;

            _overwriteAllYes = false;
            foreach (var refProject in targets)
            {
                // ProjectPath may hold a bare project code when that project had no registered
                // folder during LoadData.
                if (_commonSkillService.ImportSkillToProject(refProject.ProjectPath, commonSkill, ConfirmOverwrite))
                    imported++;
            }
            MessageBox.Show(string.Format(Messages.MSG_SKILL_IMPORTED, imported), Captions.LBL0003, MessageBoxButton.OK, MessageBoxImage.Information);
            LoadData();
        }

        /// <summary>
        /// Cleared at the start of each BatchImport and set by a "Yes to all" answer.
        /// </summary>
        private bool _overwriteAllYes;
        private bool ConfirmOverwrite(string skillName, string targetProjectPath)
        {
            if (_overwriteAllYes) return true;
            var choice = D18_OverwriteConfirmDialog.Ask(string.Format(Messages.MSG_SKILL_OVERWRITE, skillName, targetProjectPath));
            if (choice == OverwriteChoice.YesToAll) { _overwriteAllYes = true; return true; }
            return choice == OverwriteChoice.Yes;
        }

        private void LoadData()
        {
            using var _ = CursorHelper.BeginWait();

            // 全プロジェクトフォルダの一覧
            var ds = new DataService();
            var folders = ds.Load();

            // プロジェクトコードごとの、このスキルの最新バージョン（バージョン情報.json）
            var latestVersions = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            // The files are read lazily as the loop below enumerates them.
            var allVersionDetails = folders.SelectMany(f => Json_VersionDetail.Load(f.ResolvedPath));
            foreach (var vd in allVersionDetails)
            {
                if (!string.Equals(vd.SkillName, SkillName, System.StringComparison.OrdinalIgnoreCase)) continue;
                // The first entry for a code is stored as is, and later ones replace it only if
                // newer. For example, entries 1.0 and then 1.3 for one code leave 1.3.
                if (!latestVersions.TryGetValue(vd.ProjectCode, out var current) || VersionHelper.IsNewerThan(vd.Version, current))
                    latestVersions[vd.ProjectCode] = vd.Version;
            }

            // 参照元名の解決用に、プロジェクトコード→フォルダ情報のマップ
            var folderByCode = folders.Where(f => !string.IsNullOrEmpty(f.ProjectCode))
                                      .GroupBy(f => f.ProjectCode, System.StringComparer.OrdinalIgnoreCase)
                                      .ToDictionary(g => g.Key, g => g.Last(), System.StringComparer.OrdinalIgnoreCase);

            // 起動元（ProjectFolderPath）のプロジェクトコード
            var targetProjectCode = folders.FirstOrDefault(f => string.Equals(Path.GetFullPath(f.ResolvedPath), Path.GetFullPath(ProjectFolderPath), System.StringComparison.OrdinalIgnoreCase))?.ProjectCode ?? string.Empty;

            // この共有スキルを参照しているプロジェクトの非共有スキルを列挙
            var allExtInfo = folders.SelectMany(f => Json_SkillExtInfo.Load(f.ResolvedPath));
            var localExtInfo = allExtInfo.Where(m => !m.IsCommon
                && string.Equals(m.SkillName, SkillName, System.StringComparison.OrdinalIgnoreCase)
                && string.Equals(m.ReferenceProjectCode, targetProjectCode, System.StringComparison.OrdinalIgnoreCase))
                .ToList();

            // The selection is restored by ProjectPath because the rows are rebuilt as new
            // instances.
            var savedKey = SelectedItem?.ProjectPath;

            RefProjects.SafeClear();
            for (int i = 0; i < localExtInfo.Count; i++)
            {
                var ext = localExtInfo[i];
                folderByCode.TryGetValue(ext.ProjectCode, out var folder);
                // The imported version is the highest version recorded for the referencing
                // project's code, or empty if it has none.
                var importedVersion = latestVersions.TryGetValue(ext.ProjectCode, out var ver) ? ver : string.Empty;
                // LatestVersion is the version given to the constructor, the same for every row,
                // while the name and path fall back to the code when the folder is unregistered.
                RefProjects.Add(new ExternalRefProjectEntity
                {
                    RowNo = i + 1,
                    ProjectName = folder?.Name ?? ext.ProjectCode,
                    ProjectPath = folder?.ResolvedPath ?? ext.ProjectCode,
                    ImportedVersion = importedVersion,
                    LatestVersion = SkillVersion,
                    SkillRemarks = ext.Remarks
                });
            }

            ResetDefaultSort();
            if (savedKey != null)
            {
                // SelectedItem becomes null when no rebuilt row has the saved path.
                SelectedItem = RefProjects.FirstOrDefault(f => f.ProjectPath == savedKey);
            }
        }

        private void ResetDefaultSort()
        {
            CollectionViewSortHelper.ResetViewSort(RefProjects);
            ClearSortDirections?.Invoke();
        }
    }
}
