/*
 * Builds and maintains the timeline report list for one project folder. It reads every dated .log
 * file under timeline/log inside the From/To range, adds report .md files from ready, draft and
 * done (and abort when incomplete items are included) that have no log row, applies the quick and
 * detail filters, numbers the surviving rows and slices them into PagedEntries. SaveData writes
 * grid edits back to the log files that loaded, and writes rows without a log line to their
 * per-report handling JSON. FileSystemWatchers keep the list current, and commands launch, resume,
 * export or delete agent sessions and rename or move reports together with their related files.
 * The view supplies callbacks such as CommitPendingEdits, which run before reloads, sorts and
 * paging.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.IO;
using System.Diagnostics;
using JalvaTo.Entities;
using JalvaTo.Models;
using JalvaTo.Models.Common;
using JalvaTo.Tools;
using JalvaTo.Services.Common;
using JalvaTo.Data;
using JalvaTo.Views;
using JalvaTo.Constants;

namespace JalvaTo.ViewModels
{
    /// <summary>
    /// Holds the list, filter, paging, sort and selection state for one project. Each filter, date
    /// or folder change goes through LoadLogsForRange, which rebuilds LogEntries from the files on
    /// disk instead of filtering a cached copy. Any edit not yet saved is therefore lost unless
    /// SaveData runs first.
    /// </summary>
    public class M02_TimelineLogViewerViewModel : NotifyPropertyChangedBase
    {
        /// <summary>
        /// Records parse, read and save failures that this class reports without showing a message
        /// box.
        /// </summary>
        private readonly LogService _logService = new LogService();
        private readonly string _projectPath;
        /// <summary>
        /// Every row read for the current range before the kbn, folder, host and search filters
        /// run. SaveData and SavePreLogMetadata read from this list, so edits to rows hidden by a
        /// filter are still written.
        /// </summary>
        private readonly List<TimelineLogEntry> _allEntries = new List<TimelineLogEntry>();
        /// <summary>
        /// Full paths of the log files that parsed without error in the last LoadLogsForRange.
        /// SaveData rewrites only these files, so a file that failed to parse is left untouched on
        /// disk.
        /// </summary>
        private readonly HashSet<string> _loadedLogFilePaths = new HashSet<string>();
        private readonly string _projectFolderName;
        /// <summary>
        /// The child list windows are held so each command reuses one open window and only
        /// activates it when it is already visible.
        /// </summary>
        private M09_FrequentPromptListViewModel? _frequentPromptListVm;
        private Views.M09_FrequentPromptListWindow? _frequentPromptListWindow;
        private M07_TemplateListViewModel? _templateListVm;
        private Views.M07_TemplateListWindow? _templateListWindow;
        private M08_HarnessWBSListViewModel? _harnessWbsListVm;
        private Views.M08_HarnessWBSListWindow? _harnessWbsListWindow;
        /// <summary>
        /// Maps a report file name to the WBS codes that list it in harness/ADR*.jsonc.
        /// BuildWbsLookup rebuilds it on every load, and each row's RuleChanges column is filled
        /// from it.
        /// </summary>
        private Dictionary<string, List<string>> _wbsLookup = new Dictionary<string, List<string>>();

        private DateTime? _fromDate;
        private DateTime? _toDate;
        /// <summary>
        /// Set while ShowUnfinishedTimeline changes many filter items at once, so that each
        /// IsSelected change does not start its own reload.
        /// </summary>
        private bool _suppressFilterUpdate;
        /// <summary>
        /// Set between BeginDetailEdit and EndDetailEdit. The detail-search setters and
        /// ClearDetailFilter still store their values but skip the reload while it is set.
        /// </summary>
        private bool _suppressDetailRefresh;
        private string _searchAuthor = string.Empty;
        private string _searchKey = string.Empty;
        /// <summary>
        /// The host filter starts at this machine's name, so the first list shows finished rows
        /// recorded on this machine. An empty value turns the host filter off.
        /// </summary>
        private string _searchHost = Environment.MachineName;
        private bool _includeIncomplete = true;
        private string _searchReport = string.Empty;
        private string _searchParentReport = string.Empty;
        private string _searchFeatureId = string.Empty;
        private string _searchControlNo = string.Empty;
        private string _searchAgent = string.Empty;
        private string _searchSessionId = string.Empty;
        private string _searchFlag = string.Empty;
        private string _searchAttachment = string.Empty;

        /// <summary>
        /// The column last sorted by ApplySort. It is null after ResetDefaultSort, so the next
        /// header click always starts ascending.
        /// </summary>
        private string? _sortMemberPath;
        private ListSortDirection _sortDirection = ListSortDirection.Ascending;

        public ObservableCollection<TimelineLogEntry> LogEntries { get; } = new ObservableCollection<TimelineLogEntry>();
        /// <summary>
        /// The rows of the current page only. UpdatePagedEntries refills it from LogEntries
        /// whenever the page, the page size or the row set changes.
        /// </summary>
        public ObservableCollection<TimelineLogEntry> PagedEntries { get; } = new ObservableCollection<TimelineLogEntry>();
        public ObservableCollection<int> PageSizeOptions { get; } = new ObservableCollection<int> { 20, 50, 100, 200 };
        private int _pageSize = 50;
        private int _currentPage = 1;
        private int _totalPages = 1;

        /// <summary>
        /// The folder for session export files. Each report's export is named after the report
        /// without its extension, for example abc.md gives abc.json and abc_conversation.md.
        /// </summary>
        private string SessionExportDir => Path.Combine(_projectPath, "timeline", "session_export");

        /// <summary>
        /// Backing field for SelectedEntry. The watcher methods read this field directly, so they
        /// see the new row only after the setter has assigned it.
        /// </summary>
        private TimelineLogEntry? _selectedEntry;

        /// <summary> ハンドリングファイル（作業中記録）の監視 </summary>
        private System.IO.FileSystemWatcher? _handlingWatcher;
        /// <summary>
        /// Holds the report file name with its extension. The watcher itself filters on the
        /// matching .json name in the handling folder.
        /// </summary>
        private string? _handlingWatchTarget;

        /// <summary> 要約未記入レポートの要約を待機する監視 </summary>
        private System.IO.FileSystemWatcher? _summaryWatcher;
        /// <summary>
        /// Together with _summaryWatchFolder, this identifies the one report whose empty body is
        /// being waited on. Both are cleared when the watch stops.
        /// </summary>
        private string? _summaryWatchTarget;
        private string? _summaryWatchFolder;

        /// <summary> ready/draft/done/abort フォルダおよび log フォルダの変化を監視するWatcher群 </summary>
        private readonly List<System.IO.FileSystemWatcher> _folderWatchers = new List<System.IO.FileSystemWatcher>();
        /// <summary>
        /// Time of the last folder-triggered reload. Starting at MinValue makes the first
        /// notification reload at once instead of being deferred.
        /// </summary>
        private DateTime _lastFolderRefreshUtc = DateTime.MinValue;
        /// <summary> フォルダ変化通知を受けた後に遅延リロードを予約済みか </summary>
        private int _folderRefreshPending = 0;

        /// <summary> 選択レポートからセッションエクスポートのファイル名（拡張子なし）を取得する </summary>
        private string GetReportExportName()
        {
            // Strips the extension from the selected report name, for example abc.md gives abc.
            // With no selection the result is the empty string.
            return Path.GetFileNameWithoutExtension(SelectedEntry?.ReportFileName ?? "");
        }

        private string GetSessionExportPath(string reportName)
        {
            // For abc this gives <project>/timeline/session_export/abc.json. The file's existence
            // drives the export-related menu flags.
            return Path.Combine(SessionExportDir, reportName + ".json");
        }

        /// <summary> 選択行に記録されたエージェントの IAgentLauncher を解決する（なければプロジェクト/デフォルトにフォールバック） </summary>
        private IAgentLauncher ResolveAgentLauncher()
        {
            // The launcher is chosen from the agent recorded on the selected row, or from
            // GetProjectAgentId when the row has none.
            return AgentLauncherFactory.Create(ResolveAgentId());
        }

        /// <summary> 選択行の記録済みエージェント ID を取得（空文字でなければ記録済みのものを優先） </summary>
        private string ResolveAgentId()
        {
            // A row that already records an agent keeps it, so a resumed session goes back to the
            // agent that created it even after the project's agent has changed.
            string? recorded = SelectedEntry?.Agent;
            if (!string.IsNullOrEmpty(recorded))
            {
                return recorded;
            }

            return GetProjectAgentId();
        }

        /// <summary> プロジェクト / デフォルトのエージェント ID を取得 </summary>
        private string GetProjectAgentId()
        {
            // Tries four sources in order: the live provider set by the window, the project folder
            // settings, the global DefaultAgent setting, and finally the literal opencode. A
            // source that throws or returns an empty value is logged or skipped, and the next
            // source is tried.
            try
            {
                string? live = CurrentProjectAgentProvider?.Invoke();
                if (!string.IsNullOrEmpty(live))
                {
                    return live;
                }
            }
            catch (Exception ex)
            {
                new Services.Common.ErrorService().LogNoStop(ex, "M02.GetProjectAgentId.LiveAgent");
            }

            try
            {
                string? fromFile = new DataService().LoadProjectFolder(_projectPath).Agent;
                if (!string.IsNullOrEmpty(fromFile))
                {
                    return fromFile;
                }
            }
            catch (Exception ex)
            {
                new Services.Common.ErrorService().LogNoStop(ex, "M02.GetProjectAgentId.ProjectFolder");
            }

            string defaultAgent = string.Empty;
            try { defaultAgent = Json_Setting.Load().DefaultAgent; } catch (Exception ex) { new Services.Common.ErrorService().LogNoStop(ex, "M02.GetProjectAgentId.DefaultAgent"); }
            if (!string.IsNullOrEmpty(defaultAgent))
            {
                return defaultAgent;
            }

            // Last resort when none of the three sources gave a non-empty ID.
            return "opencode";
        }

        /// <summary> AgentID (Command値) から表示名を取得する。見つからない場合は Command 値を返す </summary>
        private static string GetAgentDisplayName(string agentId)
        {
            // An empty ID gives the generic name AiAgent. An ID that is not found in the agent
            // list, or a failed load, returns the ID itself.
            if (string.IsNullOrEmpty(agentId))
            {
                return "AiAgent";
            }
            try
            {
                var agents = Json_AiAgents.Load();
                // Agents are matched on Command, ignoring case. A match without a DisplayName
                // falls back to its Command value.
                var matched = agents.FirstOrDefault(a => string.Equals(a.Command, agentId, StringComparison.OrdinalIgnoreCase));
                if (matched != null && !string.IsNullOrEmpty(matched.DisplayName))
                {
                    return matched.DisplayName;
                }
                if (matched != null && !string.IsNullOrEmpty(matched.Command))
                {
                    return matched.Command;
                }
            }
            catch (Exception ex)
            {
                new Services.Common.ErrorService().LogNoStop(ex, "M02.GetAgentDisplayName");
            }
            return agentId;
        }

        /// <summary> エクスポート・チャット・拡張マークダウン操作の共通前提チェック。
        /// <see cref="SelectedEntry"/> が null または <see cref="TimelineLogEntry.ReportFileName"/> が null・空の
        /// 場合は通知を出して false を返す。ファイル存否はここでは見ない（その後に呼び出し元で判定するため）。 </summary>
        private bool EnsureSelectedReport()
        {
            // Shared guard for the commands that need a report name. The file is not checked here;
            // each caller decides what to do when it is missing.
            if (SelectedEntry == null || string.IsNullOrEmpty(SelectedEntry.ReportFileName))
            {
                MessageBox.Show(JalvaTo.Tools.Messages.MSG_SELECT_REPORT, JalvaTo.Tools.Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            return true;
        }

        public TimelineLogEntry? SelectedEntry
        {
            // Setting the same instance again does nothing. A different row raises every
            // selection-dependent flag and re-evaluates both the handling watch and the summary
            // watch.
            get => _selectedEntry;
            set
            {
                if (!ReferenceEquals(_selectedEntry, value))
                {
                    _selectedEntry = value;
                    OnPropertyChanged(nameof(SelectedEntry));
                    OnPropertyChanged(nameof(IsDeleteMenuItemVisible));
                    OnPropertyChanged(nameof(IsSessionDeleteEnabled));
                    OnPropertyChanged(nameof(IsSessionExportFileEnabled));
                    OnPropertyChanged(nameof(IsConversationViewerEnabled));
                    OnPropertyChanged(nameof(IsSessionExportable));
                    UpdateHandlingWatchForSelection();
                    UpdateSummaryWatchForSelection();
                }
            }
        }

        /// <summary> 選択レポートが作業中（記録者ありかつセッションIDなし）のときにハンドリングファイルの監視を開始する </summary>
        private void UpdateHandlingWatchForSelection()
        {
            var entry = _selectedEntry;
            // A row counts as in progress when a host is recorded but no session ID has arrived
            // yet, and the report is still in ready or draft. Only such rows need their handling
            // file watched for the session ID.
            var handling = entry != null
                && !string.IsNullOrEmpty(entry.Host)
                && string.IsNullOrEmpty(entry.SessionId)
                && (entry.Folder == "ready" || entry.Folder == "draft");
            if (handling)
            {
                // entry is non-null here because the handling condition above checked it.
                StartHandlingWatch(entry!.ReportFileName);
            }
            else
            {
                StopHandlingWatch();
                // セッションIDありになった場合は常時監視を開始
                if (entry != null && !string.IsNullOrEmpty(entry.SessionId))
                {
                    // StartFolderWatch returns at once when the watchers already exist, so
                    // selecting many session rows starts the folder watchers only once.
                    StartFolderWatch();
                }
            }
        }

        /// <summary> 指定レポートのハンドリングファイルを監視し、変更時に対象行へ反映する </summary>
        private void StartHandlingWatch(string reportFileName)
        {
            if (string.IsNullOrEmpty(reportFileName))
            {
                return;
            }
            // When the same report is selected again while its watcher is alive, the existing
            // watcher is kept instead of being rebuilt.
            if (string.Equals(_handlingWatchTarget, reportFileName, StringComparison.OrdinalIgnoreCase) && _handlingWatcher != null)
            {
                return;
            }
            // Only one handling watcher exists at a time; the previous report's watcher is
            // released before a new one is created.
            StopHandlingWatch();
            try
            {
                string dir = Json_TimelineHandling.GetHandlingDir(_projectPath);
                // The folder is created first because FileSystemWatcher throws when its directory
                // does not exist.
                Directory.CreateDirectory(dir);
                string nameNoExt = Path.GetFileNameWithoutExtension(reportFileName);
                if (string.IsNullOrEmpty(nameNoExt))
                {
                    return;
                }
                // The filter is the exact handling file name, for example abc.md is watched as
                // abc.json. Created covers the case where the file does not exist yet.
                var watcher = new FileSystemWatcher(dir, nameNoExt + ".json")
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime
                };
                watcher.Created += OnHandlingFileChanged;
                watcher.Changed += OnHandlingFileChanged;
                watcher.Renamed += OnHandlingFileRenamed;
                // Events start only after the handlers and the target are ready. A later failure
                // in this block leaves no watcher assigned, and the view keeps working without
                // live updates.
                watcher.EnableRaisingEvents = true;
                _handlingWatcher = watcher;
                _handlingWatchTarget = reportFileName;
            }
            catch
            {
                // 監視開始に失敗しても機能は継続する
            }
        }

        /// <summary> ハンドリングファイルの監視を停止し、監視対象をクリアする </summary>
        public void StopHandlingWatch()
        {
            try
            {
                if (_handlingWatcher != null)
                {
                    // Raising is turned off before the handlers are removed, so no event arrives
                    // at a half-released watcher.
                    _handlingWatcher.EnableRaisingEvents = false;
                    _handlingWatcher.Created -= OnHandlingFileChanged;
                    _handlingWatcher.Changed -= OnHandlingFileChanged;
                    _handlingWatcher.Renamed -= OnHandlingFileRenamed;
                    _handlingWatcher.Dispose();
                }
            }
            catch
            {
                // 解放失敗は無視
            }
            finally
            {
                // The reset runs in finally, so a failed Dispose still leaves the fields cleared
                // and the next StartHandlingWatch builds a new watcher.
                _handlingWatcher = null;
                _handlingWatchTarget = null;
            }
        }

        private void OnHandlingFileChanged(object? sender, FileSystemEventArgs e)
        {
            // Watcher events arrive on a pool thread. The target is copied once, because
            // StopHandlingWatch on the UI thread may clear the field at any moment.
            var target = _handlingWatchTarget;
            if (string.IsNullOrEmpty(target))
            {
                return;
            }
            RefreshEntryFromHandling(target);
        }

        private void OnHandlingFileRenamed(object? sender, RenamedEventArgs e)
        {
            // A rename onto the watched name, for example a save through a temporary file, is
            // handled like a change.
            var target = _handlingWatchTarget;
            if (string.IsNullOrEmpty(target))
            {
                return;
            }
            RefreshEntryFromHandling(target);
        }

        /// <summary> ハンドリングファイルの最新値を該当エントリへ反映する </summary>
        private void RefreshEntryFromHandling(string reportFileName)
        {
            Entities.TimelineHandlingEntity handling;
            try
            {
                // A read that fails is dropped without a message; the next change event to the
                // file tries again.
                handling = Json_TimelineHandling.Load(_projectPath, reportFileName);
            }
            catch
            {
                return;
            }

            // Row updates and property notifications run on the UI thread, because LogEntries and
            // its rows are bound to the grid.
            Action apply = () =>
            {
                // Every row with this report name is updated, matched ignoring case, because one
                // report can appear on more than one row.
                foreach (var row in LogEntries.Where(e => string.Equals(e.ReportFileName, reportFileName, StringComparison.OrdinalIgnoreCase)))
                {
                    // Only non-empty handling values overwrite a row, so a handling file that is
                    // still partly filled does not blank out values already shown.
                    if (!string.IsNullOrEmpty(handling.Host) && row.Host != handling.Host)
                    {
                        row.Host = handling.Host ?? string.Empty;
                    }
                    if (!string.IsNullOrEmpty(handling.Agent) && row.Agent != handling.Agent)
                    {
                        row.Agent = handling.Agent ?? string.Empty;
                    }
                    if (!string.IsNullOrEmpty(handling.SessionId) && row.SessionId != handling.SessionId)
                    {
                        row.SessionId = handling.SessionId ?? string.Empty;
                    }
                }
                // SessionId が確定したらプロパティ通知と監視切替を行う
                if (!string.IsNullOrEmpty(handling.SessionId))
                {
                    OnPropertyChanged(nameof(IsSessionDeleteEnabled));
                    OnPropertyChanged(nameof(IsSessionExportFileEnabled));
                    OnPropertyChanged(nameof(IsConversationViewerEnabled));
                    OnPropertyChanged(nameof(IsSessionExportable));
                    StopHandlingWatch();
                    // 起動済みになったため timeline フォルダの常時監視を開始
                    StartFolderWatch();
                }
            };

            // Invoke blocks the watcher thread until the UI applies the change. Without an
            // application dispatcher, or when already on the UI thread, the update runs directly.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(apply);
            }
            else
            {
                apply();
            }
        }

        /// <summary> 選択された行が要約未記入かどうかを判定し、記入待ちを開始／停止する </summary>
        private void UpdateSummaryWatchForSelection()
        {
            var entry = _selectedEntry;
            // IsSummaryPending comes from the row. Selecting any other kind of row stops the
            // summary watch, so at most one report is waited on.
            if (entry != null && entry.IsSummaryPending)
            {
                StartSummaryWatch(entry.ReportFileName, entry.Folder);
            }
            else
            {
                StopSummaryWatch();
            }
        }

        /// <summary> 指定レポートの要約未記入を監視し、要約が記入されたら自動反映して停止する </summary>
        private void StartSummaryWatch(string? reportFileName, string? folder)
        {
            if (string.IsNullOrEmpty(reportFileName))
            {
                return;
            }
            if (string.IsNullOrEmpty(folder))
            {
                return;
            }
            // A watch is reused only when both the name and the folder match, because the same
            // file name could be watched in a different folder.
            if (string.Equals(_summaryWatchTarget, reportFileName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(_summaryWatchFolder, folder, StringComparison.OrdinalIgnoreCase)
                && _summaryWatcher != null)
            {
                return;
            }
            StopSummaryWatch();
            try
            {
                // The report itself is watched in timeline/<folder>, not the handling folder. Size
                // is in the filter so that content added to the file also raises Changed.
                string dir = System.IO.Path.Combine(_projectPath, "timeline", folder);
                Directory.CreateDirectory(dir);
                var watcher = new FileSystemWatcher(dir, reportFileName)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime
                };
                watcher.Created += OnSummaryFileChanged;
                watcher.Changed += OnSummaryFileChanged;
                watcher.Renamed += OnSummaryFileRenamed;
                watcher.EnableRaisingEvents = true;
                _summaryWatcher = watcher;
                _summaryWatchTarget = reportFileName;
                _summaryWatchFolder = folder;
            }
            catch
            {
                // 監視開始に失敗しても機能は継続する
            }
        }

        /// <summary> 要約の待機監視を停止する </summary>
        public void StopSummaryWatch()
        {
            try
            {
                if (_summaryWatcher != null)
                {
                    _summaryWatcher.EnableRaisingEvents = false;
                    _summaryWatcher.Created -= OnSummaryFileChanged;
                    _summaryWatcher.Changed -= OnSummaryFileChanged;
                    _summaryWatcher.Renamed -= OnSummaryFileRenamed;
                    _summaryWatcher.Dispose();
                }
            }
            catch
            {
                // 解放失敗は無視
            }
            finally
            {
                _summaryWatcher = null;
                _summaryWatchTarget = null;
                _summaryWatchFolder = null;
            }
        }

        private void OnSummaryFileChanged(object? sender, FileSystemEventArgs e)
        {
            var target = _summaryWatchTarget;
            var folder = _summaryWatchFolder;
            if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(folder))
            {
                return;
            }
            RefreshSummaryFromFile(target, folder);
        }

        private void OnSummaryFileRenamed(object? sender, RenamedEventArgs e)
        {
            var target = _summaryWatchTarget;
            var folder = _summaryWatchFolder;
            if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(folder))
            {
                return;
            }
            RefreshSummaryFromFile(target, folder);
        }

        /// <summary> レポートの要約を読み直し、該当エントリへ反映する。記入されたら監視を停止する </summary>
        private void RefreshSummaryFromFile(string reportFileName, string folder)
        {
            string body;
            try
            {
                // The file is read again from disk each time; a missing file simply returns until
                // the next event.
                string filePath = System.IO.Path.Combine(_projectPath, "timeline", folder, reportFileName);
                if (!File.Exists(filePath))
                {
                    return;
                }
                (_, body) = TimelineReadyMetadata.Load(filePath);
            }
            catch
            {
                // ファイル読み込み失敗は無視（次の変更で再試行）
                return;
            }

            Action apply = () =>
            {
                foreach (var row in LogEntries.Where(e => string.Equals(e.ReportFileName, reportFileName, StringComparison.OrdinalIgnoreCase)))
                {
                    // The body replaces the Summary even when it is empty, so all rows for the
                    // report stay consistent with the file.
                    if (row.Summary != body)
                    {
                        row.Summary = body ?? string.Empty;
                    }
                }
                // 記入されたら監視を停止
                if (!string.IsNullOrEmpty(body))
                {
                    StopSummaryWatch();
                }
            };

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(apply);
            }
            else
            {
                apply();
            }
        }

        /// <summary> ready / draft / done / abort フォルダおよび log フォルダの新規作成・削除・リネームを監視する。
        /// 変化の通知を受けたらリストを再読み込みする。 </summary>
        public void StartFolderWatch()
        {
            // Existing watchers mean watching is already on, so repeated calls from the selection
            // and refresh paths do not create duplicates.
            if (_folderWatchers.Count > 0)
            {
                return;
            }
            try
            {
                // Each report folder is watched for .md files being created, deleted or renamed.
                // Content edits to a report raise no reload, because no Changed handler is
                // attached here.
                foreach (string sub in new[] { "ready", "draft", "done", "abort" })
                {
                    string dir = System.IO.Path.Combine(_projectPath, "timeline", sub);
                    Directory.CreateDirectory(dir);
                    var watcher = new FileSystemWatcher(dir, "*.md")
                    {
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                        IncludeSubdirectories = false
                    };
                    watcher.Created += OnFolderFilesChanged;
                    watcher.Deleted += OnFolderFilesChanged;
                    watcher.Renamed += OnFolderFilesRenamed;
                    watcher.EnableRaisingEvents = true;
                    _folderWatchers.Add(watcher);
                }

                // log フォルダの *.log 作成・更新を監視（ログ行の増減を拾う）
                string logDir = System.IO.Path.Combine(_projectPath, "timeline", "log");
                // The log folder is watched for Created, Changed and Renamed on .log files, so new
                // or appended log rows trigger a reload. Deletions are not subscribed here.
                Directory.CreateDirectory(logDir);
                var logWatcher = new FileSystemWatcher(logDir, "*.log")
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                    IncludeSubdirectories = false
                };
                logWatcher.Created += OnFolderFilesChanged;
                logWatcher.Changed += OnFolderFilesChanged;
                logWatcher.Renamed += OnFolderFilesRenamed;
                logWatcher.EnableRaisingEvents = true;
                _folderWatchers.Add(logWatcher);
            }
            catch
            {
                // A failure partway through releases every watcher already created, so
                // IsFolderWatching does not report a half-built set.
                StopFolderWatch();
            }
        }

        /// <summary> フォルダ監視中かどうか </summary>
        public bool IsFolderWatching => _folderWatchers.Count > 0;

        /// <summary> 停止した監視を、閉じずに残る画面のために再開する </summary>
        public void ResumeWatches(bool folderWatch)
        {
            // The caller chooses whether to restart the folder watchers. The two selection-based
            // watches are always recomputed from the current selection.
            if (folderWatch) StartFolderWatch();
            UpdateHandlingWatchForSelection();
            UpdateSummaryWatchForSelection();
        }

        /// <summary> フォルダ監視を停止する </summary>
        public void StopFolderWatch()
        {
            try
            {
                // All four handlers are removed from every watcher. Removing a handler that was
                // never added has no effect, so both kinds of watcher share one loop.
                foreach (var watcher in _folderWatchers)
                {
                    try
                    {
                        watcher.EnableRaisingEvents = false;
                        watcher.Created -= OnFolderFilesChanged;
                        watcher.Changed -= OnFolderFilesChanged;
                        watcher.Deleted -= OnFolderFilesChanged;
                        watcher.Renamed -= OnFolderFilesRenamed;
                        watcher.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // The list is emptied in finally, so a later StartFolderWatch can rebuild the set
                // even if a Dispose failed.
                _folderWatchers.Clear();
            }
        }

        private void OnFolderFilesChanged(object? sender, FileSystemEventArgs e)
        {
            ScheduleFolderRefresh();
        }

        private void OnFolderFilesRenamed(object? sender, RenamedEventArgs e)
        {
            ScheduleFolderRefresh();
        }

        /// <summary> ファイル操作が落ち着いた頃にリロードを行う。短時間に複数イベントが来た場合はまとめて一度だけ実行する </summary>
        private void ScheduleFolderRefresh()
        {
            // Debounces bursts of file events. Example: an event at t=0 reloads at once and
            // records the time. Events at t=100 and t=300 fall inside 500 ms; the first sets the
            // pending flag and schedules one reload 1500 ms later, and the second sees the flag
            // already set and returns.
            var now = DateTime.UtcNow;
            // 直近のリロードから一定時間内の通知はまとめて、遅延後にリロードする
            if ((now - _lastFolderRefreshUtc).TotalMilliseconds < 500)
            {
                // すでに待機中なら何もしない
                if (Interlocked.Exchange(ref _folderRefreshPending, 1) == 0)
                {
                    // Only the caller that flips the flag from 0 to 1 reaches this line. The delay
                    // runs off the UI thread, and the reload is then posted to the dispatcher.
                    _ = Task.Run(async () =>
                    {
                        try { await Task.Delay(1500); } catch { }  // ファイル操作完了後の猶予
                        Interlocked.Exchange(ref _folderRefreshPending, 0);
                        // The flag and the timestamp are reset before the reload, so events right
                        // after a deferred reload are again grouped into the next deferred one.
                        _lastFolderRefreshUtc = DateTime.UtcNow;
                        var dispatcher = Application.Current?.Dispatcher;
                        try
                        {
                            if (dispatcher != null && !dispatcher.CheckAccess())
                            {
                                // BeginInvoke queues the reload without making the background task
                                // wait for the UI thread. Errors while posting are swallowed.
                                dispatcher.BeginInvoke((Action)RefreshFolderState);
                            }
                            else
                            {
                                RefreshFolderState();
                            }
                        }
                        catch { }
                    });
                }
                return;
            }
            // Outside the 500 ms window the reload happens now, and this time starts a new window.
            _lastFolderRefreshUtc = now;
            {
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    dispatcher.BeginInvoke((Action)RefreshFolderState);
                    return;
                }
                RefreshFolderState();
            }
        }

        /// <summary> フォルダ変化に応じてリストを再読み込みする（未保存の編集がない場合） </summary>
        private void RefreshFolderState()
        {
            // While unsaved edits exist the folder reload is skipped entirely, not queued; later
            // notifications, or RefreshData, load the changes.
            if (IsDirty)
            {
                // 未保存の編集があるときはユーザー操作を優先して触らない
                return;
            }
            // The name is captured before the reload because LoadLogsForRange replaces every row
            // object, so the old reference cannot be reselected.
            string? savedReportFileName = SelectedEntry?.ReportFileName;
            LoadLogsForRange();

            if (savedReportFileName != null)
            {
                // リロード後、削除されていたら選択をクリアする（次の行が選ばれることによる意図しない状態を避ける）
                var match = LogEntries.FirstOrDefault(e => string.Equals(e.ReportFileName, savedReportFileName, StringComparison.OrdinalIgnoreCase));
                // The selection is set to the matching new row or to null, so no neighbouring row
                // becomes selected by accident when the report has gone.
                SelectedEntry = match;
                if (match != null)
                {
                    EnsurePageForEntry(match);
                    ScrollToSelectedEntry?.Invoke();
                }
            }
        }

        #region ICommand

        private void EnsurePageForEntry(TimelineLogEntry entry)
        {
            // Uses the row's position in LogEntries, which is the sorted order. Example: index 120
            // with page size 50 gives page 120/50+1 = 3. A row not in the list leaves the page
            // unchanged.
            var idx = LogEntries.IndexOf(entry);
            if (idx < 0)
            {
                return;
            }
            CurrentPage = (idx / _pageSize) + 1;
        }

        public ICommand CopyReportNameCommand { get; }
        public ICommand CopyPromptCommand { get; }
        public ICommand DeleteReportCommand { get; }
        public ICommand ChangeReportKbnCommand { get; }
        public ICommand ChangeReportFolderCommand { get; }
        public ICommand ChangeReportAuthorCommand { get; }
        public ICommand ChangeReportFeatureIdCommand { get; }
        public ICommand DeleteSessionCommand { get; }
        public bool IsDeleteMenuItemVisible
        {
            // The delete item shows only for rows whose folder Kbns.IsDeletableFolder accepts.
            // DeleteReport checks the same rule again before it acts.
            get => SelectedEntry != null && Kbns.IsDeletableFolder(SelectedEntry.Folder);
        }
        public bool IsSessionDeleteEnabled
        {
            // Session deletion needs a recorded session ID. DeleteSession also checks the agent's
            // support before it runs.
            get => SelectedEntry != null && !string.IsNullOrEmpty(SelectedEntry.SessionId);
        }
        public bool IsSessionExportFileEnabled
        {
            // Checks the disk each time the binding asks. It is refreshed through the explicit
            // notifications on selection change and after an export, not by a file watcher.
            get
            {
                if (SelectedEntry == null)
                {
                    return false;
                }
                string exportName = GetReportExportName();
                return File.Exists(GetSessionExportPath(exportName));
            }
        }
        public bool IsConversationViewerEnabled
        {
            // Uses the same test as IsSessionExportFileEnabled: the conversation viewer needs the
            // exported JSON, because it builds its Markdown from that file.
            get
            {
                if (SelectedEntry == null)
                {
                    return false;
                }
                string exportName = GetReportExportName();
                return File.Exists(GetSessionExportPath(exportName));
            }
        }
        public bool IsSessionExportable
        {
            get
            {
                if (SelectedEntry == null)
                {
                    return false;
                }
                // Export needs both a host and a session ID, and the host must be this machine
                // ignoring case, because the agent's session data exists only on the machine that
                // ran it.
                string host = SelectedEntry.Host ?? "";
                string sessionId = SelectedEntry.SessionId ?? "";
                return !string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(sessionId) &&
                       string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            }
        }
        public ICommand ShowDetailCommand { get; }
        public ICommand OpenTemplateListCommand { get; }
        public ICommand ShowTemplateListCommand { get; }
        public ICommand ShowHelpCommand { get; }
        public ICommand ShowSearchDetailCommand { get; }
        public ICommand ExportSessionCommand { get; }
        public ICommand OpenSessionExportFileCommand { get; }
        public ICommand OpenConversationViewerCommand { get; }
        public ICommand ShowMdViewerCommand { get; }
        public ICommand ShowHarnessWBSListCommand { get; }
        public ICommand ShowFrequentPromptListCommand { get; }
        public System.Windows.Media.ImageSource? SaveIcon { get; }
        public System.Windows.Media.ImageSource? RefreshIcon { get; }
        public ICommand RefreshCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand OpenWithSessionCommand { get; }
        public ICommand OpenFolderCommand { get; }
        public ICommand NewTimelineCommand { get; }
        public ICommand OpenLogFolderCommand { get; }
        public ICommand OpenDailyLogCommand { get; }
        public ICommand ShowUnfinishedTimelineCommand { get; }
        public ICommand GoFirstCommand { get; }
        public ICommand GoPreviousCommand { get; }
        public ICommand GoNextCommand { get; }
        public ICommand GoLastCommand { get; }
        public ICommand GoFirstPeriodCommand { get; }
        public ICommand GoPrevPeriodCommand { get; }
        public ICommand GoNextPeriodCommand { get; }
        public ICommand GoLastPeriodCommand { get; }
        public ICommand GoTodayCommand { get; }
        public ICommand GoWeekCommand { get; }

        public System.Windows.Media.ImageSource? OpenCodeIcon { get; }
        public System.Windows.Media.ImageSource? OpenFolderIcon { get; }
        public System.Windows.Media.ImageSource? NewTimelineIcon { get; }
        public System.Windows.Media.ImageSource? LogFolderIcon { get; }
        public System.Windows.Media.ImageSource? DailyLogIcon { get; }
        public System.Windows.Media.ImageSource? UnfinishedTimelineIcon { get; }
        public System.Windows.Media.ImageSource? NoteIcon { get; }
        public System.Windows.Media.ImageSource? MdViewerIcon { get; }
        public System.Windows.Media.ImageSource? TemplateListIcon { get; }
        public System.Windows.Media.ImageSource? HelpIcon { get; }
        public System.Windows.Media.ImageSource? ExportIcon { get; }
        public System.Windows.Media.ImageSource? HarnessWbsIcon { get; }
        public System.Windows.Media.ImageSource? FrequentPromptIcon { get; }
        public System.Windows.Media.ImageSource? GoFirstIcon { get; }
        public System.Windows.Media.ImageSource? GoPreviousIcon { get; }
        public System.Windows.Media.ImageSource? GoNextIcon { get; }
        public System.Windows.Media.ImageSource? GoLastIcon { get; }
        /// <summary>
        /// The period and page navigation buttons reuse the four arrow icons loaded in the
        /// constructor.
        /// </summary>
        public System.Windows.Media.ImageSource? GoFirstPeriodIcon => GoFirstIcon;
        public System.Windows.Media.ImageSource? GoPrevPeriodIcon => GoPreviousIcon;
        public System.Windows.Media.ImageSource? GoNextPeriodIcon => GoNextIcon;
        public System.Windows.Media.ImageSource? GoLastPeriodIcon => GoLastIcon;
        public System.Windows.Media.ImageSource? GoFirstPageIcon => GoFirstIcon;
        public System.Windows.Media.ImageSource? GoPrevPageIcon => GoPreviousIcon;
        public System.Windows.Media.ImageSource? GoNextPageIcon => GoNextIcon;
        public System.Windows.Media.ImageSource? GoLastPageIcon => GoLastIcon;


        public ICommand GoFirstPageCommand { get; }
        public ICommand GoPrevPageCommand { get; }
        public ICommand GoNextPageCommand { get; }
        public ICommand GoLastPageCommand { get; }

        public ObservableCollection<FlagOptionItem> FlagOptions { get; }
        public ObservableCollection<FlagOptionItem> FlagFilterOptions { get; }
        public ObservableCollection<string> EvaluationOptions { get; }

        /// <summary>
        /// Changing the start date pulls the end date up when the range would be inverted, then
        /// reloads. Example: From moves to the 10th while To is the 5th, so To also becomes the
        /// 10th.
        /// </summary>
        public DateTime? FromDate
        {
            get => _fromDate;
            set
            {
                if (_fromDate != value)
                {
                    _fromDate = value;
                    OnPropertyChanged(nameof(FromDate));

                    if (_fromDate.HasValue && _toDate.HasValue && _fromDate.Value > _toDate.Value)
                    {
                        _toDate = _fromDate;
                        OnPropertyChanged(nameof(ToDate));
                    }

                    LoadLogsForRange();
                }
            }
        }

        /// <summary>
        /// Mirror of FromDate. An end date before the start pulls the start down to the same day,
        /// then the list reloads.
        /// </summary>
        public DateTime? ToDate
        {
            get => _toDate;
            set
            {
                if (_toDate != value)
                {
                    _toDate = value;
                    OnPropertyChanged(nameof(ToDate));

                    if (_fromDate.HasValue && _toDate.HasValue && _fromDate.Value > _toDate.Value)
                    {
                        _fromDate = _toDate;
                        OnPropertyChanged(nameof(FromDate));
                    }

                    LoadLogsForRange();
                }
            }
        }

        public string SearchAuthor
        {
            get => _searchAuthor;
            set
            {
                // The author filter is not trimmed and ignores the detail-edit suppression, so
                // each keystroke bound to it reloads the list.
                if (_searchAuthor != value)
                {
                    _searchAuthor = value;
                    OnPropertyChanged(nameof(SearchAuthor));
                    LoadLogsForRange();
                }
            }
        }

        public string SearchKey
        {
            get => _searchKey;
            set
            {
                // Search text is trimmed before it is compared, so typing only spaces equals the
                // empty filter and causes no reload.
                var v = (value ?? string.Empty).Trim();
                if (_searchKey != v)
                {
                    _searchKey = v;
                    OnPropertyChanged(nameof(SearchKey));
                    OnPropertyChanged(nameof(HasDetailFilter));
                    if (!_suppressDetailRefresh)
                    {
                        LoadLogsForRange();
                    }
                }
            }
        }

        public string SearchHost
        {
            get => _searchHost;
            set
            {
                // Substring match on the row's host, applied only as LoadLogsForRange allows. An
                // empty value shows rows from all hosts.
                if (_searchHost != value)
                {
                    _searchHost = value;
                    OnPropertyChanged(nameof(SearchHost));
                    LoadLogsForRange();
                }
            }
        }

        public bool IncludeIncomplete
        {
            get => _includeIncomplete;
            set
            {
                // Also decides whether abort reports are read at all and whether unfinished
                // folders pass the filter, so changing it reloads.
                if (_includeIncomplete != value)
                {
                    _includeIncomplete = value;
                    OnPropertyChanged(nameof(IncludeIncomplete));
                    LoadLogsForRange();
                }
            }
        }

        // ===== 詳細検索バー (D20) =====

        public string SearchReport
        {
            get => _searchReport;
            set
            {
                // Each detail-bar setter stores trimmed text, raises HasDetailFilter for the
                // button highlight, and reloads unless a detail edit is in progress.
                var v = (value ?? string.Empty).Trim();
                if (_searchReport != v)
                {
                    _searchReport = v;
                    OnPropertyChanged(nameof(SearchReport));
                    OnPropertyChanged(nameof(HasDetailFilter));
                    if (!_suppressDetailRefresh)
                    {
                        LoadLogsForRange();
                    }
                }
            }
        }

        public string SearchParentReport
        {
            get => _searchParentReport;
            set
            {
                var v = (value ?? string.Empty).Trim();
                if (_searchParentReport != v)
                {
                    _searchParentReport = v;
                    OnPropertyChanged(nameof(SearchParentReport));
                    OnPropertyChanged(nameof(HasDetailFilter));
                    if (!_suppressDetailRefresh)
                    {
                        LoadLogsForRange();
                    }
                }
            }
        }

        public string SearchFeatureId
        {
            get => _searchFeatureId;
            set
            {
                var v = (value ?? string.Empty).Trim();
                if (_searchFeatureId != v)
                {
                    _searchFeatureId = v;
                    OnPropertyChanged(nameof(SearchFeatureId));
                    OnPropertyChanged(nameof(HasDetailFilter));
                    if (!_suppressDetailRefresh)
                    {
                        LoadLogsForRange();
                    }
                }
            }
        }

        public string SearchControlNo
        {
            get => _searchControlNo;
            set
            {
                var v = (value ?? string.Empty).Trim();
                if (_searchControlNo != v)
                {
                    _searchControlNo = v;
                    OnPropertyChanged(nameof(SearchControlNo));
                    OnPropertyChanged(nameof(HasDetailFilter));
                    if (!_suppressDetailRefresh)
                    {
                        LoadLogsForRange();
                    }
                }
            }
        }

        public string SearchAgent
        {
            get => _searchAgent;
            set
            {
                var v = (value ?? string.Empty).Trim();
                if (_searchAgent != v)
                {
                    _searchAgent = v;
                    OnPropertyChanged(nameof(SearchAgent));
                    OnPropertyChanged(nameof(HasDetailFilter));
                    if (!_suppressDetailRefresh)
                    {
                        LoadLogsForRange();
                    }
                }
            }
        }

        public string SearchSessionId
        {
            get => _searchSessionId;
            set
            {
                var v = (value ?? string.Empty).Trim();
                if (_searchSessionId != v)
                {
                    _searchSessionId = v;
                    OnPropertyChanged(nameof(SearchSessionId));
                    OnPropertyChanged(nameof(HasDetailFilter));
                    if (!_suppressDetailRefresh)
                    {
                        LoadLogsForRange();
                    }
                }
            }
        }

        public string SearchFlag
        {
            get => _searchFlag;
            set
            {
                // The flag value is not trimmed. The empty string is the blank first entry of
                // FlagFilterOptions and means no flag filter.
                var v = value ?? string.Empty;
                if (_searchFlag != v)
                {
                    _searchFlag = v;
                    OnPropertyChanged(nameof(SearchFlag));
                    OnPropertyChanged(nameof(HasDetailFilter));
                    if (!_suppressDetailRefresh)
                    {
                        LoadLogsForRange();
                    }
                }
            }
        }

        public string SearchAttachment
        {
            get => _searchAttachment;
            set
            {
                if (_searchAttachment != value)
                {
                    // Holds one of the two attachment caption labels or empty. LoadLogsForRange
                    // compares it to those captions exactly, so any other text filters nothing.
                    _searchAttachment = value ?? string.Empty;
                    OnPropertyChanged(nameof(SearchAttachment));
                    OnPropertyChanged(nameof(HasDetailFilter));
                    if (!_suppressDetailRefresh)
                    {
                        LoadLogsForRange();
                    }
                }
            }
        }

        /// <summary> 詳細検索条件が1つでも入力されているか（ボタンの強調表示用） </summary>
        public bool HasDetailFilter
            => !string.IsNullOrWhiteSpace(_searchReport)
            || !string.IsNullOrWhiteSpace(_searchParentReport)
            || !string.IsNullOrWhiteSpace(_searchFeatureId)
            || !string.IsNullOrWhiteSpace(_searchControlNo)
            || !string.IsNullOrWhiteSpace(_searchAgent)
            || !string.IsNullOrWhiteSpace(_searchSessionId)
            || !string.IsNullOrWhiteSpace(_searchFlag)
            || !string.IsNullOrWhiteSpace(_searchAttachment)
            || !string.IsNullOrWhiteSpace(_searchKey);

        /// <summary> 詳細検索条件をまとめてクリアし、一覧を再検索する（期間・作業実体・ホストは維持） </summary>
        public void ClearDetailFilter()
        {
            // The fields are set directly instead of through the setters, so clearing nine
            // conditions causes one reload at the end rather than nine.
            _searchReport = string.Empty;
            _searchParentReport = string.Empty;
            _searchFeatureId = string.Empty;
            _searchControlNo = string.Empty;
            _searchAgent = string.Empty;
            _searchSessionId = string.Empty;
            _searchFlag = string.Empty;
            _searchAttachment = string.Empty;
            _searchKey = string.Empty;

            OnPropertyChanged(nameof(SearchReport));
            OnPropertyChanged(nameof(SearchParentReport));
            OnPropertyChanged(nameof(SearchFeatureId));
            OnPropertyChanged(nameof(SearchControlNo));
            OnPropertyChanged(nameof(SearchAgent));
            OnPropertyChanged(nameof(SearchSessionId));
            OnPropertyChanged(nameof(SearchFlag));
            OnPropertyChanged(nameof(SearchAttachment));
            OnPropertyChanged(nameof(SearchKey));
            OnPropertyChanged(nameof(HasDetailFilter));
            // Honors BeginDetailEdit, so a dialog can clear the fields and choose when to search.
            if (!_suppressDetailRefresh)
            {
                LoadLogsForRange();
            }
        }

        /// <summary> 詳細検索バーの入力内容で再検索する </summary>
        public void ExecuteDetailSearch()
        {
            // A plain reload that uses whatever the detail fields hold, including values stored
            // while reloads were suppressed.
            LoadLogsForRange();
        }

        /// <summary> 詳細検索バーをインライン編集している間の再読み込みを抑止する（詳細検索ダイアログからの利用） </summary>
        public void BeginDetailEdit()
        {
            // Only the detail-bar setters and ClearDetailFilter check this flag. Dates, author,
            // host and the filter checkboxes still reload while it is set.
            _suppressDetailRefresh = true;
        }

        /// <summary> 再読み込みの抑止を解除する </summary>
        public void EndDetailEdit()
        {
            _suppressDetailRefresh = false;
        }

        public ObservableCollection<SelectableFilterItem> KbnFilterOptions { get; }
        public string SelectedKbnSummary
        {
            get
            {
                // Lists the selected kbn names in sorted order. With nothing selected it shows the
                // LBL0212 caption, and the list is not restricted by kbn.
                var selected = KbnFilterOptions
                    .Where(f => f.IsSelected)
                    .Select(f => f.Name)
                    .OrderBy(x => x)
                    .ToList();
                return selected.Count == 0 ? Captions.LBL0212 : string.Join(", ", selected);
            }
        }

        public void UpdateKbnFilter(string kbn, bool isSelected)
        {
            // Matching is by Value, not by display name. Setting IsSelected fires
            // OnKbnFilterItemChanged, which reloads. An unknown kbn is ignored.
            var item = KbnFilterOptions.FirstOrDefault(f => f.Value == kbn);
            if (item != null)
            {
                item.IsSelected = isSelected;
            }
        }

        public ObservableCollection<SelectableFilterItem> FolderFilterOptions { get; }
        public string SelectedFolderSummary
        {
            get
            {
                var selected = FolderFilterOptions
                    .Where(f => f.IsSelected)
                    .Select(f => f.Name)
                    .OrderBy(x => x)
                    .ToList();
                return selected.Count == 0 ? Captions.LBL0212 : string.Join(", ", selected);
            }
        }

        public void UpdateFolderFilter(string folder, bool isSelected)
        {
            // Folder items are matched by Name, which is the folder key itself, for example ready.
            var item = FolderFilterOptions.FirstOrDefault(f => f.Name == folder);
            if (item != null)
            {
                item.IsSelected = isSelected;
            }
        }


        public string ProjectFolderPath => _projectPath;

        public string ProjectFolderName => _projectFolderName;

        /// <summary> 画面常駐のプロジェクトエージェント解決元（未起動時の記録値用） </summary>
        public Func<string?>? CurrentProjectAgentProvider { get; set; }

        /// <summary> プロジェクトフォルダ表示文字列（フォルダ名 + フォルダパス形式） </summary>
        public string ProjectFolderDisplay
        {
            get
            {
                // Without a folder name the display is empty. Otherwise it looks like proj
                // (C:\work\proj).
                if (string.IsNullOrEmpty(_projectFolderName))
                {
                    return "";
                }
                return _projectFolderName + " (" + _projectPath + ")";
            }
        }

        public string WindowTitle => "M02:" + Captions.LBL0200 + "[" + _projectFolderName + "]";

        public Captions Captions => Captions.Default;

        public int PageSize
        {
            get => _pageSize;
            set
            {
                // A new page size returns to page 1, because the old page number may not exist at
                // the new size.
                if (_pageSize != value)
                {
                    _pageSize = value;
                    OnPropertyChanged(nameof(PageSize));
                    _currentPage = 1;
                    OnPropertyChanged(nameof(CurrentPage));
                    UpdatePagedEntries();
                }
            }
        }

        public int CurrentPage
        {
            get => _currentPage;
            set
            {
                // Requests outside the range are clamped. Example: with 3 pages, 5 becomes 3 and 0
                // becomes 1, so the previous and next commands need no bounds checks of their own.
                var computed = TotalPages <= 0 ? 1 : Math.Clamp(value, 1, TotalPages);
                if (_currentPage != computed)
                {
                    _currentPage = computed;
                    OnPropertyChanged(nameof(CurrentPage));
                    UpdatePagedEntries();
                }
            }
        }

        private int _totalCount;
        public int TotalCount
        {
            get => _totalCount;
            private set
            {
                if (_totalCount != value)
                {
                    _totalCount = value;
                    OnPropertyChanged(nameof(TotalCount));
                }
            }
        }

        public int TotalPages
        {
            get => _totalPages;
            private set
            {
                if (_totalPages != value)
                {
                    _totalPages = value;
                    OnPropertyChanged(nameof(TotalPages));
                }
            }
        }

        public string PageInfo
        {
            get
            {
                if (TotalCount == 0)
                {
                    return string.Format(Tools.Captions.Default.LBL0272, 0, 0, 0, 1, 1);
                }
                // Example: 120 rows, page size 50, page 3 gives rows 101 to min(150, 120) = 120 of
                // 120, page 3 of 3. An empty list shows 0 to 0 of 0, page 1 of 1.
                var startIndex = (_currentPage - 1) * _pageSize + 1;
                var endIndex = Math.Min(_currentPage * _pageSize, TotalCount);
                return string.Format(Tools.Captions.Default.LBL0272, startIndex, endIndex, TotalCount, _currentPage, TotalPages);
            }
        }

        #endregion

        public M02_TimelineLogViewerViewModel(string projectPath, string projectFolderName)
        {
            // The folder name is used for the window title and for the child windows opened from
            // this view.
            _projectPath = projectPath;
            _projectFolderName = projectFolderName;

            // The first view starts at the newest log date with no end date, so it shows that day
            // and anything later.
            var latestDate = TimelineDateNavigator.GetLatestLogDate(projectPath);
            _fromDate = latestDate;
            _toDate = null;

            // All kbn items start as they come from Kbns.KbnFilterItemList, and each is hooked so
            // that checking or unchecking it reloads.
            KbnFilterOptions = new ObservableCollection<SelectableFilterItem>(Kbns.KbnFilterItemList);

            foreach (var item in KbnFilterOptions)
            {
                item.PropertyChanged += OnKbnFilterItemChanged;
            }

            // Folder items start unselected, which means no folder restriction.
            FolderFilterOptions = new ObservableCollection<SelectableFilterItem>(
                Constants.Kbns.TimelineFolders.Select(f => new SelectableFilterItem(f, false)));

            foreach (var item in FolderFilterOptions)
            {
                item.PropertyChanged += OnFolderFilterItemChanged;
            }

            // When captions change language, both filter lists are rebuilt so their display names
            // update. Kbn selection is restored by Value, and folder selection by Name, which is
            // the folder key.
            // A weak subscription: the captions outlive this view model and do not keep it alive.
            PropertyChangedEventManager.AddHandler(Captions.Default, (_, _) =>
            {
                // Selections are captured by key before the lists are cleared. On rebuild,
                // IsSelected is set before the handler is attached, so restoring a selection does
                // not trigger a reload; the rows themselves do not change.
                var selectedKbns = new HashSet<string>(KbnFilterOptions.Where(f => f.IsSelected).Select(f => f.Value));
                var selectedFolders = new HashSet<string>(FolderFilterOptions.Where(f => f.IsSelected).Select(f => f.Name));
                KbnFilterOptions.Clear();
                foreach (var kbnItem in Constants.Kbns.KbnFilterItemList)
                {
                    kbnItem.IsSelected = selectedKbns.Contains(kbnItem.Value);
                    kbnItem.PropertyChanged += OnKbnFilterItemChanged;
                    KbnFilterOptions.Add(kbnItem);
                }
                FolderFilterOptions.Clear();
                foreach (var folder in Constants.Kbns.TimelineFolders)
                {
                    var folderItem = new SelectableFilterItem(folder, false);
                    folderItem.IsSelected = selectedFolders.Contains(folder);
                    folderItem.PropertyChanged += OnFolderFilterItemChanged;
                    FolderFilterOptions.Add(folderItem);
                }
                OnPropertyChanged(nameof(SelectedKbnSummary));
                OnPropertyChanged(nameof(SelectedFolderSummary));
                OnPropertyChanged(nameof(PageInfo));
            }, string.Empty);

            FlagOptions = new ObservableCollection<FlagOptionItem>
            {
                new FlagOptionItem("S", ImageLoader.LoadIcon("icons8-flag-24-red.png")),
                new FlagOptionItem("A", ImageLoader.LoadIcon("icons8-flag-24-yellow.png")),
                new FlagOptionItem("B", ImageLoader.LoadIcon("icons8-flag-24-blue.png")),
                new FlagOptionItem("C", ImageLoader.LoadIcon("icons8-flag-24-green.png"))
            };
            FlagFilterOptions = new ObservableCollection<FlagOptionItem>(FlagOptions);
            // A blank entry with no icon goes first so the flag filter can be set back to no
            // filter.
            FlagFilterOptions.Insert(0, new FlagOptionItem(string.Empty, null));

            EvaluationOptions = new ObservableCollection<string> { "A", "B", "C", "D", "E" };

            CopyReportNameCommand = new RelayCommand(CopyReportName);
            CopyPromptCommand = new RelayCommand(CopyPrompt);
            DeleteReportCommand = new RelayCommand(DeleteReport);
            ChangeReportKbnCommand = new RelayCommand(ChangeReportKbn);
            ChangeReportFolderCommand = new RelayCommand(ChangeReportFolder);
            ChangeReportAuthorCommand = new RelayCommand(ChangeReportAuthor);
            ChangeReportFeatureIdCommand = new RelayCommand(ChangeReportFeatureId);
            DeleteSessionCommand = new RelayCommand(DeleteSession);
            ShowDetailCommand = new RelayCommand(ShowDetail);
            OpenTemplateListCommand = new RelayCommand(OpenTemplateList);
            // Both template commands open the same single template list window.
            ShowTemplateListCommand = new RelayCommand(OpenTemplateList);
            ShowHelpCommand = new RelayCommand(ShowHelp);
            ShowSearchDetailCommand = new RelayCommand(ShowSearchDetail);
            ExportSessionCommand = new RelayCommand(ExportSession);
            OpenSessionExportFileCommand = new RelayCommand(OpenSessionExportFile);
            OpenConversationViewerCommand = new RelayCommand(OpenConversationViewer);
            ShowMdViewerCommand = new RelayCommand(ShowMdViewerDefault);
            ShowHarnessWBSListCommand = new RelayCommand(ShowHarnessWBSList);
            ShowFrequentPromptListCommand = new RelayCommand(ShowFrequentPromptList);
            SaveCommand = new RelayCommand(Save);
            SaveIcon = ImageLoader.LoadIcon("icons8-save-30.png");
            RefreshCommand = new RelayCommand(RefreshData);
            RefreshIcon = ImageLoader.LoadIcon("icons8-refresh-30.png");
            OpenCodeIcon = ImageLoader.LoadIcon("icons8-cmd-48.png");
            OpenFolderIcon = ImageLoader.LoadIcon("icons8-opened-folder-48.png");
            NewTimelineIcon = ImageLoader.LoadIcon("icons8-task-48.png");
            LogFolderIcon = ImageLoader.LoadIcon("icons8-documents-folder-48.png");
            DailyLogIcon = ImageLoader.LoadIcon("icons8-log-100.png");
            UnfinishedTimelineIcon = ImageLoader.LoadIcon("icons8-todo-48.png");
            NoteIcon = ImageLoader.LoadIcon("note_report_en.png");
            MdViewerIcon = ImageLoader.LoadIcon("icons8-document2-64.png");
            TemplateListIcon = ImageLoader.LoadIcon("icons8-doc_clock-48.png");
            HelpIcon = ImageLoader.LoadIcon("icons8-help-40.png");
            ExportIcon = ImageLoader.LoadIcon("icons8-export-64.png");
            HarnessWbsIcon = ImageLoader.LoadIcon("icons8-puzzle-40.png");
            FrequentPromptIcon = ImageLoader.LoadIcon("icons8-price-tag-48.png");
            GoFirstIcon = ImageLoader.LoadIcon("icons8-double-left-30.png");
            GoPreviousIcon = ImageLoader.LoadIcon("icons8-back-30.png");
            GoNextIcon = ImageLoader.LoadIcon("icons8-forward-30.png");
            GoLastIcon = ImageLoader.LoadIcon("icons8-double-right-30.png");
            OpenWithSessionCommand = new RelayCommand(OpenWithSession);
            OpenFolderCommand = new RelayCommand(OpenProjectFolder);
            NewTimelineCommand = new RelayCommand(NewTimeline);
            ShowUnfinishedTimelineCommand = new RelayCommand(ShowUnfinishedTimeline);
            OpenLogFolderCommand = new RelayCommand(OpenLogFolder);
            OpenDailyLogCommand = new RelayCommand(OpenDailyLog);
            GoFirstCommand = new RelayCommand(GoFirst);
            GoPreviousCommand = new RelayCommand(GoPrevious);
            GoNextCommand = new RelayCommand(GoNext);
            GoLastCommand = new RelayCommand(GoLast);
            // The page commands rely on the clamping in CurrentPage. Previous on page 1 asks for
            // page 0, gets 1 back, and changes nothing.
            GoFirstPageCommand = new RelayCommand(() => { CurrentPage = 1; });
            GoPrevPageCommand = new RelayCommand(() => { CurrentPage = _currentPage - 1; });
            GoNextPageCommand = new RelayCommand(() => { CurrentPage = _currentPage + 1; });
            GoLastPageCommand = new RelayCommand(() => { CurrentPage = TotalPages; });
            GoFirstPeriodCommand = new RelayCommand(GoFirstPeriod);
            GoPrevPeriodCommand = new RelayCommand(GoPrevPeriod);
            GoNextPeriodCommand = new RelayCommand(GoNextPeriod);
            GoLastPeriodCommand = new RelayCommand(GoLastPeriod);
            GoTodayCommand = new RelayCommand(GoToday);
            GoWeekCommand = new RelayCommand(GoWeek);

            // The first load runs last because it reads the filter collections created above.
            LoadLogsForRange();
        }

        private void OnKbnFilterItemChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only IsSelected changes reload, and not while _suppressFilterUpdate is set during a
            // bulk change.
            if (e.PropertyName == nameof(SelectableFilterItem.IsSelected) && !_suppressFilterUpdate)
            {
                OnPropertyChanged(nameof(SelectedKbnSummary));
                LoadLogsForRange();
            }
        }

        private void OnFolderFilterItemChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SelectableFilterItem.IsSelected) && !_suppressFilterUpdate)
            {
                OnPropertyChanged(nameof(SelectedFolderSummary));
                LoadLogsForRange();
            }
        }

        private static DateTime GetEarliestLogDate(string projectPath)
        {
            return TimelineDateNavigator.GetEarliestLogDate(projectPath);
        }

        private static DateTime GetLatestLogDate(string projectPath)
        {
            return TimelineDateNavigator.GetLatestLogDate(projectPath);
        }

        /// <summary> データを再読み込みする </summary>
        public void RefreshData()
        {
            // Pending grid edits are committed first so that IsDirty includes them. Yes saves and
            // reloads, No discards by clearing the dirty state and reloads, and Cancel keeps
            // everything.
            CommitPendingEdits?.Invoke();

            if (IsDirty)
            {
                var result = MessageBox.Show(Tools.Messages.MSG_CONFIRM_SAVE_BEFORE_CLOSE, Tools.Captions.Default.LBL0002, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    SaveData();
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

            // The report name survives the reload, while the row object does not.
            string? savedReportFileName = SelectedEntry?.ReportFileName;
            LoadLogsForRange();

            if (savedReportFileName != null)
            {
                // The selection is restored by exact report name. The row's page is then shown,
                // and the view scrolls to it.
                SelectedEntry = LogEntries.FirstOrDefault(e => e.ReportFileName == savedReportFileName);
                if (SelectedEntry != null)
                {
                    EnsurePageForEntry(SelectedEntry);
                    ScrollToSelectedEntry?.Invoke();
                }
            }
        }

        /// <summary> 各ログファイル(log/*.log) から対象期間のTimelineLogEntryを読み込む </summary>
        private void LoadLogsForRange()
        {
            // Steps: read the log files in range, add unlogged reports from the folders, attach
            // WBS codes, then filter, number and page the rows. Every call replaces LogEntries
            // completely and resets the sort.
            var matched = new List<TimelineLogEntry>();

            // ハンドリングフォルダが無ければ作成する
            try { Directory.CreateDirectory(Json_TimelineHandling.GetHandlingDir(_projectPath)); } catch { }

            // log/*.log を走査
            string logDir = System.IO.Path.Combine(_projectPath, "timeline", "log");
            // Cleared before scanning so that SaveData later writes back only the files read in
            // this pass.
            _loadedLogFilePaths.Clear();
            if (Directory.Exists(logDir))
            {
                foreach (var logFile in Directory.GetFiles(logDir, "*.log"))
                {
                    string baseName = System.IO.Path.GetFileNameWithoutExtension(logFile);
                    // The log file's base name gives its date. A file whose name does not parse to
                    // a date is skipped, whatever the range.
                    var fileEntity = TimelineFileEntity.Parse(baseName);
                    DateTime? fileDt = fileEntity?.ToDateTime();
                    if (!fileDt.HasValue)
                        continue;

                    // 対象期間内のファイルのみ処理
                    if (_fromDate.HasValue && fileDt.Value < _fromDate.Value)
                        continue;
                    // Both ends of the range are inclusive, and an unset end is open. With From
                    // set and To null, every file dated on or after From is read.
                    if (_toDate.HasValue && fileDt.Value > _toDate.Value)
                        continue;

                    // The file is read once here and parsed separately. A read or parse failure is
                    // logged and the whole file is skipped, so none of its rows appear in the list.
                    try
                    {
                        // Each parsed row gets its folder from where the report file actually
                        // lives now, and the full path of the log file it came from, which
                        // OpenDailyLog and the save path rely on.
                        string fileContent = File.ReadAllText(logFile);
                        foreach (var entry in TimelineLogParser.ParseAllEntries(fileContent, logFile))
                        {
                            if (entry != null)
                            {
                                entry.Folder = ResolveReportFolder(entry.ReportFileName);
                                entry.LogFileName = logFile;
                                matched.Add(entry);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logService.Log("Log", "ParseError", $"Failed to parse {logFile}: {ex.Message}");
                        continue;
                    }
                    // A file is added only after all its rows parsed, so a file that failed is
                    // never rewritten by SaveData.
                    _loadedLogFilePaths.Add(logFile);
                }
            }

            // ログ行が存在しないレポート（記入者なし）を ready/draft/done フォルダから補完
            var loggedNames = new HashSet<string>(matched.Select(e => e.ReportFileName));
            // A report in these folders with no log row gets a row built from its file and
            // handling data. The name set uses ordinal, case-sensitive comparison.
            AddUnloggedFilesTo("ready", loggedNames, matched);
            AddUnloggedFilesTo("draft", loggedNames, matched);
            AddUnloggedFilesTo("done", loggedNames, matched);
            // Unlogged abort reports are added only when incomplete items are included.
            if (_includeIncomplete)
            {
                AddUnloggedFilesTo("abort", loggedNames, matched);
            }

            _allEntries.Clear();
            // All rows are kept before filtering, so that saving covers rows the filters hide.
            _allEntries.AddRange(matched);

            BuildWbsLookup();
            foreach (var entry in _allEntries)
            {
                // Example: a report listed by two WBS codes shows W1, W2 in RuleChanges. A report
                // in no ADR file gets the empty string.
                if (_wbsLookup.TryGetValue(entry.ReportFileName, out var wbsCodes))
                {
                    entry.RuleChanges = string.Join(", ", wbsCodes);
                }
                else
                {
                    entry.RuleChanges = "";
                }
            }

            LogEntries.Clear();
            // 番号はフィルター通過行のみに連番を振る
            var displayNum = 1;
            // Rows keep their read order: log rows file by file, then unlogged reports by folder.
            // Each condition below uses continue to drop a row.
            foreach (var entry in matched)
            {
                // 簡易検索: 選択された区分フィルター (KbnFilterOptions) によるフィルタリング
                var selectedKbns = KbnFilterOptions.Where(f => f.IsSelected).Select(f => f.Value).ToList();
                // The kbn is parsed from the report file name and compared ignoring case. A name
                // that does not parse has an empty kbn and fails any selected kbn.
                if (selectedKbns.Count > 0)
                {
                    var entryKbn = TimelineFileEntity.Parse(entry.ReportFileName)?.Kbn ?? "";
                    if (!selectedKbns.Any(s => string.Equals(entryKbn, s, StringComparison.OrdinalIgnoreCase)))
                        continue;
                }

                var selectedFolders = FolderFilterOptions.Where(f => f.IsSelected).Select(f => f.Name).ToList();
                // Folder selection compares folder keys exactly, for example ready, against the
                // folder resolved for the row.
                if (selectedFolders.Count > 0 && !selectedFolders.Contains(entry.Folder))
                    continue;

                // The author filter is a case-insensitive substring match, so a partial author
                // code matches.
                if (!string.IsNullOrWhiteSpace(_searchAuthor) && entry.Author.IndexOf(_searchAuthor, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                // The free key keeps a row when any of these eleven fields contains it, ignoring
                // case. Example: key fix keeps a row whose Remarks say Fixed.
                if (!string.IsNullOrWhiteSpace(_searchKey)
                    && entry.Summary.IndexOf(_searchKey, StringComparison.OrdinalIgnoreCase) < 0
                    && entry.ReportFileName.IndexOf(_searchKey, StringComparison.OrdinalIgnoreCase) < 0
                    && (entry.ParentReportFileName ?? string.Empty).IndexOf(_searchKey, StringComparison.OrdinalIgnoreCase) < 0
                    && (entry.FeatureId ?? string.Empty).IndexOf(_searchKey, StringComparison.OrdinalIgnoreCase) < 0
                    && (entry.ControlNo ?? string.Empty).IndexOf(_searchKey, StringComparison.OrdinalIgnoreCase) < 0
                    && (entry.AdditionalTask ?? string.Empty).IndexOf(_searchKey, StringComparison.OrdinalIgnoreCase) < 0
                    && (entry.Status ?? string.Empty).IndexOf(_searchKey, StringComparison.OrdinalIgnoreCase) < 0
                    && (entry.Remarks ?? string.Empty).IndexOf(_searchKey, StringComparison.OrdinalIgnoreCase) < 0
                    && (entry.Agent ?? string.Empty).IndexOf(_searchKey, StringComparison.OrdinalIgnoreCase) < 0
                    && (entry.SessionId ?? string.Empty).IndexOf(_searchKey, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                // The flag must match as a whole value, ignoring case. The empty flag option skips
                // this test.
                if (!string.IsNullOrWhiteSpace(_searchFlag)
                    && !string.Equals(entry.Flag ?? string.Empty, _searchFlag, StringComparison.OrdinalIgnoreCase))
                    continue;

                // ---- 詳細検索バー (D20) ----
                if (!string.IsNullOrWhiteSpace(_searchReport)
                    && entry.ReportFileName.IndexOf(_searchReport, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                // The detail-bar conditions are each case-insensitive substring tests, and a row
                // must pass every non-empty one.
                if (!string.IsNullOrWhiteSpace(_searchParentReport)
                    && (entry.ParentReportFileName ?? string.Empty).IndexOf(_searchParentReport, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                if (!string.IsNullOrWhiteSpace(_searchFeatureId)
                    && (entry.FeatureId ?? string.Empty).IndexOf(_searchFeatureId, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                if (!string.IsNullOrWhiteSpace(_searchControlNo)
                    && (entry.ControlNo ?? string.Empty).IndexOf(_searchControlNo, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                if (!string.IsNullOrWhiteSpace(_searchAgent)
                    && (entry.Agent ?? string.Empty).IndexOf(_searchAgent, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                if (!string.IsNullOrWhiteSpace(_searchSessionId)
                    && (entry.SessionId ?? string.Empty).IndexOf(_searchSessionId, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                // 未完了を含めない設定のときは、未完了フォルダのレポートを対象にしない
                if (!_includeIncomplete && Kbns.IsUnfinishedFolder(entry.Folder))
                    continue;

                // 未完了フォルダおよび記入者なしの abort はホスト検索の対象外。Host検索はそれ以外に適用
                bool bypassHostFilter = _includeIncomplete && entry.Folder == "abort"
                    && string.IsNullOrEmpty(entry.SessionId) && string.IsNullOrEmpty(entry.Host);
                // The host filter is not applied to rows in unfinished folders, or to rows that
                // the bypass rule above exempts. All other rows must contain the host text.
                if (!Kbns.IsUnfinishedFolder(entry.Folder))
                {
                    if (!bypassHostFilter)
                    {
                        if (!string.IsNullOrWhiteSpace(_searchHost) && entry.Host.IndexOf(_searchHost, StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                    }
                }

                // セッションエクスポートファイルの有無をチェック
                if (!string.IsNullOrEmpty(entry.SessionId))
                {
                    // Only rows with a session ID are checked for an export file. Other rows keep
                    // whatever IsSessionFileExists the row already held.
                    string exportName = Path.GetFileNameWithoutExtension(entry.ReportFileName);
                    entry.IsSessionFileExists = System.IO.File.Exists(GetSessionExportPath(exportName));
                }

                // 親レポートファイルの存在チェック
                if (!string.IsNullOrEmpty(entry.ParentReportFileName))
                {
                    // An empty parent name counts as existing, so no missing-parent marker shows
                    // for rows without a parent.
                    entry.ParentReportFileExists = FindParentReportFile(entry.ParentReportFileName);
                }
                else
                {
                    entry.ParentReportFileExists = true;
                }

                // 添付ファイル数のバッジ用（リスト表示ごとに添付フォルダを数え、個別リロードなしで最新化する）
                entry.AttachmentCount = TimelineAttachmentManager.GetAttachmentCount(_projectPath, entry.ReportFileName);

                // 添付ファイル有無フィルター（セレクト：空=指示なし／ラベル=「あり」「なし」）
                if (!string.IsNullOrWhiteSpace(_searchAttachment))
                {
                    // The count is computed before this filter because the filter needs it.
                    // LBL0280 keeps only rows with attachments, LBL0281 keeps only rows without,
                    // and any other value passes all rows.
                    bool hasAttach = entry.AttachmentCount > 0;
                    bool wantAny = string.Equals(_searchAttachment, JalvaTo.Tools.Captions.Default.LBL0280, StringComparison.Ordinal);
                    bool wantNone = string.Equals(_searchAttachment, JalvaTo.Tools.Captions.Default.LBL0281, StringComparison.Ordinal);
                    if ((wantNone && hasAttach) || (wantAny && !hasAttach))
                        continue;
                }

                // Numbers run from 1 over the rows that passed the filters only. ApplySort
                // reorders rows without renumbering them.
                entry.RowNo = displayNum++;
                LogEntries.Add(entry);

                // 親レポートファイル欄を編集した際の存在チェック（ブラウザ起動ボタンの活性切替用）
                entry.PropertyChanged += (_, e) =>
                {
                    // Editing the parent name in the grid rechecks its existence at once, so the
                    // dependent button state follows without a reload.
                    if (e.PropertyName == nameof(TimelineLogEntry.ParentReportFileName))
                    {
                        entry.ParentReportFileExists = string.IsNullOrEmpty(entry.ParentReportFileName)
                                                        || FindParentReportFile(entry.ParentReportFileName);
                    }
                };
            }

            // 期間リロードで行集合が入れ替わるため、列属性ソートはリセットする
            ResetDefaultSort();
        }

        /// <summary> 行ソートを初期状態に戻す </summary>
        private void ResetDefaultSort()
        {
            // Pending edits are committed before the views are reset. Both collections lose any
            // view sort, paging returns to page 1, and the view is told to clear its header
            // arrows.
            CommitPendingEdits?.Invoke();
            CollectionViewSortHelper.ResetViewSort(LogEntries);
            CollectionViewSortHelper.ResetViewSort(PagedEntries);
            _sortMemberPath = null;
            _currentPage = 1;
            OnPropertyChanged(nameof(CurrentPage));
            ClearSortDirections?.Invoke();
            UpdatePagedEntries();
        }

        private void UpdatePagedEntries()
        {
            CommitPendingEdits?.Invoke();
            TotalCount = LogEntries.Count;
            // Ceiling division with at least one page. Example: 101 rows at 50 gives (101+49)/50 =
            // 3 pages, and 0 rows gives 1 page.
            TotalPages = Math.Max(1, (TotalCount + _pageSize - 1) / _pageSize);
            // When the row count shrinks, the current page is pulled back to the last page that
            // still exists.
            if (_currentPage > TotalPages)
            {
                _currentPage = TotalPages;
                OnPropertyChanged(nameof(CurrentPage));
            }

            PagedEntries.Clear();
            // Example: page 3 at size 50 skips 100 rows and takes the next 50, or fewer on the
            // last page.
            var pageItems = LogEntries.Skip((_currentPage - 1) * _pageSize).Take(_pageSize);
            foreach (var item in pageItems)
            {
                PagedEntries.Add(item);
            }

            OnPropertyChanged(nameof(PageInfo));
            // Column widths are recalculated after the page contents change, because the rows
            // shown are different.
            RefreshColumnWidths?.Invoke();
        }

        /// <summary>
        /// レポート一覧をソートする（ヘッダクリック）。
        /// 1回目は昇順、同列の2回目以降は昇順・降順をトグルする。
        /// </summary>
        public void ApplySort(string? sortMemberPath)
        {
            // An empty column path does nothing. Otherwise edits are committed so that the values
            // being sorted are the ones on screen.
            if (string.IsNullOrEmpty(sortMemberPath))
            {
                return;
            }

            CommitPendingEdits?.Invoke();

            // Clicking the same column again toggles the direction. A different column starts
            // ascending.
            if (string.Equals(_sortMemberPath, sortMemberPath, StringComparison.Ordinal))
            {
                _sortDirection = _sortDirection == ListSortDirection.Ascending
                    ? ListSortDirection.Descending
                    : ListSortDirection.Ascending;
            }
            else
            {
                _sortMemberPath = sortMemberPath;
                _sortDirection = ListSortDirection.Ascending;
            }

            // The column path is looked up by reflection on TimelineLogEntry. A path that names no
            // property returns without reordering.
            var prop = typeof(TimelineLogEntry).GetProperty(_sortMemberPath);
            if (prop == null)
            {
                return;
            }

            // Values are compared as their ToString text with ordinal ordering, so numeric columns
            // order by text. A null value comes first when ascending.
            var sorted = _sortDirection == ListSortDirection.Ascending
                ? LogEntries.OrderBy(e => prop.GetValue(e)?.ToString(), StringComparer.Ordinal).ToList()
                : LogEntries.OrderByDescending(e => prop.GetValue(e)?.ToString(), StringComparer.Ordinal).ToList();

            // The same collection is refilled rather than replaced, because the view is bound to
            // this instance.
            LogEntries.Clear();
            foreach (var item in sorted)
            {
                LogEntries.Add(item);
            }

            _currentPage = 1;
            OnPropertyChanged(nameof(CurrentPage));
            UpdatePagedEntries();
        }

        /// <summary> 現在のソート方向（列ヘッダの矢印表示用） </summary>
        public ListSortDirection CurrentSortDirection => _sortDirection;

        /// <summary> 列ヘッダのソート表示をクリアする </summary>
        public Action? ClearSortDirections { get; set; }

        /// <summary> 列幅を最新に揃える（ソート・ページ送り後） </summary>
        public Action? RefreshColumnWidths { get; set; }

        /// <summary> 画面側の編集中の内容を確定する </summary>
        public Action? CommitPendingEdits { get; set; }

        /// <summary> ログ行が存在しないレポートファイル（指定サブフォルダ）をレポート一覧に補完する。 </summary>
        private void AddUnloggedFilesTo(string subFolder, HashSet<string> loggedNames, List<TimelineLogEntry> targetList)
        {
            // The folder path is timeline/<subFolder>. A missing folder adds nothing.
            string dir = System.IO.Path.Combine(_projectPath, "timeline", subFolder);
            if (!Directory.Exists(dir))
            {
                return;
            }

            foreach (var file in Directory.GetFiles(dir, "*.md"))
            {
                string fileName = System.IO.Path.GetFileName(file);
                // A report that already has any log row is skipped, so it is not listed twice.
                if (loggedNames.Contains(fileName))
                {
                    continue;
                }

                // 対象期間外は含めない（ファイル名の日付から判定）
                if (_fromDate.HasValue || _toDate.HasValue)
                {
                    // The date check applies only when at least one end of the range is set. Then
                    // a name that does not parse to a date is excluded; with no range, every
                    // unlogged report is listed.
                    string baseName = System.IO.Path.GetFileNameWithoutExtension(fileName);
                    var fileEntity = TimelineFileEntity.Parse(baseName);
                    DateTime? fileDt = fileEntity?.ToDateTime();
                    if (!fileDt.HasValue || (_fromDate.HasValue && fileDt.Value < _fromDate.Value) || (_toDate.HasValue && fileDt.Value > _toDate.Value))
                    {
                        continue;
                    }
                }

                var reportFileEntity = TimelineFileEntity.Parse(fileName);
                // Values in the handling file take precedence over metadata stored in the report,
                // because SavePreLogMetadata moves edits into the handling file.
                var handling = Json_TimelineHandling.Load(_projectPath, fileName);
                var (meta, body) = TimelineReadyMetadata.Load(file);
                string featureIdText = (handling.FeatureId ?? string.Empty).Trim();
                // The feature ID comes from the first non-empty source: the trimmed handling
                // value, then the report metadata, then the ID parsed from the file name.
                string featureId = !string.IsNullOrEmpty(featureIdText) ? featureIdText : TimelineReadyMetadata.Get(meta, "FeatureId");
                string flag = !string.IsNullOrEmpty(handling.Flag) ? handling.Flag : TimelineReadyMetadata.Get(meta, "Flag");
                string parentReport = !string.IsNullOrEmpty(handling.ParentReportFileName) ? handling.ParentReportFileName : TimelineReadyMetadata.Get(meta, "ParentReportFileName");
                string controlNo = !string.IsNullOrEmpty(handling.ControlNo) ? handling.ControlNo : TimelineReadyMetadata.Get(meta, "ControlNo");
                string remarks = !string.IsNullOrEmpty(handling.Remarks) ? handling.Remarks : TimelineReadyMetadata.Get(meta, "Remarks");
                // With no log line, the report file's last-write time stands in for the log date,
                // and the author is the code parsed from the file name.
                targetList.Add(new TimelineLogEntry
                {
                    ReportFileName = fileName,
                    DateTime = File.GetLastWriteTime(file).ToString("yyyy-MM-dd HH:mm:ss"),
                    Author = reportFileEntity?.Tanto ?? "",
                    Summary = body,
                    SourceChanges = "",
                    SpecChanges = "",
                    RuleChanges = "",
                    Folder = subFolder,
                    Flag = flag,
                    FeatureId = !string.IsNullOrEmpty(featureId) ? featureId : reportFileEntity?.FeatureId ?? "",
                    ParentReportFileName = parentReport,
                    ControlNo = controlNo,
                    Remarks = remarks,
                    Host = handling.Host ?? string.Empty,
                    Agent = handling.Agent ?? string.Empty,
                    SessionId = handling.SessionId ?? string.Empty
                });
            }
        }

        /// <summary> レポートファイル名から所属フォルダ(subFolder)を解決する。運用で他フォルダへ移動された
        /// レポートでも、ログの記録フォルダとは無関係に実体のフォルダを返す </summary>
        private string ResolveReportFolder(string reportFileName)
        {
            // The folder is decided by where the report file is found now, checked across all
            // timeline folders.
            return TimelineReportManager.ResolveReportFolder(reportFileName, _projectPath, Constants.Kbns.TimelineFolders);
        }

        /// <summary> レポートから概要を抽出する </summary>
        private string ExtractSummary(string filePath)
        {
            return TimelineLogParser.ExtractSummary(filePath);
        }

        private async void OpenWithSession()
        {
            // Decision table: host but no session asks before restarting. A session without a host
            // is refused. A session on another host is refused. A session on this host resumes,
            // and neither host nor session launches a new prompt.
            if (SelectedEntry == null)
            {
                MessageBox.Show(Tools.Messages.MSG_SELECT_REPORT, Tools.Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string sessionId = SelectedEntry.SessionId ?? "";
            string host = SelectedEntry.Host ?? "";
            string currentHost = Environment.MachineName;

            // A session ID without a host cannot be resumed, because the machine that holds the
            // session is unknown.
            if (string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(sessionId))
            {
                MessageBox.Show(Tools.Messages.MSG_NO_SESSION_ID, Tools.Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A session recorded on another machine must be opened there, since the agent's
            // session data lives on that machine.
            if (!string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(sessionId) &&
                !string.Equals(host, currentHost, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(Tools.Messages.MSG_OPEN_ON_HOST, Tools.Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            bool agentChangeRequested = false;
            string agentChangeTarget = string.Empty;
            // A host without a session means the agent was started but no session ID came back, so
            // the user confirms before the report is started again.
            if (!string.IsNullOrEmpty(host) && string.IsNullOrEmpty(sessionId))
            {
                string recorded = SelectedEntry.Agent ?? string.Empty;
                string projectAgent = GetProjectAgentId();
                string confirmMessage;
                // Example: a row recorded with codex in a project now set to claude. The message
                // names claude's display name, and the relaunch uses claude.
                if (!string.IsNullOrEmpty(recorded) && !string.IsNullOrEmpty(projectAgent) &&
                    !string.Equals(recorded, projectAgent, StringComparison.OrdinalIgnoreCase))
                {
                    confirmMessage = string.Format(Tools.Messages.MSG_CONFIRM_RESTART_WITH_AGENT_CHANGE,
                        GetAgentDisplayName(projectAgent));
                    agentChangeRequested = true;
                    agentChangeTarget = projectAgent;
                }
                else
                {
                    confirmMessage = Tools.Messages.MSG_CONFIRM_RESTART_PROCESSING;
                }
                var confirm = MessageBox.Show(confirmMessage, Tools.Captions.Default.LBL0002,
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            bool isNewSessionRequested = false;
            // Offered when a session ID exists, the row has no log file, and a handling file
            // exists. Yes resumes, No starts a new session and clears the ID, and Cancel does
            // nothing.
            if (!string.IsNullOrEmpty(sessionId)
                && SelectedEntry.IsLogFileNameEmpty
                && Json_TimelineHandling.Exists(_projectPath, SelectedEntry.ReportFileName))
            {
                var caution = MessageBox.Show(Tools.Messages.MSG_CONFIRM_SESSION_OPEN_CHOICE, Tools.Captions.Default.LBL0002, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (caution == MessageBoxResult.Cancel)
                {
                    return;
                }
                else if (caution == MessageBoxResult.No)
                {
                    isNewSessionRequested = true;
                    sessionId = string.Empty;
                }
            }

            // The wait cursor lasts until the method ends, including the awaits below.
            using var wait = CursorHelper.BeginWait();
            if (!string.IsNullOrEmpty(sessionId))
            {
                // Resuming uses the launcher of the row's recorded agent. Nothing is written back
                // because the session is already on record.
                await ResolveAgentLauncher().OpenProjectWithSessionId(_projectPath, sessionId);
            }
            else
            {
                string basePrompt = string.Format(Tools.Messages.Localization.GetString("IF_MSG001"), "timeline\\" + SelectedEntry.Folder + "\\" + SelectedEntry.ReportFileName);
                // A confirmed agent change uses the project agent. Otherwise the row's recorded
                // agent is used, or the project default when none is recorded.
                string agentId = agentChangeRequested ? agentChangeTarget : ResolveAgentId();
                await AgentLauncherFactory.Create(agentId).OpenProjectWithPrompt(_projectPath, basePrompt);
                try
                {
                    // After the launch, this machine, the agent and the start time are recorded in
                    // the handling file and mirrored onto the row, so the row counts as in
                    // progress.
                    var handling = Json_TimelineHandling.Load(_projectPath, SelectedEntry.ReportFileName);
                    handling.Host = currentHost;
                    handling.Agent = agentId;
                    if (isNewSessionRequested)
                    {
                        // 新規セッションを開始した場合、既存の session id は破棄する
                        handling.SessionId = string.Empty;
                        SelectedEntry.SessionId = string.Empty;
                    }
                    else if (!string.IsNullOrEmpty(SelectedEntry.SessionId))
                    {
                        // 既存 session_id があれば引き継いで記録する
                        handling.SessionId = SelectedEntry.SessionId;
                    }
                    // The start time is written only once; a restart keeps the first start time.
                    if (string.IsNullOrEmpty(handling.StartDateTime))
                    {
                        handling.StartDateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    Json_TimelineHandling.Save(_projectPath, SelectedEntry.ReportFileName, handling);
                    SelectedEntry.Host = handling.Host;
                    SelectedEntry.Agent = handling.Agent;
                    SelectedEntry.SessionId = handling.SessionId ?? string.Empty;
                    OnPropertyChanged(nameof(IsSessionDeleteEnabled));
                    OnPropertyChanged(nameof(IsSessionExportFileEnabled));
            OnPropertyChanged(nameof(IsConversationViewerEnabled));
                    OnPropertyChanged(nameof(IsSessionExportable));
                    // Watching the handling file picks up the session ID when the launched agent
                    // writes it, and then RefreshEntryFromHandling hands over to the folder
                    // watchers.
                    StartHandlingWatch(SelectedEntry.ReportFileName);
                }
                catch (Exception ex)
                {
                    // ハンドリング記録の保存失敗は致命的ではないので logger のみへ（メッセージボックスは出さない）
                    _logService.Log("Log", "SaveError", $"Failed to record handling on start for {SelectedEntry.ReportFileName}: {ex.Message}");
                }
            }
        }

        private void OpenProjectFolder()
        {
            // プロジェクトフォルダ配下の timeline フォルダをエクスプローラで開く
            string timelineDir = System.IO.Path.Combine(_projectPath, "timeline");
            if (!Directory.Exists(timelineDir))
            {
                Directory.CreateDirectory(timelineDir);
            }
            // The timeline folder is created first so that explorer opens it instead of failing on
            // a missing path.
            Process.Start("explorer.exe", timelineDir);
        }

        private void NewTimeline()
        {
            // The dialog decides the output folder, file name, template text and optional feature
            // ID. Cancelling creates nothing.
            var viewModel = new D02_TimelineInputViewModel();
            viewModel.Initialize(_projectPath, _projectFolderName);
            var dialog = new D02_TimelineInputDialog(viewModel);
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            string outputFolder = System.IO.Path.Combine(_projectPath, "timeline", viewModel.OutputFolder);
            Directory.CreateDirectory(outputFolder);
            string fileName = viewModel.FileName;
            string content = viewModel.SelectedTemplateContent;
            string filePath = System.IO.Path.Combine(outputFolder, fileName);
            File.WriteAllText(filePath, content);

            // The size is read back from disk. An empty template gives a zero-length file, which
            // later starts a wait for its summary.
            bool isEmpty = new System.IO.FileInfo(filePath).Length == 0;

            string newFeatureId = (viewModel.FeatureId ?? string.Empty).Trim();
            // A feature ID entered in the dialog is stored in the handling file, because the new
            // report has no log line yet. A failure here is ignored.
            if (!string.IsNullOrEmpty(newFeatureId))
            {
                try
                {
                    var handling = Json_TimelineHandling.Load(_projectPath, fileName);
                    handling.FeatureId = newFeatureId;
                    Json_TimelineHandling.Save(_projectPath, fileName, handling);
                }
                catch
                {
                }
            }

            // The new report opens in the system's default editor for .md files.
            Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });

            LoadLogsForRange();
            // The new row is found by exact file name after the reload. It may be missing when the
            // current filters hide it.
            var newEntry = LogEntries.FirstOrDefault(e => e.ReportFileName == fileName);
            if (newEntry != null)
            {
                SelectedEntry = newEntry;
                EnsurePageForEntry(newEntry);
                ScrollToSelectedEntry?.Invoke();
            }

            if (isEmpty)
            {
                // This runs after the selection is set, because the SelectedEntry setter may stop
                // the summary watch when the row is not marked as pending.
                StartSummaryWatch(fileName, viewModel.OutputFolder);
            }
        }

        public Action? ScrollToSelectedEntry { get; set; }

        private void ShowUnfinishedTimeline()
        {
            // The date fields are cleared directly so that each one does not reload. The single
            // reload at the end then shows every date.
            _fromDate = null;
            _toDate = null;
            OnPropertyChanged(nameof(FromDate));
            OnPropertyChanged(nameof(ToDate));

            // While suppressed, unchecking the kbns and checking only the unfinished folders
            // raises the summaries but no reloads.
            _suppressFilterUpdate = true;
            foreach (var item in KbnFilterOptions)
            {
                item.IsSelected = false;
            }
            foreach (var item in FolderFilterOptions)
            {
                item.IsSelected = Kbns.IsUnfinishedFolder(item.Name);
            }
            _includeIncomplete = true;
            _suppressFilterUpdate = false;

            OnPropertyChanged(nameof(SelectedKbnSummary));
            OnPropertyChanged(nameof(SelectedFolderSummary));
            OnPropertyChanged(nameof(IncludeIncomplete));
            LoadLogsForRange();
        }

        private void OpenLogFolder()
        {
            // プロジェクトフォルダ配下の timeline/log フォルダをエクスプローラで開く
            string logDir = System.IO.Path.Combine(_projectPath, "timeline", "log");
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }
            Process.Start("explorer.exe", logDir);
        }

        private void OpenDailyLog()
        {
            if (SelectedEntry == null)
            {
                MessageBox.Show(Tools.Messages.MSG_SELECT_REPORT, Tools.Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A stored log path that no longer exists is replaced by one derived from the report
            // name. A name that does not parse does nothing.
            string? logFilePath = SelectedEntry.LogFileName;
            if (string.IsNullOrEmpty(logFilePath) || !File.Exists(logFilePath))
            {
                // LogFileName が未設定の場合はファイル名から導出
                var fileEntity = TimelineFileEntity.Parse(SelectedEntry.ReportFileName);
                if (fileEntity == null)
                    return;
                logFilePath = TimelineFileEntity.ResolveLogFilePath(System.IO.Path.Combine(_projectPath, "timeline", "log"), fileEntity);
            }

            if (!File.Exists(logFilePath))
            {
                return;
            }

            Process.Start(new ProcessStartInfo(logFilePath) { UseShellExecute = true });
        }

        private void GoFirst()
        {
            // Navigation follows LogEntries, so it walks the filtered and sorted list across
            // pages, and the current page follows the selection.
            if (LogEntries.Count > 0)
            {
                SelectedEntry = LogEntries[0];
                EnsurePageForEntry(SelectedEntry);
            }
        }

        private void GoPrevious()
        {
            if (SelectedEntry == null || LogEntries.Count == 0)
            {
                return;
            }
            // IndexOf compares references. A selected row not in the current list gives -1, and
            // the move does nothing.
            var index = LogEntries.IndexOf(SelectedEntry);
            if (index > 0)
            {
                SelectedEntry = LogEntries[index - 1];
                EnsurePageForEntry(SelectedEntry);
            }
        }

        private void GoNext()
        {
            if (SelectedEntry == null || LogEntries.Count == 0)
            {
                return;
            }
            var index = LogEntries.IndexOf(SelectedEntry);
            if (index < LogEntries.Count - 1)
            {
                SelectedEntry = LogEntries[index + 1];
                EnsurePageForEntry(SelectedEntry);
            }
        }

        private void GoLast()
        {
            if (LogEntries.Count > 0)
            {
                SelectedEntry = LogEntries[LogEntries.Count - 1];
                EnsurePageForEntry(SelectedEntry);
            }
        }

        private void GoFirstPeriod()
        {
            // Only the start date moves. The FromDate setter pulls the end date up if the earliest
            // date lies after it.
            var earliest = GetEarliestLogDate(_projectPath);
            FromDate = earliest;
        }

        private void GoPrevPeriod()
        {
            // Shifts a closed range back by its own length. Example: 10th to 16th gives rangeDays
            // 6, newTo the 9th and newFrom the 3rd. From is set first so the range stays ordered
            // in between.
            if (_fromDate.HasValue && _toDate.HasValue)
            {
                var rangeDays = (_toDate.Value - _fromDate.Value).Days;
                var newTo = _fromDate.Value.AddDays(-1);
                var newFrom = newTo.AddDays(-rangeDays);
                FromDate = newFrom;
                ToDate = newTo;
            }
            else if (_fromDate.HasValue)
            {
                // With only one end set, that end moves by a single day.
                FromDate = _fromDate.Value.AddDays(-1);
            }
            else if (_toDate.HasValue)
            {
                ToDate = _toDate.Value.AddDays(-1);
            }
        }

        private void GoNextPeriod()
        {
            // Example: 10th to 16th becomes 17th to 23rd. Setting From first pulls To to the 17th
            // for a moment and reloads, then To moves to the 23rd and reloads again.
            if (_fromDate.HasValue && _toDate.HasValue)
            {
                var rangeDays = (_toDate.Value - _fromDate.Value).Days;
                var newFrom = _toDate.Value.AddDays(1);
                var newTo = newFrom.AddDays(rangeDays);
                FromDate = newFrom;
                ToDate = newTo;
            }
            else if (_fromDate.HasValue)
            {
                FromDate = _fromDate.Value.AddDays(1);
            }
            else if (_toDate.HasValue)
            {
                ToDate = _toDate.Value.AddDays(1);
            }
        }

        private void GoLastPeriod()
        {
            // Only the end date moves to the newest log date, and the ToDate setter keeps the
            // start from lying after it.
            var latest = GetLatestLogDate(_projectPath);
            ToDate = latest;
        }

        private void GoToday()
        {
            // Setting both ends to today lists a single day. When From was later than today, the
            // first assignment already pulled To along.
            var today = DateTime.Today;
            FromDate = today;
            ToDate = today;
        }

        private void GoWeek()
        {
            // To is set before From, giving seven days inclusive, for example the 10th to the
            // 16th.
            var today = DateTime.Today;
            ToDate = today;
            FromDate = today.AddDays(-6);
        }

        private void CopyReportName()
        {
            if (SelectedEntry == null || string.IsNullOrEmpty(SelectedEntry.ReportFileName))
            {
                MessageBox.Show(Tools.Messages.MSG_SELECT_REPORT, Tools.Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Only the file name is copied, without the folder.
            Clipboard.SetText(SelectedEntry.ReportFileName);
        }

        private void CopyPrompt()
        {
            if (SelectedEntry == null || string.IsNullOrEmpty(SelectedEntry.ReportFileName))
            {
                MessageBox.Show(Tools.Messages.MSG_SELECT_REPORT, Tools.Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The same prompt text OpenWithSession sends when it starts a new session, so it can
            // be pasted into an agent by hand.
            Clipboard.SetText(string.Format(Tools.Messages.Localization.GetString("IF_MSG001"), "timeline\\" + SelectedEntry.Folder + "\\" + SelectedEntry.ReportFileName));
        }

        private void DeleteReport()
        {
            if (!EnsureSelectedReport())
            {
                return;
            }
            // 削除可能なフォルダ以外は削除操作を行わない
            if (!Kbns.IsDeletableFolder(SelectedEntry!.Folder))
            {
                return;
            }

            // The path comes from the row's resolved folder, so a report moved between folders is
            // deleted where it now lives.
            string filePath = System.IO.Path.Combine(_projectPath, "timeline", SelectedEntry!.Folder, SelectedEntry.ReportFileName);
            if (!File.Exists(filePath))
            {
                // ファイルが無ければ削除する対象がないだけであり、確認ダイアログを出さず無音で戻る
                return;
            }

            var confirmResult = MessageBox.Show(string.Format(Tools.Messages.MSG_CONFIRM_DELETE, SelectedEntry.ReportFileName), Tools.Captions.Default.LBL0002, MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirmResult != MessageBoxResult.Yes)
            {
                return;
            }

            // レポートファイルとハンドリングファイルを削除する
            TimelineReportManager.DeleteReportFile(filePath);
            // The handling file is removed along with the report. A summary watch on this report
            // is stopped so it does not keep waiting for a file that is gone.
            Json_TimelineHandling.Delete(_projectPath, SelectedEntry.ReportFileName);
            if (string.Equals(_summaryWatchTarget, SelectedEntry.ReportFileName, StringComparison.OrdinalIgnoreCase))
            {
                StopSummaryWatch();
            }

            LoadLogsForRange();
        }

        /// <summary> 現在のプロジェクト・選択行に対応するエージェント設定を取得する </summary>
        private Entities.AgentSettingEntity? GetCurrentAgentSetting()
        {
            // Order of lookup: the row's recorded agent, then the live provider, then the project
            // folder settings. There is no DefaultAgent or opencode fallback here, so this can
            // return null.
            string? agentId = SelectedEntry?.Agent;
            if (string.IsNullOrEmpty(agentId))
            {
                try
                {
                    agentId = CurrentProjectAgentProvider?.Invoke();
                }
                catch
                {
                    agentId = null;
                }
                if (string.IsNullOrEmpty(agentId))
                {
                    try
                    {
                        var ds = new DataService();
                        var project = ds.LoadProjectFolder(_projectPath);
                        agentId = project.Agent;
                    }
                    catch
                    {
                        agentId = null;
                    }
                }
            }
            // No agent ID, a failed load, or an ID not in the agent list gives null. Callers then
            // treat the feature as supported.
            if (string.IsNullOrEmpty(agentId))
            {
                return null;
            }
            try
            {
                return Json_AiAgents.Load().FirstOrDefault(a => string.Equals(a.Command, agentId, StringComparison.OrdinalIgnoreCase));
            }
            catch { }
            return null;
        }

        /// <summary> 現在のプロジェクト・選択行のエージェント表示名を取得する </summary>
        private string GetCurrentAgentDisplayName()
        {
            // Falls back from DisplayName to Command to the row's recorded ID, and finally to
            // AiAgent.
            var agent = GetCurrentAgentSetting();
            if (agent != null && !string.IsNullOrEmpty(agent.DisplayName))
            {
                return agent.DisplayName;
            }
            if (agent != null && !string.IsNullOrEmpty(agent.Command))
            {
                return agent.Command;
            }
            var recorded = SelectedEntry?.Agent;
            if (!string.IsNullOrEmpty(recorded))
            {
                return recorded;
            }
            return "AiAgent";
        }

        /// <summary> メニュー「セッションエクスポート」の有効性 </summary>
        private bool IsExportSupported()
        {
            var agent = GetCurrentAgentSetting();
            if (agent == null)
            {
                return true;
            }
            string command = (agent.Command ?? "").ToLowerInvariant();
            // 内蔵実装を持つエージェントかどうか
            bool isBuiltInAgent = command == "opencode" || command == "codex" || command == "claude" || command == "copilot";
            string impl = agent.SessionExportImpl ?? "";
            if (impl == "N")
            {
                return false;
            }
            if (impl == "I")
            {
                return isBuiltInAgent;
            }
            return !string.IsNullOrWhiteSpace(agent.SessionExportArg);
        }

        /// <summary> メニュー「セッションを削除」の有効性 </summary>
        private bool IsDeleteSupported()
        {
            // claude is supported for any impl except N. Other agents are unsupported for N and I,
            // and otherwise need a non-blank SessionDeleteArg.
            var agent = GetCurrentAgentSetting();
            if (agent == null)
            {
                return true;
            }
            string command = (agent.Command ?? "").ToLowerInvariant();
            string impl = agent.SessionDeleteImpl ?? "";
            if (string.Equals(command, "claude", StringComparison.OrdinalIgnoreCase))
            {
                return impl != "N";
            }
            if (impl == "N" || impl == "I")
            {
                return false;
            }
            return !string.IsNullOrWhiteSpace(agent.SessionDeleteArg);
        }

        private async void DeleteSession()
        {
            // Checks run in order: a report is selected, it has a session ID, and the agent
            // supports deletion. Only then is the user asked anything.
            if (!EnsureSelectedReport())
            {
                return;
            }
            if (string.IsNullOrEmpty(SelectedEntry!.SessionId))
            {
                MessageBox.Show(Tools.Messages.MSG_SELECT_REPORT, Tools.Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!IsDeleteSupported())
            {
                MessageBox.Show(string.Format(Tools.Messages.MSG_SESSION_DELETE_NOT_SUPPORTED, GetCurrentAgentDisplayName()),
                    Tools.Captions.Default.LBL0006, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Only a session on this machine without an export file is offered an export before it
            // is deleted, because export is possible only on the host that holds the session.
            string host = SelectedEntry.Host ?? "";
            bool sameHost = !string.IsNullOrEmpty(host) && string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            bool exportFileExists = IsSessionExportFileEnabled;
            if (sameHost && !exportFileExists)
            {
                // Yes exports then deletes, No deletes without exporting, and Cancel stops. The
                // export result is not checked, so deletion continues even if the export failed.
                var result = MessageBox.Show(string.Format(Tools.Messages.MSG_SESSION_NOT_EXPORTED, SelectedEntry.SessionId), Tools.Captions.Default.LBL0002, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Cancel)
                {
                    return;
                }
                else if (result == MessageBoxResult.Yes)
                {
                    await TryExportSessionAsync();
                }
            }
            else
            {
                // Any other case, including another host or an existing export file, gets a plain
                // yes or no confirmation.
                var confirmResult = MessageBox.Show(string.Format(Tools.Messages.MSG_CONFIRM_DELETE_SESSION, SelectedEntry.SessionId), Tools.Captions.Default.LBL0002, MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirmResult != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            using var wait = CursorHelper.BeginWait();
            string sessionId = SelectedEntry.SessionId;
            // The launcher comes from the row's recorded agent, the same one that created the
            // session.
            bool ok = await ResolveAgentLauncher().DeleteSessionAsync(sessionId, _projectPath);
            if (!ok)
            {
                // After a failed delete, support is checked again to choose between the
                // not-supported message and the generic failure message.
                if (!IsDeleteSupported())
                {
                    MessageBox.Show(string.Format(Tools.Messages.MSG_SESSION_DELETE_NOT_SUPPORTED, GetCurrentAgentDisplayName()),
                        Tools.Captions.Default.LBL0006, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                MessageBox.Show(string.Format(Tools.Messages.MSG_SESSION_DELETE_FAILED, sessionId), Tools.Captions.Default.LBL0006, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // ログ側の session_id をクリアする
            if (SelectedEntry != null && !string.IsNullOrEmpty(SelectedEntry.ReportFileName))
            {
                // The session ID is cleared in the log through TimelineReportManager, and the
                // reload then shows the row without its session.
                TimelineReportManager.UpdateLogEntrySessionId(SelectedEntry.ReportFileName, _projectPath);
                _logService.Log("CMD", "SessionDelete", $"Cleared session_id for {SelectedEntry.ReportFileName}");
            }

            MessageBox.Show(Tools.Messages.MSG_DELETED_SESSION, Tools.Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
            LoadLogsForRange();
        }

        private void ChangeReportKbn()
        {
            if (!EnsureSelectedReport())
            {
                return;
            }
            // The kbn is part of the file name, so changing it means renaming the report. A name
            // that does not parse cannot be rebuilt and is left alone.
            var fileEntity = TimelineFileEntity.Parse(SelectedEntry!.ReportFileName);
            if (fileEntity == null)
            {
                return;
            }

            var dialog = new D07_TimelineKbnChangeDialog(fileEntity.Kbn);
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            string newKbn = dialog.SelectedKbn;
            if (string.IsNullOrEmpty(newKbn) || newKbn == fileEntity.Kbn)
            {
                return;
            }

            // Only the kbn part changes. ToFileName rebuilds the name from the parsed parts, and
            // RenameReport moves every related file.
            fileEntity.Kbn = newKbn;
            string newName = fileEntity.ToFileName();

            if (!RenameReport(SelectedEntry.ReportFileName, newName))
            {
                return;
            }

            string displayName = Kbns.GetDisplayName(newKbn);
            MessageBox.Show(string.Format(Tools.Messages.MSG_KBN_CHANGED, displayName), Tools.Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
            LoadLogsForRange();
        }

        private void RenameSessionExportFiles(string oldName, string newName)
        {
            // Both the exported JSON and the generated conversation Markdown are renamed. A file
            // whose new name already exists is left under its old name.
            foreach (var ext in new[] { ".json", "_conversation.md" })
            {
                string oldPath = System.IO.Path.Combine(SessionExportDir, oldName + ext);
                string newPath = System.IO.Path.Combine(SessionExportDir, newName + ext);
                if (System.IO.File.Exists(oldPath) && !File.Exists(newPath))
                {
                    System.IO.File.Move(oldPath, newPath);
                }
            }
        }

        private bool RenameReport(string oldFileName, string newFileName)
        {
            // Returns false without changing anything when the name is unchanged, the source is
            // missing, or the target already exists. The target case is the only one that shows a
            // message.
            if (oldFileName == newFileName)
            {
                return false;
            }

            string currentFolder = SelectedEntry!.Folder;
            string oldPath = System.IO.Path.Combine(_projectPath, "timeline", currentFolder, oldFileName);
            string dir = System.IO.Path.Combine(_projectPath, "timeline", currentFolder);
            string newPath = System.IO.Path.Combine(dir, newFileName);

            if (!File.Exists(oldPath))
            {
                return false;
            }

            if (File.Exists(newPath))
            {
                MessageBox.Show(string.Format(Tools.Messages.MSG_DUPLICATE_NAME, newFileName), Tools.Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Order: move the report, then rewrite the log rows, then rename the handling file,
            // the export files and the attachment folder. Later steps key off the new name.
            File.Move(oldPath, newPath);

            // ログファイル内のレポートファイル名を更新
            UpdateLogEntryFileName(oldFileName, newFileName);
            Json_TimelineHandling.Rename(_projectPath, oldFileName, newFileName);

            // セッションエクスポートファイルも新名称にリネーム
            string newExportName = Path.GetFileNameWithoutExtension(newFileName);
            // SelectedEntry still carries the old name at this point, so GetReportExportName gives
            // the old export base name. The row must not be replaced before this call.
            if (GetReportExportName() != newExportName)
            {
                RenameSessionExportFiles(GetReportExportName(), newExportName);
            }

            // 添付ファイルフォルダも新名称にリネーム
            TimelineAttachmentManager.RenameForReport(_projectPath, oldFileName, newFileName);

            return true;
        }

        private void ChangeReportFolder()
        {
            if (!EnsureSelectedReport())
            {
                return;
            }

            // Only the report file moves, and its name stays the same, so the handling and log
            // data keyed by that name need no change. ResolveReportFolder finds the new folder on
            // reload.
            string currentFolder = SelectedEntry!.Folder;
            string oldPath = System.IO.Path.Combine(_projectPath, "timeline", currentFolder, SelectedEntry.ReportFileName);
            if (!File.Exists(oldPath))
            {
                return;
            }

            var dialog = new D09_TimelineFolderChangeDialog(currentFolder);
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            string newFolder = dialog.SelectedFolder;
            if (string.IsNullOrEmpty(newFolder) || newFolder == currentFolder)
            {
                return;
            }

            string newDir = System.IO.Path.Combine(_projectPath, "timeline", newFolder);
            Directory.CreateDirectory(newDir);

            string newPath = System.IO.Path.Combine(newDir, SelectedEntry.ReportFileName);
            // An existing file with the same name in the target folder blocks the move, so nothing
            // is overwritten.
            if (File.Exists(newPath))
            {
                MessageBox.Show(string.Format(Tools.Messages.MSG_DUPLICATE_NAME, SelectedEntry.ReportFileName), Tools.Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            File.Move(oldPath, newPath);

            string displayName = Constants.Kbns.TimelineFolderConstList.GetDisplayNameWithKey(newFolder);
            MessageBox.Show(string.Format(Tools.Messages.MSG_FOLDER_CHANGED, displayName), Tools.Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
            LoadLogsForRange();
        }

        private void ChangeReportAuthor()
        {
            if (!EnsureSelectedReport())
            {
                return;
            }
            // The author code is part of the file name, so changing it renames the report.
            var fileEntity = TimelineFileEntity.Parse(SelectedEntry!.ReportFileName);
            if (fileEntity == null)
            {
                return;
            }

            string currentAuthor = fileEntity.Tanto;
            var dialog = new D14_TimelineAuthorChangeDialog(currentAuthor, Tools.Messages.MSG_SELECT_AUTHOR);
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            string newAuthorCode = dialog.AuthorCode;
            if (string.IsNullOrEmpty(newAuthorCode) || newAuthorCode == currentAuthor)
            {
                return;
            }

            fileEntity.Tanto = newAuthorCode;
            // A new sequence number is taken for the new author on the same date, then formatted
            // to three digits. Example: 4 becomes 004.
            int newSeq = TimelineFileEntity.GetNextSeq(_projectPath, fileEntity.YYMMDD, Constants.Kbns.TimelineFolders, newAuthorCode, null);
            fileEntity.Seq = newSeq.ToString("D3");
            string newName = fileEntity.ToFileName();

            if (!RenameReport(SelectedEntry.ReportFileName, newName))
            {
                return;
            }

            // The old name is still on the selected row here, so the log rows are found by it and
            // rewritten with the new name and author.
            TimelineReportManager.UpdateLogEntryAuthor(SelectedEntry.ReportFileName, newName, newAuthorCode, _projectPath);
            MessageBox.Show(string.Format(Tools.Messages.MSG_AUTHOR_CHANGED, currentAuthor, newAuthorCode), Tools.Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
            LoadLogsForRange();
        }

        private void ChangeReportFeatureId()
        {
            if (!EnsureSelectedReport())
            {
                return;
            }

            // A row still editable without a log line gets its feature ID stored in the handling
            // file through SaveData, with no rename. Otherwise the ID is part of the file name and
            // the report is renamed.
            if (SelectedEntry!.IsPreLogEditable)
            {
                string currentPre = (SelectedEntry.FeatureId ?? string.Empty).Trim();
                var dialogPre = new D21_TimelineFeatureIdChangeDialog(currentPre, Tools.Messages.MSG_SELECT_FEATUREID);
                if (dialogPre.ShowDialog() != true)
                {
                    return;
                }
                string newPre = (dialogPre.FeatureIdCode ?? string.Empty).Trim();
                if (newPre == currentPre)
                {
                    return;
                }
                SelectedEntry.FeatureId = newPre;
                // SaveData writes every pending edit, not only this feature ID, and clears the
                // dirty state.
                SaveData();
                if (string.IsNullOrEmpty(newPre))
                {
                    MessageBox.Show(Tools.Messages.MSG_FEATUREID_CLEARED, Tools.Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(string.Format(Tools.Messages.MSG_FEATUREID_CHANGED, newPre), Tools.Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                LoadLogsForRange();
                return;
            }

            var fileEntity = TimelineFileEntity.Parse(SelectedEntry.ReportFileName);
            if (fileEntity == null)
            {
                return;
            }

            string currentFeatureId = fileEntity.FeatureId;
            var dialog = new D21_TimelineFeatureIdChangeDialog(currentFeatureId, Tools.Messages.MSG_SELECT_FEATUREID);
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            string newFeatureIdCode = (dialog.FeatureIdCode ?? string.Empty).Trim();
            if (newFeatureIdCode == currentFeatureId)
            {
                return;
            }

            // A feature ID cannot be added to a name without an author code. Clearing an ID is
            // still allowed.
            if (string.IsNullOrEmpty(fileEntity.Tanto) && !string.IsNullOrEmpty(newFeatureIdCode))
            {
                MessageBox.Show(Tools.Messages.MSG_REQUIRED_FEATURE_TANTO, Tools.Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            fileEntity.FeatureId = newFeatureIdCode;
            // The sequence is recomputed for this author and feature ID on the same date, so the
            // new name does not collide with an existing report.
            int newSeq = TimelineFileEntity.GetNextSeq(_projectPath, fileEntity.YYMMDD, Constants.Kbns.TimelineFolders, fileEntity.Tanto, newFeatureIdCode);
            fileEntity.Seq = newSeq.ToString("D3");
            string newName = fileEntity.ToFileName();

            if (!RenameReport(SelectedEntry.ReportFileName, newName))
            {
                return;
            }

            TimelineReportManager.UpdateLogEntryFeatureId(SelectedEntry.ReportFileName, newName, newFeatureIdCode, _projectPath);

            if (string.IsNullOrEmpty(newFeatureIdCode))
            {
                MessageBox.Show(Tools.Messages.MSG_FEATUREID_CLEARED, Tools.Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(string.Format(Tools.Messages.MSG_FEATUREID_CHANGED, newFeatureIdCode), Tools.Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            LoadLogsForRange();
        }

        private void UpdateLogEntryFileName(string oldFileName, string newFileName)
        {
            TimelineReportManager.UpdateLogEntryFileName(oldFileName, newFileName, _projectPath);
        }

        private void ShowDetail()
        {
            if (SelectedEntry == null || string.IsNullOrEmpty(SelectedEntry.ReportFileName))
            {
                MessageBox.Show(Tools.Messages.MSG_SELECT_REPORT, Tools.Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string[] folders = Constants.Kbns.TimelineFolders;

            // The first timeline folder in TimelineFolders order that holds the file wins, and the
            // report opens in the default application.
            foreach (string folder in folders)
            {
                string dir = System.IO.Path.Combine(_projectPath, "timeline", folder);
                if (!Directory.Exists(dir)) continue;
                string path = System.IO.Path.Combine(dir, SelectedEntry.ReportFileName);
                if (File.Exists(path))
                {
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                    return;
                }
            }

            // 後方互換: projectPath直下
            string fallbackPath = System.IO.Path.Combine(_projectPath, SelectedEntry.ReportFileName);
            // When no timeline folder has the file, the project root is tried before a not-found
            // warning is shown.
            if (File.Exists(fallbackPath))
            {
                Process.Start(new ProcessStartInfo(fallbackPath) { UseShellExecute = true });
                return;
            }

            MessageBox.Show(string.Format(Tools.Messages.MSG_FILE_NOT_FOUND, SelectedEntry.ReportFileName), Tools.Captions.Default.LBL0006, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary> マークダウンファイルを選択してビューアで開く </summary>
        public void ShowMdViewer(string? initialFilePath)
        {
            // 既定: プロジェクトフォルダ
            string initialDir = _projectPath;
            // A given path seeds the dialog's folder and file name. A missing folder keeps the
            // project folder as the starting place.
            string fileName = string.Empty;
            if (!string.IsNullOrEmpty(initialFilePath))
            {
                string? dir = System.IO.Path.GetDirectoryName(initialFilePath);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                {
                    initialDir = dir;
                }
                fileName = System.IO.Path.GetFileName(initialFilePath) ?? string.Empty;
            }

            // The file must exist, and it opens modally in the Markdown viewer dialog titled with
            // its file name.
            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.InitialDirectory = initialDir;
            dialog.FileName = fileName;
            dialog.Filter = "Markdown files (*.md)|*.md|All files (*.*)|*.*";
            dialog.CheckFileExists = true;

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            var viewer = new D12_SkillViewerDialog(dialog.FileName, System.IO.Path.GetFileName(dialog.FileName));
            viewer.ShowDialog();
        }

        /// <summary> マークダウンビューアを開く（選択レポートがあればその場所から、無ければプロジェクトフォルダから） </summary>
        private void ShowMdViewerDefault()
        {
            if (SelectedEntry != null && !string.IsNullOrEmpty(SelectedEntry.ReportFileName))
            {
                // The selected report's location seeds the file dialog.
                string reportPath = JalvaTo.Services.Common.TimelineFileService.FindReportFile(SelectedEntry.ReportFileName, _projectPath);
                ShowMdViewer(reportPath);
                return;
            }
            ShowMdViewer(null);
        }

        private void OpenTemplateList()
        {
            // A window that is closed or hidden gets a new view model and a new window. A visible
            // one is only brought to the front.
            if (_templateListWindow == null || !_templateListWindow.IsVisible || _templateListVm == null)
            {
                _templateListVm = new M07_TemplateListViewModel(_projectPath, _projectFolderName);
                _templateListWindow = new M07_TemplateListWindow(_templateListVm);
                _templateListWindow.Closed += (_, _) =>
                {
                    _templateListWindow = null;
                };
                _templateListWindow.Show();
            }
            else
            {
                _templateListWindow.Activate();
            }
        }

        private void ShowHarnessWBSList()
        {
            if (_harnessWbsListWindow == null || !_harnessWbsListWindow.IsVisible || _harnessWbsListVm == null)
            {
                _harnessWbsListVm = new M08_HarnessWBSListViewModel(_projectPath, _projectFolderName);
                _harnessWbsListWindow = new M08_HarnessWBSListWindow(_harnessWbsListVm);
                _harnessWbsListWindow.Closed += (_, _) =>
                {
                    _harnessWbsListWindow = null;
                };
                _harnessWbsListWindow.Show();
            }
            else
            {
                _harnessWbsListWindow.Activate();
            }
        }

        private void ShowFrequentPromptList()
        {
            // Unlike the template and WBS lists, the prompt list view model is created once and
            // reused by each new window.
            if (_frequentPromptListWindow == null || !_frequentPromptListWindow.IsVisible)
            {
                if (_frequentPromptListVm == null)
                {
                    _frequentPromptListVm = new M09_FrequentPromptListViewModel(_projectPath, _projectFolderName);
                }
                _frequentPromptListWindow = new M09_FrequentPromptListWindow(_frequentPromptListVm);
                _frequentPromptListWindow.Closed += (_, _) =>
                {
                    _frequentPromptListWindow = null;
                };
                _frequentPromptListWindow.Show();
            }
            else
            {
                _frequentPromptListWindow.Activate();
            }
        }

        private void ShowHelp()
        {
            JalvaTo.Services.Common.HelpService.Show(HelpFileNames.M02_TimelineLog);
        }

        private void ShowSearchDetail()
        {
            // The dialog is modal and edits this view model directly. One reload after it closes
            // applies whatever it left in the detail fields.
            var dialog = new D20_M02SearchDetailDialog(this);
            dialog.ShowDialog();
            LoadLogsForRange();
        }

        private void BuildWbsLookup()
        {
            // The lookup is rebuilt from scratch, so WBS entries removed from the ADR files
            // disappear on the next load.
            _wbsLookup.Clear();
            string harnessDir = System.IO.Path.Combine(_projectPath, "harness");
            if (!Directory.Exists(harnessDir))
            {
                return;
            }
            // Only harness/ADR*.jsonc files are read. Entries without a WBS code and tracking
            // lines without a report file are skipped.
            foreach (var file in Directory.GetFiles(harnessDir, "ADR*.jsonc"))
            {
                string relativePath = System.IO.Path.Combine("harness", System.IO.Path.GetFileName(file));
                var entities = Json_HarnessWBS.Load(_projectPath, relativePath);
                foreach (var entity in entities)
                {
                    string wbsCode = entity.WbsCode;
                    if (string.IsNullOrEmpty(wbsCode))
                    {
                        continue;
                    }
                    foreach (var detail in entity.TrackingDetails)
                    {
                        // Report names are trimmed and stored with case kept. Codes are kept in
                        // first-seen order without duplicates, so a report tracked twice by one
                        // WBS lists that code once.
                        string reportFile = detail.ReportFile.Trim();
                        if (string.IsNullOrEmpty(reportFile))
                        {
                            continue;
                        }
                        if (_wbsLookup.TryGetValue(reportFile, out var existing))
                        {
                            if (!existing.Contains(wbsCode))
                            {
                                existing.Add(wbsCode);
                            }
                        }
                        else
                        {
                            _wbsLookup[reportFile] = new List<string> { wbsCode };
                        }
                    }
                }
            }
        }

        public void SaveData()
        {
            // Edits are committed first so the rows hold what is on screen. Each loaded log file
            // is then read and parsed again from disk before anything is written.
            CommitPendingEdits?.Invoke();

            // ログファイルに変更がある場合のみ書き戻す
            foreach (var logFile in _loadedLogFilePaths)
            {
                // A log file that was deleted since loading is skipped instead of being recreated.
                if (!File.Exists(logFile))
                    continue;

                string content;
                try
                {
                    content = File.ReadAllText(logFile);
                }
                catch (Exception ex)
                {
                    _logService.Log("Log", "ReadError", $"Failed to read {logFile}: {ex.Message}");
                    continue;
                }

                List<TimelineLogEntry>? entries;
                try
                {
                    entries = TimelineLogParser.ParseAllEntries(content, logFile);
                }
                catch (Exception ex)
                {
                    _logService.Log("Log", "ParseError", $"Failed to parse {logFile}: {ex.Message}");
                    continue;
                }

                // A file with no entries has nothing to update and is not written.
                if (entries == null || entries.Count == 0)
                    continue;

                bool anyChanged = false;
                foreach (var entry in entries)
                {
                    if (entry == null)
                        continue;

                    // The disk row is matched to the first displayed row with the same report
                    // name. If several log rows share a name, all of them take that row's values.
                    var displayed = _allEntries.FirstOrDefault(e => e.ReportFileName == entry.ReportFileName);
                    if (displayed != null)
                    {
                        // Only these eight editable fields are copied from the grid. Every other
                        // field keeps what is currently on disk.
                        if (displayed.Flag != entry.Flag)
                        {
                            entry.Flag = displayed.Flag;
                            anyChanged = true;
                        }
                        if (displayed.FeatureId != entry.FeatureId)
                        {
                            entry.FeatureId = displayed.FeatureId;
                            anyChanged = true;
                        }
                        if (displayed.ControlNo != entry.ControlNo)
                        {
                            entry.ControlNo = displayed.ControlNo;
                            anyChanged = true;
                        }
                        if (displayed.Remarks != entry.Remarks)
                        {
                            entry.Remarks = displayed.Remarks;
                            anyChanged = true;
                        }
                        if (displayed.AdditionalTask != entry.AdditionalTask)
                        {
                            entry.AdditionalTask = displayed.AdditionalTask;
                            anyChanged = true;
                        }
                        if (displayed.Status != entry.Status)
                        {
                            entry.Status = displayed.Status;
                            anyChanged = true;
                        }
                        if (displayed.Evaluation != entry.Evaluation)
                        {
                            entry.Evaluation = displayed.Evaluation;
                            anyChanged = true;
                        }
                        if (displayed.ParentReportFileName != entry.ParentReportFileName)
                        {
                            entry.ParentReportFileName = displayed.ParentReportFileName;
                            anyChanged = true;
                        }
                    }
                }

                // A file is rewritten only when at least one field differs, so saving unchanged
                // data leaves log files and their timestamps alone.
                if (anyChanged)
                {
                    Tools.JsonHelper.Save(logFile, entries);
                }
            }

            // 記入者未記入（ハンドリング待ち）行の情報もハンドリングファイルへ保存
            SavePreLogMetadata();

            // The dirty state clears even when some files failed to read or parse; those failures
            // only appear in the log.
            ClearDirty();
        }

        /// <summary> ログ行がない（ハンドリング待ち）レポートの指定値をハンドリングファイルへ保存する </summary>
        private void SavePreLogMetadata()
        {
            // Rows still editable without a log line keep their values in the handling file. Their
            // report is skipped when it is no longer in its folder.
            var handlingRows = _allEntries.Where(e => e.IsPreLogEditable).ToList();
            foreach (var entry in handlingRows)
            {
                try
                {
                    // レポートファイルがまだ ready 等に残っているか確認
                    string filePath = System.IO.Path.Combine(_projectPath, "timeline", entry.Folder, entry.ReportFileName);
                    if (!File.Exists(filePath))
                    {
                        continue;
                    }

                    // The handling file is loaded first so that fields not edited here, such as
                    // host, agent and session ID, are preserved.
                    var handling = Json_TimelineHandling.Load(_projectPath, entry.ReportFileName);
                    handling.Flag = entry.Flag ?? string.Empty;
                    handling.ParentReportFileName = entry.ParentReportFileName ?? string.Empty;
                    handling.FeatureId = (entry.FeatureId ?? string.Empty).Trim();
                    handling.ControlNo = entry.ControlNo ?? string.Empty;
                    handling.Remarks = entry.Remarks ?? string.Empty;
                    Json_TimelineHandling.Save(_projectPath, entry.ReportFileName, handling);

                    // レポートはメタデータを除いた本文で書き戻す（内容が変わる場合のみ）
                    var (_, body) = TimelineReadyMetadata.Load(filePath);
                    // The report is rewritten as its body alone, which removes any metadata that
                    // now lives in the handling file.
                    string newAll = body;
                    var oldContent = File.ReadAllText(filePath);
                    // The comparison is on trimmed text, so a file that differs only in
                    // surrounding whitespace is not rewritten. A rewritten file ends with one
                    // newline.
                    if (oldContent.Trim() != newAll.Trim())
                    {
                        File.WriteAllText(filePath, newAll.Trim() + Environment.NewLine);
                    }
                }
                catch (Exception ex)
                {
                    // いずれのエラーもログ出力のみとして、保存の中断はしない
                    _logService.Log("Log", "SaveError", $"Failed to save pre-log metadata for {entry.ReportFileName}: {ex.Message}");
                }
            }
        }

        private void Save()
        {
            // Confirmation wrapper around SaveData that reports success afterwards. Failures
            // inside SaveData are logged, not shown.
            var confirmResult = MessageBox.Show(Tools.Messages.MSG_CONFIRM_SAVE, Tools.Captions.Default.LBL0002, MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirmResult != MessageBoxResult.Yes)
            {
                return;
            }
            SaveData();
            MessageBox.Show(Tools.Messages.MSG_SAVED_DATA, Tools.Captions.Default.LBL0003, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void OpenSessionExportFile()
        {
            if (!EnsureSelectedReport())
            {
                return;
            }
            // The export file is found from the selected report's base name. A missing file shows
            // its full path in the warning.
            string exportName = GetReportExportName();
            string jsonPath = GetSessionExportPath(exportName);
            if (!File.Exists(jsonPath))
            {
                MessageBox.Show(string.Format(Tools.Messages.MSG_FILE_NOT_FOUND, jsonPath), Tools.Captions.Default.LBL0006, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Process.Start(new ProcessStartInfo(jsonPath) { UseShellExecute = true });
        }

        private void OpenConversationViewer()
        {
            if (!EnsureSelectedReport())
            {
                return;
            }
            string exportName = GetReportExportName();
            string jsonPath = GetSessionExportPath(exportName);
            if (!File.Exists(jsonPath))
            {
                MessageBox.Show(string.Format(Tools.Messages.MSG_FILE_NOT_FOUND, jsonPath), Tools.Captions.Default.LBL0006, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The output dialog writes <name>_conversation.md into the export folder. Only when it
            // returns true and the file exists is the viewer opened.
            var outputDialog = new D16_ConversationOutputDialog(jsonPath, SessionExportDir, exportName);
            if (outputDialog.ShowDialog() != true)
            {
                return;
            }

            string mdPath = Path.Combine(SessionExportDir, exportName + "_conversation.md");
            if (!File.Exists(mdPath))
            {
                MessageBox.Show(string.Format(Tools.Messages.MSG_FILE_NOT_FOUND, mdPath), Tools.Captions.Default.LBL0006, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var viewer = new D12_SkillViewerDialog(mdPath, Tools.Captions.Default.LBL9039);
            viewer.ShowDialog();
        }

        private async void ExportSession()
        {
            if (!EnsureSelectedReport())
            {
                return;
            }

            // The checks below give each host and session combination its message. Only a session
            // on this host, with a supporting agent, reaches the export.
            string sessionId = SelectedEntry!.SessionId ?? "";
            string host = SelectedEntry.Host ?? "";
            string currentHost = Environment.MachineName;

            // Neither host nor session means the report was never started.
            if (string.IsNullOrEmpty(host) && string.IsNullOrEmpty(sessionId))
            {
                MessageBox.Show(Tools.Messages.MSG_UNFINISHED_TIMELINE, Tools.Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(sessionId))
            {
                MessageBox.Show(Tools.Messages.MSG_NO_SESSION_ID, Tools.Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(sessionId) &&
                !string.Equals(host, currentHost, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(Tools.Messages.MSG_EXPORT_ON_HOST, Tools.Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A host without a session gets the same message whether or not the host is this
            // machine, since there is nothing to export.
            if (!string.IsNullOrEmpty(host) && string.IsNullOrEmpty(sessionId) &&
                !string.Equals(host, currentHost, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(Tools.Messages.MSG_NO_SESSION_ID, Tools.Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!string.IsNullOrEmpty(host) && string.IsNullOrEmpty(sessionId) &&
                string.Equals(host, currentHost, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(Tools.Messages.MSG_NO_SESSION_ID, Tools.Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Support is checked only after the host and session checks, so the agent is looked up
            // only when an export is possible.
            if (!IsExportSupported())
            {
                MessageBox.Show(string.Format(Tools.Messages.MSG_SESSION_EXPORT_NOT_SUPPORTED, GetCurrentAgentDisplayName()),
                    Tools.Captions.Default.LBL0006, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            using (var wait = CursorHelper.BeginWait())
            {
                if (!string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(sessionId) &&
                    string.Equals(host, currentHost, StringComparison.OrdinalIgnoreCase))
                {
                    // The output path is computed before the export for the success message. It is
                    // the same path TryExportSessionAsync writes.
                    string outputPath = GetSessionExportPath(GetReportExportName());
                    bool ok = await TryExportSessionAsync();
                    if (ok)
                    {
                        MessageBox.Show(string.Format(Tools.Messages.MSG_EXPORTED_SESSION, outputPath), Tools.Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    // 未対応の場合は理由を表示
                    if (!IsExportSupported())
                    {
                        MessageBox.Show(string.Format(Tools.Messages.MSG_SESSION_EXPORT_NOT_SUPPORTED, GetCurrentAgentDisplayName()),
                            Tools.Captions.Default.LBL0006, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // Reached when the agent supports export but the export still failed.
                    MessageBox.Show(Tools.Messages.MSG_EXPORT_FAILED, Tools.Captions.Default.LBL0006, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private async Task<bool> TryExportSessionAsync()
        {
            // The export folder is created first because the agent writes its output there.
            Directory.CreateDirectory(SessionExportDir);
            string exportName = GetReportExportName();
            string outputPath = GetSessionExportPath(exportName);
            // 選択行に記録されたエージェントでエクスポートする
            bool ok = await ResolveAgentLauncher().ExportSessionAsync(SelectedEntry!.SessionId, outputPath, _projectPath);
            if (ok)
            {
                // After a successful export the row's marker and both file-dependent menu flags
                // are updated without a reload.
                SelectedEntry.IsSessionFileExists = true;
                OnPropertyChanged(nameof(IsSessionExportFileEnabled));
                OnPropertyChanged(nameof(IsConversationViewerEnabled));
            }
            return ok;
        }

        private bool FindParentReportFile(string fileName)
        {
            // Looks for the parent name in every timeline folder, then in the project root. Any
            // hit counts as existing.
            string[] folders = Constants.Kbns.TimelineFolders;
            foreach (string folder in folders)
            {
                string dir = System.IO.Path.Combine(_projectPath, "timeline", folder);
                if (Directory.Exists(dir) && File.Exists(System.IO.Path.Combine(dir, fileName)))
                {
                    return true;
                }
            }
            // 後方互換: projectPath直下
            if (File.Exists(System.IO.Path.Combine(_projectPath, fileName)))
            {
                return true;
            }
            return false;
        }
    }
}
