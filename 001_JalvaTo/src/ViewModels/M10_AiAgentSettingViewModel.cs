using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using JalvaTo.Data;
using JalvaTo.Entities;
using JalvaTo.Services.Common;
using JalvaTo.Tools;

namespace JalvaTo.ViewModels
{
    /// <summary>
    /// View model of the AI agent settings screen. The rows are the agents of AiAgents.jsonc merged
    /// with AiAgents.default.jsonc, and a dirty flag guards refreshes and closing until they are
    /// saved back through Json_AiAgents.
    /// </summary>
    public class M10_AiAgentSettingViewModel : NotifyPropertyChangedBase
    {
        private AgentSettingEntity? _selectedItem;

        public ObservableCollection<AgentSettingEntity> AiAgents { get; private set; } = new ObservableCollection<AgentSettingEntity>();

        public M10_AiAgentSettingViewModel()
        {
            AddIcon = ImageLoader.LoadIcon("icons8-add-32.png");
            SaveIcon = ImageLoader.LoadIcon("icons8-save-30.png");
            RefreshIcon = ImageLoader.LoadIcon("icons8-refresh-30.png");

            AddAgentCommand = new RelayCommand(AddAgent);
            SaveCommand = new RelayCommand(SaveWithConfirm);
            CopyAgentRowCommand = new RelayCommand(CopyAgentRow, () => SelectedItem != null);
            InsertAgentRowCommand = new RelayCommand(InsertAgentRow, () => SelectedItem != null);
            DeleteAgentRowCommand = new RelayCommand(DeleteAgentRow, () => SelectedItem != null);

            // The window sets no Loaded handler, so the rows are read here.
            LoadData();
        }

        public Captions Captions => Captions.Default;
        public string WindowTitle => $"M10:{Captions.LBL1000}";

        /// <summary>更新ボタンアイコン（Listデータ更新）</summary>
        public ImageSource RefreshIcon { get; }
        /// <summary>追加ボタンアイコン</summary>
        public ImageSource AddIcon { get; }
        /// <summary>保存ボタンアイコン</summary>
        public ImageSource SaveIcon { get; }

        /// <summary>選択エージェント行</summary>
        public AgentSettingEntity? SelectedItem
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

        // Commands
        public ICommand AddAgentCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand CopyAgentRowCommand { get; }
        public ICommand InsertAgentRowCommand { get; }
        public ICommand DeleteAgentRowCommand { get; }

        /// <summary>
        /// ヘッダの▲▼表示をクリアします。ResetDefaultSort内から呼ばれます。
        /// </summary>
        public Action? ClearSortDirections { get; set; }

        /// <summary>
        /// M10のDataGridで編集中のセルをCommit(未Commitのままだと保持されている値)を強制的に行います。
        /// </summary>
        public Action? CommitPendingEdits { get; set; }

        /// <summary>
        /// AiAgents.jsonc（AiAgents.default.jsonc とマージ済）からエージェント設定を読込みます。
        /// </summary>
        private void LoadData()
        {
            using var cursorWait = CursorHelper.BeginWait();

            var agents = Json_AiAgents.Load();
            // Same fallback as M01 and D11, so the screen lists the agents the rest of the program
            // offers when neither file holds any.
            if (agents.Count == 0)
            {
                agents = AgentLauncherFactory.GetDefaultAgents();
            }

            var collection = new ObservableCollection<AgentSettingEntity>();
            for (int i = 0; i < agents.Count; i++)
            {
                // Numbered before subscribing, so loading does not mark the list dirty.
                agents[i].RowNo = i + 1;
                SubscribeToAgentEntity(agents[i]);
                collection.Add(agents[i]);
            }

            AiAgents = collection;
            OnPropertyChanged(nameof(AiAgents));
            ClearDirty();

            // A new collection gets a new default view, so the sort reset is applied after every
            // load.
            ResetDefaultSort();
        }

        /// <summary>
        /// ソートをデフォルト状態（ソートなし）にリセットします。
        /// </summary>
        private void ResetDefaultSort()
        {
            CommitPendingEdits?.Invoke();
            CollectionViewSortHelper.ResetViewSort(AiAgents);
            ClearSortDirections?.Invoke();
        }

