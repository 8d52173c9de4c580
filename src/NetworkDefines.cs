/*
 * Defines the numeric codes for the messages exchanged with the server: PACKETS for top-level
 * packet types, BATTLEPACK for messages inside a battle, and PACKASSIST and LOGINERROR for the
 * reasons a registration or login fails. Each enum starts at 1 and counts up by one.
 */
namespace SpringClient
{
	/// <summary>
	/// Backed by byte, so each code fits in one byte. The 44 members run from 1 up to
	/// PACK_BATTLETEST at 44.
	/// </summary>
	public enum PACKETS : byte
	{
		PACK_LOGIN=1,
		PACK_CHATMESSAGE,
		PACK_REQJOINCHAT,
		PACK_CHATLIST,
		PACK_BOOTFROMCHAT,
		PACK_KILLCHAT,
		PACK_KICKEDFROMCHAT,
		PACK_LOGGEDIN,
		PACK_LOGINFAILED,
		PACK_BLOCKED,
		PACK_JOINCHAT,
		PACK_LEAVECHAT,
		PACK_USERENTERCHAT,
		PACK_USERLEAVECHAT,
		PACK_REGISTER,
		PACK_JOINBATTLE,
		PACK_LEAVEBATTLE,
		PACK_USERENTERBATTLE,
		PACK_USERLEAVEBATTLE,
		PACK_REQJOINBATTLE,
		PACK_BATTLEMESSAGE,
		PACK_BATTLELIST,
		PACK_BOOTFROMBATTLE,
		PACK_CREATECHAT,
		PACK_CREATEBATTLE,
		PACK_KICKEDFROMBATTLE,
		PACK_DESTROYBATTLE,
		PACK_CHATCREATESUCCESS,
		PACK_FAILEDCREATECHAT,
		PACK_CHATDESTROYED,
		PACK_BATTLECREATESUCCESS,
		PACK_BATTLECREATEFAILED,
		PACK_BATTLELOGGEDIN,
		PACK_INTERNALBATTLELIST,
		PACK_REGISTERSUCCESS,
		PACK_REGISTERFAILED,
		PACK_KEEPALIVE,
		PACK_IPOVERRIDE,
		PACK_CHATSIZEUPDATE,
		PACK_BATTLELOGINFAILED,
		PACK_BATTLESIZEUPDATE,
		PACK_MAPUPDATE,
		PACK_BATTLEPROGRESS,
		PACK_BATTLETEST,		
	}

	/// <summary>
	/// The members before PACK_ACCEPT run from 1 to 20, so the handshake answers at 33 and 34 stay
	/// clear of them.
	/// </summary>
	public enum BATTLEPACK : int
	{
		PACK_MESSAGE=1,
		PACK_LIST,
		PACK_CHANGETEAM,
		PACK_CHANGEALLYTEAM,		
		PACK_LEAVE,
		PACK_KEEPALIVE,
		PACK_READY,		
		PACK_START,		
		PACK_MAP,		
		PACK_NEWUSER,
		PACK_ALLIANCE,
		PACK_CHANGESIDE,
		PACK_REMOVEALLIANCE,		
		PACK_CHANGERESOURCES,
		PACK_CHANGEMAXUNITS,
		PACK_CHANGESTARTPOSTYPE,		
		PACK_BOOTED,
		PACK_SYNCLIST,
		PACK_SYNCED,
		PACK_CHANGEGAMEGOALTYPE,
		// The join handshake's answer is a single byte: '!' accepts, anything else refuses.
		PACK_ACCEPT = '!',
		/// <summary>
		/// Takes the next value after '!', which is 34.
		/// </summary>
		PACK_DENY,
	}

	/// <summary>
	/// Reason codes for a failed registration, running from 1 to 5.
	/// </summary>
	public enum PACKASSIST : int
	{		
		REGISTER_USEREXISTS=1,
		REGISTER_BADUSERNAME,
		REGISTER_FORMATMISMATCH,
		REGISTER_BADPASSWORD,
		REGISTER_GENERIC,
	}

	/// <summary>
	/// Reason codes for a failed login, running from 1 to 3.
	/// </summary>
	public enum LOGINERROR : int
	{
		LOGINERROR_VERSION=1,
		LOGINERROR_USER,
		LOGINERROR_PASSWORD,
	}
}
