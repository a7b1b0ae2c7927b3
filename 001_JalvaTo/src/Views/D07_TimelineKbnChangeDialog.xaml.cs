/*
 * Modal dialog for choosing a Kbn from Kbns.KbnFilterItemList. It preselects the item whose Value
 * equals the current Kbn and reports the chosen value through SelectedKbn when OK is pressed.
 */
namespace JalvaTo.Views;

using System.Windows;
using JalvaTo.Constants;
using JalvaTo.Tools;

public partial class D07_TimelineKbnChangeDialog : Window
{
    public D07_TimelineKbnChangeDialog(string? currentKbn)
    {
        this.InitializeComponent();
        this.Owner = Application.Current.MainWindow;
        this.Title = "D07:" + Captions.Default.LBL9021;

        var items = Kbns.KbnFilterItemList;
        this.KbnComboBox.ItemsSource = items;

        if (currentKbn is not null)
        {
            foreach (var item in items)
            {
                if (item.Value == currentKbn)
                {
                    this.KbnComboBox.SelectedItem = item;
                    break;
                }
            }
        }

        // When currentKbn is null or matches no item, the first item is selected so OK always has
        // a choice, unless the list is empty.
        if (this.KbnComboBox.SelectedItem is null && items.Length > 0)
            this.KbnComboBox.SelectedIndex = 0;
    }

    public string? SelectedKbn { get; private set; }

    private void OkClick(object sender, RoutedEventArgs e)
    {
        // Null when nothing is selected or the selected value is not a string.
        this.SelectedKbn = this.KbnComboBox.SelectedValue as string;
        this.DialogResult = true;
    }

    private void CancelClick(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
    }
}
