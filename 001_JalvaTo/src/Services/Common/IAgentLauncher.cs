using JalvaTo.Entities;

namespace JalvaTo.Services.Common;

/// <summary>
/// エージェント起動処理のインターフェース
/// </summary>
public interface IAgentLauncher
{
    /// <summary>
    /// プロジェクトを開く
    /// </summary>
    /// <param name="path">プロジェクトパス</param>
    Task OpenProject(string path);

    /// <summary>
    /// Sessionコマンドを実行する
    /// </summary>
    /// <param name="cmd">Sessionコマンド情報</param>
    /// <param name="projectPath">プロジェクトパス</param>
    Task OpenSessionCommand(SessionCommandEntity cmd, string projectPath);

    /// <summary>
    /// スキルを実行する
    /// </summary>
    /// <param name="skillName">スキル名（コンソールで表示される）</param>
    /// <param name="projectPath">プロジェクトパス</param>
    Task OpenSkill(string skillName, string projectPath);

    /// <summary>
    /// プロジェクトを開いて指定プロンプトを自動実行する
    /// </summary>
    /// <param name="path">プロジェクトパス</param>
    /// <param name="prompt">実行するプロンプト</param>
    Task OpenProjectWithPrompt(string path, string prompt);

    /// <summary>
    /// プロジェクトを開いて指定Sessionを再開する（インタラクティブモード）
    /// </summary>
    /// <param name="path">プロジェクトパス</param>
    /// <param name="sessionId">Session ID</param>
    Task OpenProjectWithSessionId(string path, string sessionId);

    /// <summary>
    /// Sessionを削除する
    /// </summary>
    /// <param name="sessionId">Session ID</param>
    /// <param name="projectPath">プロジェクトパス（null=全削除）</param>
    /// <returns>削除成功時true</returns>
    Task<bool> DeleteSessionAsync(string sessionId, string? projectPath = null);

    /// <summary>
    /// 対話履歴をMD出力する
    /// </summary>
    /// <param name="sessionId">Session ID</param>
    /// <param name="outputPath">出力先パス</param>
    /// <param name="projectPath">プロジェクトパス</param>
    /// <returns>出力成功時true</returns>
    Task<bool> ExportSessionAsync(string sessionId, string outputPath, string? projectPath = null);
}
