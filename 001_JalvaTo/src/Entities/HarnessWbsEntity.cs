/*
 * Holds one work-breakdown row for display and JSON storage, with a TrackingDetails list of
 * HarnessWbsDetailEntity items. Most string properties call OnPropertyChanged on every set, even
 * when the value is unchanged. ParentId, Description, Assignee, StartDate, EndDate, Progress and
 * Status are auto-properties that raise nothing. RowNo and RulesFileExists are left out of JSON
 * and notify only on a real change. Clone copies the scalar values into a new entity but not RowNo
 * or the tracking details.
 */
using System.Text.Json.Serialization;
using JalvaTo.Tools;

namespace JalvaTo.Entities
{
	public class HarnessWbsEntity : NotifyPropertyChangedBase
	{
		private string _wbsCode = string.Empty;
		/// <summary>
		/// The setter notifies on every assignment, so setting the same code again still fires
		/// OnPropertyChanged, unlike RowNo further down.
		/// </summary>
		public string WbsCode
		{
			get { return _wbsCode; }
			set
			{
				_wbsCode = value;
				OnPropertyChanged(nameof(WbsCode));
			}
		}
		/// <summary>
		/// Plain auto-property, so assigning ParentId calls no OnPropertyChanged and a view bound
		/// to it is not told of the change.
		/// </summary>
		public string ParentId { get; set; } = string.Empty;

		private string _measure = string.Empty;
		public string Measure
		{
			get { return _measure; }
			set
			{
				_measure = value;
				OnPropertyChanged(nameof(Measure));
			}
		}
		/// <summary>
		/// Description through Status are also plain auto-properties with no notification, but they
		/// are still written to and read from JSON.
		/// </summary>
		public string Description { get; set; } = string.Empty;
		public string Assignee { get; set; } = string.Empty;
		public string StartDate { get; set; } = string.Empty;
		public string EndDate { get; set; } = string.Empty;
		/// <summary>
		/// Progress has no range check here, so any int is stored as given without clamping.
		/// </summary>
		public int Progress { get; set; }
		public string Status { get; set; } = string.Empty;
		private string _remarks = string.Empty;
		public string Remarks
		{
			get { return _remarks; }
			set
			{
				_remarks = value;
				OnPropertyChanged(nameof(Remarks));
			}
		}

		private string _tocLvl1 = string.Empty;
		public string TOCLvl1
		{
			get { return _tocLvl1; }
			set
			{
				_tocLvl1 = value;
				OnPropertyChanged(nameof(TOCLvl1));
			}
		}
		private string _tocLvl2 = string.Empty;
		public string TOCLvl2
		{
			get { return _tocLvl2; }
			set
			{
				_tocLvl2 = value;
				OnPropertyChanged(nameof(TOCLvl2));
			}
		}
		private string _tocLvl3 = string.Empty;
		public string TOCLvl3
		{
			get { return _tocLvl3; }
			set
			{
				_tocLvl3 = value;
				OnPropertyChanged(nameof(TOCLvl3));
			}
		}
		private string _theme = string.Empty;
		public string Theme
		{
			get { return _theme; }
			set
			{
				_theme = value;
				OnPropertyChanged(nameof(Theme));
			}
		}
		private string _targetLvl1 = string.Empty;
		public string TargetLvl1
		{
			get { return _targetLvl1; }
			set
			{
				_targetLvl1 = value;
				OnPropertyChanged(nameof(TargetLvl1));
			}
		}
		private string _targetLvl2 = string.Empty;
		public string TargetLvl2
		{
			get { return _targetLvl2; }
			set
			{
				_targetLvl2 = value;
				OnPropertyChanged(nameof(TargetLvl2));
			}
		}
		private string _targetLvl3 = string.Empty;
		public string TargetLvl3
		{
			get { return _targetLvl3; }
			set
			{
				_targetLvl3 = value;
				OnPropertyChanged(nameof(TargetLvl3));
			}
		}
		private string _complianceFunction = string.Empty;
		public string ComplianceFunction
		{
			get { return _complianceFunction; }
			set
			{
				_complianceFunction = value;
				OnPropertyChanged(nameof(ComplianceFunction));
			}
		}
		private string _complianceSample = string.Empty;
		public string ComplianceSample
		{
			get { return _complianceSample; }
			set
			{
				_complianceSample = value;
				OnPropertyChanged(nameof(ComplianceSample));
			}
		}
		private string _commonParts = string.Empty;
		public string CommonParts
		{
			get { return _commonParts; }
			set
			{
				_commonParts = value;
				OnPropertyChanged(nameof(CommonParts));
			}
		}
		private string _standardProcessing = string.Empty;
		public string StandardProcessing
		{
			get { return _standardProcessing; }
			set
			{
				_standardProcessing = value;
				OnPropertyChanged(nameof(StandardProcessing));
			}
		}
		private string _machineCheck = string.Empty;
		public string MachineCheck
		{
			get { return _machineCheck; }
			set
			{
				_machineCheck = value;
				OnPropertyChanged(nameof(MachineCheck));
			}
		}
		private string _rulesFile = string.Empty;
		public string RulesFile
		{
			get { return _rulesFile; }
			set
			{
				_rulesFile = value;
				OnPropertyChanged(nameof(RulesFile));
			}
		}
		private string _skill = string.Empty;
		public string Skill
		{
			get { return _skill; }
			set
			{
				_skill = value;
				OnPropertyChanged(nameof(Skill));
			}
		}
		private string _updatedDate = string.Empty;
		public string UpdatedDate
		{
			get { return _updatedDate; }
			set
			{
				_updatedDate = value;
				OnPropertyChanged(nameof(UpdatedDate));
			}
		}
		private string _specialNotes = string.Empty;
		public string SpecialNotes
		{
			get { return _specialNotes; }
			set
			{
				_specialNotes = value;
				OnPropertyChanged(nameof(SpecialNotes));
			}
		}
		/// <summary>
		/// Serialized with the entity. Replacing the list raises no notification, and neither does
		/// adding or removing items.
		/// </summary>
		public List<HarnessWbsDetailEntity> TrackingDetails { get; set; } = new List<HarnessWbsDetailEntity>();

