/*
 * SQLite row for one recording session: its user, start and end as strings, plus up to 1024
 * characters of extra info.
 */
using SQLite;

namespace MELNOFEN
{
	public class Tracks
	{
		[PrimaryKey, AutoIncrement, Column ("id")]
		public int id{ get; set; }
		[MaxLength(50)]
		public string user{ get; set; }
		[MaxLength(50)]
		public string start{ get; set; }
		[MaxLength(50)]    
		public string end{ get; set; }
		[MaxLength(1024)]  
		public string extrainfo{ get; set; }
	}
}
