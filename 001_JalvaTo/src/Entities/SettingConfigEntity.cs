/*
 * Plain settings holder with no change notification. Every string starts empty except Language,
 * which starts as "ja", so a newly created settings object already has a language.
 */
namespace JalvaTo.Entities
{
	public class SettingConfigEntity
	{
		public string Author { get; set; } = string.Empty;
		public string LastFeatureId { get; set; } = string.Empty;
		public string SelectedFolderPath { get; set; } = string.Empty;
		public string Language { get; set; } = "ja";
		public string SelectedHarnessWBSFileName { get; set; } = string.Empty;
		public string SelectedTemplateFileName { get; set; } = string.Empty;
		public string DefaultAgent { get; set; } = string.Empty;
	}
}
