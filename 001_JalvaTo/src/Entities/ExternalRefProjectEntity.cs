/*
 * Bindable row for a dependent project holding its name, path, imported and latest versions and
 * remarks, with HasUpdate derived from the two versions. Each setter skips values equal to the
 * stored one, and RowNo is kept out of JSON.
 */
using System.Text.Json.Serialization;
using JalvaTo.Tools;

namespace JalvaTo.Entities;

/// <summary>
/// 依存プロジェクトエンティティ(UI表示用)
/// </summary>
public class ExternalRefProjectEntity : NotifyPropertyChangedBase
{
    private string _projectName = string.Empty;
    private string _projectPath = string.Empty;
    private string _importedVersion = string.Empty;
    private string _skillRemarks = string.Empty;
    private string _latestVersion = string.Empty;
    private int _rowNo;

    /// <summary>
    /// 行番号(UI表示用)
    /// </summary>
    [JsonIgnore]
    public int RowNo
    {
        get => _rowNo;
        set { if (_rowNo != value) { _rowNo = value; OnPropertyChanged(nameof(RowNo)); } }
    }

    /// <summary>
    /// プロジェクト名
    /// </summary>
    public string ProjectName
    {
        get => _projectName;
        set { if (_projectName != value) { _projectName = value; OnPropertyChanged(nameof(ProjectName)); } }
    }

    /// <summary>
    /// プロジェクトパス
    /// </summary>
    public string ProjectPath
    {
        get => _projectPath;
        set { if (_projectPath != value) { _projectPath = value; OnPropertyChanged(nameof(ProjectPath)); } }
    }

    /// <summary>
    /// 取込時バージョン
    /// </summary>
    public string ImportedVersion
    {
        get => _importedVersion;
        // HasUpdate has no setter or field, so both version setters must also announce it;
        // dropping either extra notification would leave the update marker stale after that
        // version changes.
        set { if (_importedVersion != value) { _importedVersion = value; OnPropertyChanged(nameof(ImportedVersion)); OnPropertyChanged(nameof(HasUpdate)); } }
    }

    /// <summary>
    /// Skill版管理の備考
    /// </summary>
    public string SkillRemarks
    {
        get => _skillRemarks;
        set { if (_skillRemarks != value) { _skillRemarks = value; OnPropertyChanged(nameof(SkillRemarks)); } }
    }

    /// <summary>
    /// 最新バージョン
    /// </summary>
    public string LatestVersion
    {
        get => _latestVersion;
        set { if (_latestVersion != value) { _latestVersion = value; OnPropertyChanged(nameof(LatestVersion)); OnPropertyChanged(nameof(HasUpdate)); } }
    }

    /// <summary>
    /// 更新があるか (最新バージョンの方が新しいかどうか)
    /// </summary>
    public bool HasUpdate => VersionHelper.IsNewerThan(LatestVersion, ImportedVersion);
}
