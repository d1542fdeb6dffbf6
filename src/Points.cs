/*
 * SQLite row for one recorded position sample, linked to a track through trackid; coordinates,
 * altitude and speed are strings of at most 50 characters.
 */
using SQLite;

namespace MELNOFEN
{
	public class Points
	{
		/// <summary>
		/// The database assigns pointid on insert.
		/// </summary>
		[PrimaryKey, AutoIncrement, Column ("pointid")]
		public int pointid{ get; set; }
		[MaxLength(50)]
		public string timestamp { get; set; }
		[Column("trackid")]
		public int trackid { get; set; }
		[MaxLength(50)]
		public string latitude{ get; set; }
		[MaxLength(50)]
		public string longitude{ get; set; }
		[MaxLength(50)]
		public string altitude{ get; set; }
		[MaxLength(50)]
		public string speed{ get; set; }
		[Column("resumedfrompause")]
		public int resumedfrompause { get; set; }
	}
}
