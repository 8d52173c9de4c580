/*
 * Tests the main window's chatrooms against a test lobby server: creating a room, entering it into
 * a new tab, following users and messages there, sending, and leaving. Room is one GUID for the
 * whole class, so every packet and expected byte array names the same room.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using SpringClient;
using Xunit;

public class ChatTests
{
	static Guid Room = Guid.NewGuid();

	/// <summary>Logs in, with a room "lounge" in the list.</summary>
	static ClientMain LogIn(UI ui, Peer lobby)
	{
		ClientMain form = lobby.LogIn(ui);
		// Message 24 lists the lounge; the pump's result is not checked, because Enter's tab
		// assert covers it.
		lobby.Send(24, Room.ToByteArray(), Wire.Str("lounge", 20));
		UI.Pump(() => ((ListView)UI.Get(form, "ChatroomList")).Items.Count == 1);
		return form;
	}

	/// <summary>Enters the lounge: the request goes out, and the server answers that bob is in.</summary>
	static TabPage Enter(ClientMain form, Peer lobby)
	{
		ListView chats = (ListView)UI.Get(form, "ChatroomList");
		chats.Items[0].Selected = true;
		UI.Call(form, "ChatroomList_DoubleClick", chats, EventArgs.Empty);
		// The request is 17 bytes: 3 and the room's 16-byte GUID.
		Assert.Equal(Wire.Join(3, Room.ToByteArray()), lobby.Read(17));
		lobby.Send(11, Room.ToByteArray(), Wire.Net(1, 4), Wire.Net(7, 4), Wire.Str("bob", 20), Wire.Str("", 10));
		TabControl tabs = (TabControl)UI.Get(form, "ChatTabs");
		// The existing tab plus the lounge's tab make 2.
		Assert.True(UI.Pump(() => tabs.TabCount == 2));
		return tabs.SelectedTab;
	}

	static string Text(TabPage page) => page.Controls.OfType<RichTextBox>().Single().Text;

	[Fact]
	public void CreateSendsTheNameAndTheRoomIsListed()
	{
		using (UI ui = new UI())
		using (Peer lobby = new Peer())
		{
			ClientMain form = lobby.LogIn(ui);
			ui.Answer<ChatCreate>(c => UI.SetText(c, "textName", "lounge"));
			UI.Call(form, "menuChatroomsCreateChat_Click", null, EventArgs.Empty);
			// The request is 21 bytes, 24 and the padded name, with no GUID.
			Assert.Equal(Wire.Join(24, Wire.Str("lounge", 20)), lobby.Read(21));

			// After listing the room, the lone 29 makes the client show the failure message.
			lobby.Send(24, Room.ToByteArray(), Wire.Str("lounge", 20), 29);
			ListView chats = (ListView)UI.Get(form, "ChatroomList");
			Assert.True(UI.Pump(() => chats.Items.Count == 1 && ui.Messages.Count == 1));
			Assert.Equal(Room.ToString(), chats.Items[0].SubItems[2].Text);
			Assert.Equal("Failed to create chatroom", ui.Messages[0]);
		}
	}

	[Fact]
	public void EnteringOpensATabWithTheUsersAndTheirMessages()
	{
		using (UI ui = new UI())
		using (Peer lobby = new Peer())
		{
			ClientMain form = LogIn(ui, lobby);
			TabPage tab = Enter(form, lobby);
			Assert.Equal("lounge", tab.Text);
			Assert.Equal(new[] { "alice", "bob" }, tab.Controls.OfType<ListBox>().Single().Items.Cast<string>());

			// Carol enters, user 7 (bob) says "hi", carol leaves, and 39 sets the room's count to
			// 2, which gives the transcript and count asserted below.
			lobby.Send(13, Room.ToByteArray(), Wire.Net(8, 4), Wire.Str("carol", 20), Wire.Str("", 10),
				2, Wire.Net(2, 2), Wire.Net(7, 4), Room.ToByteArray(), "hi",
				14, Room.ToByteArray(), Wire.Net(8, 4),
				39, Room.ToByteArray(), Wire.Net(2, 2));
			ListViewItem row = ((ListView)UI.Get(form, "ChatroomList")).Items[0];
			Assert.True(UI.Pump(() => row.SubItems[1].Text == "2"));
			Assert.Contains("carol has entered the room\nbob: hi\ncarol has left the room\n", Text(tab));
		}
	}

	[Fact]
	public void TypingSendsAMessageAndClosingLeaves()
	{
		using (UI ui = new UI())
		using (Peer lobby = new Peer())
		{
			ClientMain form = LogIn(ui, lobby);
			TabPage tab = Enter(form, lobby);
			TextBox input = tab.Controls.OfType<TextBox>().Single();
			input.Text = "hello";
			UI.Call(UI.Get(form, "ChatMan"), "Input_KeyDown", input, new KeyEventArgs(Keys.Enter));
			// The message is 24 bytes: 2, the two-byte length 5, the room GUID and the text.
			Assert.Equal(Wire.Join(2, Wire.Net(5, 2), Room.ToByteArray(), "hello"), lobby.Read(24));

			UI.Call(form, "menuFileCloseChat_Click", null, EventArgs.Empty);
			Assert.Equal(Wire.Join(12, Room.ToByteArray()), lobby.Read(17));
			Assert.Equal(1, ((TabControl)UI.Get(form, "ChatTabs")).TabCount);

			Enter(form, lobby);
			// Disconnecting also closes the lounge tab.
			UI.Call(form, "menuFileDisconnect_Click", null, EventArgs.Empty);
			Assert.Equal(1, ((TabControl)UI.Get(form, "ChatTabs")).TabCount);
		}
	}
}
