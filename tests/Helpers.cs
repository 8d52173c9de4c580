using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SpringClient;

/// <summary>
/// Runs the message loop the client's callbacks need, answers its dialogs and closes its message
/// boxes, keeping their texts.
/// </summary>
class UI : IDisposable
{
	public List<string> Messages = new List<string>();
	/// <summary>Runs while a message box is still open.</summary>
	public Action Seen;
	readonly Dictionary<string, Action<Form>> m_Answers = new Dictionary<string, Action<Form>>();
	readonly System.Windows.Forms.Timer m_Timer = new System.Windows.Forms.Timer();
	public readonly string Folder = Path.Combine(Path.GetTempPath(), "springtest-" + Guid.NewGuid().ToString("N"));

	/// <summary>A working folder with one mod, XTA, whose units are given.</summary>
	public UI(string units = "ARMCOM\nCORSOLAR")
	{
		Directory.CreateDirectory(Path.Combine(Folder, "mods"));
		File.WriteAllText(Path.Combine(Folder, "mods", "xta.txt"), "XTA\n" + units + "\n");
		Environment.CurrentDirectory = Folder;
		Global.ServerLoc = "127.0.0.1";
		Global.SpringDirectory = Folder;
		Global.battleRoom = null;
		UserInfo.Name = "alice";
		UserInfo.ID = 1;
		m_Timer.Interval = 50;
		m_Timer.Tick += delegate
		{
			foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
			{
				if (f.GetType().Name == "MessageBoxForm")
				{
					Messages.Add((string)Get(f, "msgbox_text"));
					if (Seen != null) Seen();
					f.Close();
				}
				else if (m_Answers.ContainsKey(f.GetType().Name) && f.Modal)
					m_Answers[f.GetType().Name](f);
			}
		};
		m_Timer.Start();
	}

	/// <summary>Fills a dialog when it shows, then presses OK (or, for null, Cancel).</summary>
	public void Answer<T>(Action<T> fill) where T : Form
	{
		m_Answers[typeof(T).Name] = f =>
		{
			if (fill != null) fill((T)f);
			f.DialogResult = fill == null ? DialogResult.Cancel : DialogResult.OK;
		};
	}

	public static bool Pump(Func<bool> done, int ms = 8000)
	{
		DateTime end = DateTime.Now.AddMilliseconds(ms);
		while (!done() && DateTime.Now < end)
		{
			Application.DoEvents();
			Thread.Sleep(10);
		}
		return done();
	}

	public static void Wait(int ms) { Pump(() => false, ms); }

	public static object Get(object o, string name)
	{
		for (Type t = o.GetType(); t != null; t = t.BaseType)
		{
			FieldInfo f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
			if (f != null) return f.GetValue(o);
		}
		throw new MissingFieldException(name);
	}

	public static object Call(object o, string name, params object[] args)
	{
		return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).Invoke(o, args);
	}

	public static void SetText(Form f, string control, string text)
	{
		f.Controls.Find(control, true)[0].Text = text;
	}

	public void Dispose()
	{
		if (Global.battleRoom != null) Global.battleRoom.Close();
		foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
		if (Global.connMan != null) Global.connMan.Disconnect();
		m_Timer.Stop();
		Environment.CurrentDirectory = Path.GetTempPath();
	}
}

/// <summary>The test's end of a TCP connection: a lobby server or a battle host, or a joiner.</summary>
class Peer : IDisposable
{
	public TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
	public Socket Socket;
	public int Port;

	public Peer()
	{
		Listener.Start();
		Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
	}

	/// <summary>Connects to a port instead, as a joiner does.</summary>
	public Peer(int port)
	{
		Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		Socket.Connect(IPAddress.Loopback, port);
		Socket.ReceiveTimeout = 8000;
	}

	public void Accept()
	{
		Socket = Listener.AcceptSocket();
		Socket.ReceiveTimeout = 8000;
	}

	/// <summary>Reads n bytes, running the client's message loop while they are not there.</summary>
	public byte[] Read(int n)
	{
		UI.Pump(() => Socket.Available >= n);
		return Take(n);
	}

	/// <summary>Reads n bytes, waiting on the socket alone (for a thread beside the client's).</summary>
	public byte[] Take(int n)
	{
		byte[] b = new byte[n];
		for (int got = 0; got < n;)
			got += Socket.Receive(b, got, n - got, SocketFlags.None);
		return b;
	}

	public byte[] ReadAll() { UI.Wait(300); return Read(Socket.Available); }

	public void Send(params object[] parts) { Socket.Send(Wire.Join(parts)); }

	/// <summary>
	/// Logs a new main window in as alice: the test's lobby server answers each try with the next
	/// reply (LOGGEDIN, then an empty CHATLIST and BATTLELIST, when it is null).
	/// </summary>
	public ClientMain LogIn(UI ui, params byte[][] replies)
	{
		Global.ServerPort = Port;
		ClientMain form = new ClientMain();
		form.Show();
		ui.Answer<Login>(l => { UI.SetText(l, "textUser", "alice"); UI.SetText(l, "textPass", "apple"); });
		Thread server = new Thread(() =>
		{
			Accept();
			foreach (byte[] reply in replies.DefaultIfEmpty(null))
			{
				Take(53);
				Socket.Send(reply ?? Wire.Join(8, Wire.Net(1, 4), Wire.Str("alice", 20), 4, Wire.Net(0, 2), 22, Wire.Net(0, 4)));
			}
		});
		server.Start();
		UI.Call(form, "menuFileConnect_Click", null, EventArgs.Empty);
		server.Join(8000);
		return form;
	}

	public void Dispose()
	{
		if (Socket != null) Socket.Close();
		Listener.Stop();
	}
}

/// <summary>Builds messages: byte, big-endian numbers (lobby), strings padded to a width.</summary>
static class Wire
{
	public static byte[] Net(long v, int size) => Enumerable.Range(0, size).Select(i => (byte)(v >> (8 * (size - 1 - i)))).ToArray();
	public static byte[] Str(string s, int width) => Encoding.ASCII.GetBytes(s.PadRight(width, '\0'));
	public static byte[] Join(params object[] parts)
	{
		List<byte> b = new List<byte>();
		foreach (object p in parts)
		{
			if (p is byte[] a) b.AddRange(a);
			else if (p is string s) b.AddRange(Encoding.ASCII.GetBytes(s));
			else b.Add(Convert.ToByte(p));
		}
		return b.ToArray();
	}
}
