/*
 * Two plain data classes with no change notification. TimelineTemplate carries a template's kbn,
 * version, summary, target list, four feature flags and remarks. TimelineTemplateFileEntity adds
 * FileName, a RowNo left out of JSON, and IsMissingOrEmpty.
 */
namespace JalvaTo.Entities
{
	public class TimelineTemplateFileEntity
	{
		/// <summary>
		/// The attribute is fully qualified because the file has no using for
		/// System.Text.Json.Serialization.
		/// </summary>
		[System.Text.Json.Serialization.JsonIgnore]
		public int RowNo { get; set; }
		public string FileName { get; set; } = "";
		public string Kbn { get; set; } = "";
		public string Version { get; set; } = "";
		public string Summary { get; set; } = "";
		public string TargetList { get; set; } = "";
		public bool Prompt { get; set; }
		public bool WorkBreakdown { get; set; }
		public bool SubAgent { get; set; }
		public bool Scheduler { get; set; }
		public string Remarks { get; set; } = "";

		/// <summary>
		/// ファイルが存在しない、または空であるか。
		/// </summary>
		public bool IsMissingOrEmpty { get; set; }
	}

	public class TimelineTemplate
	{
		public string Kbn { get; set; } = "";
		public string Version { get; set; } = "";
		public string Summary { get; set; } = "";
		public string TargetList { get; set; } = "";
		public bool Prompt { get; set; }
		public bool WorkBreakdown { get; set; }
		public bool SubAgent { get; set; }
		public bool Scheduler { get; set; }
		public string Remarks { get; set; } = "";
	}
}
