/*
 * Holds one version row for data binding. Each scalar setter stores the value and raises a change
 * notification only when the value actually differs, so assigning the current value fires no
 * event. RowNo and ProjectCode carry JsonIgnore, so System.Text.Json leaves them out, while the
 * other scalars and both lists are serialized. The two lists are plain auto-properties without
 * notification, and DetailLogsDisplay is recomputed from DetailLogs on every read.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using JalvaTo.Tools;


namespace JalvaTo.Entities
{
    public class VersionDetailEntity : NotifyPropertyChangedBase
    {
        private int _rowNo;
        [JsonIgnore]
        public int RowNo
        {
            get => _rowNo;
            set
            {
                // Strings compare by value with !=, so setting an equal string raises no
                // notification.
                if (_rowNo != value)
                {
                    _rowNo = value;
                    OnPropertyChanged(nameof(RowNo));
                }
            }
        }

        private string _projectCode = string.Empty;
        [JsonIgnore]
        public string ProjectCode
        {
            get => _projectCode;
            set
            {
                if (_projectCode != value)
                {
                    _projectCode = value;
                    OnPropertyChanged(nameof(ProjectCode));
                }
            }
        }

        private string _skillName = string.Empty;
        public string SkillName
        {
            get => _skillName;
            set
            {
                if (_skillName != value)
                {
                    _skillName = value;
                    OnPropertyChanged(nameof(SkillName));
                }
            }
        }

        private string _version = string.Empty;
        public string Version
        {
            get => _version;
            set
            {
                if (_version != value)
                {
                    _version = value;
                    OnPropertyChanged(nameof(Version));
                }
            }
        }

        private string _revisionDate = string.Empty;
        public string RevisionDate
        {
            get => _revisionDate;
            set
            {
                if (_revisionDate != value)
                {
                    _revisionDate = value;
                    OnPropertyChanged(nameof(RevisionDate));
                }
            }
        }

        private string _releaseStatus = string.Empty;
        public string ReleaseStatus
        {
            get => _releaseStatus;
            set
            {
                if (_releaseStatus != value)
                {
                    _releaseStatus = value;
                    OnPropertyChanged(nameof(ReleaseStatus));
                }
            }
        }

        private string _summary = string.Empty;
        public string Summary
        {
            get => _summary;
            set
            {
                if (_summary != value)
                {
                    _summary = value;
                    OnPropertyChanged(nameof(Summary));
                }
            }
        }

        private string _remarks = string.Empty;
        public string Remarks
        {
            get => _remarks;
            set
            {
                if (_remarks != value)
                {
                    _remarks = value;
                    OnPropertyChanged(nameof(Remarks));
                }
            }
        }

        /// <summary>
        /// Editing or replacing this list raises no change event, so anything bound to
        /// DetailLogsDisplay is not refreshed by that alone.
        /// </summary>
        public List<string> DetailLogs { get; set; } = new();
        /// <summary>
        /// Example: a DetailLogs of fix and test gives "2: fix, test", and an empty list gives an
        /// empty string.
        /// </summary>
        public string DetailLogsDisplay => DetailLogs.Count > 0
            ? $"{DetailLogs.Count}: {string.Join(", ", DetailLogs)}"
            : "";
        /// <summary>
        /// Holds RevisionDetailEntity items and, like DetailLogs, raises no notification when
        /// changed.
        /// </summary>
        public List<RevisionDetailEntity> RevisionDetails { get; set; } = new();
}
}
