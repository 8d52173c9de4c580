/*
 * Static fields hold one user's name, clan, id and login flag for the whole process; ID starts at
 * -1.
 */
namespace SpringClient
{
	public class UserInfo
	{
		public static string Name = "";
		public static string Clan = "";

		public static int ID = -1;

		public static bool LoggedIn = false;
	}
}