        public void RefreshData()
        {
            // Commits an open cell edit first so the IsDirty check sees it.
            CommitPendingEdits?.Invoke();
            if (IsDirty)
            {
                var result = MessageBox.Show(Messages.MSG_CONFIRM_SAVE_BEFORE_CLOSE, Captions.Default.LBL0002, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes) { SaveInternal(); }
                else if (result == MessageBoxResult.Cancel) { return; }
                else { ClearDirty(); }
            }

            // LoadData creates new entity objects, so the selection is restored by Command. With
            // duplicate commands the first match wins.
            var savedCommand = SelectedItem?.Command;

            LoadData();

            if (savedCommand != null)
            {
                SelectedItem = AiAgents.FirstOrDefault(a => a.Command == savedCommand);
            }
        }

        private void AddAgent()
        {
            AddRow(new AgentSettingEntity());
        }

        /// <summary>
        /// Puts the new row right after the selection, or at the end when nothing is selected, and
        /// selects it.
        /// </summary>
        private void AddRow(AgentSettingEntity newItem)
        {
            SubscribeToAgentEntity(newItem);
            AiAgents.Insert(SelectedItem == null ? AiAgents.Count : AiAgents.IndexOf(SelectedItem) + 1, newItem);
            SelectedItem = newItem;
            SetDirty();
        }

        private void CopyAgentRow()
        {
            var item = SelectedItem;
            if (item == null) { return; }
            CommitPendingEdits?.Invoke();

            var newItem = new AgentSettingEntity
            {
                Command = item.Command,
                DisplayName = item.DisplayName,
                IsEnabled = item.IsEnabled,
                CommandOptions = item.CommandOptions,
                SupportsWorkFolder = item.SupportsWorkFolder,
                ProjectFolderArg = item.ProjectFolderArg,
                PromptArg = item.PromptArg,
                NonInteractivePromptArg = item.NonInteractivePromptArg,
                ModelSwitchArg = item.ModelSwitchArg,
                SessionRestoreArg = item.SessionRestoreArg,
                // Each Impl is set before its argument, because setting an Impl other than "C"
                // clears the argument.
                SessionExportImpl = item.SessionExportImpl,
                SessionExportArg = item.SessionExportArg,
                SessionDeleteImpl = item.SessionDeleteImpl,
                SessionDeleteArg = item.SessionDeleteArg,
                Remarks = item.Remarks,
            };
            // RowNo 0 marks a row that has not been saved yet. Numbers are reassigned on save.
            AddRow(newItem);
        }

        private void InsertAgentRow()
        {
            if (SelectedItem == null) { return; }
            CommitPendingEdits?.Invoke();

            AddRow(new AgentSettingEntity());
        }

        private void DeleteAgentRow()
        {
            var item = SelectedItem;
            if (item == null) { return; }

            AiAgents.Remove(item);
            // After a delete, the selection moves to the last row, not to a neighbour.
            SelectedItem = AiAgents.Count > 0 ? AiAgents[^1] : null;
            SetDirty();
        }

        private void SaveWithConfirm()
        {
            var result = MessageBox.Show(Messages.MSG_CONFIRM_SAVE, Captions.Default.LBL0002, MessageBoxButton.YesNo, MessageBoxImage.Question);

            // Any answer but Yes leaves the data unsaved and still dirty.
            if (result != MessageBoxResult.Yes) { return; }

            SaveInternal();

            MessageBox.Show(Messages.MSG_SAVED_DATA, Captions.Default.LBL0003, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        internal void SaveInternal()
        {
            // Commits an open cell edit so its value is included in the save.
            CommitPendingEdits?.Invoke();
            using var cursorWait = CursorHelper.BeginWait();
            // The file keeps the collection order, which is the agents' display order elsewhere; a
            // column sort in the grid changes only the view. RowNo is renumbered from 1, so rows
            // added with RowNo 0 get their number here.
            var agents = AiAgents.ToList();
            for (int i = 0; i < agents.Count; i++)
            {
                agents[i].RowNo = i + 1;
            }
            // A list equal to AiAgents.default.jsonc removes AiAgents.jsonc instead of writing it.
            Json_AiAgents.Save(agents);
            ClearDirty();
        }

        private void SubscribeToAgentEntity(AgentSettingEntity entity)
        {
            entity.PropertyChanged += (_, e) =>
            {
                // RowNo変更は保存時の再採番で発生するため、ダーティフラグを立てない
                if (e.PropertyName != nameof(AgentSettingEntity.RowNo))
                {
                    SetDirty();
                }
            };
        }
    }
}
