using JalvaTo.Constants;
using JalvaTo.Entities;
using JalvaTo.Models;
using JalvaTo.Services;
using JalvaTo.Services.Common;
using JalvaTo.Tools;
using JalvaTo.Views;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace JalvaTo.ViewModels;

/// <summary>
/// Harness管理画面のViewModel
/// </summary>
public class M05_HarnessViewModel : NotifyPropertyChangedBase
{
    /// <summary>
    /// The LBL0525 caption followed by the project folder name in square brackets; it is re-raised
    /// whenever the captions change.
    /// </summary>
    public string WindowTitle => $"M05:{Captions.Default.LBL0525}[{ProjectFolderName}]";
    public Captions Captions => Captions.Default;
    public string ProjectFolderPath { get; }
    public string ProjectFolderName { get; }
    public bool HasProjectFolder => !string.IsNullOrEmpty(ProjectFolderPath);
    /// <summary>
    /// Shows "name (path)" only when both are set, and otherwise the bare path, which is empty when
    /// no folder was given.
    /// </summary>
    public string ProjectFolderDisplay => string.IsNullOrEmpty(ProjectFolderName) || string.IsNullOrEmpty(ProjectFolderPath)
        ? ProjectFolderPath
        : ProjectFolderName + " (" + ProjectFolderPath + ")";
    public ImageSource? AddIcon { get; }
    public ImageSource? RefreshIcon { get; }
    public ImageSource? SaveIcon { get; }
    public ImageSource? OpenHarnessFolderIcon { get; }
    public ImageSource? OpenHarnessJsonIcon { get; }
    public ImageSource? OpenCodeFileToolbarIcon { get; }
    public ImageSource? MergeAndOutputIcon { get; }
    public ImageSource? HelpIcon { get; }
    public string DataFileName => "harness\\harness.jsonc";
    /// <summary>
    /// Empty when no project folder is set; otherwise LBL0522 is formatted with the full data file
    /// path, built from the folder and DataFileName.
    /// </summary>
    public string SaveToolTip => string.IsNullOrEmpty(ProjectFolderPath)
        ? ""
        : string.Format(Captions.Default.LBL0522, ProjectFolderPath + "\\" + DataFileName);
    public string OpenHarnessFolderTip => Captions.Default.LBL0023;
    public string OpenHarnessJsonTip => Captions.Default.LBL0524;
    public string OpenCodeFileTip => Captions.Default.LBL0529;
    public string MergeAndOutputTip => Captions.Default.LBL0530;
    /// <summary>
    /// Every change to a different value rebuilds the detail list at once.
    /// </summary>
    public string SearchKey
    {
        get => _searchKey;
        set { if (_searchKey != value) { _searchKey = value; OnPropertyChanged(nameof(SearchKey)); RefreshDetailItems(); } }
    }
    /// <summary>
    /// Setting it expands or collapses every node at every depth; the resulting IsExpanded changes
    /// are coalesced into one queued refresh of the detail list.
    /// </summary>
    public bool IsExpandAll
    {
        get => _isExpandAll;
        set { if (_isExpandAll != value) { _isExpandAll = value; OnPropertyChanged(nameof(IsExpandAll)); SetExpandAll(TreeItems, value); } }
    }
    public HarnessTreeItem? SelectedTreeItem
    {
        get => _selectedTreeItem;
        set
        {
            if (_selectedTreeItem != value)
            {
                _selectedTreeItem = value;
                OnPropertyChanged(nameof(SelectedTreeItem));
                OnPropertyChanged(nameof(IsItemSelected));
                OnPropertyChanged(nameof(IsRootSelected));
                // Mirrors the choice into the detail list; the requery afterwards makes WPF
                // re-evaluate the CanExecute conditions that read the selection.
                SyncTreeSelectionToDetail();
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
    /// <summary>
    /// Set while one selection setter pushes its value to the other, so the second setter's own
    /// sync returns at once instead of bouncing back.
    /// </summary>
    bool _isSyncing;
    /// <summary>
    /// True while a detail refresh is queued on the dispatcher and has not run yet.
    /// </summary>
    bool _refreshPending;

    public bool IsItemSelected => SelectedTreeItem != null;
    public bool IsRootSelected => SelectedTreeItem?.ItemType == NodeType.RootNode;

    public bool IsRootNodeSelected => SelectedDetailItem?.ItemType == NodeType.RootNode;
    /// <summary>
    /// True for root nodes as well as parent nodes, because it only excludes leaves.
    /// </summary>
    public bool IsParentNodeSelected => SelectedDetailItem is { ItemType: not NodeType.LeafNode };
    public bool IsLeafNodeSelected => SelectedDetailItem?.ItemType == NodeType.LeafNode;
    public ObservableCollection<HarnessTreeItem> DetailItems { get; }

    public HarnessTreeItem? SelectedDetailItem
    {
        get => _selectedDetailItem;
        set
        {
            if (_selectedDetailItem != value)
            {
                _selectedDetailItem = value;
                OnPropertyChanged(nameof(SelectedDetailItem));
                OnPropertyChanged(nameof(IsRootNodeSelected));
                OnPropertyChanged(nameof(IsParentNodeSelected));
                OnPropertyChanged(nameof(IsLeafNodeSelected));
                // Copies a non-null list selection to the tree; clearing the list selection leaves
                // the tree selection unchanged.
                SyncDetailSelectionToTree();
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// Hooks the view can set: one clears the column sort indicators, the other commits cell edits
    /// still in progress so they reach the nodes before saving, reloading or resorting.
    /// </summary>
    public Action? ClearSortDirections { get; set; }
    public Action? CommitPendingEdits { get; set; }

    public ICommand AddCategoryCommand { get; }

    /// <summary>ツールバーの分類追加専用コマンド（ノード構造に依存しない）</summary>
    public ICommand ToolbarAddCategoryCommand { get; }
    public ICommand AddTemplateCommand { get; }
    public ICommand AddTemplateForLeafCommand { get; }
    public ICommand DeleteItemCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand StartEditItemCommand { get; }
    public ICommand EndEditItemCommand { get; }
    public ICommand CancelEditItemCommand { get; }
    public ICommand OpenHarnessFolderCommand { get; }
    public ICommand OpenHarnessJsonCommand { get; }
    public ICommand OpenCodeFileCommand { get; }
    public ICommand OpenCodeFileViewerCommand { get; }
    public ICommand OpenRmkFileCommand { get; }
    public ICommand MergeAndOutputCommand { get; }
    public ICommand ShowHelpCommand { get; }
    public ICommand ConvertIdCommand { get; }
    public ICommand MoveUpCommand { get; }
    public ICommand MoveDownCommand { get; }

    readonly HarnessService _service = new();
    /// <summary>
    /// Holds the highest numeric Id suffix seen or issued per Key1, compared ignoring case. It is
    /// filled while loading and never cleared, so a reload can raise a counter but never lower it,
    /// and an Id freed by deletion is not issued again in this session.
    /// </summary>
    readonly Dictionary<string, int> _idCounters = new(StringComparer.OrdinalIgnoreCase);

    public ObservableCollection<HarnessTreeItem> TreeItems { get; } = [];
    string _searchKey = string.Empty;
    bool _isExpandAll;
    HarnessTreeItem? _selectedTreeItem;
    HarnessTreeItem? _selectedDetailItem;

    public M05_HarnessViewModel(string projectPath, string projectName)
    {
        ProjectFolderPath = projectPath;
        ProjectFolderName = projectName;

        // Tree-based commands read SelectedTreeItem, and the leaf-based ones read
        // SelectedDetailItem.
        AddCategoryCommand = new RelayCommand(AddCategory,
            () => SelectedTreeItem != null && SelectedTreeItem.ItemType != NodeType.LeafNode);
        ToolbarAddCategoryCommand = new RelayCommand(ToolbarAddCategory);
        AddTemplateCommand = new RelayCommand(AddTemplate,
            () => SelectedTreeItem != null && SelectedTreeItem.ItemType != NodeType.LeafNode);
        AddTemplateForLeafCommand = new RelayCommand(AddTemplateForLeaf,
            () => SelectedDetailItem != null && SelectedDetailItem.ItemType == NodeType.LeafNode);
        DeleteItemCommand = new RelayCommand(DeleteItem,
            () => SelectedTreeItem != null);
        SaveCommand = new RelayCommand(Save);
        RefreshCommand = new RelayCommand(RefreshData);
        StartEditItemCommand = new RelayCommand(StartEditItem);
        EndEditItemCommand = new RelayCommand(EndEditItem);
        CancelEditItemCommand = new RelayCommand(CancelEditItem);
        OpenHarnessFolderCommand = new RelayCommand(OpenHarnessFolder);
        OpenHarnessJsonCommand = new RelayCommand(OpenHarnessJson);
        OpenCodeFileCommand = new RelayCommand(OpenCodeFile);
        OpenCodeFileViewerCommand = new RelayCommand(OpenCodeFileViewer, CanOpenFile);
        OpenRmkFileCommand = new RelayCommand(OpenRmkFile);
        MergeAndOutputCommand = new RelayCommand(MergeAndOutput);
        ShowHelpCommand = new RelayCommand(ShowHelp);
        MoveUpCommand = new RelayCommand(MoveUp, CanMoveUp);
        MoveDownCommand = new RelayCommand(MoveDown, CanMoveDown);
        ConvertIdCommand = new RelayCommand(ConvertId, CanConvertId);
        AddIcon = ImageLoader.LoadIcon("icons8-add-32.png");
        RefreshIcon = ImageLoader.LoadIcon("icons8-refresh-30.png");
        SaveIcon = ImageLoader.LoadIcon("icons8-save-30.png");
        OpenHarnessFolderIcon = ImageLoader.LoadIcon("icons8-opened-folder-48.png");
        OpenHarnessJsonIcon = ImageLoader.LoadIcon("icons8-stacked-organizational-chart-highlighted-parent-node-48.png");
        OpenCodeFileToolbarIcon = ImageLoader.LoadIcon("icons8-edit-file-64.png");
        MergeAndOutputIcon = ImageLoader.LoadIcon("icons8-standard-30.png");
        HelpIcon = ImageLoader.LoadIcon("icons8-help-40.png");

        DetailItems = [];

        // Re-raises the caption-based texts whenever the captions change, so bound labels and the
        // title follow them.
        // A weak subscription: the captions outlive this view model and do not keep it alive.
        PropertyChangedEventManager.AddHandler(Captions.Default, (_, _) =>
        {
            OnPropertyChanged(nameof(SaveToolTip));
            OnPropertyChanged(nameof(OpenHarnessFolderTip));
            OnPropertyChanged(nameof(OpenHarnessJsonTip));
            OnPropertyChanged(nameof(OpenCodeFileTip));
            OnPropertyChanged(nameof(MergeAndOutputTip));
            OnPropertyChanged(nameof(WindowTitle));
        }, string.Empty);

        // Runs last, because loading reads ProjectFolderPath and ends by refilling DetailItems,
        // both of which are set above.
        LoadData();
    }

    /// <summary>
    /// Reloads from disk after committing pending edits. With unsaved changes, Yes saves first, No
    /// discards the changes, and Cancel keeps the current tree and skips the reload.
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
                SaveData();
            else if (result == MessageBoxResult.Cancel)
                return;
            else
                ClearDirty();
        }

        LoadData();
    }

    //====================================
    // データ読込
    //====================================

    void LoadData()
    {
        // The wait cursor stays until the method returns, when the returned object is disposed.
        using var _ = CursorHelper.BeginWait();

        // Records expanded nodes by name path, such as "SEC:Security/Input", before the tree is
        // cleared, so the rebuilt tree can reopen the same branches.
        var expandedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in TreeItems)
            CollectExpandedPaths(node, node.Name, expandedPaths);
        // Writes the backing field rather than the property, so the checkbox shows unchecked
        // without collapsing anything.
        _isExpandAll = false;
        OnPropertyChanged(nameof(IsExpandAll));
        var entities = _service.Load(ProjectFolderPath);

        TreeItems.Clear();
        // One root per distinct Key1, in the order in which the keys first appear among the rows.
        var grouped = entities.GroupBy(e => e.Key1);
        foreach (var group in grouped)
        {
            // The first row of the group without an Id supplies the category title; a group
            // without such a row gets a root named by its Key1 alone.
            var headerTitle = group
                .FirstOrDefault(e => string.IsNullOrEmpty(e.Id))?.Title ?? "";
            var root = new HarnessTreeItem
            {
                Key1 = group.Key,
                Name = string.IsNullOrEmpty(headerTitle) ? group.Key : group.Key + ":" + headerTitle,
                RootTitle = headerTitle,
                ItemType = NodeType.RootNode
            };
            root.IsExpanded = false;
            SetDepth(root, 0);
            var rootKey1Title = group.Key + ":" + headerTitle;
            // Only rows with an Id are placed under the root. Each one is walked segment by
            // segment from the root, reusing or creating one node per segment.
            foreach (var entity in group.Where(e => !string.IsNullOrEmpty(e.Id)))
            {
                var segments = entity.Title.Split('・');
                // A title whose first segment repeats the root's "Key1:title" skips that segment.
                // With root SEC titled Security, "SEC:Security・Input・Check" walks Input and then
                // Check. Titles written by FlattenNode do not carry this segment.
                var startIndex = segments.Length > 1 && segments[0] == rootKey1Title ? 1 : 0;
                var current = root;
                for (var i = startIndex; i < segments.Length; i++)
                {
                    var seg = segments[i];
                    var isLast = i == segments.Length - 1;
                    // A rule's own node is never shared: another rule of the same name gets a node
                    // of its own, and only a branch without an Id can take the rule over.
                    var existing = current.Children.FirstOrDefault(c => c.Name == seg && (!isLast || string.IsNullOrEmpty(c.Id)));
                    if (existing == null)
                    {
                        existing = new HarnessTreeItem
                        {
                            Key1 = entity.Key1,
                            Name = seg,
                            ItemType = isLast
                                ? (string.IsNullOrEmpty(entity.Id) ? NodeType.ParentNode : NodeType.LeafNode)
                                : NodeType.ParentNode,
                            Id = isLast ? entity.Id : "",
                            Description = isLast ? entity.Desc : "",
                            Skill = isLast ? entity.Skill : "",
                            Remark = isLast ? entity.Remark : "",
                            Sample = isLast ? entity.Sample : "",
                            IsCheckpoint = isLast && entity.Checkpoint,
                            IsAutoGenerated = !isLast,
                            Depth = current.Depth + 1
                        };
                        if (isLast && !string.IsNullOrEmpty(entity.Id))
                        {
                            // Raises the Key1 counter to the number after the last underscore:
                            // "SEC_0012" gives 12. An Id with no underscore is parsed whole, and a
                            // non-numeric tail leaves the counter unchanged.
                            if (int.TryParse(entity.Id.Split('_').LastOrDefault() ?? "0", out var idNumber))
                            {
                                if (!_idCounters.TryGetValue(entity.Key1, out var highest) || idNumber > highest)
                                    _idCounters[entity.Key1] = idNumber;
                            }
                        }
                        current.Children.Add(existing);
                    }
                    else if (isLast && string.IsNullOrEmpty(existing.Id))
                    {
                        // A same-named node without an Id, created earlier as a branch of a longer
                        // title, takes this row's Id and texts and becomes a leaf that may already
                        // have children.
                        existing.ItemType = string.IsNullOrEmpty(entity.Id) ? NodeType.ParentNode : NodeType.LeafNode;
                        existing.Id = entity.Id;
                        existing.Description = entity.Desc;
                        existing.Skill = entity.Skill;
                        existing.Remark = entity.Remark;
                        existing.Sample = entity.Sample;
                        existing.IsCheckpoint = entity.Checkpoint;
                    }
                    // The next segment is searched among this node's children.
                    current = existing;
                }
            }
            TreeItems.Add(root);
        }

        // Restored before the new nodes are subscribed, so these IsExpanded changes queue no
        // refreshes; the direct refresh below covers them.
        foreach (var node in TreeItems)
            RestoreExpandedState(node, node.Name, expandedPaths);

        foreach (var item in TreeItems)
        {
            SubscribeToItem(item);
            SetCodeFileMissingState(item);
        }
        // The list is refilled first, and its view is then put back into load order.
        RefreshDetailItems();
        ResetDefaultSort();
    }

    /// <summary>
    /// Flags a leaf with an Id when its harness\&lt;Id&gt;.rule.md is absent or has zero bytes,
    /// then recurses into all children. Other nodes keep their flag unchanged.
    /// </summary>
    void SetCodeFileMissingState(HarnessTreeItem item)
    {
        if (item.ItemType == NodeType.LeafNode && !string.IsNullOrEmpty(item.Id))
        {
            var filePath = Path.Combine(ProjectFolderPath, "harness", item.Id + ".rule.md");
            item.IsCodeFileMissing = !File.Exists(filePath) || new FileInfo(filePath).Length == 0;
        }
        foreach (var child in item.Children)
            SetCodeFileMissingState(child);
    }

    /// <summary>
    /// 詳細リストを初期表示順に戻す
    /// </summary>
    void ResetDefaultSort()
    {
        CommitPendingEdits?.Invoke();
        CollectionViewSortHelper.ResetViewSort(DetailItems);
        ClearSortDirections?.Invoke();
    }

    //====================================
    // 変更検知
    //====================================

    void SubscribeToItem(HarnessTreeItem item)
    {
        // Subscribes the node and its whole subtree. Nodes added later must be passed here as
        // well, as the add methods do, or their edits will not mark the data dirty.
        item.PropertyChanged += OnTreeItemPropertyChanged;
        foreach (var child in item.Children)
            SubscribeToItem(child);
    }

    void OnTreeItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not HarnessTreeItem item) return;

        // A node that becomes selected in the tree becomes SelectedTreeItem; a node that becomes
        // unselected changes nothing here.
        if (e.PropertyName == nameof(HarnessTreeItem.IsSelected) && item.IsSelected)
        {
            SelectedTreeItem = item;
            return;
        }

        // Expand changes come in bursts, as with expand-all, so each one only schedules the shared
        // refresh.
        if (e.PropertyName == nameof(HarnessTreeItem.IsExpanded))
        {
            ScheduleRefreshDetailItems();
            return;
        }

        // Edits to these properties mark the data unsaved. An Id change in ConvertId calls
        // SetDirty itself.
        if (e.PropertyName is nameof(HarnessTreeItem.Name)
            or nameof(HarnessTreeItem.Remark)
            or nameof(HarnessTreeItem.Sample)
            or nameof(HarnessTreeItem.IsCheckpoint)
            or nameof(HarnessTreeItem.Skill))
        {
            SetDirty();
        }
    }

    /// <summary>
    /// The first call queues one refresh at DataBind priority, and later calls return until that
    /// refresh has run. Expanding a 40-node tree raises up to 40 changes but rebuilds the list
    /// once.
    /// </summary>
    void ScheduleRefreshDetailItems()
    {
        if(_refreshPending)
        {
            return;
        }
        _refreshPending = true;
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            // The flag is reset before the refresh, so a change made during the refresh can queue
            // another one.
            _refreshPending = false;
            RefreshDetailItems();
        }, System.Windows.Threading.DispatcherPriority.DataBind);
    }

    //====================================
    // ノード操作
    //====================================

    void ToolbarAddCategory()
    {
        // Toolbar entry point for AddCategory. Its command has no can-execute condition, so it
        // works even when nothing is selected.
        AddCategory();
    }

    void AddCategory()
    {
        var newKey1 = GenerateNewKey1(TreeItems);
        // The new root is named "Key1:" plus the default title LBL0813 and opens in edit mode.
        // IsSelected is set before the node is subscribed, so the handler never sees it, and
        // SelectedTreeItem is assigned explicitly below.
        var newItem = new HarnessTreeItem
        {
            Key1 = newKey1,
            RootTitle = Captions.Default.LBL0813,
            Name = newKey1 + ":" + Captions.Default.LBL0813,
            ItemType = NodeType.RootNode,
            Depth = 0,
            IsSelected = true,
            IsEditing = true
        };
        // With no selection the root goes last. Otherwise it goes right after the root holding the
        // selection, or last if the selection belongs to no root.
        if (SelectedTreeItem == null)
        {
            TreeItems.Add(newItem);
        }
        else
        {
            var insertAfter = FindRootNode(SelectedTreeItem);
            if (insertAfter != null)
            {
                var index = TreeItems.IndexOf(insertAfter);
                TreeItems.Insert(index + 1, newItem);
            }
            else
            {
                TreeItems.Add(newItem);
            }
        }
        SubscribeToItem(newItem);
        RefreshDetailItems();
        SelectedTreeItem = newItem;
        SetDirty();
    }

    /// <summary>
    /// Picks the first unused "NEW&lt;n&gt;" among the root keys, counting from 1 and comparing
    /// case-sensitively: roots SEC, NEW1 and NEW3 give NEW2.
    /// </summary>
    static string GenerateNewKey1(ObservableCollection<HarnessTreeItem> roots)
    {
        var existing = roots.Select(r => r.Key1).ToHashSet();
        var counter = 1;
        while (existing.Contains($"NEW{counter}")) counter++;
        return $"NEW{counter}";
    }

    /// <summary>
    /// Returns the top-level root that is the item or contains it at any depth, found by a full
    /// search; returns null when the item is under no root.
    /// </summary>
    HarnessTreeItem? FindRootNode(HarnessTreeItem item)
    {
        foreach (var root in TreeItems)
        {
            if (root == item) return root;
            if (IsDescendantOf(root, item)) return root;
        }
        return null;
    }

    static bool IsDescendantOf(HarnessTreeItem ancestor, HarnessTreeItem target)
    {
        foreach (var child in ancestor.Children)
        {
            if (child == target) return true;
            if (IsDescendantOf(child, target)) return true;
        }
        return false;
    }

    /// <summary>
    /// Rebuilds the list from the tree on every call. The nodes are shared rather than copied, so
    /// an edit in either view changes the same object.
    /// </summary>
    void RefreshDetailItems()
    {
        var preservedSelection = SelectedDetailItem;

        // A node is visible when it is a root or when every one of its ancestors is expanded.
        var allNodes = CollectVisibleNodes(TreeItems);
        // The search keeps only leaves whose Id or Name contains the key, ignoring case, and only
        // among visible nodes, so leaves under collapsed branches are not found.
        if (!string.IsNullOrEmpty(SearchKey))
        {
            allNodes = allNodes.Where(n =>
                n.ItemType == NodeType.LeafNode &&
                ((!string.IsNullOrEmpty(n.Id) && n.Id.Contains(SearchKey, StringComparison.OrdinalIgnoreCase)) ||
                 (!string.IsNullOrEmpty(n.Name) && n.Name.Contains(SearchKey, StringComparison.OrdinalIgnoreCase))))
                .ToList();
        }

        DetailItems.SafeClear();
        foreach (var node in allNodes)
            DetailItems.Add(node);

        // The previous selection is put back only if it is still listed after filtering.
        if (preservedSelection != null && allNodes.Contains(preservedSelection))
            SelectedDetailItem = preservedSelection;
    }

    static List<HarnessTreeItem> CollectVisibleNodes(ObservableCollection<HarnessTreeItem> roots)
    {
        var result = new List<HarnessTreeItem>();
        foreach (var root in roots)
            CollectVisibleNodeTree(root, result);
        return result;
    }

    /// <summary>
    /// Pre-order: the node first, then its children only when it is expanded, so the list follows
    /// the tree from top to bottom.
    /// </summary>
    static void CollectVisibleNodeTree(HarnessTreeItem node, List<HarnessTreeItem> result)
    {
        result.Add(node);
        if (!node.IsExpanded) return;
        foreach (var child in node.Children)
            CollectVisibleNodeTree(child, result);
    }

    /// <summary>
    /// Refreshes the list and selects the same instance in it. The list selection becomes null when
    /// the tree item is hidden under a collapsed branch or filtered out by the search.
    /// </summary>
    void SyncTreeSelectionToDetail()
    {
        if (_isSyncing) return;
        _isSyncing = true;
        try
        {
            RefreshDetailItems();
            SelectedDetailItem = SelectedTreeItem != null
                ? DetailItems.FirstOrDefault(x => x == SelectedTreeItem)
                : null;
        }
        finally
        {
            _isSyncing = false;
        }
    }

    /// <summary>
    /// While _isSyncing is set, the tree setter's own sync returns at once, so the list is not
    /// rebuilt a second time.
    /// </summary>
    void SyncDetailSelectionToTree()
    {
        if (_isSyncing) return;
        _isSyncing = true;
        try
        {
            if (SelectedDetailItem != null)
                SelectedTreeItem = SelectedDetailItem;
        }
        finally
        {
            _isSyncing = false;
        }
    }

    /// <summary>
    /// Adds a new leaf under the selected root or parent node, expands that parent so the leaf is
    /// listed, and selects the leaf in edit mode.
    /// </summary>
    void AddTemplate()
    {
        var parent = SelectedTreeItem;
        if (parent == null) return;

        // The counter is incremented and used as the Id suffix, padded to four digits: counter 12
        // for SEC gives SEC_0013. A Key1 without a counter yet starts at SEC_0001.
        _idCounters.TryGetValue(parent.Key1, out var id);
        ++id;
        _idCounters[parent.Key1] = id;
        var newItem = new HarnessTreeItem
        {
            Key1 = parent.Key1,
            Id = $"{parent.Key1}_{id:D4}",
            Name = Captions.Default.LBL0814,
            ItemType = NodeType.LeafNode,
            Depth = parent.Depth + 1,
            IsCodeFileMissing = true
        };
        newItem.IsSelected = true;
        newItem.IsEditing = true;

        // 子ブランチの末尾（最後のリーフノードの直後）に挿入する
        var insertIndex = parent.Children.Count;
        // Children [leaf A, branch B, leaf C, branch D] give index 3, right after C. With no leaf
        // child, the new leaf goes last.
        for (var i = parent.Children.Count - 1; i >= 0; i--)
        {
            if (parent.Children[i].ItemType == NodeType.LeafNode)
            {
                insertIndex = i + 1;
                break;
            }
        }
        parent.Children.Insert(insertIndex, newItem);
        // Subscribed after IsSelected was set, which is why the selection is assigned explicitly
        // below.
        SubscribeToItem(newItem);
        parent.IsExpanded = true;
        RefreshDetailItems();
        SelectedTreeItem = newItem;
        SetDirty();
    }

    /// <summary>
    /// Adds a sibling right after the leaf selected in the list, under the same parent, using the
    /// next Id of that parent's Key1.
    /// </summary>
    void AddTemplateForLeaf()
    {
        var leaf = SelectedDetailItem;
        if (leaf == null || leaf.ItemType != NodeType.LeafNode) return;

        var parent = FindParent(TreeItems, leaf);
        if (parent == null) return;

        _idCounters.TryGetValue(parent.Key1, out var id);
        ++id;
        _idCounters[parent.Key1] = id;
        var newItem = new HarnessTreeItem
        {
            Key1 = parent.Key1,
            Id = $"{parent.Key1}_{id:D4}",
            Name = Captions.Default.LBL0814,
            ItemType = NodeType.LeafNode,
            Depth = parent.Depth + 1,
            IsCodeFileMissing = true
        };
        newItem.IsSelected = true;
        newItem.IsEditing = true;

        // Children [A, B, C] with B selected become [A, B, new, C].
        var insertIndex = parent.Children.IndexOf(leaf) + 1;
        parent.Children.Insert(insertIndex, newItem);
        SubscribeToItem(newItem);
        parent.IsExpanded = true;
        RefreshDetailItems();
        SelectedTreeItem = newItem;
        SetDirty();
    }

    /// <summary>
    /// Removes the selected node and its subtree from the tree only. Files on disk are left
    /// untouched, and the removal reaches the data file on the next save.
    /// </summary>
    void DeleteItem()
    {
        if (SelectedTreeItem == null) return;
        if (SelectedTreeItem.ItemType == NodeType.RootNode)
        {
            TreeItems.Remove(SelectedTreeItem);
            SelectedTreeItem = null;
            RefreshDetailItems();
            SetDirty();
            return;
        }
        // A non-root node is removed from the parent that FindParent locates. If no parent is
        // found, the tree stays as it is, but the selection is still cleared.
        var parent = FindParent(TreeItems, SelectedTreeItem);
        if (parent != null)
            parent.Children.Remove(SelectedTreeItem);
        SelectedTreeItem = null;
        RefreshDetailItems();
        SetDirty();
    }

    /// <summary>
    /// Gives a subtree consecutive depths, starting from the given value at the top.
    /// </summary>
    static void SetDepth(HarnessTreeItem item, int depth)
    {
        item.Depth = depth;
        foreach (var child in item.Children)
            SetDepth(child, depth + 1);
    }

    /// <summary>
    /// Depth-first search for the node whose Children contain the target. Top-level roots have no
    /// parent, so they give null.
    /// </summary>
    static HarnessTreeItem? FindParent(ObservableCollection<HarnessTreeItem> items, HarnessTreeItem target)
    {
        foreach (var item in items)
        {
            if (item.Children.Contains(target)) return item;
            var found = FindParent(item.Children, target);
            if (found != null) return found;
        }
        return null;
    }

    //====================================
    // 保存
    //====================================

    public void SaveData()
    {
        // Edits still in progress are committed before the tree is flattened.
        CommitPendingEdits?.Invoke();
        var entities = FlattenTree(TreeItems);
        _service.Save(ProjectFolderPath, entities);
        ClearDirty();
    }

    void Save()
    {
        if (MessageBox.Show(
            Messages.MSG_CONFIRM_SAVE,
            Captions.Default.LBL0002,
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        SaveData();
        MessageBox.Show(Messages.MSG_SAVED_DATA, Captions.Default.LBL0003, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// All header rows are written first and all leaf rows after them, each group in tree order. A
    /// root's header row comes before the headers below it, so it is the first Id-less row of its
    /// Key1 and supplies the category title when loaded.
    /// </summary>
    static List<HarnessEntity> FlattenTree(ObservableCollection<HarnessTreeItem> roots)
    {
        var result = new List<HarnessEntity>();
        var leaves = new List<HarnessEntity>();
        foreach (var root in roots)
            FlattenNode(root, "", result, leaves);
        result.AddRange(leaves);
        return result;
    }

    /// <summary>
    /// Titles join node names with "・" from below the root. A leaf at SEC → Input → Check is saved
    /// as "Input・Check" with Key1 SEC, because the root passes an empty prefix to its children.
    /// </summary>
    static void FlattenNode(HarnessTreeItem node, string prefix, List<HarnessEntity> headers, List<HarnessEntity> leaves)
    {
        var fullTitle = string.IsNullOrEmpty(prefix)
            ? node.Name
            : prefix + "・" + node.Name;

        // A node becomes a leaf row only when it has an Id and no children. A node with an Id and
        // children gets no row of its own, but its children are still written.
        if (node.Children.Count == 0 && !string.IsNullOrEmpty(node.Id))
        {
            leaves.Add(new HarnessEntity
            {
                Key1 = node.Key1,
                Id = node.Id,
                Title = fullTitle,
                Desc = node.Description,
                Skill = node.Skill,
                Remark = node.Remark,
                Sample = node.Sample,
                Checkpoint = node.IsCheckpoint
            });
        }
        else
        {
            // A root is written as a header row only when it has a title, so a root with no title
            // and no leaves leaves no row at all.
            if (node.ItemType == NodeType.RootNode && !string.IsNullOrEmpty(node.RootTitle))
            {
                headers.Add(new HarnessEntity
                {
                    Key1 = node.Key1,
                    Id = "",
                    Title = node.RootTitle
                });
            }
            // リーフではなく Id 空の ParentNode は見出し行として保存する
            // （IsAutoGenerated=true は中間分岐の自動生成なのでスキップ）
            if (node.ItemType == NodeType.ParentNode && string.IsNullOrEmpty(node.Id) && !node.IsAutoGenerated)
            {
                headers.Add(new HarnessEntity
                {
                    Key1 = node.Key1,
                    Id = "",
                    Title = fullTitle,
                    Desc = node.Description,
                    Skill = node.Skill,
                    Remark = node.Remark,
                    Sample = node.Sample,
                });
            }
            // Root names are kept out of the child titles; the Key1 on each row links the row to
            // its root.
            var childPrefix = node.ItemType == NodeType.RootNode ? "" : fullTitle;
            foreach (var child in node.Children)
                FlattenNode(child, childPrefix, headers, leaves);
        }
    }

    //====================================
    // 編集制御
    //====================================

    void StartEditItem()
    {
        if (SelectedTreeItem != null)
            SelectedTreeItem.IsEditing = true;
    }

    void EndEditItem()
    {
        if (SelectedTreeItem != null)
            SelectedTreeItem.IsEditing = false;
    }

    /// <summary>
    /// Sets IsEditing to false exactly as EndEditItem does.
    /// </summary>
    void CancelEditItem()
    {
        if (SelectedTreeItem != null)
            SelectedTreeItem.IsEditing = false;
    }

    /// <summary>
    /// Opens the harness folder in Explorer only when it exists; otherwise nothing happens.
    /// </summary>
    void OpenHarnessFolder()
    {
        if (string.IsNullOrEmpty(ProjectFolderPath)) return;
        var harnessDir = Path.Combine(ProjectFolderPath, "harness");
        if (Directory.Exists(harnessDir))
            Process.Start("explorer.exe", harnessDir);
    }

    void OpenHarnessJson()
    {
        if (string.IsNullOrEmpty(ProjectFolderPath)) return;
        var filePath = Path.Combine(ProjectFolderPath, "harness", "harness.jsonc");
        // A missing data file is created as an empty JSON array, together with its folder, so the
        // shell has a file to open.
        if (!File.Exists(filePath))
        {
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(filePath, "[]");
        }
        // UseShellExecute opens the file with the application registered for its extension.
        Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
    }

    /// <summary>
    /// The open, viewer and convert commands all require a leaf with a non-empty Id selected in the
    /// list.
    /// </summary>
    bool CanOpenFile() => SelectedDetailItem is { ItemType: NodeType.LeafNode, Id: { Length: > 0 } };
    bool CanMoveUp() => SelectedDetailItem != null;
    bool CanMoveDown() => SelectedDetailItem != null;

    /// <summary>
    /// Moves the list selection one place up among its siblings, or among the roots when it has no
    /// parent; the first position stays as it is. Siblings [A, B, C] with B selected become [B, A,
    /// C], and the new order reaches the file on save through the tree order.
    /// </summary>
    void MoveUp()
    {
        if (SelectedDetailItem == null) return;
        var parent = FindParent(TreeItems, SelectedDetailItem);
        if (parent == null)
        {
            var idx = TreeItems.IndexOf(SelectedDetailItem);
            if (idx <= 0) return;
            TreeItems.Move(idx, idx - 1);
        }
        else
        {
            var idx = parent.Children.IndexOf(SelectedDetailItem);
            if (idx <= 0) return;
            parent.Children.Move(idx, idx - 1);
        }
        RefreshDetailItems();
        SetDirty();
    }

    /// <summary>
    /// Mirrors MoveUp. The last position, or an index of -1 for an item missing from its
    /// collection, does nothing.
    /// </summary>
    void MoveDown()
    {
        if (SelectedDetailItem == null) return;
        var parent = FindParent(TreeItems, SelectedDetailItem);
        if (parent == null)
        {
            var idx = TreeItems.IndexOf(SelectedDetailItem);
            if (idx < 0 || idx >= TreeItems.Count - 1) return;
            TreeItems.Move(idx, idx + 1);
        }
        else
        {
            var idx = parent.Children.IndexOf(SelectedDetailItem);
            if (idx < 0 || idx >= parent.Children.Count - 1) return;
            parent.Children.Move(idx, idx + 1);
        }
        RefreshDetailItems();
        SetDirty();
    }

    /// <summary>
    /// Opens harness\&lt;Id&gt;.rule.md in the shell, first creating the folder and an empty file
    /// when they are missing.
    /// </summary>
    void OpenCodeFile()
    {
        if (!CanOpenFile())
        {
            MessageBox.Show(Messages.MSG_SELECT_LEAF_NODE, Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var filePath = Path.Combine(ProjectFolderPath, "harness", SelectedDetailItem!.Id + ".rule.md");
        EnsureFileExists(filePath);
        Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
    }

    /// <summary>
    /// Unlike OpenCodeFile, this never creates the file. A missing rule file only produces a
    /// message, and an existing one opens modally in the code viewer dialog.
    /// </summary>
    void OpenCodeFileViewer()
    {
        if (!CanOpenFile())
        {
            MessageBox.Show(Messages.MSG_SELECT_LEAF_NODE, Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var filePath = Path.Combine(ProjectFolderPath, "harness", SelectedDetailItem!.Id + ".rule.md");
        if (!File.Exists(filePath))
        {
            MessageBox.Show(
                string.Format(Messages.MSG_FILE_NOT_FOUND, filePath),
                Captions.Default.LBL0003,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dialog = new D13_CodeViewerDialog(filePath);
        dialog.ShowDialog();
    }

    /// <summary>
    /// Works like OpenCodeFile, but for the note file harness\&lt;Id&gt;.rmk.
    /// </summary>
    void OpenRmkFile()
    {
        if (!CanOpenFile())
        {
            MessageBox.Show(Messages.MSG_SELECT_LEAF_NODE, Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var filePath = Path.Combine(ProjectFolderPath, "harness", SelectedDetailItem!.Id + ".rmk");
        EnsureFileExists(filePath);
        Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
    }

    /// <summary>
    /// Builds the preview from what the service loads for the project folder, not from the tree in
    /// memory, so unsaved edits do not appear in it.
    /// </summary>
    void MergeAndOutput()
    {
        if (string.IsNullOrEmpty(ProjectFolderPath)) return;

        using var _ = CursorHelper.BeginWait();

        var entities = _service.Load(ProjectFolderPath);
        if (entities.Count == 0)
        {
            MessageBox.Show(
                Messages.MSG_NO_MERGE_DATA,
                Captions.Default.LBL0003,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var converter = new MarkdownConverter();
        // The temporary preview folder is deleted and recreated on every run, so it holds only
        // this run's files.
        var tempDir = Path.Combine(Path.GetTempPath(), "JalvaTo", "MergePreview");
        if (Directory.Exists(tempDir))
            Directory.Delete(tempDir, true);
        Directory.CreateDirectory(tempDir);

        // Key1単位でグループ化
        var grouped = entities
            .Where(e => !string.IsNullOrEmpty(e.Id))
            .GroupBy(e => e.Key1);
        var tabs = new List<KeyValuePair<string, string>>();

        // Only rows with an Id are merged, one tab per Key1 that has at least one rule; header
        // rows supply nothing but the tab title.
        foreach (var group in grouped)
        {
            // Key1のルートタイトルを取得して「Key1:タイトル」形式に
            var rootTitle = entities.FirstOrDefault(e =>
                string.IsNullOrEmpty(e.Id) && e.Key1 == group.Key)?.Title ?? "";
            // The tab title uses the first Id-less row with exactly the same Key1: "SEC" with the
            // title "Security" gives "SEC:Security".
            var tabTitle = string.IsNullOrEmpty(rootTitle)
                ? group.Key
                : group.Key + ":" + rootTitle;

            var sb = new StringBuilder();
            foreach (var entity in group)
            {
                // Each rule becomes a level-one heading with its Id in bold, followed by bullets
                // for description, remark and checkpoint when present.
                sb.AppendLine($"# **{entity.Id}**: {entity.Title}");
                if (!string.IsNullOrEmpty(entity.Desc))
                    sb.AppendLine($"  - {Captions.Default.LBL0125} {entity.Desc}");
                if (!string.IsNullOrEmpty(entity.Remark))
                    sb.AppendLine($"  - {Captions.Default.LBL0141} {entity.Remark}");
                if (entity.Checkpoint)
                    sb.AppendLine($"  - {Captions.Default.LBL0821}");

                var ruleFilePath = Path.Combine(ProjectFolderPath, "harness", entity.Id + ".rule.md");
                // A missing or blank rule file adds nothing beyond the heading and the bullets.
                if (File.Exists(ruleFilePath))
                {
                    var ruleContent = File.ReadAllText(ruleFilePath, Encoding.UTF8);
                    if (!string.IsNullOrWhiteSpace(ruleContent))
                    {
                        // Every line that starts with one to six '#' gains one more, so "## Steps"
                        // becomes "### Steps" and the file's headings nest under the rule heading.
                        // Lines starting with '#' inside code blocks are changed the same way.
                        var adjusted = Regex.Replace(ruleContent.TrimEnd(), @"^(#{1,6})", "$1#", RegexOptions.Multiline);
                        sb.AppendLine(adjusted);
                    }
                }
            }
            sb.AppendLine();
            var mergedMarkdown = sb.ToString();

            // 一時ファイル名はGUIDで作成（Key1はファイル名に使わない）
            var guid = Guid.NewGuid().ToString();
            var mdFile = Path.Combine(tempDir, guid + ".md");
            File.WriteAllText(mdFile, mergedMarkdown, Encoding.UTF8);

            // The same Markdown is converted to HTML with the page body limited to 1200 pixels,
            // and the tab pairs its title with the HTML file path.
            var html = converter.Convert(mergedMarkdown, bodyMaxWidthPx: 1200);
            var htmlFile = Path.Combine(tempDir, guid + ".html");
            File.WriteAllText(htmlFile, html, Encoding.UTF8);

            tabs.Add(new KeyValuePair<string, string>(tabTitle, htmlFile));
        }

        // Show rather than ShowDialog, so this window stays usable while the preview is open.
        var dialog = new D08_MergePreviewDialog(tabs);
        dialog.Show();
    }

    void ShowHelp()
    {
        HelpService.Show(HelpFileNames.M05_Harness);
    }

    //====================================
    // ID変換
    //====================================

    bool CanConvertId() => SelectedDetailItem is { ItemType: NodeType.LeafNode, Id: { Length: > 0 } };

    /// <summary>
    /// Changes a leaf's Id after confirmation, renaming its rule and note files before the node
    /// itself changes.
    /// </summary>
    void ConvertId()
    {
        if (!CanConvertId()) return;
        var item = SelectedDetailItem!;
        var oldId = item.Id;
        var dialog = new D05_IdInputDialog(oldId);
        if (dialog.ShowDialog() != true) return;
        var newId = dialog.NewId;
        // The comparison is exact, so a change of letter case alone goes ahead.
        if (newId == oldId) return;

        // The rule and note files of every Key1 share the harness folder under their Id, so an Id
        // must be unique across all keys, ignoring case. The item being edited is ignored.
        if (IsIdDuplicate(item.Key1, newId, item))
        {
            MessageBox.Show(
                string.Format(Messages.MSG_DUPLICATE_ID, newId),
                Captions.Default.LBL0006, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var result = MessageBox.Show(
            string.Format(Messages.MSG_CONFIRM_CONVERT_ID, oldId, newId),
            Captions.Default.LBL0534, MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        var dir = Path.Combine(ProjectFolderPath, "harness");
        // Each file is moved only if it exists; a missing file is skipped without error.
        RenameFile(Path.Combine(dir, oldId + ".rule.md"), Path.Combine(dir, newId + ".rule.md"));
        RenameFile(Path.Combine(dir, oldId + ".rmk"), Path.Combine(dir, newId + ".rmk"));

        item.Id = newId;
        SetDirty();

        // Raises the counter to the new suffix: renaming to SEC_0050 while the counter is 12 sets
        // it to 50, so the next new leaf gets SEC_0051.
        if (int.TryParse(newId.Split('_').LastOrDefault() ?? "0", out var idNumber))
        {
            if (!_idCounters.TryGetValue(item.Key1, out var highest) || idNumber > highest)
                _idCounters[item.Key1] = idNumber;
        }

        // The missing-file flag is recomputed for the new name, and SelectedDetailItem is
        // re-raised so bound detail fields show the new Id.
        SetCodeFileMissingState(item);
        RefreshDetailItems();
        OnPropertyChanged(nameof(SelectedDetailItem));
    }

    bool IsIdDuplicate(string key1, string id, HarnessTreeItem excludeItem)
    {
        return FindIdInTree(TreeItems, key1, id, excludeItem);
    }

    /// <summary>
    /// Walks every node at every depth, skipping excludeItem and nodes with an empty Id; the first
    /// match ends the search.
    /// </summary>
    static bool FindIdInTree(ObservableCollection<HarnessTreeItem> items, string key1, string id, HarnessTreeItem excludeItem)
    {
        foreach (var item in items)
        {
            if (item != excludeItem && string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(item.Id))
                return true;
            if (FindIdInTree(item.Children, key1, id, excludeItem))
                return true;
        }
        return false;
    }

    static void RenameFile(string sourcePath, string destPath)
    {
        // When the source file is missing, nothing is moved or deleted.
        if (File.Exists(sourcePath))
        {
            // A target that is the source itself, with only its letter case changed, is not deleted.
            if (File.Exists(destPath) && !string.Equals(sourcePath, destPath, StringComparison.OrdinalIgnoreCase))
                File.Delete(destPath);
            // File.Move without overwrite throws when the target exists, which is why the target
            // is removed above. For a change of letter case only, the move itself renames the
            // letters.
            File.Move(sourcePath, destPath);
        }
    }

    /// <summary>
    /// Creates any missing folders and then an empty file; an existing file is left untouched.
    /// </summary>
    static void EnsureFileExists(string filePath)
    {
        if (!File.Exists(filePath))
        {
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(filePath, string.Empty);
        }
    }

    //====================================
    // Expand / Collapse
    //====================================

    static void SetExpandAll(ObservableCollection<HarnessTreeItem> items, bool expand)
    {
        // Every node at every depth gets the same state; the list refreshes through the coalesced
        // IsExpanded handler.
        foreach (var item in items)
        {
            item.IsExpanded = expand;
            SetExpandAll(item.Children, expand);
        }
    }

    //====================================
    // 状態保存・復元
    //====================================

    static void CollectExpandedPaths(HarnessTreeItem item, string path, HashSet<string> expandedPaths)
    {
        // Paths join names with "/" from the root name down. Same-named siblings share a path, so
        // if one of them was expanded, both are reopened.
        if (item.IsExpanded)
            expandedPaths.Add(path);
        foreach (var child in item.Children)
            CollectExpandedPaths(child, path + "/" + child.Name, expandedPaths);
    }

    /// <summary>
    /// A node is reopened when its path was recorded as expanded; nodes whose paths are not in the
    /// set are left as they are.
    /// </summary>
    static void RestoreExpandedState(HarnessTreeItem item, string path, HashSet<string> expandedPaths)
    {
        if (expandedPaths.Contains(path))
            item.IsExpanded = true;
        foreach (var child in item.Children)
            RestoreExpandedState(child, path + "/" + child.Name, expandedPaths);
    }
}
