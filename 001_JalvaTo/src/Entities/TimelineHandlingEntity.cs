/*
 * Plain record of a timeline entry's flag, parent report, feature ID, control number, remarks,
 * host, agent, session ID and start time. All are empty strings by default with no change
 * notification, and each name also appears on TimelineLogEntry.
 */
using JalvaTo.Tools;
using System.Text.Json.Serialization;

namespace JalvaTo.Entities
{
	public class TimelineHandlingEntity
	{
		public string Flag { get; set; } = string.Empty;
		public string ParentReportFileName { get; set; } = string.Empty;
		public string FeatureId { get; set; } = string.Empty;
		/// <summary>引き継ぎ管理番号</summary>
		public string ControlNo { get; set; } = string.Empty;
		public string Remarks { get; set; } = string.Empty;
		public string Host { get; set; } = string.Empty;
		public string Agent { get; set; } = string.Empty;
		public string SessionId { get; set; } = string.Empty;
		public string StartDateTime { get; set; } = string.Empty;
	}
}
