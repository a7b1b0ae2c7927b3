/*
 * Models a timeline report file name split into a six-digit YYMMDD date, Tanto, Seq, FeatureId and
 * Kbn. ToFileName joins the parts with underscores. Parse splits a name back, picking the layout
 * by how many underscore-separated parts follow the date. GetNextSeq runs Parse over existing .md
 * files to pick the next sequence number, ResolveLogFilePath finds a log by its date prefix, and
 * ToDateTime reads the date as a year in the 2000s.
 */
using System.IO;

namespace JalvaTo.Entities
{
	public class TimelineFileEntity
	{
		/// <summary>YYMMDD形式 6文字</summary>
		public string YYMMDD { get; set; } = string.Empty;
		public string Tanto { get; set; } = string.Empty;
		public string FeatureId { get; set; } = string.Empty;
		public string Seq { get; set; } = string.Empty;
		public string Kbn { get; set; } = string.Empty;

		/// <summary>
		/// An empty Tanto or FeatureId is left out, an empty Kbn becomes "untitled", and Seq is
		/// always included. For example, "250102", "ab", seq "3" and an empty Kbn give
		/// "250102_ab_3_untitled.md".
		/// </summary>
		public string ToFileName()
		{
			var parts = new List<string> { YYMMDD };
			if (!string.IsNullOrWhiteSpace(Tanto))
			{
				parts.Add(Tanto);
			}
			parts.Add(Seq);
			if (!string.IsNullOrWhiteSpace(FeatureId))
			{
				parts.Add(FeatureId);
			}
			parts.Add(string.IsNullOrWhiteSpace(Kbn) ? "untitled" : Kbn);
			return string.Join("_", parts) + ".md";
		}

		/// <summary>
		/// YYMMDD@*.log の実ファイル名からログファイルの絶対パスを解決する。
		/// @以降の部分は内容が予測不能なため、
		/// ワイルドカード検索で実在するファイルを探す。複数ヒット時は先頭を採用する。
		/// </summary>
		/// <param name="logDir">ログディレクトリ</param>
		/// <param name="entity">パース済みのタイムラインファイルエンティティ</param>
		/// <returns>ログファイルの絶対パス。見つからない場合はログディレクトリ配下のフォールバックパス</returns>
		public static string ResolveLogFilePath(string logDir, TimelineFileEntity entity)
		{
			var pattern = entity.YYMMDD + "@*.log";
			// Directory.GetFiles throws if logDir does not exist. The matches come back in
			// file-system order, so hits[0] is not picked by any sort.
			var hits = Directory.GetFiles(logDir, pattern);
			if (hits.Length > 0)
			{
				return hits[0];
			}
			// The fallback path, such as "250102.log" under logDir, is returned without checking
			// that it exists.
			return Path.Combine(logDir, entity.YYMMDD + ".log");
		}


