/*
 * Supplies every user-facing message as a static string property that is looked up in the shared
 * localization service each time it is read. Each property body calls Get with no argument, so the
 * compiler passes the property's own name as the key through CallerMemberName, and Get hands that
 * key to Localization.GetString. Nothing is cached here, so callers see whatever language was last
 * loaded into Localization. A language must be loaded before its messages are shown for that
 * language to apply.
 */
using System.Runtime.CompilerServices;
using JalvaTo.Services.Common;

namespace JalvaTo.Tools;

/// <summary>
/// Message texts by key. Localization is the one LocalizationService the whole program shares;
/// each MSG_* property reads the resource key of its own name on every access, so a language
/// switch shows at once.
/// </summary>
public static class Messages
{
    /// <summary>
    /// Created once by the static initializer and exposed read-only, so callers can load another
    /// language into it or read other keys from it but can never swap the instance. The
    /// localization tests load ja and zh into this same object and set ja back afterwards.
    /// </summary>
    public static LocalizationService Localization { get; } = new();

    /// <summary>Reads the key named as the calling property.</summary>
    private static string Get([CallerMemberName] string key = "") => Localization.GetString(key);

    /// <summary>
    /// The property name is the resource key, letter for letter. Renaming a property reads a
    /// different key. The localization tests count a key as missing when GetString returns the key
    /// itself.
    /// </summary>
    public static string MSG_AUTHOR_CHANGED => Get();
    public static string MSG_BAD_LICENSE => Get();
    public static string MSG_CONFIRM_BULK_IMPORT => Get();
    public static string MSG_CONFIRM_CONVERT_ID => Get();
    public static string MSG_CONFIRM_DELETE => Get();
    public static string MSG_CONFIRM_DELETE_SESSION => Get();
    public static string MSG_CONFIRM_OPEN_TASK_SCHEDULER => Get();
    public static string MSG_CONFIRM_REGENERATE_PROJECT_CODE => Get();
    public static string MSG_CONFIRM_REGISTER_TASK => Get();
    public static string MSG_CONFIRM_RESTART_PROCESSING => Get();
    public static string MSG_CONFIRM_RESTART_WITH_AGENT_CHANGE => Get();
    public static string MSG_CONFIRM_SAVE => Get();
    public static string MSG_CONFIRM_SAVE_BEFORE_CLOSE => Get();
    public static string MSG_CONFIRM_SESSION_OPEN_CHOICE => Get();
    public static string MSG_DELETED_SESSION => Get();
    public static string MSG_DOC_FOLDER_NOT_FOUND_LOG => Get();
    public static string MSG_DUPLICATE_ID => Get();
    public static string MSG_DUPLICATE_NAME => Get();
    public static string MSG_EXE_NOT_FOUND => Get();
    public static string MSG_EXPORTED_SESSION => Get();
    public static string MSG_EXPORT_FAILED => Get();
    public static string MSG_EXPORT_ON_HOST => Get();
    public static string MSG_FEATUREID_CHANGED => Get();
    public static string MSG_FEATUREID_CLEARED => Get();
    public static string MSG_FILE_ALREADY_EXISTS => Get();
    public static string MSG_FILE_NOT_FOUND => Get();
    public static string MSG_FOLDER_CHANGED => Get();
    public static string MSG_FOLDER_NOT_FOUND => Get();
    public static string MSG_HELP_FILE_NOT_FOUND_LOG => Get();
    public static string MSG_HTML_TEMP_NOT_FOUND_LOG => Get();
    public static string MSG_INVALID_FEATUREID => Get();
    public static string MSG_INVALID_WIDTH_INPUT => Get();
    public static string MSG_KBN_CHANGED => Get();
    public static string MSG_NO_CLIPBOARD_IMAGE => Get();
    public static string MSG_NO_MERGE_DATA => Get();
    public static string MSG_NO_SESSION_ID => Get();
    public static string MSG_OPEN_ON_HOST => Get();
    public static string MSG_ORIGINAL_REPORT_NAME => Get();
    public static string MSG_PDF_EXPORTED => Get();
    public static string MSG_PROJECT_CODE_REGENERATED => Get();
    public static string MSG_REGISTERED_TASK => Get();
    public static string MSG_REGISTER_TASK_ERROR => Get();
    public static string MSG_REQUIRED_FEATURE_TANTO => Get();
    public static string MSG_REQUIRED_FIELD => Get();
    public static string MSG_REQUIRED_ID => Get();
    public static string MSG_REQUIRED_LICENSE_KEY => Get();
    public static string MSG_REQUIRED_TIMELINE_FIELDS => Get();
    public static string MSG_SAVED_DATA => Get();
    public static string MSG_SAVE_ERROR => Get();
    public static string MSG_SELECT_ATTACHMENT => Get();
    public static string MSG_SELECT_AUTHOR => Get();
    public static string MSG_SELECT_FEATUREID => Get();
    public static string MSG_SELECT_LEAF_NODE => Get();
    public static string MSG_SELECT_PROJECT_FOLDER => Get();
    public static string MSG_SELECT_REPORT => Get();
    public static string MSG_SELECT_SKILL => Get();
    public static string MSG_SELECT_SKILL_FOR_VERSION => Get();
    public static string MSG_SELECT_TEMPLATE => Get();
    public static string MSG_SELECT_VERSION => Get();
    public static string MSG_SELECT_WBS_ITEM => Get();
    public static string MSG_SESSION_DELETE_FAILED => Get();
    public static string MSG_SESSION_DELETE_NOT_SUPPORTED => Get();
    public static string MSG_SESSION_EXPORT_NOT_SUPPORTED => Get();
    public static string MSG_SESSION_NOT_EXPORTED => Get();
    public static string MSG_SKILL_IMPORTED => Get();
    public static string MSG_SKILL_OVERWRITE => Get();
    public static string MSG_UNEXPECTED_ERROR => Get();
    /// <summary>
    /// A new message needs both a property here and an entry of the same name in the ja and zh
    /// resource files. The localization test finds every public static MSG_ property by reflection
    /// and fails for any that lacks a text in either language.
    /// </summary>
    public static string MSG_UNFINISHED_TIMELINE => Get();
}
