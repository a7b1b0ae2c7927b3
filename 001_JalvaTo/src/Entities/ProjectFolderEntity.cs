/*
 * Plain data holder for a project folder's name, code, agent, type, group, description and
 * version. Every string starts empty, IsCommon starts false, and nothing raises change
 * notification.
 */
namespace JalvaTo.Entities
{
	public class ProjectFolderEntity
	{
		public string Name { get; set; } = string.Empty;
		public string ProjectCode { get; set; } = string.Empty;
		public string Agent { get; set; } = string.Empty;
		public bool IsCommon { get; set; }
		public string FolderType { get; set; } = string.Empty;
		public string Group { get; set; } = string.Empty;
		public string Description { get; set; } = string.Empty;
		public string Version { get; set; } = string.Empty;
	}
}
