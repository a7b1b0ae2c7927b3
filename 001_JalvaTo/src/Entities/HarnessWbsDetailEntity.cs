/*
 * Bindable model for one WBS detail CSV row holding a report file path and remarks. It also
 * carries two display-only values, row number and file presence, which are kept out of JSON.
 * Setters skip values equal to the stored one.
 */
using System.Text.Json.Serialization;
using JalvaTo.Tools;

namespace JalvaTo.Entities;

/// <summary>
/// WBS 明細 CSV の1行に対応するモデル。
/// </summary>
public class HarnessWbsDetailEntity : NotifyPropertyChangedBase, IReportFileEntity
{
    private string _reportFile = string.Empty;
    /// <summary>
    /// Starts true so a row is not shown as missing until a caller checks the file and sets it.
    /// </summary>
    private bool _reportFileExists = true;
    private string _remarks = string.Empty;
    private int _rowNo;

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

    public string ReportFile
    {
        get => _reportFile;
        set
        {
            if (_reportFile != value)
            {
                _reportFile = value;
                OnPropertyChanged(nameof(ReportFile));
            }
        }
    }

    /// <summary>
    /// プロジェクト配下の ReportFile の相対パスにファイルが実在するか。
    /// 一覧表示時に ProjectPath と ReportFile から判定して設定する(CSV には書き出さない)。
    /// </summary>
    [JsonIgnore]
    public bool ReportFileExists
    {
        get => _reportFileExists;
        set
        {
            if (_reportFileExists == value)
            {
                return;
            }
            _reportFileExists = value;
            OnPropertyChanged(nameof(ReportFileExists));
        }
    }

    public string Remarks
    {
        get => _remarks;
        set
        {
            if (_remarks != value)
            {
                _remarks = value;
                OnPropertyChanged(nameof(Remarks));
            }
        }
    }

    /// <summary>
    /// Copies only ReportFile and Remarks; the clone gets RowNo 0 and ReportFileExists true, so the
    /// caller must renumber and recheck it.
    /// </summary>
    public HarnessWbsDetailEntity Clone()
        => new() { ReportFile = ReportFile, Remarks = Remarks };
}
