using JalvaTo.Data;
using JalvaTo.Entities;

namespace JalvaTo.Services;

/// <summary>
/// Harness (ハーネス接続定義) のJSON読み書きを担当する
/// </summary>
public class HarnessService
{
    /// <summary>
    /// プロジェクトフォルダからハーネス定義を読み込む
    /// 新規（ファイルなし）の場合は空リストを返す
    /// </summary>
    /// <param name="projectFolderPath">プロジェクトフォルダの絶対パス</param>
    /// <returns>Harness一覧</returns>
    public List<HarnessEntity> Load(string projectFolderPath)
    {
        // Passes straight through; the file location and format are decided by Json_Harness.
        return Json_Harness.Load(projectFolderPath);
    }

    /// <summary>
    /// プロジェクトフォルダへハーネス定義を保存する
    /// </summary>
    /// <param name="projectFolderPath">プロジェクトフォルダの絶対パス</param>
    /// <param name="items">保存するHarness一覧</param>
    public void Save(string projectFolderPath, List<HarnessEntity> items)
    {
        // The list is handed on as given, with no filtering or checks here.
        Json_Harness.Save(projectFolderPath, items);
    }
}