		/// <summary>
		/// Starts at 0 and, being JsonIgnore, is still 0 after deserialization until a caller
		/// assigns row numbers.
		/// </summary>
		private int _rowNo = 0;
		[JsonIgnore]
		public int RowNo
		{
			get { return _rowNo; }
			set
			{
				if (_rowNo == value)
				{
					return; 
				}
				_rowNo = value;
				OnPropertyChanged(nameof(RowNo));
			}
		}
		/// <summary>
		/// Defaults to true and is not stored in JSON, so each new or loaded entity reports its
		/// rules file as present until something sets false.
		/// </summary>
		private bool _rulesFileExists = true;
		[JsonIgnore]
		public bool RulesFileExists
		{
			get { return _rulesFileExists; }
			set
			{
				if (_rulesFileExists == value)
				{
					return;
				}
				_rulesFileExists = value;
				OnPropertyChanged(nameof(RulesFileExists));
			}
		}

		/// <summary>
		/// Each value goes through its setter, so the notifying setters run once on the new object.
		/// RowNo is not copied and stays 0. TrackingDetails gets a fresh empty list, so the clone
		/// shares no detail items with the source. Strings are immutable, so sharing their
		/// references does not tie the two objects' values together.
		/// </summary>
		public HarnessWbsEntity Clone()
		{
			return new HarnessWbsEntity
			{
				WbsCode = this.WbsCode,
				Measure = this.Measure,
				ParentId = this.ParentId,
				Description = this.Description,
				Assignee = this.Assignee,
				StartDate = this.StartDate,
				EndDate = this.EndDate,
				Progress = this.Progress,
				Status = this.Status,
				Remarks = this.Remarks,
				TOCLvl1 = this.TOCLvl1,
				TOCLvl2 = this.TOCLvl2,
				TOCLvl3 = this.TOCLvl3,
				Theme = this.Theme,
				TargetLvl1 = this.TargetLvl1,
				TargetLvl2 = this.TargetLvl2,
				TargetLvl3 = this.TargetLvl3,
				ComplianceFunction = this.ComplianceFunction,
				ComplianceSample = this.ComplianceSample,
				CommonParts = this.CommonParts,
				StandardProcessing = this.StandardProcessing,
				MachineCheck = this.MachineCheck,
				RulesFile = this.RulesFile,
				Skill = this.Skill,
				UpdatedDate = this.UpdatedDate,
				SpecialNotes = this.SpecialNotes,
				RulesFileExists = this.RulesFileExists,
				TrackingDetails = new List<HarnessWbsDetailEntity>()
			};
		}
	}
}
