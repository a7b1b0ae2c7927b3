/*
 * Holds one revision row that points at a report file, with remarks. Every setter compares the new
 * value first and calls OnPropertyChanged only on a real change.
 */
using JalvaTo.Tools;
using System.Text.Json.Serialization;

namespace JalvaTo.Entities
{
	public class RevisionDetailEntity : NotifyPropertyChangedBase, IReportFileEntity
	{
		private int _rowNo;
		[JsonIgnore]
		public int RowNo
		{
			get { return _rowNo; }
			set
			{
				if (_rowNo != value)
				{
					_rowNo = value;
					OnPropertyChanged(nameof(RowNo));
				}
			}
		}

		private string _reportFile = string.Empty;
		public string ReportFile
		{
			get { return _reportFile; }
			set
			{
				if (_reportFile != value)
				{
					_reportFile = value;
					OnPropertyChanged(nameof(ReportFile));
					// HasReport is computed from ReportFile, so it must be refreshed here. For
					// example, setting "" turns it false.
					OnPropertyChanged(nameof(HasReport));
				}
			}
		}

		private string _remarks = string.Empty;
		public string Remarks
		{
			get { return _remarks; }
			set
			{
				if (_remarks != value)
				{
					_remarks = value;
					OnPropertyChanged(nameof(Remarks));
				}
			}
		}

		[JsonIgnore]
		public bool HasReport => !string.IsNullOrEmpty(ReportFile);

		/// <summary>
		/// Defaults to true and is JsonIgnore, so a loaded row claims its file exists until
		/// something sets this. It is independent of HasReport.
		/// </summary>
		private bool _reportFileExists = true;
		[JsonIgnore]
		public bool ReportFileExists
		{
			get { return _reportFileExists; }
			set
			{
				if (_reportFileExists == value)
				{
					return;
				}
				_reportFileExists = value;
				OnPropertyChanged(nameof(ReportFileExists));
			}
		}
	}
}
