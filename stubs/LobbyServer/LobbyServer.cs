// Stand-in for the lobby server (the game's own server is not here). It listens on loopback on the
// port it is given (default 4897) and speaks the client's PACKETS enum (src/NetworkDefines.cs) as
// src/ConnectionManager.cs reads and writes it: log in with the users of a plain file ("name
// password" a line), chat rooms, and the list of battles that the hosts report.
// Usage: LobbyServer.exe [port] [users file, default stubs/users.txt]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

class Packet
{
	readonly MemoryStream m_Data = new MemoryStream();

	public Packet(byte code) { m_Data.WriteByte(code); }

	public Packet Byte(int b) { m_Data.WriteByte((byte)b); return this; }
	public Packet Bytes(byte[] b) { m_Data.Write(b, 0, b.Length); return this; }
	public Packet Int(long value, int size)
	{
		for (int i = size - 1; i >= 0; i--)
			m_Data.WriteByte((byte)(value >> (8 * i)));
		return this;
	}
	public Packet Guid(Guid g) => Bytes(g.ToByteArray());
	public Packet Str(string s, int width) => Bytes(Encoding.ASCII.GetBytes(s.PadRight(width, '\0').Substring(0, width)));
	public byte[] ToArray() => m_Data.ToArray();
}

class Room
{
	public Guid Id = Guid.NewGuid();
	public string Name;
	public List<Client> Users = new List<Client>();
}

class Battle
{
	public uint Id;
	public Client Host;
	public string Name, Map;
	public int Port, MaxPlayers, Players = 1;
	public uint Address;
	public bool Password, InProgress;

	public Packet Describe(Packet p) => p.Int(Id, 4).Str(Name, 50).Str("", 10).Str(Host.Name, 20).Int(Port, 2)
		.Byte(MaxPlayers).Int(Address, 4).Str(Map, 32).Byte(Password ? 1 : 0);
}

class Client
{
	public int Id;
	public string Name;
	readonly Socket m_Socket;
	readonly NetworkStream m_Stream;

	public Client(Socket s) { m_Socket = s; m_Stream = new NetworkStream(s); }

	public void Send(Packet p)
	{
		byte[] data = p.ToArray();
		try { lock (m_Stream) m_Stream.Write(data, 0, data.Length); }
		catch (Exception) { }
	}

	byte[] Read(int n)
	{
		byte[] b = new byte[n];
		for (int got = 0; got < n;)
		{
			int r = m_Stream.Read(b, got, n - got);
			if (r == 0) throw new EndOfStreamException();
			got += r;
		}
		return b;
	}
	int Number(int size) => (int)Read(size).Aggregate(0L, (v, b) => (v << 8) | b);
	string Str(int width) => Encoding.ASCII.GetString(Read(width)).TrimEnd('\0');

	public void Run()
	{
		try
		{
			if (!LogIn())
				return;
			while (true)
				Handle(Read(1)[0]);
		}
		catch (Exception) { }
		finally
		{
			lock (Lobby.Lock)
			{
				if (Lobby.Clients.Remove(this))
				{
					foreach (Room r in Lobby.Rooms.ToList())
						Lobby.LeaveRoom(r, this);
					Lobby.CloseBattle(this);
					Console.WriteLine("{0} logged out", Name);
				}
			}
			m_Socket.Close();
		}
	}

	bool LogIn()
	{
		for (int failures = 1; ; failures++)
		{
			if (Read(1)[0] != 1) return false;
			byte[] version = Read(2);
			string name = Str(20), pass = Str(30);
			int reason;
			lock (Lobby.Lock)
			{
				if (version[0] != 1 || version[1] != 0) reason = 1;
				else if (!Lobby.Passwords.ContainsKey(name)) reason = 3;
				else if (Lobby.Passwords[name] != pass) reason = 3;
				else if (Lobby.Clients.Any(c => c.Name == name)) reason = 2;
				else
				{
					Id = Lobby.NextUserId++;
					Name = name;
					Lobby.Clients.Add(this);
					Send(new Packet(8).Int(Id, 4).Str(name, 20));
					Packet chats = new Packet(4).Int(Lobby.Rooms.Count, 2);
					foreach (Room r in Lobby.Rooms)
						chats.Guid(r.Id).Int(r.Users.Count, 2).Str(r.Name, 20);
					Send(chats);
					Packet battles = new Packet(22).Int(Lobby.Battles.Count, 4);
					foreach (Battle b in Lobby.Battles)
						b.Describe(battles).Byte(b.Players).Byte(b.InProgress ? 1 : 0);
					Send(battles);
					Console.WriteLine("{0} logged in as user {1}", name, Id);
					return true;
				}
			}
			Console.WriteLine("login of {0} refused ({1}), failure {2}", name, reason, failures);
			if (failures == 3)
			{
				Send(new Packet(10).Byte(reason == 3 && !Lobby.Passwords.ContainsKey(name) ? 2 : reason));
				return false;
			}
			Send(new Packet(9).Byte(reason));
		}
	}

