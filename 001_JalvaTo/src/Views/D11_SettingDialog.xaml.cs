/*
 * Collects the worker name and the default AI agent. The constructor loads the settings JSON into
 * _config before LoadAgentCombo, because the combo's preselection reads _config.DefaultAgent. The
 * author text comes from DataService. The combo lists only enabled agents. It preselects the
 * configured default, or else the first installed agent in display order. OK only fills Author and
 * SelectedAgentId and closes; nothing is saved here.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;
using JalvaTo.Constants;
using JalvaTo.Entities;
using JalvaTo.Data;
using JalvaTo.Services.Common;
using JalvaTo.Tools;
using Captions = JalvaTo.Tools.Captions;

namespace JalvaTo.Views
{
    /// <summary>
    /// 設定ダイアログ
    /// </summary>
    public partial class D11_SettingDialog : Window
    {
        /// <summary>
        /// 作業者入力
        /// </summary>
        public string Author { get; private set; }

        /// <summary>
        /// 選択されたAIエージェント
        /// </summary>
        public string SelectedAgentId { get; private set; }

        /// <summary>
        /// 設定値
        /// </summary>
        private readonly SettingConfigEntity _config;

        /// <summary>
        /// データサービス
        /// </summary>
        private readonly DataService _dataService = new DataService();

        /// <summary>
        /// コンストラクター
        /// </summary>
        public D11_SettingDialog()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            _config = Json_Setting.Load();

            SetCaptions();
            LoadAgentCombo();
            AuthorBox.Text = _dataService.LoadAuthor();
            AuthorBox.Focus();
        }

        /// <summary>
        /// キャプションの設定
        /// </summary>
        private void SetCaptions()
        {
            Title = "D11:" + Captions.Default.LBL9031;
            AuthorLabel.Text = Captions.Default.LBL9023 + ":";
            HostLabel.Text = Captions.Default.LBL0255 + ":";
            // The host value is read from the operating system's machine name, not from the
            // settings.
            HostText.Text = System.Environment.MachineName;
            AgentLabel.Text = Captions.Default.LBL9050 + ":";
            HintText.Text = Captions.Default.LBL9051;
        }

        /// <summary>
        /// AIエージェントコンボ読込
        /// </summary>
        private void LoadAgentCombo()
        {
            var agents = Json_AiAgents.Load();
            // Count is read directly, so Load must return a list rather than null. An empty saved
            // list falls back to the built-in default agents.
            if (agents.Count == 0)
            {
                agents = AgentLauncherFactory.GetDefaultAgents();
            }

            var enabled = agents.Where(a => a.IsEnabled).ToList();
            AgentCombo.ItemsSource = enabled;

            // When a default is configured, only an exact, case-sensitive match on Command is
            // selected. If that agent is disabled or absent, nothing is preselected and the
            // display-order fallback is not tried.
            if (!string.IsNullOrEmpty(_config.DefaultAgent))
            {
                var match = enabled.FirstOrDefault(a => a.Command == _config.DefaultAgent);
                if (match != null)
                {
                    AgentCombo.SelectedValue = match.Command;
                }
            }
            else
            {
                // Unlike the branch above, this match ignores case. Example: if the order lists X
                // then Y, and X is enabled but not installed while Y is enabled and installed, Y
                // is selected.
                foreach (var orderedId in AiAgentInfoService.DisplayOrder)
                {
                    var match = enabled.FirstOrDefault(a => string.Equals(a.Command, orderedId, System.StringComparison.OrdinalIgnoreCase));
                    if (match != null && AiAgentInfoService.IsInstalled(match.Command))
                    {
                        AgentCombo.SelectedValue = match.Command;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// OKボタンクリック
        /// </summary>
        private void OkClick(object sender, RoutedEventArgs e)
        {
            // Author is never null: a null text gives "" and outer spaces are trimmed.
            Author = AuthorBox.Text?.Trim() ?? "";
            // This is null when no agent is selected.
            SelectedAgentId = AgentCombo.SelectedValue as string;
            DialogResult = true;
        }

        /// <summary>
        /// Cancelボタンクリック
        /// </summary>
        private void CancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
