using JalvaTo.Services.Common;

namespace JalvaTo.Tools;

/// <summary>
/// Message texts by key. Localization is the one LocalizationService the whole program shares;
/// each MSG_* property reads the resource key of its own name on every access, so a language
/// switch shows at once.
/// </summary>
public static class Messages
{
    public static LocalizationService Localization { get; } = new();

    private static string Get(string key) => Localization.GetString(key);

    public static string MSG_AUTHOR_CHANGED => Get("MSG_AUTHOR_CHANGED");
    public static string MSG_BAD_LICENSE => Get("MSG_BAD_LICENSE");
    public static string MSG_CONFIRM_BULK_IMPORT => Get("MSG_CONFIRM_BULK_IMPORT");
    public static string MSG_CONFIRM_CONVERT_ID => Get("MSG_CONFIRM_CONVERT_ID");
    public static string MSG_CONFIRM_DELETE => Get("MSG_CONFIRM_DELETE");
    public static string MSG_CONFIRM_DELETE_SESSION => Get("MSG_CONFIRM_DELETE_SESSION");
    public static string MSG_CONFIRM_OPEN_TASK_SCHEDULER => Get("MSG_CONFIRM_OPEN_TASK_SCHEDULER");
    public static string MSG_CONFIRM_REGENERATE_PROJECT_CODE => Get("MSG_CONFIRM_REGENERATE_PROJECT_CODE");
    public static string MSG_CONFIRM_REGISTER_TASK => Get("MSG_CONFIRM_REGISTER_TASK");
    public static string MSG_CONFIRM_RESTART_PROCESSING => Get("MSG_CONFIRM_RESTART_PROCESSING");
    public static string MSG_CONFIRM_RESTART_WITH_AGENT_CHANGE => Get("MSG_CONFIRM_RESTART_WITH_AGENT_CHANGE");
    public static string MSG_CONFIRM_SAVE => Get("MSG_CONFIRM_SAVE");
    public static string MSG_CONFIRM_SAVE_BEFORE_CLOSE => Get("MSG_CONFIRM_SAVE_BEFORE_CLOSE");
    public static string MSG_CONFIRM_SESSION_OPEN_CHOICE => Get("MSG_CONFIRM_SESSION_OPEN_CHOICE");
    public static string MSG_DELETED_SESSION => Get("MSG_DELETED_SESSION");
    public static string MSG_DOC_FOLDER_NOT_FOUND_LOG => Get("MSG_DOC_FOLDER_NOT_FOUND_LOG");
    public static string MSG_DUPLICATE_ID => Get("MSG_DUPLICATE_ID");
    public static string MSG_DUPLICATE_NAME => Get("MSG_DUPLICATE_NAME");
    public static string MSG_EXE_NOT_FOUND => Get("MSG_EXE_NOT_FOUND");
    public static string MSG_EXPORTED_SESSION => Get("MSG_EXPORTED_SESSION");
    public static string MSG_EXPORT_FAILED => Get("MSG_EXPORT_FAILED");
    public static string MSG_EXPORT_ON_HOST => Get("MSG_EXPORT_ON_HOST");
    public static string MSG_FEATUREID_CHANGED => Get("MSG_FEATUREID_CHANGED");
    public static string MSG_FEATUREID_CLEARED => Get("MSG_FEATUREID_CLEARED");
    public static string MSG_FILE_ALREADY_EXISTS => Get("MSG_FILE_ALREADY_EXISTS");
    public static string MSG_FILE_NOT_FOUND => Get("MSG_FILE_NOT_FOUND");
    public static string MSG_FOLDER_CHANGED => Get("MSG_FOLDER_CHANGED");
    public static string MSG_FOLDER_NOT_FOUND => Get("MSG_FOLDER_NOT_FOUND");
    public static string MSG_HELP_FILE_NOT_FOUND_LOG => Get("MSG_HELP_FILE_NOT_FOUND_LOG");
    public static string MSG_HTML_TEMP_NOT_FOUND_LOG => Get("MSG_HTML_TEMP_NOT_FOUND_LOG");
    public static string MSG_INVALID_FEATUREID => Get("MSG_INVALID_FEATUREID");
    public static string MSG_INVALID_WIDTH_INPUT => Get("MSG_INVALID_WIDTH_INPUT");
    public static string MSG_KBN_CHANGED => Get("MSG_KBN_CHANGED");
    public static string MSG_NO_CLIPBOARD_IMAGE => Get("MSG_NO_CLIPBOARD_IMAGE");
    public static string MSG_NO_MERGE_DATA => Get("MSG_NO_MERGE_DATA");
    public static string MSG_NO_SESSION_ID => Get("MSG_NO_SESSION_ID");
    public static string MSG_OPEN_ON_HOST => Get("MSG_OPEN_ON_HOST");
    public static string MSG_ORIGINAL_REPORT_NAME => Get("MSG_ORIGINAL_REPORT_NAME");
    public static string MSG_PDF_EXPORTED => Get("MSG_PDF_EXPORTED");
    public static string MSG_PROJECT_CODE_REGENERATED => Get("MSG_PROJECT_CODE_REGENERATED");
    public static string MSG_REGISTERED_TASK => Get("MSG_REGISTERED_TASK");
    public static string MSG_REGISTER_TASK_ERROR => Get("MSG_REGISTER_TASK_ERROR");
    public static string MSG_REQUIRED_FEATURE_TANTO => Get("MSG_REQUIRED_FEATURE_TANTO");
    public static string MSG_REQUIRED_FIELD => Get("MSG_REQUIRED_FIELD");
    public static string MSG_REQUIRED_ID => Get("MSG_REQUIRED_ID");
    public static string MSG_REQUIRED_LICENSE_KEY => Get("MSG_REQUIRED_LICENSE_KEY");
    public static string MSG_REQUIRED_TIMELINE_FIELDS => Get("MSG_REQUIRED_TIMELINE_FIELDS");
    public static string MSG_SAVED_DATA => Get("MSG_SAVED_DATA");
    public static string MSG_SAVE_ERROR => Get("MSG_SAVE_ERROR");
    public static string MSG_SELECT_ATTACHMENT => Get("MSG_SELECT_ATTACHMENT");
    public static string MSG_SELECT_AUTHOR => Get("MSG_SELECT_AUTHOR");
    public static string MSG_SELECT_FEATUREID => Get("MSG_SELECT_FEATUREID");
    public static string MSG_SELECT_LEAF_NODE => Get("MSG_SELECT_LEAF_NODE");
    public static string MSG_SELECT_PROJECT_FOLDER => Get("MSG_SELECT_PROJECT_FOLDER");
    public static string MSG_SELECT_REPORT => Get("MSG_SELECT_REPORT");
    public static string MSG_SELECT_SKILL => Get("MSG_SELECT_SKILL");
    public static string MSG_SELECT_SKILL_FOR_VERSION => Get("MSG_SELECT_SKILL_FOR_VERSION");
    public static string MSG_SELECT_TEMPLATE => Get("MSG_SELECT_TEMPLATE");
    public static string MSG_SELECT_VERSION => Get("MSG_SELECT_VERSION");
    public static string MSG_SELECT_WBS_ITEM => Get("MSG_SELECT_WBS_ITEM");
    public static string MSG_SESSION_DELETE_FAILED => Get("MSG_SESSION_DELETE_FAILED");
    public static string MSG_SESSION_DELETE_NOT_SUPPORTED => Get("MSG_SESSION_DELETE_NOT_SUPPORTED");
    public static string MSG_SESSION_EXPORT_NOT_SUPPORTED => Get("MSG_SESSION_EXPORT_NOT_SUPPORTED");
    public static string MSG_SESSION_NOT_EXPORTED => Get("MSG_SESSION_NOT_EXPORTED");
    public static string MSG_SKILL_IMPORTED => Get("MSG_SKILL_IMPORTED");
    public static string MSG_SKILL_OVERWRITE => Get("MSG_SKILL_OVERWRITE");
    public static string MSG_UNEXPECTED_ERROR => Get("MSG_UNEXPECTED_ERROR");
    public static string MSG_UNFINISHED_TIMELINE => Get("MSG_UNFINISHED_TIMELINE");
}
