/*
 * Builds a dialog that shows, for five agent groups (an unprefixed one and ones prefixed Claude,
 * Codex, Copilot and Agy), where an executable, a data folder and a config folder were found and
 * two storage sizes per group, and lets the user open those folders in Explorer. The constructor
 * asks AiAgentInfoService for every path once, keeps them in readonly fields and writes paths and
 * sizes into the named text elements. The click handlers read only those fields, so the dialog
 * shows a snapshot taken when it opened. Executable links fail silently, while data and config
 * links share OpenFolder, which warns when a folder is missing.
 */
using System.IO;
using System.Windows;
using JalvaTo.Services.Common;
using JalvaTo.Tools;

namespace JalvaTo.Views;

/// <summary>
/// AIエージェント情報ダイアログ Code-Behind
/// OpenCodeのEXE・DB・Log・config.json・Claude Code の .claude・.claude.json、
/// OpenAI Codex の .codex（config.toml / sessions JSONL）、
/// GitHub Copilot CLI の .copilot フォルダのパスとサイズを表示する
/// </summary>
public partial class D17_AiAgentInfoDialog : Window
{
    // ============================================
    // サービス
    // ============================================

    private readonly AiAgentInfoService _service = new AiAgentInfoService();

    // ============================================
    // フィールド
    // ============================================

    /// <summary>OpenCodeのEXEパス</summary>
    private readonly string _exePath;

    /// <summary>OpenCodeのデータフォルダパス</summary>
    private readonly string _dataFolderPath;

    /// <summary>OpenCodeの設定フォルダパス</summary>
    private readonly string _configFolderPath;

    /// <summary>Claude CodeのEXEパス</summary>
    private readonly string _claudeExePath;

    /// <summary>Claude CodeのデータフォルダパスC:\Users\{User}\.claude）</summary>
    private readonly string _claudeDataFolderPath;

    /// <summary>Claude Codeの設定ファイルフォルダパスC:\Users\{User}\が入ったフォルダ</summary>
    private readonly string _claudeConfigFolderPath;

    /// <summary>OpenAI CodexのEXEパス</summary>
    private readonly string _codexExePath;

    /// <summary>OpenAI Codexのデータフォルダパス（C:\Users\{User}\.codex）</summary>
    private readonly string _codexDataFolderPath;

    /// <summary>OpenAI Codexの設定ファイルフォルダパス（C:\Users\{User}\ direcotry containing .codex）</summary>
    private readonly string _codexConfigFolderPath;

    /// <summary>GitHub Copilot CLIのEXEパス</summary>
    private readonly string _copilotExePath;

    /// <summary>GitHub Copilot CLIのデータフォルダパス（C:\Users\{User}\.copilot）</summary>
    private readonly string _copilotDataFolderPath;

    /// <summary>GitHub Copilot CLIの設定フォルダパス（C:\Users\{User}\ directory containing .copilot）</summary>
    private readonly string _copilotConfigFolderPath;

    /// <summary>
    /// Paths for the Agy group, filled once in the constructor like the other groups and read only
    /// by the three Agy click handlers.
    /// </summary>
    private readonly string _agyExePath;
    private readonly string _agyDataFolderPath;
    private readonly string _agyConfigFolderPath;

    // ============================================
    // コンストラクタ
    // ============================================

