/*
 * Installs timeline defaults at start-up. When the application folder has
 * timeline\projectfolder.default.jsonc but no projectfolder.jsonc, the default is copied, given a
 * freshly generated project code and saved. An OCL config pointing that code at "." is also
 * written, but only when neither ocl.jsonc nor ocl.json exists. Any exception is logged through
 * ErrorService and swallowed, so start-up goes on.
 */
using System.IO;
using JalvaTo.Data;
using JalvaTo.Entities;
using JalvaTo.Services.Common;

namespace JalvaTo.Services.Common;

/// <summary>
/// Timeline 既定ファイルのインストール処理を担当する。
/// </summary>
public static class TimelineBootstrapService
{
    public static void EnsureInstalledDefaults()
    {
        try
        {
            EnsureInstalledDefaultsCore(AppContext.BaseDirectory);
        }
        catch (Exception ex)
        {
            new ErrorService().LogNoStop(ex, "TimelineBootstrapService.EnsureInstalledDefaults");
        }
    }

    private static void EnsureInstalledDefaultsCore(string baseDir)
    {
        string timelineDir = Path.Combine(baseDir, "timeline");
        string defaultFilePath = Path.Combine(timelineDir, "projectfolder.default.jsonc");
        string targetFilePath = Path.Combine(timelineDir, "projectfolder.jsonc");

        // An existing target file is the only guard, so once the copy has been made, later runs do
        // nothing.
        if (!File.Exists(defaultFilePath) || File.Exists(targetFilePath))
        {
            return;
        }

        File.Copy(defaultFilePath, targetFilePath);

        var projectFolderEntity = Json_ProjectFolder.LoadForProject(baseDir);
        // The "N" format gives 32 hex digits with no hyphens.
        string generatedProjectCode = Guid.NewGuid().ToString("N");
        projectFolderEntity.ProjectCode = generatedProjectCode;
        Json_ProjectFolder.SaveForProject(baseDir, projectFolderEntity);

        string oclJsonc = Path.Combine(baseDir, "ocl.jsonc");
        string oclJson = Path.Combine(baseDir, "ocl.json");
        if (!File.Exists(oclJsonc) && !File.Exists(oclJson))
        {
            // The same generated code links this OCL entry to the project folder settings saved
            // above.
            Json_OclConfig.Save(new List<OclConfigEntity> { new OclConfigEntity { ProjectCode = generatedProjectCode, Path = "." } });
        }
    }
}
