/*
 * Wraps a ProjectFolderEntity for display and editing and passes most properties straight through
 * to it, while the folder path is kept in this class. PathResolver turns a relative path into a
 * full path under the application base directory. ResolvedPath, DisplayName and PathExists are all
 * computed from that path. Name falls back to the folder name and ProjectCode falls back to Name,
 * so an entry with only a path still shows both. ToData hands back the wrapped entity for saving.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using JalvaTo.Entities;
using JalvaTo.Tools;

namespace JalvaTo.Models.Common;

internal static class PathResolver
{
    /// <summary>
    /// Null or empty input yields an empty string, and rooted paths, including ones starting with a
    /// single backslash, are returned unchanged. Other paths are combined with
    /// AppContext.BaseDirectory and normalized, so "..\data" with base C:\app\bin\ becomes
    /// C:\app\data.
    /// </summary>
    internal static string Resolve(string path)
    {
        if (string.IsNullOrEmpty(path)) return path ?? string.Empty;
        if (Path.IsPathRooted(path)) return path;
        return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, path));
    }
}

/// <summary>
/// プロジェクトフォルダのUI表示用クラス
/// </summary>
public class ProjectFolder : NotifyPropertyChangedBase
{
    private ProjectFolderEntity _data;
    private string _path = string.Empty;
    private int _rowNo;

    /// <summary>
    /// エンティティへの変換(保存用)
    /// </summary>
    /// <returns>プロジェクトフォルダエンティティ</returns>
    public ProjectFolderEntity ToData()
    {
        // Path lives only in _path and is not written into _data here, so the returned entity does
        // not receive the path from this class.
        return _data;
    }

    /// <summary>
    /// Not serialized; starts as an empty list.
    /// </summary>
    [JsonIgnore]
    public List<SessionCommandEntity> SessionCommandEntities { get; set; } = [];
    #region ProjectFolderProperty

    /// <summary>
    /// プロジェクトフォルダの名称
    /// </summary>
    public string Name
    {
        get
        {
            // Example: with no stored name and Path C:\work\alpha, Name returns "alpha", and
            // ProjectCode below falls back to that same "alpha".
            if (!string.IsNullOrEmpty(_data.Name))
            {
                return _data.Name;
            }
            return DisplayName;
        }
        set
        {
            // The comparison is against the stored value, not the fallback, so assigning the
            // displayed fallback name stores it explicitly.
            if (_data.Name != value)
            {
                _data.Name = value;
                OnPropertyChanged(nameof(Name));
            }
        }
    }

    /// <summary>
    /// プロジェクトコード
    /// </summary>
    public string ProjectCode
    {
        get
        {
            if (!string.IsNullOrEmpty(_data.ProjectCode))
            {
                return _data.ProjectCode;
            }
            return Name;
        }
        set
        {
            if (_data.ProjectCode != value)
            {
                _data.ProjectCode = value;
                OnPropertyChanged(nameof(ProjectCode));
            }
        }
    }

    /// <summary>
    /// フォルダパス
    /// </summary>
    public string Path
    {
        get => _path;
        set
        {
            if (_path != value)
            {
                _path = value;
                OnPropertyChanged(nameof(Path));
                // ResolvedPath, DisplayName and PathExists have no setters and are computed from
                // _path, so they are announced here.
                OnPropertyChanged(nameof(ResolvedPath));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(PathExists));
            }
        }
    }

    /// <summary>
    /// 解決済みのフォルダパス
    /// </summary>
    [JsonIgnore]
    public string ResolvedPath => PathResolver.Resolve(_path);

    /// <summary>
    /// フォルダに対応するAIエージェント種別
    /// </summary>
    public string? Agent
    {
        get => _data.Agent;
        set
        {
            if (_data.Agent != value)
            {
                _data.Agent = value;
                OnPropertyChanged(nameof(Agent));
            }
        }
    }

    /// <summary>
    /// フォルダ種別(WorkFolder / ExternalReferenceFolder)
    /// </summary>
    public string? FolderType
    {
        get => _data.FolderType;
        set
        {
            if (_data.FolderType != value)
            {
                _data.FolderType = value;
                OnPropertyChanged(nameof(FolderType));
            }
        }
    }

    /// <summary>
    /// 説明
    /// </summary>
    public string? Description
    {
        get => _data.Description;
        set
        {
            if (_data.Description != value)
            {
                _data.Description = value;
                OnPropertyChanged(nameof(Description));
            }
        }
    }

    /// <summary>
    /// バージョン
    /// </summary>
    public string? Version
    {
        get => _data.Version;
        set
        {
            if (_data.Version != value)
            {
                _data.Version = value;
                OnPropertyChanged(nameof(Version));
            }
        }
    }

    /// <summary>
    /// 所属グループ
    /// </summary>
    public string? Group
    {
        get => _data.Group;
        set
        {
            if (_data.Group != value)
            {
                _data.Group = value;
                OnPropertyChanged(nameof(Group));
            }
        }
    }

    /// <summary>
    /// 共通フォルダかどうか
    /// </summary>
    public bool IsCommon
    {
        get => _data.IsCommon;
        set
        {
            if (_data.IsCommon != value)
            {
                _data.IsCommon = value;
                OnPropertyChanged(nameof(IsCommon));
            }
        }
    }
    #endregion ProjectFolderProperty

    /// <summary>
    /// 表示名(パスの末尾から自動生成)
    /// </summary>
    [JsonIgnore]
    public string DisplayName => !string.IsNullOrEmpty(ResolvedPath) ? System.IO.Path.GetFileName(ResolvedPath) : "";

    /// <summary>
    /// 行番号
    /// </summary>
    [JsonIgnore]
    public int RowNo
    {
        get => _rowNo;
        set
        {
            if (_rowNo != value)
            {
                _rowNo = value;
                OnPropertyChanged(nameof(RowNo));
            }
        }
    }

    /// <summary>
    /// フォルダの存在確認
    /// </summary>
    [JsonIgnore]
    public bool PathExists => !string.IsNullOrEmpty(ResolvedPath) && Directory.Exists(ResolvedPath);

    /// <summary>
    /// 初期化 – 新しいエンティティを割り当てる
    /// </summary>
    public ProjectFolder()
    {
        // Neither constructor sets _path, so Path, ResolvedPath and DisplayName start empty and
        // PathExists is false until Path is assigned.
        _data = new ProjectFolderEntity();
    }

    public ProjectFolder(ProjectFolderEntity data)
    {
        _data = data;
    }
}