    public D17_AiAgentInfoDialog()
    {
        // Must run first: it creates the named elements that SetCaptions and the text assignments
        // below write to, and touching them earlier would hit null references.
        InitializeComponent();

        // Makes the dialog an owned window of the main window, so it stays above it and is
        // minimized and closed along with it.
        Owner = Application.Current.MainWindow;
        Title = "D17:" + Captions.Default.LBL9053;
        SetCaptions();
        // Executable lookups go through the _service instance, while data and config folders come
        // from static methods; each value is read once here and reused by both the labels and the
        // click handlers.
        var exePath         = _service.GetExePath();
        var dataFolderPath  = AiAgentInfoService.GetDataFolderPath();
        var configFolderPath = AiAgentInfoService.GetConfigFolderPath();
        var claudeExePath        = _service.GetClaudeExePath();
        var claudeDataFolderPath = AiAgentInfoService.GetClaudeDataFolderPath();
        var claudeConfigFolderPath = AiAgentInfoService.GetClaudeConfigFolderPath();
        var codexExePath           = _service.GetCodexExePath();
        var codexDataFolderPath    = AiAgentInfoService.GetCodexDataFolderPath();
        var codexConfigFolderPath  = AiAgentInfoService.GetCodexConfigFolderPath();
        var copilotExePath         = _service.GetCopilotExePath();
        var copilotDataFolderPath  = AiAgentInfoService.GetCopilotDataFolderPath();
        var copilotConfigFolderPath = AiAgentInfoService.GetCopilotConfigFolderPath();
        var agyExePath             = _service.GetAgyExePath();
        var agyDataFolderPath      = AiAgentInfoService.GetAgyDataFolderPath();
        var agyConfigFolderPath    = AiAgentInfoService.GetAgyConfigFolderPath();

        // フィールドに保持（リンクのクリックハンドラから参照する）
        _exePath           = exePath;
        _dataFolderPath    = dataFolderPath;
        _configFolderPath  = configFolderPath;
        _claudeExePath              = claudeExePath;
        _claudeDataFolderPath       = claudeDataFolderPath;
        _claudeConfigFolderPath     = claudeConfigFolderPath;
        _codexExePath       = codexExePath;
        _codexDataFolderPath = codexDataFolderPath;
        _codexConfigFolderPath = codexConfigFolderPath;
        _copilotExePath       = copilotExePath;
        _copilotDataFolderPath = copilotDataFolderPath;
        _copilotConfigFolderPath = copilotConfigFolderPath;
        _agyExePath           = agyExePath;
        _agyDataFolderPath     = agyDataFolderPath;
        _agyConfigFolderPath   = agyConfigFolderPath;

        // --- UIにパス/サイズをセット ---

        // EXEパス
        var exeDir = string.IsNullOrEmpty(exePath)
            ? string.Empty
            : (Path.GetDirectoryName(exePath) ?? string.Empty);
        // Shows the folder holding the executable rather than the file itself, e.g.
        // C:\tools\agent.exe becomes C:\tools; a null or empty lookup result, a bare file name, or
        // a root path with no parent all fall back to MSG_EXE_NOT_FOUND.
        ExePathText.Text = exeDir.Length > 0 ? exeDir : Messages.MSG_EXE_NOT_FOUND;

        // データフォルダ
        DataPathText.Text   = dataFolderPath;

        // 設定フォルダ
        ConfigPathText.Text = configFolderPath;

        // DBサイズ
        DbSizeText.Text = $"{AiAgentInfoService.GetDbSizeMb():F1} MB";

        // Logサイズ
        LogSizeText.Text = $"{AiAgentInfoService.GetLogSizeMb():F1} MB";

        // --- Claude パス/サイズセット ---
        var claudeExeDir = string.IsNullOrEmpty(claudeExePath)
            ? string.Empty
            : (Path.GetDirectoryName(claudeExePath) ?? string.Empty);
        // Same parent-folder rule as the unprefixed executable label, applied to the Claude
        // executable path.
        ClaudeExePathText.Text = claudeExeDir.Length > 0 ? claudeExeDir : Messages.MSG_EXE_NOT_FOUND;

        // Folder paths are shown exactly as returned, even when the folder does not exist;
        // existence is only checked when a link is clicked.
        ClaudeDataPathText.Text   = claudeDataFolderPath;
        ClaudeConfigPathText.Text = claudeConfigFolderPath;

        // Each size is printed as returned, with one decimal place in the current culture and an
        // MB suffix, e.g. 3.456 becomes 3.5 MB and 0 becomes 0.0 MB.
        ClaudeProjectsSizeText.Text = $"{AiAgentInfoService.GetClaudeProjectsSizeMb():F1} MB";
        ClaudeSessionsSizeText.Text = $"{AiAgentInfoService.GetClaudeSessionsSizeMb():F1} MB";

        // --- Codex パス/サイズセット ---
        var codexExeDir = string.IsNullOrEmpty(codexExePath)
            ? string.Empty
            : (Path.GetDirectoryName(codexExePath) ?? string.Empty);
        // Codex executable label, using the same parent-folder and fallback rule as the other
        // groups.
        CodexExePathText.Text = codexExeDir.Length > 0 ? codexExeDir : Messages.MSG_EXE_NOT_FOUND;

        CodexDataPathText.Text   = codexDataFolderPath;
        CodexConfigPathText.Text = codexConfigFolderPath;

        // Same one-decimal formatting as the Claude sizes, taken from the Codex size methods.
        CodexSessionsSizeText.Text = $"{AiAgentInfoService.GetCodexSessionsSizeMb():F1} MB";
        CodexLogSizeText.Text      = $"{AiAgentInfoService.GetCodexLogSizeMb():F1} MB";

        // --- Copilot パス/サイズセット ---
        var copilotExeDir = string.IsNullOrEmpty(copilotExePath)
            ? string.Empty
            : (Path.GetDirectoryName(copilotExePath) ?? string.Empty);
        // Copilot executable label, using the same parent-folder and fallback rule.
        CopilotExePathText.Text = copilotExeDir.Length > 0 ? copilotExeDir : Messages.MSG_EXE_NOT_FOUND;

        CopilotDataPathText.Text   = copilotDataFolderPath;
        CopilotConfigPathText.Text = copilotConfigFolderPath;

        // Same one-decimal formatting, taken from the Copilot size methods.
        CopilotSessionsSizeText.Text = $"{AiAgentInfoService.GetCopilotSessionsSizeMb():F1} MB";
        CopilotLogSizeText.Text      = $"{AiAgentInfoService.GetCopilotLogSizeMb():F1} MB";

        var agyExeDir = string.IsNullOrEmpty(agyExePath)
            ? string.Empty
            : (Path.GetDirectoryName(agyExePath) ?? string.Empty);
        // Agy executable label, using the same parent-folder and fallback rule as the groups
        // above.
        AgyExePathText.Text = agyExeDir.Length > 0 ? agyExeDir : Messages.MSG_EXE_NOT_FOUND;

        AgyDataPathText.Text   = agyDataFolderPath;
        AgyConfigPathText.Text = agyConfigFolderPath;

        // Same one-decimal formatting, taken from the Agy size methods.
        AgyConversationsSizeText.Text = $"{AiAgentInfoService.GetAgyConversationsSizeMb():F1} MB";
        AgyLogSizeText.Text           = $"{AiAgentInfoService.GetAgyLogSizeMb():F1} MB";

        // データフォルダが存在しない場合はヒントを表示
        if (!Directory.Exists(dataFolderPath))
        {
            // Only the unprefixed data folder is checked here; missing folders of the other groups
            // leave HintText as set in the markup. The path fills the first placeholder of
            // MSG_FOLDER_NOT_FOUND.
            HintText.Text = string.Format(Messages.MSG_FOLDER_NOT_FOUND, dataFolderPath);
        }
    }

