namespace JalvaTo.Entities;

/// <summary>
/// レポートファイル名を持つエンティティの共通契約。
/// </summary>
public interface IReportFileEntity
{
    /// <summary>
    /// It is read-write, so callers can both read and assign the file name through the interface.
    /// </summary>
    string ReportFile { get; set; }
}
