/*
 * Thin read helpers for timeline logs: JSON log parsing, a category lookup from a file name, and
 * raw report reading.
 */
using System.IO;
using JalvaTo.Entities;
using JalvaTo.Tools;

namespace JalvaTo.Models;

/// <summary>
/// タイムラインログ管理の静的モジュール。
/// ログの読み込みを提供する。
/// </summary>
public static class TimelineLogParser
{
    #region TimelineLogParser.Logs 操作
    /// <summary>
    /// ログファイルの内容から全エントリを返す。
    /// </summary>
    /// <param name="content">読み込むログファイルの内容。</param>
    /// <param name="sourcePath">読み込み元のファイルパス。デシリアライズ失敗時のエラー報告に使用する。</param>
    public static List<TimelineLogEntry> ParseAllEntries(string content, string? sourcePath = null)
    {
        // A null deserialization result becomes an empty list, so callers never receive null from
        // here.
        return JsonHelper.Deserialize<List<TimelineLogEntry>>(content, sourcePath) ?? [];
    }

    /// <summary>
    /// レポート一覧表示用のKBNを取得する。
    /// </summary>
    public static string ParseKbnFromFileName(string fileName)
    {
        return TimelineFileEntity.Parse(fileName)?.Kbn ?? "";
    }
    #endregion

    /// <summary>
    /// 特定のレポートファイルの内容を読み込む。
    /// </summary>
    public static string ExtractSummary(string filePath)
    {
        // Returns the whole file text, not an excerpt; File.ReadAllText throws when the file is
        // missing.
        return File.ReadAllText(filePath);
    }
}
