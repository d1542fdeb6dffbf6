/*
 * In-memory user session state. The constructor sets trackID to -1 and every string field to
 * empty.
 */
using SQLite;

namespace MELNOFEN
{
	public class UserData
	{
		public int trackID;
		public string userID;
		public string userName;
		public string userPassword;
		public string userToken;

		public UserData ()
		{
			trackID = -1;
			userID = "";
			userToken = "";
			userPassword = "";
			userName = "";
		}
	}
}
