/*
 * A room opens in two steps: RequestEnterChatroom only sends a join request, and the tab is built
 * later when EnterChatroom is called with the room's id and name. All methods share m_Rooms, which
 * is keyed by room Guid and holds each open room's controls and user table. User and message calls
 * for a room that is not in it are ignored. LeaveChatroom sends a leave request and drops the tab,
 * while CloseAllChatrooms drops every tab without sending anything. Lines the user types are sent
 * from the Enter-key handler shared by all input boxes.
 */
using System;
using System.Collections;
using System.Text;
using System.Windows.Forms;

namespace SpringClient
{
	/// <summary>
	/// Keeps a tab for each chat room the user is in: its messages, an input line and its users.
	/// Sends the lobby server the requests to enter and leave rooms and the messages typed.
	/// </summary>
	public class ChatroomManager
	{
		/// <summary>
		/// The tab of one room. Users maps a user id to its name.
		/// </summary>
		private class Chatroom
		{
			public Guid m_ID;
			public TabPage m_Page;
			public RichTextBox m_Messages;
			public TextBox m_Input;
			public ListBox m_UserList;
			public Hashtable m_Users = new Hashtable();
		}

		private TabControl m_Tabs;
		private Hashtable m_Rooms = new Hashtable();

		public ChatroomManager(TabControl tabs, ListView chatroomList)
		{
			m_Tabs = tabs;
		}

		public void RequestEnterChatroom(ListViewItem item)
		{
			try
			{
				// The room id is parsed from the item's third column. A malformed string throws
				// FormatException, which the catch shows in a message box.
				Guid id = new Guid(item.SubItems[2].Text);
				// If the room is already open, this only switches to its tab and sends no request.
				if(m_Rooms.ContainsKey(id))
				{
					m_Tabs.SelectedTab = ((Chatroom)m_Rooms[id]).m_Page;
					return;
				}
				Global.connMan.Send((byte)PACKETS.PACK_REQJOINCHAT);
				Global.connMan.Send(id);
			}
			catch(Exception e)
			{
				MessageBox.Show(e.ToString());
			}
		}

		public void EnterChatroom(Guid id, string name)
		{
			// A second EnterChatroom for the same id is ignored, so the room gets only one tab.
			if(m_Rooms.ContainsKey(id))
				return;

			Chatroom room = new Chatroom();
			room.m_ID = id;
			// Trailing zero characters are trimmed off the name before it becomes the tab title.
			room.m_Page = new TabPage(name.TrimEnd('\0'));
			room.m_Messages = new RichTextBox();
			room.m_Messages.ReadOnly = true;
			room.m_Messages.Dock = DockStyle.Fill;
			room.m_Input = new TextBox();
			room.m_Input.Dock = DockStyle.Bottom;
			room.m_Input.MaxLength = CONSTANTS.MAXMESSAGELEN;
			room.m_Input.KeyDown += new KeyEventHandler(Input_KeyDown);
			// The Tag links the input box back to its room, so the shared Input_KeyDown knows
			// which room id to send.
			room.m_Input.Tag = room;
			room.m_UserList = new ListBox();
			room.m_UserList.Dock = DockStyle.Right;
			room.m_UserList.Width = 120;
			room.m_Page.Controls.Add(room.m_Messages);
			room.m_Page.Controls.Add(room.m_UserList);
			room.m_Page.Controls.Add(room.m_Input);

			m_Rooms.Add(id, room);
			m_Tabs.TabPages.Add(room.m_Page);
			m_Tabs.SelectedTab = room.m_Page;
		}

		public void AddUserToChatroom(Guid chatid, int userid, string name, string clan, bool notify)
		{
			// The Hashtable indexer gives null for a missing key, so an unknown room returns here
			// instead of throwing.
			Chatroom room = (Chatroom)m_Rooms[chatid];
			// A user id that is already present is skipped, so the same user is never listed
			// twice.
			if(room == null || room.m_Users.ContainsKey(userid))
				return;

			room.m_Users.Add(userid, name);
			room.m_UserList.Items.Add(name);
			if(notify)
				room.m_Messages.AppendText(name + " has entered the room\n");
		}

		public void RemoveUserFromChatroom(Guid chatid, int userid)
		{
			Chatroom room = (Chatroom)m_Rooms[chatid];
			if(room == null || !room.m_Users.ContainsKey(userid))
				return;

			string name = (string)room.m_Users[userid];
			room.m_Users.Remove(userid);
			// The list box holds names, not ids, so this removes the first entry equal to that
			// name.
			room.m_UserList.Items.Remove(name);
			room.m_Messages.AppendText(name + " has left the room\n");
		}

		public void ChatMessagePost(int userid, Guid chatid, string text)
		{
			Chatroom room = (Chatroom)m_Rooms[chatid];
			if(room == null)
				return;

			// A sender not in the room's table is shown by number. For example, user 42 posting
			// "hi" appears as "42: hi".
			string name = room.m_Users.ContainsKey(userid) ? (string)room.m_Users[userid] : userid.ToString();
			room.m_Messages.AppendText(name + ": " + text + "\n");
		}

		public void LeaveChatroom(Guid id)
		{
			try
			{
				Global.connMan.Send((byte)PACKETS.PACK_LEAVECHAT);
				Global.connMan.Send(id);
			}
			catch(Exception e)
			{
				MessageBox.Show(e.ToString());
			}
			// The tab is removed even when the send above threw. The leave request is sent even
			// when the room is not open.
			Chatroom room = (Chatroom)m_Rooms[id];
			if(room != null)
			{
				m_Tabs.TabPages.Remove(room.m_Page);
				m_Rooms.Remove(id);
			}
		}

		public void CloseAllChatrooms()
		{
			// No leave requests are sent here; only the local tabs go.
			foreach(Chatroom room in m_Rooms.Values)
				m_Tabs.TabPages.Remove(room.m_Page);
			m_Rooms.Clear();
		}

		private void Input_KeyDown(object sender, KeyEventArgs e)
		{
			TextBox input = (TextBox)sender;
			if(e.KeyCode != Keys.Enter || input.Text.Length == 0)
				return;

			e.Handled = true;
			try
			{
				Chatroom room = (Chatroom)input.Tag;
				// ASCII encoding turns each non-ASCII character into '?', so the byte count equals
				// the character count.
				byte[] text = Encoding.ASCII.GetBytes(input.Text);
				// Holds the connection manager's lock across the four sends, so that they stay
				// together with respect to any other code that locks the same object.
				lock(Global.connMan)
				{
					Global.connMan.Send((byte)PACKETS.PACK_CHATMESSAGE);
					// The message goes as a type byte, then a 16-bit text length, the room Guid,
					// and the text bytes.
					Global.connMan.Send((ushort)text.Length);
					Global.connMan.Send(room.m_ID);
					Global.connMan.Send(text);
				}
				// The input is cleared only after every send has succeeded, so a failed send
				// leaves the text in place to retry.
				input.Text = "";
			}
			catch(Exception x)
			{
				MessageBox.Show(x.ToString());
			}
		}
	}
}
