using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using JalvaTo.Constants;
using JalvaTo.Data;
using JalvaTo.Entities;
using JalvaTo.Services.Common;
using JalvaTo.Tools;

namespace JalvaTo.ViewModels
{
    /// <summary>
    /// View model of the M09 frequent prompt list. The rows are the project's templates whose
    /// Prompt flag is set in any timeline\Template\Template*.jsonc data file. The list is
    /// read-only: nothing is edited or saved here.
    /// </summary>
    public class M09_FrequentPromptListViewModel : NotifyPropertyChangedBase
    {
        private readonly string _projectPath;
        private readonly string _projectFolderName;
        private TimelineTemplateFileEntity? _selectedItem;

        public ObservableCollection<TimelineTemplateFileEntity> FrequentPrompts { get; } = new();

        public M09_FrequentPromptListViewModel(string projectPath, string projectFolderName)
        {
            _projectPath = projectPath;
            _projectFolderName = projectFolderName;
            RefreshIcon = ImageLoader.LoadIcon("icons8-refresh-30.png");
            HelpIcon = ImageLoader.LoadIcon("icons8-help-40.png");
            RefreshCommand = new RelayCommand(RefreshData);
            ShowHelpCommand = new RelayCommand(ShowHelp);
            LoadFrequentPrompts();
        }

        #region プロパティ（ビュー用）
        public Captions Captions => Captions.Default;
        public string WindowTitle => $"M09:{Captions.LBL0900}[{_projectFolderName}]";
        /// <summary>
        /// Empty when there is no folder name, otherwise "name (path)".
        /// </summary>
        public string ProjectFolderDisplay => string.IsNullOrEmpty(_projectFolderName)
            ? ""
            : _projectFolderName + " (" + _projectPath + ")";

        public ImageSource RefreshIcon { get; }
        public ImageSource HelpIcon { get; }

        public Action? ClearSortDirections { get; set; }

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
        #endregion

        #region コマンド
        public ICommand RefreshCommand { get; }
        public ICommand ShowHelpCommand { get; }
        #endregion

        #region コマンド処理

        /// <summary>
        /// The selection is restored by file name because LoadFrequentPrompts creates new row
        /// objects.
        /// </summary>
        private void RefreshData()
        {
            string? savedFileName = SelectedItem?.FileName;
            LoadFrequentPrompts();
            if (savedFileName != null)
            {
                SelectedItem = FrequentPrompts.FirstOrDefault(f => f.FileName == savedFileName);
            }
        }

        /// <summary>
        /// Reads all Template*.jsonc data files merged, a later file overriding an earlier one for
        /// the same template, and lists the entries flagged Prompt by file name, ignoring case.
        /// </summary>
        private void LoadFrequentPrompts()
        {
            using (CursorHelper.BeginWait())
            {
                FrequentPrompts.SafeClear();
                // Without a project there is nothing to read; an empty path would resolve the
                // template folder against the current directory.
                if (string.IsNullOrEmpty(_projectPath))
                {
                    return;
                }

                int rowNo = 1;
                foreach (var kvp in Json_TimelineTemplate.LoadMerged(_projectPath)
                    .Where(x => x.Value.Prompt)
                    .OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
                {
                    FrequentPrompts.Add(new TimelineTemplateFileEntity
                    {
                        RowNo = rowNo++,
                        FileName = kvp.Key,
                        Kbn = kvp.Value.Kbn ?? "",
                        Summary = kvp.Value.Summary ?? "",
                        Prompt = kvp.Value.Prompt,
                        Remarks = kvp.Value.Remarks ?? ""
                    });
                }

                // The rows show in the order added above rather than under a previous column sort.
                CollectionViewSortHelper.ResetViewSort(FrequentPrompts);
                ClearSortDirections?.Invoke();
            }
        }

        private void ShowHelp()
        {
            HelpService.Show(HelpFileNames.M09_FrequentPrmt);
        }
        #endregion
    }
}
