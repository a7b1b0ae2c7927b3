/*
 * Holds one timeline log entry as stored in JSON, plus JsonIgnore display state. The backed
 * setters skip equal values and otherwise notify. Summary, Folder, SessionId, Host and LogFileName
 * also notify the computed flags that read them. Those flags place an entry with no LogFileName in
 * a stage: start pending, folder pending, editable with or without a summary, or read-only.
 */
using JalvaTo.Tools;
using System.Text.Json.Serialization;

namespace JalvaTo.Entities
{
	public class TimelineLogEntry : NotifyPropertyChangedBase
	{
		public string ReportFileName { get; set; } = string.Empty;
		public string DateTime { get; set; } = string.Empty;
		public string Author { get; set; } = string.Empty;
		private string _summary = string.Empty;
		public string Summary
		{
			get { return _summary; }
			set
			{
				if (_summary == value)
					return;
				_summary = value;
				OnPropertyChanged(nameof(Summary));
				// IsSummaryPending reads Summary, so it is refreshed here too.
				OnPropertyChanged(nameof(IsSummaryPending));
			}
		}
		public string SourceChanges { get; set; } = string.Empty;
		public string SpecChanges { get; set; } = string.Empty;
		public string RuleChanges { get; set; } = string.Empty;
		public string Evaluation { get; set; } = string.Empty;
		public string AdditionalTask { get; set; } = string.Empty;
		public string Status { get; set; } = string.Empty;

		/// <summary>
		/// Not stored in JSON. The computed flags compare it with "ready" and "draft" using
		/// case-sensitive ordinal equality, so "Ready" matches neither.
		/// </summary>
		private string _folder = string.Empty;
		/// <summary>ログファイルが属するフォルダ名（一覧画面の絞込ボタン用）</summary>
		[JsonIgnore]
		public string Folder
		{
			get { return _folder; }
			set
			{
				if (_folder == value)
					return;
				_folder = value;
				OnPropertyChanged(nameof(Folder));
				OnPropertyChanged(nameof(IsPreLogEditable));
				OnPropertyChanged(nameof(IsPreLogMetadataReadOnly));
				OnPropertyChanged(nameof(IsSummaryPending));
				OnPropertyChanged(nameof(IsFolderPending));
			}
		}

		private string _agent = string.Empty;
		/// <summary>使用するエージェント名（SessionCommandEntity.Nameと対応）</summary>
		public string Agent
		{
			get { return _agent; }
			set
			{
				if (_agent == value)
					return;
				_agent = value;
				OnPropertyChanged(nameof(Agent));
			}
		}

		private string _sessionId = string.Empty;
		/// <summary>セッションID（ログID）</summary>
		public string SessionId
		{
			get { return _sessionId; }
			set
			{
				if (_sessionId == value)
					return;
				_sessionId = value;
				OnPropertyChanged(nameof(SessionId));
				// Setting a session ID clears IsStartPending and can turn on IsFolderPending,
				// hence both notifications.
				OnPropertyChanged(nameof(IsStartPending));
				OnPropertyChanged(nameof(IsFolderPending));
			}
		}

		private string _host = string.Empty;
		/// <summary>ホスト名</summary>
		public string Host
		{
			get { return _host; }
			set
			{
				if (_host == value)
					return;
				_host = value;
				OnPropertyChanged(nameof(Host));
				OnPropertyChanged(nameof(IsStartPending));
			}
		}

		/// <summary>LLMプロバイダ↔モデル（例:ClaudeCode↔Sonnet-4.6）</summary>
		public string Llm { get; set; } = string.Empty;
		/// <summary>
		/// The explicit name keeps the JSON key "Flag" even when a naming policy such as camelCase
		/// is configured.
		/// </summary>
		[JsonPropertyName("Flag")]
		public string Flag { get; set; } = string.Empty;
		public string FeatureId { get; set; } = string.Empty;
		/// <summary>引き継ぎ管理番号</summary>
		public string ControlNo { get; set; } = string.Empty;
		/// <summary>親レポートファイル名</summary>
		private string _parentReportFileName = string.Empty;
		public string ParentReportFileName
		{
			get { return _parentReportFileName; }
			set
			{
				if (_parentReportFileName == value) return;
				_parentReportFileName = value;
				OnPropertyChanged(nameof(ParentReportFileName));
			}
		}

