/*
 * Tests the lobby side of the client: ByteConverter's network byte order, the login loop against a
 * scripted lobby server, disconnecting, the keep-alive's reaction to a lost server, and saving and
 * reading the settings file. Peer.LogIn plays back its replies one per login try, so each reply
 * array below is one attempt.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Phoenix;
using SpringClient;
using Xunit;

public class LobbyTests
{
	[Fact]
	public void ByteConverterUsesNetworkOrderAndRoundTrips()
	{
		byte[] b = new byte[16];
		// Big-endian, so the int 1 becomes 0, 0, 0, 1.
		ByteConverter.ToNetworkBytes(1, b, 0);
		Assert.Equal(new byte[] { 0, 0, 0, 1 }, new ArraySegment<byte>(b, 0, 4));
		ByteConverter.ToNetworkBytes((ushort)0x1234, b, 4);
		Assert.Equal(0x1234, ByteConverter.ToUInt16(b, 4));
		ByteConverter.ToNetworkBytes(-2, b, 6);
		// The ref overloads move index past what they read: 6 becomes 10 after four bytes, and 0
		// becomes 16 after a GUID.
		int index = 6;
		Assert.Equal(-2, ByteConverter.ToInt32(b, ref index));
		Assert.Equal(10, index);
		ByteConverter.ToNetworkBytes(0x01020304u, b, 0);
		Assert.Equal(0x01020304u, ByteConverter.ToUInt32(b, 0));

		Guid g = Guid.NewGuid();
		ByteConverter.ToNetworkBytes(g, b, 0);
		index = 0;
		Assert.Equal(g, ByteConverter.ToGUID(b, ref index));
		Assert.Equal(16, index);
	}

	[Fact]
	public void LoginRetriesAfterARefusalThenFillsTheLists()
	{
		using (UI ui = new UI())
		using (Peer lobby = new Peer())
		{
			Guid room = Guid.NewGuid();
			// The first try is refused with 9 and 3; the dialog is answered again, and the second
			// reply logs in as id 5 and lists one room with two users.
			ClientMain form = lobby.LogIn(ui, Wire.Join(9, 3), Wire.Join(8, Wire.Net(5, 4), Wire.Str("alice", 20),
				4, Wire.Net(1, 2), room.ToByteArray(), Wire.Net(2, 2), Wire.Str("lounge", 20), 22, Wire.Net(0, 4)));

			Assert.Contains("Login failed, unknown username or bad password", ui.Messages);
			Assert.Equal("Spring Lobby - alice", form.Text);
			Assert.Equal(5, UserInfo.ID);
			ListView chats = (ListView)UI.Get(form, "ChatroomList");
			Assert.True(UI.Pump(() => chats.Items.Count == 1));
			Assert.Equal("2", chats.Items[0].SubItems[1].Text);
			Assert.True(((MenuItem)UI.Get(form, "menuItemConfiguration")).Enabled);
		}
	}

	[Fact]
	public void LoginStopsWhenBlockedOrCancelled()
	{
		using (UI ui = new UI())
		using (Peer lobby = new Peer())
		{
			// Three refusals, 9 with 2, 9 with 3, then 10 with 3, end the attempts and leave the
			// window not connected.
			ClientMain form = lobby.LogIn(ui, Wire.Join(9, 2), Wire.Join(9, 3), Wire.Join(10, 3));
			Assert.Equal(new[] { "Login failed, user already logged in", "Login failed, unknown username or bad password",
				"Login failed, wrong password.  Maximum log in attempts exceeded." }, ui.Messages);
			Assert.Equal("Spring Lobby - Not Connected", form.Text);
		}
		using (UI ui = new UI())
		using (Peer lobby = new Peer())
		{
			Global.ServerPort = lobby.Port;
			ClientMain form = new ClientMain();
			// A cancelled login sends nothing, even though Accept returning shows a connection was
			// opened.
			ui.Answer<Login>(null);
			UI.Call(form, "menuFileConnect_Click", null, EventArgs.Empty);
			lobby.Accept();
			Assert.Equal(0, lobby.ReadAll().Length);
		}
	}

	[Fact]
	public void DisconnectClearsTheWindow()
	{
		using (UI ui = new UI())
		using (Peer lobby = new Peer())
		{
			ClientMain form = lobby.LogIn(ui);
			form.AddChat("lounge", Guid.NewGuid(), 1);
			UI.Call(form, "menuFileDisconnect_Click", null, EventArgs.Empty);

			Assert.Equal("Spring Lobby - Not Connected", form.Text);
			Assert.Empty(((ListView)UI.Get(form, "ChatroomList")).Items);
			Assert.False(((MenuItem)UI.Get(form, "menuChatrooms")).Visible);
			Assert.True(((MenuItem)UI.Get(form, "menuFileConnect")).Visible);
		}
	}

	[Fact]
	public void KeepAliveFindsTheServerGone()
	{
		using (UI ui = new UI())
		using (Peer lobby = new Peer())
		{
			ClientMain form = lobby.LogIn(ui);
			lobby.Socket.Close();
			// the keep-alive runs on a pool thread; the window changes on its own
			Control.CheckForIllegalCrossThreadCalls = true;
			Exception failure = null;
			UI.Pump(() =>
			{
				// Queues the callback again on each loop until it fails or the title changes.
				System.Threading.ThreadPool.QueueUserWorkItem(state => { try { UI.Call(form, "timerCallback", new object[] { null }); } catch (Exception e) { failure = e; } });
				UI.Wait(100);
				return failure != null || form.Text.EndsWith("Not Connected");
			});
			// The setting is static, so it is reset for the tests that follow.
			Control.CheckForIllegalCrossThreadCalls = false;
			Assert.Null(failure);
			Assert.Equal("Spring Lobby - Not Connected", form.Text);
		}
	}

	[Fact]
	public void ConfigurationIsSavedAndReadBack()
	{
		using (UI ui = new UI())
		{
			// Settings go to the test folder; with no file there yet, GetConfiguration leaves the
			// port as set.
			Configuration.SettingsFile = Path.Combine(ui.Folder, "settings.txt");
			Global.ServerPort = 4897;
			Configuration.GetConfiguration();
			Assert.Equal(4897, Global.ServerPort);

			Configuration dialog = new Configuration();
			UI.SetText(dialog, "ServerPort", "4999");
			UI.SetText(dialog, "DefaultMaxMetal", "2500");
			// OK writes both fields; resetting the globals afterwards proves the values read back
			// come from the file.
			UI.Call(dialog, "buttonOK_Click", null, EventArgs.Empty);
			Global.ServerPort = 4897;
			Global.DefaultMaxMetal = 1000;

			Configuration.GetConfiguration();
			Assert.Equal(4999, Global.ServerPort);
			Assert.Equal(2500, Global.DefaultMaxMetal);
			// Restores the statics that other tests read.
			Configuration.SettingsFile = "settings.txt";
			Global.DefaultMaxMetal = 1000;
		}
	}
}