    // ============================================
    // 共通メソッド
    // ============================================

    private void SetCaptions()
    {
        // Label texts come from the Captions resource; the executable, data and config category
        // labels reuse the same keys in every group, and the Codex, Copilot and Agy size labels
        // reuse the Claude sessions key and the unprefixed log key, so editing one key changes
        // several groups at once.
        HeaderLabel.Text = Captions.Default.LBL9059;
        ExeCategoryLabel.Text = Captions.Default.LBL9054;
        DataCategoryLabel.Text = Captions.Default.LBL9055;
        ConfigCategoryLabel.Text = Captions.Default.LBL9056;
        DbSizeLabel.Text = Captions.Default.LBL9057;
        LogSizeLabel.Text = Captions.Default.LBL9058;
        ClaudeHeaderLabel.Text = Captions.Default.LBL9060;
        ClaudeExeCategoryLabel.Text = Captions.Default.LBL9054;
        ClaudeDataCategoryLabel.Text = Captions.Default.LBL9055;
        ClaudeConfigCategoryLabel.Text = Captions.Default.LBL9056;
        ClaudeProjectsSizeLabel.Text = Captions.Default.LBL9061;
        ClaudeSessionsSizeLabel.Text = Captions.Default.LBL9062;
        CodexHeaderLabel.Text = Captions.Default.LBL9076;
        CodexExeCategoryLabel.Text = Captions.Default.LBL9054;
        CodexDataCategoryLabel.Text = Captions.Default.LBL9055;
        CodexConfigCategoryLabel.Text = Captions.Default.LBL9056;
        CodexSessionsSizeLabel.Text = Captions.Default.LBL9062;
        CodexLogSizeLabel.Text = Captions.Default.LBL9058;
        CopilotHeaderLabel.Text = Captions.Default.LBL9080;
        CopilotExeCategoryLabel.Text = Captions.Default.LBL9054;
        CopilotDataCategoryLabel.Text = Captions.Default.LBL9055;
        CopilotConfigCategoryLabel.Text = Captions.Default.LBL9056;
        CopilotSessionsSizeLabel.Text = Captions.Default.LBL9062;
        CopilotLogSizeLabel.Text = Captions.Default.LBL9058;
        AgyHeaderLabel.Text = Captions.Default.LBL9081;
        AgyExeCategoryLabel.Text = Captions.Default.LBL9054;
        AgyDataCategoryLabel.Text = Captions.Default.LBL9055;
        AgyConfigCategoryLabel.Text = Captions.Default.LBL9056;
        AgyConversationsSizeLabel.Text = Captions.Default.LBL9062;
        AgyLogSizeLabel.Text = Captions.Default.LBL9058;

    }

