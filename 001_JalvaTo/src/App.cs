/*
 * Prepares the whole process before any window appears: it registers code-page encodings, hooks
 * two unhandled-exception handlers that share one ErrorService for logging, and loads the saved
 * language. The dispatcher handler drops two known harmless WPF exceptions by matching text in
 * their stack traces. It marks every other UI-thread exception as handled, logs it and shows a
 * message box, so the application keeps running instead of closing.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;

namespace JalvaTo
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            // ★ Shift-JIS / Latin-1 などのレガシーエンコーディングを .NET Core で利用可能にする
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // Both handlers below capture this single instance, so every logged failure goes
            // through the same service.
            var error = new Services.Common.ErrorService();

            // 通常の例外（非同期タスクなどのプライベートスレッドでの未処理例外）
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                // ExceptionObject is typed as object, so a thrown value that is not an Exception
                // is silently not logged.
                if (e.ExceptionObject is Exception ex)
                    error.Log(ex, "AppDomain");
            };

            var cfg = new Services.Common.DataService();
            Services.Common.TimelineBootstrapService.EnsureInstalledDefaults();
            // The language must be loaded into Localization before RefreshDisplayNames runs. That
            // call reads its strings through the GetString and GetKeysWithPrefix delegates, so the
            // display names come out in the chosen language.
            var lang = cfg.LoadLanguage();
            Tools.Messages.Localization.LoadLanguage(lang);
            Constants.Kbns.RefreshDisplayNames(Tools.Messages.Localization.GetString, Tools.Messages.Localization.GetKeysWithPrefix);
            DispatcherUnhandledException += (_, e) =>
            {
                // DataGrid のセル選択処理で発生する既知の NullReferenceException は
                // DataGrid としては問題なし → 処理済みとし MessageBox は表示しない
                if (IsBenignDataGridSelectionException(e.Exception))
                {
                    // Returning early here skips both the log entry and the message box for this
                    // known case.
                    e.Handled = true;
                    return;
                }

                // クリップボード関連の WPF 内部処理で発生する FileNotFoundException は
                // クリップボードAPI固有スタックトレース判定で抑制する。
                if (IsBenignClipboardException(e.Exception))
                {
                    e.Handled = true;
                    return;
                }

                error.Log(e.Exception, "AppDispatcher");
                // Setting Handled stops the crash no matter what the user does with the message
                // box that follows.
                e.Handled = true; // クラッシュさせずに続行
                MessageBox.Show(string.Format(Tools.Messages.MSG_UNEXPECTED_ERROR, e.Exception.Message), Tools.Captions.Default.LBL0006, MessageBoxButton.OK, MessageBoxImage.Error);
            };
        }

        /// <summary>
        /// DataGrid のセル選択処理（MakeCellSelection など）で発生する
        /// 既知の NullReferenceException を識別する。DataGrid 表示に影響なし。
        /// </summary>
        private static bool IsBenignDataGridSelectionException(Exception ex)
        {
            if (ex is not NullReferenceException) return false;
            // When StackTrace is null, the ?. operator gives null and == true turns that into
            // false. An exception without a trace is therefore never suppressed.
            return ex.StackTrace?.Contains("MakeCellSelection") == true
                || ex.StackTrace?.Contains("HandleSelectionForCellInput") == true
                || ex.StackTrace?.Contains("SelectAndEditOnFocusMove") == true;
        }

        /// <summary>
        /// クリップボード内部呼び出しの文脈で発生した FileNotFoundException を無視する。
        /// WPF の TextEditorCopyPaste・ControlsTraceLogger・Clipboard.GetDataObject などの
        /// 内部処理で発生する FileNotFoundException が対象。
        /// </summary>
        private static bool IsBenignClipboardException(Exception ex)
        {
            if (ex is not FileNotFoundException) return false;
            // A null trace becomes an empty string, so no marker below can match it.
            var trace = ex.StackTrace ?? string.Empty;
            return trace.Contains("TextEditorCopyPaste")   // エディタのコピー/ペーストハンドラ
                || trace.Contains("Clipboard.GetDataObject") // クリップボードデータ取得
                || trace.Contains("OnQueryStatusPaste")      // ペースト状態クエリ
                || trace.Contains("ControlsTraceLogger")      // WPF コントロール使用統計ロガー
                || trace.Contains("LogUsedControlsDetails"); // 同上
        }
    }
}
