using System.Text.RegularExpressions;
using JalvaTo.Data;
using JalvaTo.Entities;
using JalvaTo.Services.Common;

namespace JalvaTo.Services;

/// <summary>
/// opencode の .opencode/commands/ や .opencode/skills/ を読み書きするサービスクラス。
/// コマンドファイルの走査・追加・削除・リネームなどのファイル操作と
/// メタ情報（スキル拡張情報）の永続化を管理する。
/// </summary>
public class CommandFileService
{
    /// <summary>
    /// 指定プロジェクトから .opencode/commands/ または .opencode/skills/ を走査し、
    /// コマンドまたはスキルのリストを返す。
    /// commands には YAML フロントマターのパース、skills にはディレクトリ再帰走査をかける。
    /// </summary>
    /// <param name="projectPath">プロジェクトフォルダのパス</param>
    /// <param name="scanSkills">true の場合は skills を、false の場合は commands を走査する</param>
    /// <returns>検出したコマンド/スキル情報の一覧</returns>
    public List<SessionCommandEntity> Scan(string projectPath, bool scanSkills)
    {
        var result = new List<SessionCommandEntity>();

        if (scanSkills)
        {
            // Skills are searched recursively; commands are read from the top folder only.
            ScanSkillsDirectory(Path.Combine(projectPath, ".opencode", "skills"), result);
        }
        else
        {
            ScanDirectory(Path.Combine(projectPath, ".opencode", "commands"), false, result);
        }

        return result;
    }

    /// <summary>
    /// 指定パス直下の .md ファイルを列挙し、YAML フロントマターを解析して
    /// SessionCommandEntity の一覧に追加する。名前はファイル名とし、description が無い場合は名前を説明とする。
    /// </summary>
    /// <param name="dir">走査するディレクトリ</param>
    /// <param name="forceSkill">フロントマターの内容に関わらず IsSkill を強制的に true にする</param>
    /// <param name="result">検出結果の格納先リスト</param>
    private void ScanDirectory(string dir, bool forceSkill, List<SessionCommandEntity> result)
    {
        if (!Directory.Exists(dir))
            return;

        foreach (var file in Directory.GetFiles(dir, "*.md"))
        {
            var content = File.ReadAllText(file);
            var name = Path.GetFileNameWithoutExtension(file);
            // A missing description falls back to the file name. Command keeps the whole file
            // including front matter, while Body excludes it.
            var (description, body, isSkillFromFm) = ParseFrontmatter(content);

            result.Add(new SessionCommandEntity
            {
                Name = name,
                Description = description ?? name,
                Command = content,
                Body = body,
                IsSkill = forceSkill || isSkillFromFm,
            });
        }
    }

    /// <summary>
    /// skills フォルダ配下を再帰走査し、SKILL.md を持つサブフォルダを
    /// スキルエントリとして収集する。スキル名はサブフォルダ名。
    /// </summary>
    /// <param name="dir">走査するディレクトリ</param>
    /// <param name="result">検出結果の格納先リスト</param>
    private void ScanSkillsDirectory(string dir, List<SessionCommandEntity> result)
    {
        if (!Directory.Exists(dir))
            return;

        // skills/{name}/SKILL.md 形式
        foreach (var skillFile in Directory.GetFiles(dir, "SKILL.md", SearchOption.AllDirectories))
        {
            var content = File.ReadAllText(skillFile);
            // The name comes from the folder that directly holds SKILL.md, e.g.
            // skills/a/b/SKILL.md gives "b".
            var name = Path.GetFileName(Path.GetDirectoryName(skillFile))!;
            // The front-matter skill flag is ignored here; every entry is a skill.
            var (description, body, _) = ParseFrontmatter(content);

            result.Add(new SessionCommandEntity
            {
                Name = name,
                Description = description ?? name,
                Command = content,
                Body = body,
                IsSkill = true,
            });
        }
    }

    /// <summary>
    /// 指定プロジェクトの .opencode/commands/ 直下の各コマンドのボディを返す。
    /// frontmatter を除去した空でない Body テキストだけを一覧にする。
    /// </summary>
    /// <param name="projectPath">プロジェクトフォルダのパス</param>
    /// <returns>コマンドボディテキストの一覧</returns>
    public List<string> ScanCommandBodies(string projectPath)
    {
        var result = new List<string>();
        var commandsDir = Path.Combine(projectPath, ".opencode", "commands");
        if (!Directory.Exists(commandsDir))
            return result;

        foreach (var file in Directory.GetFiles(commandsDir, "*.md"))
        {
            var content = File.ReadAllText(file);
            var (_, body, _) = ParseFrontmatter(content);
            // Files whose body is empty or whitespace, such as front matter only, contribute
            // nothing.
            if (!string.IsNullOrWhiteSpace(body))
                result.Add(body);
        }

        return result;
    }

    /// <summary>
    /// 指定プロジェクトの .opencode/commands/ にコマンドMDファイルを追加する。
    /// フォルダが存在しない場合は新規作成する。
    /// </summary>
    /// <param name="projectPath">プロジェクトフォルダのパス</param>
    /// <param name="cmd">追加するコマンド情報</param>
    public void AddCommand(string projectPath, SessionCommandEntity cmd)
    {
        var commandsDir = Path.Combine(projectPath, ".opencode", "commands");
        Directory.CreateDirectory(commandsDir);
        var filePath = Path.Combine(commandsDir, cmd.Name + ".md");
        // An existing file with the same name is overwritten.
        File.WriteAllText(filePath, cmd.Command);
    }

