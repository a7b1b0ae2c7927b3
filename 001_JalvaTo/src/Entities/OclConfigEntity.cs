/*
 * Pairs a project code with an absolute path. Both are plain strings that start empty.
 */
namespace JalvaTo.Entities
{
	public class OclConfigEntity
	{
		/// <summary>プロジェクトコード</summary>
		public string ProjectCode { get; set; } = string.Empty;
		/// <summary>絶対パス</summary>
		public string Path { get; set; } = string.Empty;
	}
}