		/// <summary>
		/// Starts false, unlike the file-exists flags that default to true on other entities, and
		/// is not persisted.
		/// </summary>
		private bool _parentReportFileExists;
		[JsonIgnore]
		public bool ParentReportFileExists
		{
			get { return _parentReportFileExists; }
			set
			{
				if (_parentReportFileExists == value) { return; }
				_parentReportFileExists = value;
				OnPropertyChanged(nameof(ParentReportFileExists));
			}
		}
		public string Remarks { get; set; } = string.Empty;
		/// <summary>セッション開始日時</summary>
		public string StartDateTime { get; set; } = string.Empty;

		/// <summary>
		/// Plain auto-property, so changing RowNo raises no notification.
		/// </summary>
		[JsonIgnore]
		public int RowNo { get; set; }

		private int _attachmentCount;
		[JsonIgnore]
		public int AttachmentCount
		{
			get { return _attachmentCount; }
			set
			{
				if (_attachmentCount == value) { return; }
				_attachmentCount = value;
				OnPropertyChanged(nameof(AttachmentCount));
			}
		}

		private bool _isSessionFileExists;
		/// <summary>セッションファイルの実在有無</summary>
		[JsonIgnore]
		public bool IsSessionFileExists
		{
			get { return _isSessionFileExists; }
			set
			{
				if (_isSessionFileExists == value) { return; }
				_isSessionFileExists = value;
				OnPropertyChanged(nameof(IsSessionFileExists));
			}
		}
		/// <summary>
		/// Starts as null rather than "". LogFileName is JsonIgnore, so after loading it stays null
		/// until set, and IsNullOrEmpty treats that as empty.
		/// </summary>
		private string _logFileName = null!;
		/// <summary>ログファイルのファイル名</summary>
		[JsonIgnore]
		public string LogFileName
		{
			get { return _logFileName; }
			set
			{
				if (_logFileName == value) { return; }
				_logFileName = value;
				OnPropertyChanged(nameof(LogFileName));
				// Six computed flags read LogFileName, so each is re-notified here. Leaving one
				// out would leave its binding stale.
				OnPropertyChanged(nameof(IsLogFileNameEmpty));
				OnPropertyChanged(nameof(IsPreLogEditable));
				OnPropertyChanged(nameof(IsPreLogMetadataReadOnly));
				OnPropertyChanged(nameof(IsStartPending));
				OnPropertyChanged(nameof(IsFolderPending));
				OnPropertyChanged(nameof(IsSummaryPending));
			}
		}

		/// <summary>
		/// Trace for an entry with an empty LogFileName. Host "pc1" with no SessionId gives
		/// IsStartPending. Once a SessionId is set with Folder "draft", IsFolderPending and
		/// IsPreLogEditable turn true, and IsSummaryPending does too while Summary is empty. With
		/// Folder "", IsPreLogMetadataReadOnly is true instead. Any non-empty LogFileName makes all
		/// these flags false.
		/// </summary>
		[JsonIgnore]
		public bool IsLogFileNameEmpty => string.IsNullOrEmpty(LogFileName);

		/// <summary>ホスト割当済み・起動待ち（LogFileName空、Host非空、SessionId空）</summary>
		[JsonIgnore]
		public bool IsStartPending => IsLogFileNameEmpty
			&& !string.IsNullOrEmpty(Host)
			&& string.IsNullOrEmpty(SessionId);

		/// <summary>起動済み・YYMMDD未確定（LogFileName空、SessionId非空、フォルダがready/draft）</summary>
		[JsonIgnore]
		public bool IsFolderPending => IsLogFileNameEmpty
			&& !string.IsNullOrEmpty(SessionId)
			&& (Folder == "ready" || Folder == "draft");

		/// <summary>要約待ち（起草前編集中かつ要約空）</summary>
		[JsonIgnore]
		public bool IsSummaryPending => IsPreLogEditable && string.IsNullOrEmpty(Summary);

		/// <summary>起草前編集が可能か（LogFileName空、フォルダがready/draft）</summary>
		[JsonIgnore]
		public bool IsPreLogEditable => IsLogFileNameEmpty
			&& (Folder == "ready" || Folder == "draft");

		/// <summary>LogFileName空だが起草前編集の対象外で、読み取り専用か</summary>
		[JsonIgnore]
		public bool IsPreLogMetadataReadOnly => IsLogFileNameEmpty
			&& !IsPreLogEditable;
	}
}
