/*
 * Edits the detailed search filter of the timeline log viewer's view model, which is also the
 * dialog's DataContext. The constructor calls BeginDetailEdit and the Closed handler calls
 * EndDetailEdit, so each opening is paired with one end. The caption subscription is likewise
 * removed on close. The attachment filter is a three-item combo box mapped to the view model's
 * SearchAttachment string. Index 1 and 2 write their caption text and index 0 writes an empty
 * string, while SyncAttachmentSelection maps in the other direction.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JalvaTo.Tools;
using JalvaTo.ViewModels;

namespace JalvaTo.Views
{
    /// <summary>
    /// D20_M02SearchDetailDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class D20_M02SearchDetailDialog : Window
    {
        private readonly M02_TimelineLogViewerViewModel _viewModel;

        public D20_M02SearchDetailDialog(M02_TimelineLogViewerViewModel viewModel)
        {
            InitializeComponent();
            // Parents the dialog to the main window so that it stays in front of it.
            Owner = Application.Current.MainWindow;
            _viewModel = viewModel;
            _viewModel.BeginDetailEdit();
            DataContext = _viewModel;
            this.Title = "D20:" + Captions.Default.LBL0275;
            RefreshAttachmentOptions();
            // The SelectionChanged handler is attached only after this initial sync, so showing
            // the stored value does not write back to the view model.
            SyncAttachmentSelection();

            Closed += (_, _) =>
            {
                Captions.Default.PropertyChanged -= OnCaptionsChanged;
                _viewModel.EndDetailEdit();
            };
            Captions.Default.PropertyChanged += OnCaptionsChanged;

            AttachmentComboBox.SelectionChanged += (_, _) =>
            {
                if (AttachmentComboBox.SelectedIndex == 1)
                    _viewModel.SearchAttachment = Captions.Default.LBL0280;
                else if (AttachmentComboBox.SelectedIndex == 2)
                    _viewModel.SearchAttachment = Captions.Default.LBL0281;
                else
                    _viewModel.SearchAttachment = string.Empty;
            };
        }

        private void OnCaptionsChanged(object? sender, PropertyChangedEventArgs e)
        {
            // 言語切替時に再設定。Clearing the items resets the filter, so the chosen index is set
            // again and writes its caption in the new language.
            var index = AttachmentComboBox.SelectedIndex;
            RefreshAttachmentOptions();
            AttachmentComboBox.SelectedIndex = index;
            SyncAttachmentSelection();
        }

        private void RefreshAttachmentOptions()
        {
            AttachmentComboBox.Items.Clear();
            // Item order matters, because indices 0, 1 and 2 are matched by position in the
            // selection handler and in SyncAttachmentSelection.
            AttachmentComboBox.Items.Add(Captions.Default.LBL0212);
            AttachmentComboBox.Items.Add(Captions.Default.LBL0280);
            AttachmentComboBox.Items.Add(Captions.Default.LBL0281);
        }

        private void SyncAttachmentSelection()
        {
            // Null counts as empty, and any value that matches neither caption falls back to index
            // 0.
            var value = _viewModel.SearchAttachment ?? string.Empty;
            if (value == Captions.Default.LBL0280)
                AttachmentComboBox.SelectedIndex = 1;
            else if (value == Captions.Default.LBL0281)
                AttachmentComboBox.SelectedIndex = 2;
            else
                AttachmentComboBox.SelectedIndex = 0;
        }

        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            // The text boxes write on lost focus, as in M02. Enter presses Search without moving
            // focus, so the box still being typed in is written first.
            (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            _viewModel.ExecuteDetailSearch();
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.ClearDetailFilter();
            // The combo box is not bound, so it is resynced by hand after the view model clears
            // its filter.
            SyncAttachmentSelection();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a dialog shown with ShowDialog, and Closed then runs
            // EndDetailEdit.
            DialogResult = false;
        }

        private void KbnComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Each pick is cleared at once, so the box never keeps a selection and the same item
            // can raise SelectionChanged again.
            if (sender is ComboBox cb)
                cb.SelectedIndex = -1;
        }

        private void FolderComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox cb)
                cb.SelectedIndex = -1;
        }
    }
}
