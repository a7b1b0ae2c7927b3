using JalvaTo.Data;
using JalvaTo.Entities;
using JalvaTo.Models;
using JalvaTo.Models.Common;

namespace JalvaTo.Services.Common;

public class DataService
{
    /// <summary>
    /// Every construction deletes any data.json in the application directory. Nothing is read from
    /// it first.
    /// </summary>
    public DataService() => MigrateFromOldFile(AppContext.BaseDirectory);

    private static void MigrateFromOldFile(string dir)
    {
        var path = Path.Combine(dir, "data.json");
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>Project paths whose per-project file could not be read at the last Load.</summary>
    private static readonly HashSet<string> UnreadProjectPaths = new(StringComparer.OrdinalIgnoreCase);

    public List<ProjectFolder> Load()
    {
        var configEntries = Json_OclConfig.Load();

        var folders = new List<ProjectFolder>();
        foreach (var e in configEntries)
        {
            // Entries without a project code or a path are dropped here. Save filters them the
            // same way, so they are not written back either.
            if (string.IsNullOrEmpty(e.ProjectCode) || string.IsNullOrEmpty(e.Path)) continue;

            ProjectFolderEntity projEntity;
            // A per-project file that fails to load becomes an empty entity, so one broken project
            // does not stop the whole list from loading. The failure is logged, and a file that
            // could not be read (rather than one that is broken) is not overwritten by Save.
            try { projEntity = Json_ProjectFolder.LoadForProject(e.Path); UnreadProjectPaths.Remove(e.Path); }
            catch (Exception ex)
            {
                new ErrorService().LogNoStop(ex, "DataService.Load");
                if (ex is not InvalidOperationException) UnreadProjectPaths.Add(e.Path);
                projEntity = new ProjectFolderEntity();
            }

            // A code stored in the project's own file wins. The config code is only a fallback.
            if (string.IsNullOrEmpty(projEntity.ProjectCode))
                projEntity.ProjectCode = e.ProjectCode;

            var folder = new ProjectFolder(projEntity) { Path = e.Path };
            folders.Add(folder);
        }

        // These run once over the complete list, after every folder has been built.
        Json_SkillExtInfo.MigrateToProjects(folders);
        Json_VersionDetail.MigrateToProjects(folders);

        return folders;
    }

    public ProjectFolderEntity LoadProjectFolder(string projectPath)
    {
        try { return Json_ProjectFolder.LoadForProject(projectPath); }
        catch { return new ProjectFolderEntity(); }
    }

    /// <summary>
    /// The config list is written before the per-project files. A failure in one project file is
    /// logged and skipped, but a failure saving the config list is not caught here. A project file
    /// that Load could not read is left as it is.
    /// </summary>
    public void Save(List<ProjectFolder> folders)
    {
        SaveOclConfigFromFolders(folders);
        SaveProjectFolderToTimelineFolders(folders);
    }

    private static void SaveOclConfigFromFolders(List<ProjectFolder> folders)
    {
        Json_OclConfig.Save(folders
            .Where(f => !string.IsNullOrEmpty(f.ProjectCode) && !string.IsNullOrEmpty(f.Path))
            .Select(f => new OclConfigEntity { ProjectCode = f.ProjectCode, Path = f.Path })
            .ToList());
    }

    private static void SaveProjectFolderToTimelineFolders(List<ProjectFolder> folders)
    {
        foreach (var f in folders)
        {
            if (string.IsNullOrEmpty(f.Path) || string.IsNullOrEmpty(f.ProjectCode) || UnreadProjectPaths.Contains(f.Path)) continue;
            try
            {
                // Only these fields go into the per-project file. The path is not stored in it; it
                // only decides where the file is written.
                var entity = new ProjectFolderEntity
                {
                    Name = f.Name,
                    ProjectCode = f.ProjectCode,
                    Agent = f.Agent,
                    FolderType = f.FolderType,
                    Group = f.Group,
                    Description = f.Description,
                    Version = f.Version,
                    IsCommon = f.IsCommon
                };
                Json_ProjectFolder.SaveForProject(f.Path, entity);
            }
            catch (Exception ex)
            {
                new ErrorService().LogNoStop(ex, "DataService.SaveProjectFolderToTimelineFolders");
            }
        }
    }

    // ===== 設定ファイル =====

    private static SettingConfigEntity LoadSettings() => Json_Setting.Load();

    private static void SaveSettings(SettingConfigEntity config) => Json_Setting.Save(config);

    public void SaveSelectedFolderPath(string? path)
    {
        // Each setter reloads the settings file and writes it back, so values saved by the other
        // setters are kept.
        var setting = LoadSettings();
        setting.SelectedFolderPath = path ?? string.Empty;
        SaveSettings(setting);
    }

    public string? LoadSelectedFolderPath()
    {
        var setting = LoadSettings();
        // A blank or whitespace-only path is read back as null.
        return string.IsNullOrWhiteSpace(setting.SelectedFolderPath) ? null : setting.SelectedFolderPath;
    }

    public string LoadLanguage()
    {
        var setting = LoadSettings();
        // A missing or blank language falls back to "ja".
        return string.IsNullOrWhiteSpace(setting.Language) ? "ja" : setting.Language;
    }

    public void SaveLanguage(string langCode)
    {
        var setting = LoadSettings();
        setting.Language = langCode;
        SaveSettings(setting);
    }

    public string LoadAuthor() => LoadSettings().Author;

    public void SaveAuthor(string author)
    {
        var setting = LoadSettings();
        setting.Author = author;
        SaveSettings(setting);
    }
}
