/*
 * Asks the user whether to overwrite a file during a copy, offering yes, yes to all and no, and
 * reports the answer as an OverwriteChoice. Callers use the static Ask, which builds the window,
 * shows it modally and reads Choice only when a button set DialogResult to true; closing the
 * window any other way counts as No.
 */
using System.Windows;
using System.Windows.Input;
using JalvaTo.Tools;

namespace JalvaTo.Views;

/// <summary>
/// 上書き確認ダイアログ Code-Behind
/// ファイルコピー時に「上書きしますか?」を問う自前ダイアログ
/// </summary>
public partial class D18_OverwriteConfirmDialog : Window
{
    /// <summary>ユーザーの選択（ShowDialog 後に参照する）</summary>
    public OverwriteChoice Choice { get; private set; } = OverwriteChoice.No;

    // ============================================
    // コンストラクタ
    // ============================================

    /// <summary>
    /// 確認ダイアログを生成する（ShowDialog は呼ばない）
    /// </summary>
    /// <param name="message">コピー先の上書きを確認するメッセージ</param>
    public D18_OverwriteConfirmDialog(string message)
    {
        InitializeComponent();

        MessageTextBlock.Text = message;

        // 親子関係と中央表示位置の制御
        Owner = Application.Current.MainWindow;

        Title = "D18:" + Captions.Default.LBL9063;
    }

    // ============================================
    // 公開メソッド
    // ============================================

    /// <summary>
    /// 上書き確認ダイアログを表示し、ユーザーの選択を返す
    /// </summary>
    /// <param name="message">コピー先の上書きを確認するメッセージ</param>
    /// <returns>ユーザーの選択（閉じる場合は No 扱い）</returns>
    public static OverwriteChoice Ask(string message)
    {
        var dialog = new D18_OverwriteConfirmDialog(message);

        // マウスポインタが砂時計状態の場合は標準カーソルに戻してから表示する
        var cachedCursor = Mouse.OverrideCursor;
        // Clears any app-wide override cursor, such as a wait cursor set during the copy, so the
        // dialog shows the normal pointer; the finally block restores the saved cursor even if
        // ShowDialog throws.
        Mouse.OverrideCursor = null;
        try
        {
            return dialog.ShowDialog() == true ? dialog.Choice : OverwriteChoice.No;
        }
        finally
        {
            Mouse.OverrideCursor = cachedCursor;
        }
    }

    // ============================================
    // イベントハンドラー
    // ============================================

    private void YesButton_Click(object sender, RoutedEventArgs e)
    {
        Choice = OverwriteChoice.Yes;
        // Setting DialogResult to true closes the dialog and lets Ask return the Choice assigned
        // just above, so Choice must be set first.
        DialogResult = true;
    }

    private void YesToAllButton_Click(object sender, RoutedEventArgs e)
    {
        Choice = OverwriteChoice.YesToAll;
        DialogResult = true;
    }

    private void NoButton_Click(object sender, RoutedEventArgs e)
    {
        Choice = OverwriteChoice.No;
        DialogResult = true;
    }
}
