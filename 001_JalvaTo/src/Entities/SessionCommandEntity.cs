/*
 * Holds one agent command entry. Name, Description, Command, Body and IsSkill are plain serialized
 * auto-properties that raise no notification. Each JsonIgnore property with a backing field
 * returns early on an equal value and otherwise calls OnPropertyChanged. ReferenceFolderPath also
 * drives ReferenceFolderExists, which checks the disk.
 */
using JalvaTo.Tools;
using System.IO;
using System.Text.Json.Serialization;

namespace JalvaTo.Entities
{
	public class SessionCommandEntity : NotifyPropertyChangedBase
	{
		public string Name { get; set; } = string.Empty;
		public string Description { get; set; } = string.Empty;
		public string Command { get; set; } = string.Empty;
		public string Body { get; set; } = string.Empty;

		/// <summary>
		/// Stored in JSON, but as an auto-property it notifies nothing when changed.
		/// </summary>
		public bool IsSkill { get; set; }
		private bool _hasCommand;

		/// <summary>
		/// Not stored and set from outside. This class does not derive it from Command.
		/// </summary>
		[JsonIgnore]
		public bool HasCommand
		{
			get { return _hasCommand; }
			set
			{
				if(_hasCommand == value)
				{
					return;
				}
				_hasCommand = value;
				OnPropertyChanged(nameof(HasCommand));
			}
		}


		private int _rowNo;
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

		private bool _isCommon;
		[JsonIgnore]
		public bool IsCommon
		{
			get { return _isCommon; }
			set
			{
				if (_isCommon == value)
				{
					return;
				}
				_isCommon = value;
				OnPropertyChanged(nameof(IsCommon));
			}
		}

		private string _version = string.Empty;
		[JsonIgnore]
		public string Version
		{
			get { return _version; }
			set
			{
				if (_version == value)
				{
					return;
				}
				_version = value;
				OnPropertyChanged(nameof(Version));
			}
		}

		private string _referenceFolderPath = string.Empty;
		/// <summary>
		/// The second notification is needed because ReferenceFolderExists is computed from this
		/// path and has no setter of its own.
		/// </summary>
		[JsonIgnore]
		public string ReferenceFolderPath
		{
			get { return _referenceFolderPath; }
			set
			{
				if (_referenceFolderPath == value) return;
				_referenceFolderPath = value;
				OnPropertyChanged(nameof(ReferenceFolderPath));
				OnPropertyChanged(nameof(ReferenceFolderExists));
			}
		}

		private string _referenceFolderDisplayName = string.Empty;
		[JsonIgnore]
		public string ReferenceFolderDisplayName
		{
			get { return _referenceFolderDisplayName; }
			set
			{
				if (_referenceFolderDisplayName == value) return;
				_referenceFolderDisplayName = value;
				OnPropertyChanged(nameof(ReferenceFolderDisplayName));
			}
		}

		/// <summary>
		/// A blank or whitespace path gives false without touching the disk. Otherwise
		/// Directory.Exists runs on each read, so a folder created or removed later shows up only
		/// after a notification, such as one from setting a new path.
		/// </summary>
		[JsonIgnore]
		public bool ReferenceFolderExists => !string.IsNullOrWhiteSpace(ReferenceFolderPath)
			&& Directory.Exists(ReferenceFolderPath);

		private bool _hasVersionUpdate;
		[JsonIgnore]
		public bool HasVersionUpdate
		{
			get { return _hasVersionUpdate; }
			set
			{
				if (_hasVersionUpdate == value)
				{
					return;
				}
				_hasVersionUpdate = value;
				OnPropertyChanged(nameof(HasVersionUpdate));
			}
		}

		private string _remarks = string.Empty;
		/// <summary>
		/// Remarks, DependencySkills and ExtraRules are JsonIgnore here, unlike the same names on
		/// SkillExtInfoEntity, so this entity does not persist them.
		/// </summary>
		[JsonIgnore]
		public string Remarks
		{
			get { return _remarks; }
			set
			{
				if (_remarks == value)
				{
					return;
				}
				_remarks = value;
				OnPropertyChanged(nameof(Remarks));
			}
		}

		private string _dependencySkills = string.Empty;
		[JsonIgnore]
		public string DependencySkills
		{
			get { return _dependencySkills; }
			set
			{
				if (_dependencySkills == value) return;
				_dependencySkills = value;
				OnPropertyChanged(nameof(DependencySkills));
			}
		}

		private string _extraRules = string.Empty;
		[JsonIgnore]
		public string ExtraRules
		{
			get { return _extraRules; }
			set
			{
				if (_extraRules == value)
				{
					return;
				}
				_extraRules = value;
				OnPropertyChanged(nameof(ExtraRules));
			}
		}
	}
}
