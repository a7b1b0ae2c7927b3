/*
 * Turns an agent id into an IAgentLauncher and supplies the built-in list of agent settings.
 * Create looks the id up case-insensitively in a static table of four constructors. Anything else
 * falls back to GenericAgentLauncher, including "agy", which appears in GetDefaultAgents but has
 * no table entry. CreateDefault takes the id from the saved DefaultAgent setting, otherwise from
 * the first command AiAgentInfoService finds installed, otherwise "opencode". Create sends an
 * empty id back through CreateDefault, so the two call each other, but CreateDefault never passes
 * an empty id on.
 */
using System;
using System.Collections.Generic;
using JalvaTo.Data;
using JalvaTo.Entities;

namespace JalvaTo.Services.Common
{
    /// <summary>
    /// AgentId から IAgentLauncher を生成するファクトリ。
    /// 新しいエージェントを追加する場合は Factories に登録を足す。
    /// </summary>
    public static class AgentLauncherFactory
    {
        /// <summary>
        /// Reads the settings file on every call. A DefaultAgent holding only whitespace counts as
        /// unset, so it never reaches Create, where a blank id would become a GenericAgentLauncher.
        /// </summary>
        public static IAgentLauncher CreateDefault()
        {
            var setting = Json_Setting.Load();
            if (!string.IsNullOrWhiteSpace(setting.DefaultAgent))
                return Create(setting.DefaultAgent);

            // Runs where.exe once per entry in DisplayOrder until one resolves. With nothing
            // installed, that means five process launches before the "opencode" fallback.
            var resolved = AiAgentInfoService.ResolveFirstInstalled();
            return Create(string.IsNullOrEmpty(resolved) ? "opencode" : resolved);
        }

        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so "Claude" and "CLAUDE" reach the same
        /// constructor. Each factory receives the caller's id string unchanged as its constructor
        /// argument, so the casing passed in is the casing the launcher keeps.
        /// </summary>
        private static readonly Dictionary<string, Func<string, IAgentLauncher>> Factories
            = new Dictionary<string, Func<string, IAgentLauncher>>(StringComparer.OrdinalIgnoreCase)
            {
                ["opencode"] = cmd => new OpenCodeService(cmd),
                ["codex"]    = cmd => new CodeXLauncher(cmd),
                ["claude"]   = cmd => new ClaudeCodeLauncher(cmd),
                ["copilot"]  = cmd => new CopilotLauncher(cmd),
            };

        public static IAgentLauncher Create(string agentId)
        {
            // An empty id is resolved through CreateDefault. A blank but non-empty id such as " "
            // is not caught here and goes on to GenericAgentLauncher.
            if (string.IsNullOrEmpty(agentId))
                return CreateDefault();

            if (Factories.TryGetValue(agentId, out var create))
                return create(agentId);

            // 未登録エージェントは汎用ランチャーにフォールバック
            return new GenericAgentLauncher(agentId);
        }

        /// <summary>
        /// Builds a new list on each call, so callers can modify the entries without affecting
        /// later calls. The five entries follow AiAgentInfoService.DisplayOrder, except that
        /// "codex" comes before "claude" here.
        /// </summary>
        public static List<AgentSettingEntity> GetDefaultAgents()
        {
            return new List<AgentSettingEntity>
            {
                new AgentSettingEntity
                {
                    // ClaudeCodeLauncher finds its entry by comparing Command case-insensitively
                    // with its own command, so Command must match the id used with Create. The Arg
                    // strings are passed as templates to AgentCommandBuilder.BuildArgs. In
                    // ClaudeCodeLauncher, an Impl value of "N" refuses the operation, and "C" with
                    // a non-blank matching Arg runs that template as a command. Any other value
                    // uses the built-in transcript handling.
                    Command               = "opencode",
                    DisplayName           = "opencode",
                    IsEnabled             = true,
                    CommandOptions        = string.Empty,
                    SupportsWorkFolder    = true,
                    ProjectFolderArg      = "[path]",
                    PromptArg             = "--prompt <message>",
                    NonInteractivePromptArg = "run <message>",
                    ModelSwitchArg        = string.Empty,
                    SessionRestoreArg     = "--session <session-id>",
                    SessionExportArg      = string.Empty,
                    SessionExportImpl     = "I",
                    SessionDeleteArg      = "session delete <session-id>",
                    SessionDeleteImpl     = "C",
                    Remarks               = string.Empty,
                },
                new AgentSettingEntity
                {
                    Command               = "codex",
                    DisplayName           = "CodeX",
                    IsEnabled             = true,
                    CommandOptions        = string.Empty,
                    SupportsWorkFolder    = true,
                    ProjectFolderArg      = "-C <path>",
                    PromptArg             = "[message]",
                    NonInteractivePromptArg = "exec <message>",
                    ModelSwitchArg        = string.Empty,
                    SessionRestoreArg     = "resume <session-id>",
                    SessionExportArg      = string.Empty,
                    SessionExportImpl     = "N",
                    SessionDeleteArg      = string.Empty,
                    SessionDeleteImpl     = "N",
                    Remarks               = string.Empty,
                },
                new AgentSettingEntity
                {
                    Command               = "claude",
                    DisplayName           = "Claude Code",
                    IsEnabled             = true,
                    CommandOptions        = string.Empty,
                    SupportsWorkFolder    = true,
                    ProjectFolderArg      = string.Empty,
                    PromptArg             = "[message]",
                    NonInteractivePromptArg = "-p <message>",
                    ModelSwitchArg        = string.Empty,
                    SessionRestoreArg     = "--resume <session-id>",
                    SessionExportArg      = string.Empty,
                    SessionExportImpl     = "I",
                    SessionDeleteArg      = string.Empty,
                    SessionDeleteImpl     = "I",
                    Remarks               = string.Empty,
                },
                new AgentSettingEntity
                {
                    Command               = "copilot",
                    DisplayName           = "Copilot CLI",
                    IsEnabled             = true,
                    CommandOptions        = string.Empty,
                    SupportsWorkFolder    = true,
                    ProjectFolderArg      = string.Empty,
                    PromptArg             = "-i <message>",
                    NonInteractivePromptArg = "-p <message>",
                    ModelSwitchArg        = string.Empty,
                    SessionRestoreArg     = "--resume <session-id>",
                    SessionExportArg      = string.Empty,
                    SessionExportImpl     = "I",
                    SessionDeleteArg      = string.Empty,
                    SessionDeleteImpl     = "N",
                    Remarks               = string.Empty,
                },
                new AgentSettingEntity
                {
                    Command               = "agy",
                    DisplayName           = "Antigravity CLI",
                    IsEnabled             = true,
                    CommandOptions        = string.Empty,
                    SupportsWorkFolder    = true,
                    ProjectFolderArg      = string.Empty,
                    PromptArg             = "[message]",
                    NonInteractivePromptArg = "-p <message>",
                    ModelSwitchArg        = string.Empty,
                    SessionRestoreArg     = "--conversation <session-id>",
                    SessionExportArg      = string.Empty,
                    SessionExportImpl     = "N",
                    SessionDeleteArg      = string.Empty,
                    SessionDeleteImpl     = "N",
                    Remarks               = string.Empty,
                },
            };
        }
    }
}