	void Handle(byte code)
	{
		switch (code)
		{
			case 37: // KEEPALIVE
				return;
			case 24: // CREATECHAT
			{
				string name = Str(20).Trim();
				lock (Lobby.Lock)
				{
					if (name.Length == 0 || Lobby.Rooms.Any(r => r.Name == name))
					{
						Send(new Packet(29));
						return;
					}
					Room room = new Room { Name = name };
					Lobby.Rooms.Add(room);
					Lobby.ToAll(new Packet(24).Guid(room.Id).Str(name, 20));
				}
				return;
			}
			case 3: // REQJOINCHAT
			{
				Guid id = new Guid(Read(16));
				lock (Lobby.Lock)
				{
					Room room = Lobby.Rooms.Find(r => r.Id == id);
					if (room == null || room.Users.Contains(this)) return;
					Packet join = new Packet(11).Guid(id).Int(room.Users.Count, 4);
					foreach (Client c in room.Users)
					{
						join.Int(c.Id, 4).Str(c.Name, 20).Str("", 10);
						c.Send(new Packet(13).Guid(id).Int(Id, 4).Str(Name, 20).Str("", 10));
					}
					Send(join);
					room.Users.Add(this);
					Lobby.ToAll(new Packet(39).Guid(id).Int(room.Users.Count, 2));
				}
				return;
			}
			case 12: // LEAVECHAT
			{
				Guid id = new Guid(Read(16));
				lock (Lobby.Lock)
				{
					Room room = Lobby.Rooms.Find(r => r.Id == id);
					if (room != null) Lobby.LeaveRoom(room, this);
				}
				return;
			}
			case 2: // CHATMESSAGE
			{
				int length = Number(2);
				Guid id = new Guid(Read(16));
				byte[] text = Read(length);
				lock (Lobby.Lock)
				{
					Room room = Lobby.Rooms.Find(r => r.Id == id);
					if (room == null || !room.Users.Contains(this)) return;
					foreach (Client c in room.Users)
						c.Send(new Packet(2).Int(length, 2).Int(Id, 4).Guid(id).Bytes(text));
				}
				return;
			}
			case 25: // CREATEBATTLE
			{
				Battle b = new Battle { Host = this, Name = Str(50), MaxPlayers = Read(1)[0], Port = Number(2), Map = Str(32), Password = Read(1)[0] != 0 };
				byte[] ip = ((IPEndPoint)m_Socket.RemoteEndPoint).Address.MapToIPv4().GetAddressBytes();
				b.Address = BitConverter.ToUInt32(ip, 0);
				lock (Lobby.Lock)
				{
					if (Lobby.Battles.Any(x => x.Host == this))
					{
						Send(new Packet(32));
						return;
					}
					b.Id = Lobby.NextBattleId++;
					Lobby.Battles.Add(b);
					Send(new Packet(31).Int(b.Id, 4).Int(b.Port, 2).Str(b.Map, 32).Byte(b.Password ? 1 : 0).Byte(b.MaxPlayers));
					Lobby.ToAll(b.Describe(new Packet(25)));
					Console.WriteLine("{0} hosts battle {1} \"{2}\" on port {3}", Name, b.Id, b.Name.TrimEnd('\0'), b.Port);
				}
				return;
			}
			case 27: // DESTROYBATTLE
			{
				uint id = (uint)Number(4);
				lock (Lobby.Lock)
					if (Lobby.Battles.Any(b => b.Id == id && b.Host == this))
						Lobby.CloseBattle(this);
				return;
			}
			case 17: // LEAVEBATTLE
				lock (Lobby.Lock)
					Lobby.CloseBattle(this);
				return;
			// The client's PACKETS enum numbers these 41, 42 and 43.
			case 41: // BATTLESIZEUPDATE
			case 42: // MAPUPDATE
			case 43: // BATTLEPROGRESS
			{
				byte[] body = Read(code == 42 ? 32 : 1);
				lock (Lobby.Lock)
				{
					Battle b = Lobby.Battles.Find(x => x.Host == this);
					if (b == null) return;
					if (code == 41) b.Players = body[0];
					if (code == 42) b.Map = Encoding.ASCII.GetString(body).TrimEnd('\0');
					if (code == 43) b.InProgress = body[0] != 0;
					Lobby.ToAll(new Packet(code).Int(b.Id, 4).Bytes(body));
				}
				return;
			}
			default:
				throw new InvalidDataException("unknown message " + code);
		}
	}
}

static class Lobby
{
	public static readonly object Lock = new object();
	public static Dictionary<string, string> Passwords = new Dictionary<string, string>();
	public static List<Client> Clients = new List<Client>();
	public static List<Room> Rooms = new List<Room>();
	public static List<Battle> Battles = new List<Battle>();
	public static int NextUserId = 1;
	public static uint NextBattleId = 1;

	public static void ToAll(Packet p)
	{
		foreach (Client c in Clients)
			c.Send(p);
	}

	public static void LeaveRoom(Room room, Client who)
	{
		if (!room.Users.Remove(who)) return;
		foreach (Client c in room.Users)
			c.Send(new Packet(14).Guid(room.Id).Int(who.Id, 4));
		if (room.Users.Count == 0)
		{
			Rooms.Remove(room);
			ToAll(new Packet(30).Guid(room.Id));
		}
		else
			ToAll(new Packet(39).Guid(room.Id).Int(room.Users.Count, 2));
	}

	public static void CloseBattle(Client host)
	{
		foreach (Battle b in Battles.FindAll(x => x.Host == host))
		{
			Battles.Remove(b);
			ToAll(new Packet(27).Int(b.Id, 4));
			Console.WriteLine("battle {0} closed", b.Id);
		}
	}

	static void Main(string[] args)
	{
		int port = args.Length > 0 ? int.Parse(args[0]) : 4897;
		foreach (string line in File.ReadAllLines(args.Length > 1 ? args[1] : "stubs/users.txt"))
		{
			string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			if (f.Length == 2) Passwords[f[0]] = f[1];
		}
		TcpListener listener = new TcpListener(IPAddress.Loopback, port);
		listener.Start();
		Console.WriteLine("lobby server stand-in listening on {0}", listener.LocalEndpoint);
		while (true)
		{
			Client c = new Client(listener.AcceptSocket());
			new Thread(c.Run) { IsBackground = true }.Start();
		}
	}
}
