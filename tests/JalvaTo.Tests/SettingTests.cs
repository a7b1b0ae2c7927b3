using JalvaTo.Data;
using JalvaTo.Entities;
using JalvaTo.Services.Common;

namespace JalvaTo.Tests;

/// <summary>
/// The author and the default agent (D11, M01), kept in setting.jsonc beside the executable, which
/// is put back after each test.
/// </summary>
public class SettingTests : IDisposable
{
    private static readonly string[] Kept = ["setting.jsonc", "setting.json"];
    private readonly BesideExe _keep = new(Kept);
    private readonly string? _oldPath = Environment.GetEnvironmentVariable("PATH");
    private readonly string _root = TestEnv.NewTempDir();

    public SettingTests()
    {
        foreach (var name in Kept) File.Delete(Path.Combine(AppContext.BaseDirectory, name));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _oldPath);
        _keep.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public void AuthorAndAgent_SavedAsTheSettingDialogDoes_AreReadBack_AndChooseTheLauncher()
    {
        Json_Setting.Save(new SettingConfigEntity { Language = "zh", SelectedTemplateFileName = "Template_A.jsonc" });

        var setting = Json_Setting.Load();
        setting.Author = "Taro";
        setting.DefaultAgent = "claude";
        Json_Setting.Save(setting);

        Assert.Equal("Taro", new DataService().LoadAuthor());
        Assert.Equal(("claude", "zh", "Template_A.jsonc"), (Json_Setting.Load().DefaultAgent, Json_Setting.Load().Language, Json_Setting.Load().SelectedTemplateFileName));
        Assert.IsType<ClaudeCodeLauncher>(AgentLauncherFactory.CreateDefault());
    }

    [Theory]
    [InlineData("Copilot", typeof(CopilotLauncher))]
    [InlineData("agy", typeof(GenericAgentLauncher))]
    [InlineData("", typeof(CodeXLauncher))]
    public void DefaultAgent_NamesTheLauncher_ElseTheFirstInstalledAgentIsUsed_AlsoForAFolderWithNoAgent(string agent, Type launcher)
    {
        Json_Setting.Save(new SettingConfigEntity { DefaultAgent = agent });
        // Only codex is installed: PATH holds only a where.exe stand-in and a codex stand-in.
        var bin = Path.Combine(_root, "bin");
        Directory.CreateDirectory(bin);
        foreach (var (name, script) in new[] { ("where.exe", "[ -x \"${0%/*}/$1\" ] && echo \"${0%/*}/$1\""), ("codex", "") })
        {
            File.WriteAllText(Path.Combine(bin, name), "#!/bin/sh\n" + script + "\n");
            File.SetUnixFileMode(Path.Combine(bin, name), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        }
        Environment.SetEnvironmentVariable("PATH", bin);

        Assert.IsType(launcher, AgentLauncherFactory.CreateDefault());
        // M01 starts a project folder with no agent set through Create(folder.Agent).
        Assert.IsType(launcher, AgentLauncherFactory.Create(""));
    }

    [Fact]
    public void Settings_StartFromDefaults_TakeOverAnOldSettingJson_AndEachSaveKeepsTheOtherValues()
    {
        Assert.Equal(("", "ja"), (Json_Setting.Load().Author, new DataService().LoadLanguage()));

        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "setting.json"), """{ "Author": "Hana", "DefaultAgent": "codex", "Language": " " }""");
        var data = new DataService();
        Assert.Equal("ja", data.LoadLanguage());

        data.SaveSelectedFolderPath("/work/p");
        data.SaveAuthor("Jiro");

        var setting = Json_Setting.Load();
        Assert.Equal(("Jiro", "codex", "/work/p"), (setting.Author, setting.DefaultAgent, setting.SelectedFolderPath));
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "setting.jsonc")));
    }
}
