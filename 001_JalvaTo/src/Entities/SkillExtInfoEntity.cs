/*
 * Holds one skill or command row for a selectable list. Most setters call OnPropertyChanged on
 * every set without comparing values. ProjectCode and ReferenceProjectCode together decide
 * DisplayReferenceFolder and whether that folder exists on disk. Version and ImportedVersion
 * decide HasUpdate, so those setters also notify the derived properties. Only SkillName,
 * Description, IsCommand, IsCommon, ReferenceProjectCode, Remarks, DependencySkills and ExtraRules
 * are written to JSON.
 */
using JalvaTo.Tools;
using System.IO;
using System.Text.Json.Serialization;

namespace JalvaTo.Entities
{
	public class SkillExtInfoEntity : NotifyPropertyChangedBase
	{
		private bool _isSelected;
		[JsonIgnore]
		public bool IsSelected
		{
			get { return _isSelected; }
			set
			{
				_isSelected = value;
				OnPropertyChanged(nameof(IsSelected));
			}
		}

		/// <summary>
		/// Starts true, so a new item counts as selectable until a caller turns this off.
		/// IsSelected is not checked against it in this class.
		/// </summary>
		private bool _isSelectable = true;
		[JsonIgnore]
		public bool IsSelectable
		{
			get { return _isSelectable; }
			set
			{
				_isSelectable = value;
				OnPropertyChanged(nameof(IsSelectable));
			}
		}

		[JsonIgnore]
		public string ProjectFolderIdentifier { get; set; } = string.Empty;

		private string _projectCode = string.Empty;
		/// <summary>
		/// Not stored in JSON, yet it is the fallback for DisplayReferenceFolder, so its setter
		/// also refreshes both display properties.
		/// </summary>
		[JsonIgnore]
		public string ProjectCode
		{
			get { return _projectCode; }
			set
			{
				_projectCode = value;
				OnPropertyChanged(nameof(ProjectCode));
				OnPropertyChanged(nameof(DisplayReferenceFolder));
				OnPropertyChanged(nameof(DisplayReferenceFolderExists));
			}
		}

		private string _skillName = string.Empty;
		public string SkillName
		{
			get { return _skillName; }
			set
			{
				_skillName = value;
				OnPropertyChanged(nameof(SkillName));
			}
		}

		private string _description = string.Empty;
		public string Description
		{
			get { return _description; }
			set
			{
				_description = value;
				OnPropertyChanged(nameof(Description));
			}
		}

		private string _originalDescription = string.Empty;
		/// <summary>
		/// Kept apart from Description and not stored in JSON. Nothing in this class copies one
		/// into the other.
		/// </summary>
		[JsonIgnore]
		public string OriginalDescription
		{
			get { return _originalDescription; }
			set
			{
				_originalDescription = value;
				OnPropertyChanged(nameof(OriginalDescription));
			}
		}

		private int _rowNo;
		[JsonIgnore]
		public int RowNo
		{
			get { return _rowNo; }
			set
			{
				_rowNo = value;
				OnPropertyChanged(nameof(RowNo));
			}
		}

		private bool _isCommand;
		public bool IsCommand
		{
			get { return _isCommand; }
			set
			{
				_isCommand = value;
				OnPropertyChanged(nameof(IsCommand));
			}
		}

		private bool _isCommon;
		public bool IsCommon
		{
			get { return _isCommon; }
			set
			{
				_isCommon = value;
				OnPropertyChanged(nameof(IsCommon));
			}
		}

		private string _version = string.Empty;
		/// <summary>
		/// Not serialized. HasUpdate passes this value as the first argument to
		/// VersionHelper.IsNewerThan, hence the second notification.
		/// </summary>
		[JsonIgnore]
		public string Version
		{
			get { return _version; }
			set
			{
				_version = value;
				OnPropertyChanged(nameof(Version));
				OnPropertyChanged(nameof(HasUpdate));
			}
		}

		/// <summary>
		/// The value stored here is what ReferenceFolderExists and DisplayReferenceFolder test.
		/// Setting it refreshes DisplayReferenceFolder and DisplayReferenceFolderExists.
		/// </summary>
		private string _referenceProjectCode = string.Empty;
		public string ReferenceProjectCode
		{
			get { return _referenceProjectCode; }
			set
			{
				_referenceProjectCode = value;
				OnPropertyChanged(nameof(ReferenceProjectCode));
				OnPropertyChanged(nameof(DisplayReferenceFolder));
				OnPropertyChanged(nameof(DisplayReferenceFolderExists));
			}
		}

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

		private string _importedVersion = string.Empty;
		[JsonIgnore]
		public string ImportedVersion
		{
			get { return _importedVersion; }
			set
			{
				_importedVersion = value;
				OnPropertyChanged(nameof(ImportedVersion));
				OnPropertyChanged(nameof(HasUpdate));
			}
		}

		private string _dependencySkills = string.Empty;
		public string DependencySkills
		{
			get { return _dependencySkills; }
			set
			{
				_dependencySkills = value;
				OnPropertyChanged(nameof(DependencySkills));
			}
		}

		private string _extraRules = string.Empty;
		public string ExtraRules
		{
			get { return _extraRules; }
			set
			{
				_extraRules = value;
				OnPropertyChanged(nameof(ExtraRules));
			}
		}

		/// <summary>
		/// Unlike DisplayReferenceFolderExists, this checks only the stored ReferenceProjectCode
		/// with no ProjectCode fallback. It treats the string as a directory path and calls
		/// Directory.Exists on every read.
		/// </summary>
		[JsonIgnore]
		public bool ReferenceFolderExists => !string.IsNullOrWhiteSpace(_referenceProjectCode)
			&& Directory.Exists(_referenceProjectCode);

		[JsonIgnore]
		public bool HasUpdate => VersionHelper.IsNewerThan(_version, ImportedVersion);


		/// <summary>
		/// Whitespace counts as unset. For example, ReferenceProjectCode "  " with ProjectCode "P1"
		/// gives "P1".
		/// </summary>
		[JsonIgnore]
		public string DisplayReferenceFolder
		{
			get
			{
				if (string.IsNullOrWhiteSpace(_referenceProjectCode))
				{
					return _projectCode;
				}
				return _referenceProjectCode;
			}
		}

		/// <summary>
		/// When both codes are blank this is false without touching the disk. Otherwise
		/// Directory.Exists runs on every read.
		/// </summary>
		[JsonIgnore]
		public bool DisplayReferenceFolderExists => !string.IsNullOrWhiteSpace(DisplayReferenceFolder)
			&& Directory.Exists(DisplayReferenceFolder);
	}
}
