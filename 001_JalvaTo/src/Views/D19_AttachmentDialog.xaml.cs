/*
 * Shows and manages the files attached to one report in a project, keyed by the project path and
 * report file name that are fixed for the dialog's lifetime. Every file operation goes through
 * TimelineAttachmentManager. Files are added from an open-file dialog or by dropping files and
 * folders on the list. They are opened or deleted through the selected list entry, and clipboard
 * images are saved as PNG into the attachment folder. The list holds bare file names, and
 * GetSelectedFilePath rebuilds the full path from the attachment folder. After each change,
 * RefreshList reloads the names and toggles the empty-list notice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using JalvaTo.Models;
using JalvaTo.Tools;
using JalvaTo.Views;

namespace JalvaTo.Views
{
    /// <summary>
    /// D19_AttachmentDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class D19_AttachmentDialog : Window
    {
        private readonly string _projectPath;
        private readonly string _reportFileName;

        public D19_AttachmentDialog(string projectPath, string reportFileName)
        {
            InitializeComponent();
            _projectPath = projectPath;
            _reportFileName = reportFileName;
            this.Title = "D19:" + Captions.Default.LBL9067;
            ReportNameTextBlock.Text = reportFileName;
            // The list is filled at construction, so the dialog opens already showing the current
            // attachments.
            RefreshList();
        }

        private void RefreshList()
        {
            var files = TimelineAttachmentManager.GetFiles(_projectPath, _reportFileName);
            // Only file names are bound, so the full path has to be rebuilt from GetAttachDir when
            // an entry is used.
            AttachmentListBox.ItemsSource = files.Select(Path.GetFileName).ToList();
            // The notice appears only when the manager returns zero files; otherwise it is
            // collapsed and takes no space.
            EmptyTextBlock.Visibility = files.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private string? GetSelectedFilePath()
        {
            var name = AttachmentListBox.SelectedItem as string;
            if (name == null) return null;
            var dir = TimelineAttachmentManager.GetAttachDir(_projectPath, _reportFileName);
            // A missing folder is treated like no selection, so Open and Delete show the "select
            // an attachment" prompt instead of using a bad path.
            if (string.IsNullOrEmpty(dir)) return null;
            return Path.Combine(dir, name);
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Multiselect = true, CheckFileExists = true };
            if (dlg.ShowDialog() != true) return;

            // AddFiles reports how many files were added and how many were skipped, and any skip
            // is reported with the already-exists message.
            var (addedCount, skippedCount) = TimelineAttachmentManager.AddFiles(_projectPath, _reportFileName, dlg.FileNames);
            if (skippedCount > 0)
                MessageBox.Show(Messages.MSG_FILE_ALREADY_EXISTS, Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
            // When both counts are zero, nothing changed, so the list is left as it is.
            if (addedCount > 0 || skippedCount > 0)
                RefreshList();
        }

        private void OpenButton_Click(object sender, RoutedEventArgs e)
        {
            var path = GetSelectedFilePath();
            if (path == null)
            {
                MessageBox.Show(Messages.MSG_SELECT_ATTACHMENT, Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            TimelineAttachmentManager.OpenFile(path);
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            var path = GetSelectedFilePath();
            if (path == null)
            {
                MessageBox.Show(Messages.MSG_SELECT_ATTACHMENT, Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var fileName = System.IO.Path.GetFileName(path);
            var result = MessageBox.Show(
                string.Format(Messages.MSG_CONFIRM_DELETE, fileName),
                Captions.Default.LBL0002,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            // Any answer other than Yes, including closing the box, cancels the deletion.
            if (result != MessageBoxResult.Yes) return;

            TimelineAttachmentManager.DeleteFile(path);
            RefreshList();
        }

        private void AttachmentListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking empty space with nothing selected does nothing, instead of showing
            // the selection prompt that OpenButton_Click would give.
            if (AttachmentListBox.SelectedItem == null) return;
            OpenButton_Click(sender, e);
        }

        private void ClipboardImageSaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (!Clipboard.ContainsImage())
            {
                MessageBox.Show(Messages.MSG_NO_CLIPBOARD_IMAGE, Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            BitmapSource? image = Clipboard.GetImage();
            // ContainsImage can be true while GetImage still returns null, so both cases get the
            // same message.
            if (image == null)
            {
                MessageBox.Show(Messages.MSG_NO_CLIPBOARD_IMAGE, Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var attachDir = TimelineAttachmentManager.EnsureAttachDir(_projectPath, _reportFileName);
            // An empty folder result aborts silently, before any dialog is shown.
            if (string.IsNullOrEmpty(attachDir)) return;

            var baseName = Path.GetFileNameWithoutExtension(_reportFileName);
            if (string.IsNullOrEmpty(baseName)) return;
            // The suggested name is the report's base name plus ".png", made unique in the folder,
            // e.g. report "daily.txt" suggests "daily.png" when that name is free.
            var defaultFile = TimelineAttachmentManager.GetUniqueFilePath(attachDir, baseName + ".png");
            var dlg = new SaveFileDialog
            {
                Filter = "PNG (*.png)|*.png",
                DefaultExt = ".png",
                AddExtension = true,
                InitialDirectory = attachDir,
                FileName = Path.GetFileName(defaultFile)
            };
            if (dlg.ShowDialog() != true) return;

            var targetDir = Path.GetDirectoryName(dlg.FileName);
            if (string.IsNullOrEmpty(targetDir)) return;
            // The user may browse to a different folder in the dialog, so that folder is created
            // if it does not exist.
            Directory.CreateDirectory(targetDir);

            // The encoder always writes PNG, so any other extension the user typed is replaced
            // before the uniqueness check, e.g. "shot.jpg" becomes "shot.png".
            var targetPath = TimelineAttachmentManager.GetUniqueFilePath(targetDir, Path.ChangeExtension(Path.GetFileName(dlg.FileName), ".png"));
            if (string.IsNullOrEmpty(targetPath)) return;
            // This second check keeps the extension PNG even if the unique path returned by the
            // manager ends differently.
            if (!string.Equals(Path.GetExtension(targetPath), ".png", StringComparison.OrdinalIgnoreCase))
                targetPath = Path.ChangeExtension(targetPath, ".png");

            try
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                // CreateNew makes the write fail rather than overwrite if a file with that name
                // appeared after the uniqueness check; that failure lands in the catch.
                using var fs = new FileStream(targetPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                encoder.Save(fs);
            }
            catch (Exception ex)
            {
                // Any encoding or I/O error is shown with the exception text, and the list is not
                // refreshed.
                MessageBox.Show(
                    string.Format(Messages.MSG_SAVE_ERROR, ex.Message),
                    Captions.Default.LBL0006,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }
            RefreshList();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OpenAttachFolderButton_Click(object sender, RoutedEventArgs e)
        {
            var dir = TimelineAttachmentManager.EnsureAttachDir(_projectPath, _reportFileName);
            if (string.IsNullOrEmpty(dir)) return;
            // The folder path goes as a single argument through the array overload, so spaces in
            // it need no quoting.
            System.Diagnostics.Process.Start("explorer.exe", new[] { dir });
        }

        private void AttachmentListBox_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops get the copy cursor; all other data shows as not droppable.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
        }

        private void AttachmentListBox_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            // Drops whose payload is not a non-empty string array are ignored.
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;

            // ディレクトリはそのディレクトリ直下のファイルを取り込み、
            // ファイルはそのファイル自体を取り込む。
            var files = new List<string>();
            foreach (var p in paths)
            {
                // Paths that are neither an existing folder nor an existing file are skipped.
                if (Directory.Exists(p))
                    files.AddRange(Directory.GetFiles(p));
                else if (File.Exists(p))
                    files.Add(p);
            }
            // When nothing usable was dropped, the manager is not called and no message appears.
            if (files.Count == 0) return;

            var (addedCount, skippedCount) = TimelineAttachmentManager.AddFiles(_projectPath, _reportFileName, files);
            if (skippedCount > 0)
                MessageBox.Show(Messages.MSG_FILE_ALREADY_EXISTS, Captions.Default.LBL0002, MessageBoxButton.OK, MessageBoxImage.Information);
            if (addedCount > 0 || skippedCount > 0)
                RefreshList();
        }
    }
}
