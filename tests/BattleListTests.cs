/*
 * Checks the main window's battle list against a test lobby server: battles arrive as packed
 * records, later messages change or drop rows, and a double-click join is refused or attempted
 * against a test host. Battle builds the record layout the list parses, and Join is also used by
 * JoinerRoomTests to enter a room.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SpringClient;
using Xunit;

public class BattleListTests
{
	const uint Loopback = 0x0100007F;

	/// <summary>A battle as the lobby describes it: 124 bytes, then players and in-progress in a list.</summary>
	public static byte[] Battle(uint id, string name, int port, string map, bool password)
	{
		// The field widths 4+50+10+20+2+1+4+32+1 add up to the 124 bytes; the text before the bar
		// in the name is the game type, which the list shows in a column of its own.
		return Wire.Join(Wire.Net(id, 4), Wire.Str(name, 50), Wire.Str("", 10), Wire.Str("alice", 20), Wire.Net(port, 2), 4,
			Wire.Net(Loopback, 4), Wire.Str(map, 32), password ? 1 : 0);
	}

	static ListView List(ClientMain form) => (ListView)UI.Get(form, "BattleList");

	[Fact]
	public void TheListFollowsTheLobby()
	{
		using (UI ui = new UI())
		using (Peer lobby = new Peer())
		{
			ClientMain form = lobby.LogIn(ui);
			// The count of 2 is followed by two battles, each trailed by its player count and
			// in-progress flag: 1 and 0 give "1\4" and an empty mark, while 3 and 1 give "3\4" and
			// "*".
			lobby.Send(22, Wire.Net(2, 4), Battle(1, "XTA|fun game", 8452, "Comet", false), 1, 0,
				Battle(2, "BA|other", 8453, "Tundra", true), 3, 1);
			Assert.True(UI.Pump(() => List(form).Items.Count == 2));
			Assert.Equal(new[] { "fun game", "alice", "XTA", "Comet", "1\\4", "No", "", "1" },
				List(form).Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
			Assert.Equal(new[] { "3\\4", "Yes", "*" }, List(form).Items[1].SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(4).Take(3).Select(s => s.Text));

			// Adds battle 3, then changes battle 1's player count, map and in-progress mark and
			// removes battle 2, as the asserts below show.
			lobby.Send(25, Battle(3, "XTA|third", 8454, "Comet", false), 41, Wire.Net(1, 4), 2, 42, Wire.Net(1, 4), Wire.Str("Tundra", 32),
				43, Wire.Net(1, 4), 1, 27, Wire.Net(2, 4));
			Assert.True(UI.Pump(() => List(form).Items.Count == 2 && List(form).Items[1].Text == "third"));
			ListViewItem first = List(form).Items[0];
			// The row count can already match before the later updates are handled, so this waits
			// on the last of them, the in-progress mark.
			Assert.True(UI.Pump(() => first.SubItems[6].Text == "*"));
			Assert.Equal("Tundra", first.SubItems[3].Text);
			Assert.Equal("2\\4", first.SubItems[4].Text);
		}
	}

	/// <summary>Joins the battle at the port through the list, as a double-click does.</summary>
	public static void Join(ClientMain form, int port, bool inProgress = false, string gametype = "XTA")
	{
		// Id 1 is the row the refusal test removes with DestroyBattleMessage(1) between joins.
		BattleHostInfo bhi = new BattleHostInfo { id = 1, battlename = gametype + "|fun game", hostername = "alice", port = (ushort)port,
			numplayers = 4, interfaceaddress = Loopback, mapname = "Comet", currplayers = 1, inProgress = inProgress };
		form.AddBattle(bhi);
		// Items[0] is the new row only while the list was empty before, so callers remove the
		// previous battle first.
		List(form).Items[0].Selected = true;
		UI.Call(form, "BattleList_DoubleClick", List(form), EventArgs.Empty);
	}

	[Fact]
	public void JoinRefusals()
	{
		using (UI ui = new UI())
		using (Peer lobby = new Peer())
		using (Peer host = new Peer())
		{
			ClientMain form = lobby.LogIn(ui);
			Join(form, host.Port, inProgress: true);
			form.DestroyBattleMessage(1);
			Join(form, host.Port, gametype: "BA");
			form.DestroyBattleMessage(1);
			// A null answer cancels the login prompt, so this third join opens no connection and
			// adds no message, which leaves exactly two.
			ui.Answer<BattleLoginPrompt>(null);
			Join(form, host.Port);
			Assert.False(host.Listener.Pending());
			Assert.Equal(new[] { "Game is in progress, cannot join", "You dont have the gametype used in this game installed" }, ui.Messages);

			ui.Answer<BattleLoginPrompt>(p => { });
			// The host side runs on its own thread because the double-click blocks the form's
			// thread until the join ends; it reads the 65-byte login and answers with a denial.
			Thread refuse = new Thread(() => { host.Accept(); host.Take(65); host.Socket.Send(new byte[] { (byte)BATTLEPACK.PACK_DENY }); });
			refuse.Start();
			form.DestroyBattleMessage(1);
			Join(form, host.Port);
			refuse.Join();
			Assert.Contains("Failed to log into battle", ui.Messages.Last());
			Assert.Null(Global.battleRoom);
		}
	}
}