    // ============================================
    // イベントハンドラー
    // ============================================

    /// <summary>「EXE」欄リンクをエクスプローラーで開く（EXEが入ったフォルダ＝取得パス）</summary>
    private void ExePathClick(object sender, RoutedEventArgs e)
    {
        // パスが空の場合は何もしない
        if (string.IsNullOrEmpty(_exePath))
        {
            // An empty executable path gives no action and no message, unlike the folder links,
            // which warn through OpenFolder.
            return;
        }

        // 取得済みのパスから親フォルダを算出して開く
        var folderPath = Path.GetDirectoryName(_exePath);
        // The parent folder is checked again at click time because it may have been removed after
        // the dialog was built.
        if (!string.IsNullOrEmpty(folderPath) && Directory.Exists(folderPath))
        {
            // Explorer is started as a separate process with the folder as its argument; this
            // handler does not wait for it.
            System.Diagnostics.Process.Start("explorer.exe", folderPath);
        }
    }

    /// <summary>「データ」欄リンクをエクスプローラーで開く</summary>
    private void DataFolderClick(object sender, RoutedEventArgs e)
    {
        // Uses the path captured at construction, so a folder created after the dialog opened can
        // still be opened, but a changed location is not picked up.
        OpenFolder(_dataFolderPath);
    }

    /// <summary>「設定」欄リンクをエクスプローラーで開く</summary>
    private void ConfigFolderClick(object sender, RoutedEventArgs e)
    {
        OpenFolder(_configFolderPath);
    }

    /// <summary>「Claude EXE」欄リンクをエクスプローラーで開く（EXEが入ったフォルダ＝取得パス）</summary>
    private void ClaudeExePathClick(object sender, RoutedEventArgs e)
    {
        // Same guard sequence as ExePathClick: return silently for an empty path, then open only
        // an existing parent folder.
        if (string.IsNullOrEmpty(_claudeExePath))
        {
            return;
        }

        var folderPath = Path.GetDirectoryName(_claudeExePath);
        if (!string.IsNullOrEmpty(folderPath) && Directory.Exists(folderPath))
        {
            System.Diagnostics.Process.Start("explorer.exe", folderPath);
        }
    }

    /// <summary>「Claude データ」欄リンクをエクスプローラーで開く</summary>
    private void ClaudeDataFolderClick(object sender, RoutedEventArgs e)
    {
        OpenFolder(_claudeDataFolderPath);
    }