		public DateTime? ToDateTime()
		{
			if (string.IsNullOrEmpty(YYMMDD) || YYMMDD.Length != 6)
			{
				return null;
			}

			// The year is the two digits plus 2000, and the day is checked against DaysInMonth. So
			// "240229" gives 29 Feb 2024, while "250229" and "251301" return null instead of
			// throwing.
			if (int.TryParse(YYMMDD, out _)
				&& int.TryParse(YYMMDD.Substring(0, 2), out var year)
				&& int.TryParse(YYMMDD.AsSpan(2, 2), out var month)
				&& int.TryParse(YYMMDD.AsSpan(4, 2), out var day)
				&& month >= 1 && month <= 12
				&& day >= 1 && day <= DateTime.DaysInMonth(2000 + year, month))
			{
				return new DateTime(2000 + year, month, day);
			}

			return null;
		}
		public static TimelineFileEntity? Parse(string fileName)
		{
			if (string.IsNullOrWhiteSpace(fileName))
			{
				return null;
			}

			var baseName = Path.GetFileNameWithoutExtension(fileName);
			if (string.IsNullOrEmpty(baseName))
			{
				return null;
			}

			// YYMMDD 6桁のみ（フラグ付きログファイル名）: Seq以下は空
			if (baseName.Length == 6 && int.TryParse(baseName, out _))
			{
				return new TimelineFileEntity
				{
					YYMMDD = baseName,
					Tanto = "",
					FeatureId = "",
					Seq = "",
					Kbn = "",
				};
			}

			// YYMMDD 先頭6桁
			if (baseName.Length < 6 || !int.TryParse(baseName.Substring(0, 6), out _))
			{
				return null;
			}

			var yymmdd = baseName.Substring(0, 6);
			var remaining = baseName.Substring(6);

			// 7桁目はアンダースコアであるべき
			if (remaining.Length == 0 || remaining[0] != '_')
			{
				// YYMMDD のみ（7桁目以降なし）
				return new TimelineFileEntity
				{
					YYMMDD = yymmdd,
				};
			}

			remaining = remaining.Substring(1);

			// 残りを _ で分割
			var parts = remaining.Split('_');

			// 要素数の解釈:
			// 2要素: Seq _ Kbn
			// 3要素: Tanto _ Seq _ Kbn
			// 4要素: Tanto _ Seq _ FeatureId _ Kbn
			if (parts.Length < 2)
			{
				return null;
			}

			string tanto, featureId, seq, kbn;

			if (parts.Length == 2)
			{
				// Seq _ Kbn
				tanto = "";
				featureId = "";
				seq = parts[0];
				kbn = parts[1];
			}
			else if (parts.Length == 3)
			{
				// Tanto _ Seq _ Kbn
				tanto = parts[0];
				featureId = "";
				seq = parts[1];
				kbn = parts[2];
			}
			else if (parts.Length == 4)
			{
				// Tanto _ Seq _ FeatureId _ Kbn
				tanto = parts[0];
				seq = parts[1];
				featureId = parts[2];
				kbn = parts[3];
			}
			else
			{
				return null;
			}

			return new TimelineFileEntity
			{
				YYMMDD = yymmdd,
				Tanto = tanto,
				FeatureId = featureId,
				Seq = seq,
				Kbn = kbn,
			};
		}

		/// <summary>
		/// 指定日付の最大シーケンス番号を取得し、次に使うべき値を返す。
		/// timeline配下の指定フォルダを探索する。
		/// </summary>
		/// <param name="projectPath">プロジェクトフォルダのパス</param>
		/// <param name="date">YYMMDD形式の日付</param>
		/// <param name="folders">探索対象フォルダ名一覧</param>
		/// <returns>次に使うべきSeq番号（最大値+1）。該当なしなら1</returns>
		public static int GetNextSeq(string projectPath, string date, string[] folders, string? tanto = null, string? featureId = null)
		{
			var timelineRoot = Path.Combine(projectPath, "timeline");
			if (!Directory.Exists(timelineRoot))
			{
				return 1;
			}

			// Only names that start with the date plus '_' count, so a bare six-digit name is
			// skipped. Each folder is searched at its top level only, and missing folders are
			// skipped.
			var prefix = date + "_";
			var allFiles = folders
				.Select(dir => Path.Combine(timelineRoot, dir))
				.Where(Directory.Exists)
				.SelectMany(dir => Directory.GetFiles(dir, "*.md"))
				.Select(Path.GetFileNameWithoutExtension)
				.Where(name => name != null && name.StartsWith(prefix))
				.ToList();

			var maxNum = 0;
			foreach (var name in allFiles)
			{
				var entity = Parse(name!);
				// Names whose Seq is not an integer are ignored, and a blank tanto or featureId
				// matches every file. For example, with "250102_ab_2_x" and "250102_ab_5_F1_y",
				// tanto "ab" gives 6, featureId "F1" also gives 6, and featureId "F2" gives 1.
				if (entity != null && int.TryParse(entity.Seq, out var num))
				{
					var matchTanto = string.IsNullOrWhiteSpace(tanto) || entity.Tanto == tanto;
					var matchFeature = string.IsNullOrWhiteSpace(featureId) || entity.FeatureId == featureId;
					if (matchTanto && matchFeature && num > maxNum)
					{
						maxNum = num;
					}
				}
			}

			return maxNum + 1;
		}
	}
}
