/*
 * Keeps process-wide settings and shared objects in static fields, along with the fixed field
 * widths that ConnectionManager uses to size and slice each packet.
 */
using System.Runtime.InteropServices;

namespace SpringClient
{
	/// <summary>
	/// Summary description for Global.
	/// </summary>
	public class Global
	{
		public Global()
		{
		}

		public static string SelectedMod;
		public static string ServerLoc = "lobby.gameserver.example";
		public static int ServerPort = 4897;
		public static ConnectionManager connMan = null;
		public static BattleRoom battleRoom = null;
		public static ClientMain PrimaryForm = null;
		public static string SpringDirectory = ".";
		public static int DefaultBattlePort = 8452;
		public static int DefaultMaxUnits = 500;
		public static int DefaultMaxEnergy = 1000;
		public static int DefaultMaxMetal = 1000;
		public static string BattleRoomPassword = "";
	}



	/// <summary>
	/// These widths are static fields rather than constants, so changing one at runtime changes the
	/// sizes and offsets used for every packet field built from it.
	/// </summary>
	public struct CONSTANTS
	{
		// Max string lengths
		public static int MAXCLAN = 10;
		public static int MAXNAME = 20;
		public static int MAXPASSWD = 30;

		public static int MAXMAPNAME = 32;
		public static int MAXCHATNAME = 20;
		public static int MAXBATTLENAME = 50;
		public static int MAXMESSAGELEN = 256;

		public static  byte VERMAJOR = 1;
		public static byte VERMINOR = 0;
	}

	[StructLayout(LayoutKind.Sequential)]
	 public struct Win32 
	{
		public static int  SB_BOTTOM = 7;
		public static int  WM_VSCROLL = 0x115;
		public static int  SB_VERT = 1;
	}
}