    /// <summary>「Claude 設定」欄リンクをエクスプローラーで開く</summary>
    private void ClaudeConfigFolderClick(object sender, RoutedEventArgs e)
    {
        OpenFolder(_claudeConfigFolderPath);
    }

    /// <summary>「Codex EXE」欄リンクをエクスプローラーで開く（EXEが入ったフォルダ＝取得パス）</summary>
    private void CodexExePathClick(object sender, RoutedEventArgs e)
    {
        // Silent return for an empty Codex executable path, as in the other executable handlers.
        if (string.IsNullOrEmpty(_codexExePath))
        {
            return;
        }

        var folderPath = Path.GetDirectoryName(_codexExePath);
        if (!string.IsNullOrEmpty(folderPath) && Directory.Exists(folderPath))
        {
            System.Diagnostics.Process.Start("explorer.exe", folderPath);
        }
    }

    /// <summary>「Codex データ」欄リンクをエクスプローラーで開く</summary>
    private void CodexDataFolderClick(object sender, RoutedEventArgs e)
    {
        OpenFolder(_codexDataFolderPath);
    }

    /// <summary>「Codex 設定」欄リンクをエクスプローラーで開く</summary>
    private void CodexConfigFolderClick(object sender, RoutedEventArgs e)
    {
        OpenFolder(_codexConfigFolderPath);
    }

    /// <summary>「Copilot EXE」欄リンクをエクスプローラーで開く（EXEが入ったフォルダ＝取得パス）</summary>
    private void CopilotExePathClick(object sender, RoutedEventArgs e)
    {
        // Silent return for an empty Copilot executable path, as in the other executable handlers.
        if (string.IsNullOrEmpty(_copilotExePath))
        {
            return;
        }

        var folderPath = Path.GetDirectoryName(_copilotExePath);
        if (!string.IsNullOrEmpty(folderPath) && Directory.Exists(folderPath))
        {
            System.Diagnostics.Process.Start("explorer.exe", folderPath);
        }
    }

    /// <summary>「Copilot データ」欄リンクをエクスプローラーで開く</summary>
    private void CopilotDataFolderClick(object sender, RoutedEventArgs e)
    {
        OpenFolder(_copilotDataFolderPath);
    }

    /// <summary>「Copilot 設定」欄リンクをエクスプローラーで開く</summary>
    private void CopilotConfigFolderClick(object sender, RoutedEventArgs e)
    {
        OpenFolder(_copilotConfigFolderPath);
    }

    /// <summary>
    /// Compact form of the same executable-link logic: empty path or missing parent folder means
    /// nothing happens.
    /// </summary>
    private void AgyExePathClick(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_agyExePath)) return;
        var folderPath = Path.GetDirectoryName(_agyExePath);
        if (!string.IsNullOrEmpty(folderPath) && Directory.Exists(folderPath))
            System.Diagnostics.Process.Start("explorer.exe", folderPath);
    }

    private void AgyDataFolderClick(object sender, RoutedEventArgs e)
    {
        OpenFolder(_agyDataFolderPath);
    }

    private void AgyConfigFolderClick(object sender, RoutedEventArgs e)
    {
        OpenFolder(_agyConfigFolderPath);
    }

    /// <summary>指定フォルダをエクスプローラーで開く共通処理</summary>
    private void OpenFolder(string folderPath)
    {
        // Directory.Exists also returns false for null or empty paths, so any unusable value ends
        // here with a warning box that shows the path, blank if empty, under the LBL0005 caption.
        if (!Directory.Exists(folderPath))
        {
            MessageBox.Show(
                string.Format(Messages.MSG_FOLDER_NOT_FOUND, folderPath),
                Captions.Default.LBL0005,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        System.Diagnostics.Process.Start("explorer.exe", folderPath);
    }

    /// <summary>閉じるボタンクリック</summary>
    private void CloseClick(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the window and makes ShowDialog return false; it is only
        // valid when the dialog was opened with ShowDialog and throws otherwise.
        DialogResult = false;
    }
}
