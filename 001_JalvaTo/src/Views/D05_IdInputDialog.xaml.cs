/*
 * Modal dialog that asks for an ID, prefilled and selected with the current one. OK trims the
 * input, rejects an empty result with an inline error, and otherwise stores NewId and closes with
 * true; Cancel closes with false and leaves NewId null.
 */
namespace JalvaTo.Views;

using System.Windows;
using JalvaTo.Tools;

public partial class D05_IdInputDialog : Window
{
    public D05_IdInputDialog(string currentId)
    {
        this.InitializeComponent();
        this.CurrentId = currentId;
        this.IdTextBox.Text = currentId;
        this.IdTextBox.Focus();
        this.IdTextBox.SelectAll();
        this.Owner = Application.Current.MainWindow;
        this.Title = "D05:" + Captions.Default.LBL9019;
        this.SetCaptions();
    }

    public string? NewId { get; private set; }
    public string CurrentId { get; }

    private void SetCaptions()
    {
        this.PromptTextBlock.Text = Captions.Default.LBL9020;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // For example, "  A1 " becomes "A1"; input that is only whitespace counts as empty and
        // keeps the dialog open.
        var id = this.IdTextBox.Text.Trim();
        if (string.IsNullOrEmpty(id))
        {
            this.ErrorTextBlock.Text = Messages.MSG_REQUIRED_ID;
            this.ErrorTextBlock.Visibility = Visibility.Visible;
            return;
        }

        this.NewId = id;
        this.DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
    }
}