    /// <summary>
    /// 指定プロジェクトの .opencode/commands/ から「{name}.md」を物理削除する。
    /// ファイルが存在しない場合は何もしない。
    /// </summary>
    /// <param name="projectPath">プロジェクトフォルダのパス</param>
    /// <param name="name">削除するコマンド名</param>
    public void RemoveCommand(string projectPath, string name)
    {
        var commandsDir = Path.Combine(projectPath, ".opencode", "commands");
        var filePath = Path.Combine(commandsDir, name + ".md");
        if (File.Exists(filePath))
            File.Delete(filePath);
    }

    /// <summary>
    /// 指定プロジェクトの .opencode/commands/{oldName}.md を {newName}.md に移動する（リネーム）。
    /// 移動先が既に存在する場合は上書きする。
    /// </summary>
    /// <param name="projectPath">プロジェクトフォルダのパス</param>
    /// <param name="oldName">変更前のコマンド名</param>
    /// <param name="newName">変更後のコマンド名</param>
    public void RenameCommand(string projectPath, string oldName, string newName)
    {
        var commandsDir = Path.Combine(projectPath, ".opencode", "commands");
        var oldPath = Path.Combine(commandsDir, oldName + ".md");
        var newPath = Path.Combine(commandsDir, newName + ".md");
        // A missing source file is a silent no-op. An existing target is deleted first because
        // File.Move throws when the destination exists, unless it is the source itself (the same
        // name, or only its letter case changed).
        if (!File.Exists(oldPath))
            return;
        if (File.Exists(newPath) && !string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
            File.Delete(newPath);
        File.Move(oldPath, newPath);
    }

    /// <summary>
    /// 指定プロジェクトのスキル拡張情報を読み込む。
    /// </summary>
    /// <param name="projectPath">プロジェクトフォルダのパス</param>
    /// <param name="projectCode">プロジェクトコード</param>
    /// <returns>スキル拡張情報の一覧</returns>
    public List<SkillExtInfoEntity> LoadMeta(string projectPath, string projectCode)
    {
        return new CommonSkillService().LoadByProject(projectPath, projectCode);
    }

    /// <summary>
    /// スキル拡張情報を保存する。
    /// 同プロジェクトで保存するスキル名と同じ既存レコードを除去してから新しいリストを保存する。
    /// 保存しないスキル名のレコード（もう一方の表示のもの）は残る。
    /// </summary>
    /// <param name="projectPath">プロジェクトフォルダのパス</param>
    /// <param name="projectCode">プロジェクトコード</param>
    /// <param name="metaList">スキル拡張情報の一覧</param>
    public void SaveMeta(string projectPath, string projectCode, List<SkillExtInfoEntity> metaList)
    {
        var all = Json_SkillExtInfo.Load(projectPath);
        // Records of the same project code are replaced even when the case differs ("ABC" replaces
        // "abc"), but only for the skill names being saved. Other records in the file are kept.
        var names = metaList.Select(m => m.SkillName).ToHashSet();
        all.RemoveAll(i => string.Equals(i.ProjectCode, projectCode, StringComparison.OrdinalIgnoreCase)
            && names.Contains(i.SkillName));
        all.AddRange(metaList);

        Json_SkillExtInfo.Save(projectPath, all);
    }

    /// <summary>
    /// markdown の YAML フロントマターを解析して description / body / isSkill を抽出する。
    /// frontmatter が無い場合でも IsSkill が本文から推定できる。
    /// </summary>
    /// <param name="content">解析対象のMarkdownテキスト</param>
    /// <returns>(description, body, isSkill) のタプル</returns>
    private static (string? description, string body, bool isSkill) ParseFrontmatter(string content)
    {
        // "\r\n" is listed first so a CRLF splits once rather than leaving an empty line.
        var lines = content.Split(["\r\n", "\r", "\n"], StringSplitOptions.None);
        // Front matter requires "---" as the first line. Otherwise the whole trimmed text is the
        // body and only the phrase check sets the skill flag.
        if (lines.Length < 2 || lines[0].Trim() != "---")
        {
            // "Load the review skill" matches. "load the code review skill" and "load the
            // code-review skill" do not, because \w+ matches one word.
            var bodySkill = Regex.IsMatch(content, @"load the\s+\w+\s+skill", RegexOptions.IgnoreCase);
            return (null, content.Trim(), bodySkill);
        }

        var endIndex = -1;
        // The first "---" after the opening line closes the front matter.
        for (var i = 1; i < lines.Length; i++)
        {
            if (lines[i].Trim() == "---")
            {
                endIndex = i;
                break;
            }
        }

        // Unclosed front matter is treated the same as none.
        if (endIndex == -1)
        {
            var bodySkill = Regex.IsMatch(content, @"load the\s+\w+\s+skill", RegexOptions.IgnoreCase);
            return (null, content.Trim(), bodySkill);
        }

        string? description = null;
        var isSkill = false;

        // Simple line-by-line key scan, not full YAML. A later duplicate key wins, and quotes stay
        // in the value.
        for (var i = 1; i < endIndex; i++)
        {
            var line = lines[i].Trim();
            if (line.StartsWith("description:", StringComparison.OrdinalIgnoreCase))
                description = line["description:".Length..].Trim();
            if (line.StartsWith("skill:", StringComparison.OrdinalIgnoreCase))
            {
                // Only "true" or "yes", in any case, mark a skill.
                var val = line["skill:".Length..].Trim().ToLowerInvariant();
                isSkill = val is "true" or "yes";
            }
        }

        // Body lines are rejoined with Environment.NewLine, so the original line endings are not
        // kept.
        var body = string.Join(Environment.NewLine, lines[(endIndex + 1)..]).Trim();
        // The phrase check runs on the body only and can set the flag even when front matter says
        // false.
        if (!isSkill && Regex.IsMatch(body, @"load the\s+\w+\s+skill", RegexOptions.IgnoreCase))
        {
            isSkill = true;
        }

        return (description, body, isSkill);
    }
}
