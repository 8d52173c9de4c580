/*
 * Drives a hosted battle room and a joining client over loopback sockets. In BattleRoomTests the
 * client hosts on a free port and test Peers log in as joiners, sending raw battle packets; in
 * JoinerRoomTests a test Peer plays the host and the client joins through the battle list.
 * BattleStateTests calls BattleStateManager directly, with no network. Assertions read the room's
 * private controls and members through UI.Get, and UI.Pump waits because packets are handled on
 * the form's message loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ClientControls;
using SpringClient;
using Xunit;

public class BattleRoomTests
{
	/// <summary>
	/// Binding to port 0 lets the system pick a free port, which is then released so HostBattle can
	/// bind it.
	/// </summary>
	static int FreePort()
	{
		TcpListener l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		int port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		return port;
	}

	/// <summary>alice logs in and hosts battle 7 for four players, password "secret".</summary>
	static BattleRoom Host(UI ui, Peer lobby, out int port, byte maxPlayers = 4)
	{
		ClientMain form = lobby.LogIn(ui);
		// Set before HostBattle: the refusal test depends on the "secret" password, and the mod
		// name is what the script's mod= line carries.
		Global.SelectedMod = "XTA";
		Global.BattleRoomPassword = "secret";
		port = FreePort();
		form.HostBattle(7, (ushort)port, "Comet", 1, maxPlayers);
		return Global.battleRoom;
	}

	/// <summary>A test-side joiner logs into the room; the host's answer is returned.</summary>
	static byte[] Join(Peer joiner, string name, string password)
	{
		// This is the 65-byte login: BitConverter's four-byte 2, the 30-byte password, 10 empty
		// bytes, the 20-byte name and a zero byte.
		joiner.Send(BitConverter.GetBytes(2), Wire.Str(password, 30), Wire.Str("", 10), Wire.Str(name, 20), 0);
		// An acceptance is '!' and two more bytes; any other first byte collapses to { 0 }, and
		// nothing after it is read.
		return joiner.Read(1)[0] == '!' ? Wire.Join('!', joiner.Read(2)) : new byte[] { 0 };
	}

	static void SendSyncList(Peer joiner, string units)
	{
		// Battle packets use BitConverter's byte order rather than the lobby's network order: a
		// type byte, a ushort length, then the ASCII names.
		joiner.Send((byte)BATTLEPACK.PACK_SYNCLIST, BitConverter.GetBytes((ushort)units.Length), units);
	}

	static string Text(byte[] b) => new string(b.Select(c => (char)c).ToArray());

	static BattleStateManager.BattleMemberInfo Member(BattleRoom room, int id) => (BattleStateManager.BattleMemberInfo)room.m_BattleStateManager.Members[id];
	static string[] Disabled(BattleRoom room) => ((ListBox)UI.Get(room, "listDisabledUnits")).Items.Cast<string>().ToArray();

	[Fact]
	public void TheHostTakesAJoinerAndAppliesWhatItSends()
	{
		using (UI ui = new UI())
		using (Peer lobby = new Peer())
		{
			BattleRoom room = Host(ui, lobby, out int port);
			using (Peer early = new Peer(port))
			using (Peer bob = new Peer(port))
			{
				// bob connected after early, but logs in first: the answer comes to bob
				Assert.Equal(new byte[] { (byte)'!', 1, 0 }, Join(bob, "bob", "secret"));
				// Bob's login makes the host send the lobby the two bytes 41 and 2, and reading
				// them here keeps later lobby reads aligned.
				Assert.Equal(new byte[] { 41, 2 }, lobby.Read(2));
				Assert.Equal(BattleStateManager.TeamColor.RED, Member(room, 1).m_TeamID);

				SendSyncList(bob, "ARMCOM,CORMEX");
				// The host's units ARMCOM and CORSOLAR, set against bob's ARMCOM and CORMEX, leave
				// CORSOLAR, the unit bob lacks, as the only disabled one.
				Assert.True(UI.Pump(() => Member(room, 0).m_Synced));
				Assert.Equal(new[] { "CORSOLAR" }, Disabled(room));

				// Several packets go in one send; the asserts below check their effects: bob's
				// team turns YELLOW, team 3 moves to ally team 0, bob is ticked ready and his chat
				// line shows.
				bob.Send(3, 3, 4, 0, 7, 1, 1, BitConverter.GetBytes((ushort)2), BitConverter.GetBytes(0), "hi");
				Assert.True(UI.Pump(() => ((RichTextBox)UI.Get(room, "m_PrevMessages")).Text.Contains("bob: hi")));
				Assert.Equal(BattleStateManager.TeamColor.YELLOW, Member(room, 1).m_TeamID);
				Assert.Equal(0, room.m_BattleStateManager.Teams[3].m_AllyTeamID);
				Assert.True(Member(room, 1).m_checkReady.Checked);
				// The host echoes the chat to bob with 1 in the four-byte field where he sent 0;
				// Text turns both byte arrays into strings so Contains can search the stream.
				Assert.Contains(Text(Wire.Join(1, BitConverter.GetBytes((ushort)2), BitConverter.GetBytes(1), "hi")), Text(bob.ReadAll()));
			}
		}
	}

	[Fact]
	public void TheHostRefusesAWrongPasswordAFullRoomAndAGameInProgress()
	{
		using (UI ui = new UI())
		using (Peer lobby = new Peer())
		{
			// With a limit of two, the room is full once alice and bob are in, so carol is refused
			// despite the right password.
			BattleRoom room = Host(ui, lobby, out int port, 2);
			using (Peer wrong = new Peer(port))
			using (Peer bob = new Peer(port))
			using (Peer carol = new Peer(port))
			using (Peer dave = new Peer(port))
			{
				Assert.Equal(new byte[] { 0 }, Join(wrong, "wrong", "guess"));
				Assert.Equal((byte)'!', Join(bob, "bob", "secret")[0]);
				Assert.Equal(new byte[] { 0 }, Join(carol, "carol", "secret"));
				((BattleServer)UI.Get(room, "m_Server")).UpdateBattleProgress(true);
				Assert.Equal(new byte[] { 0 }, Join(dave, "dave", "secret"));
			}
		}
	}

	[Fact]
	public void StartNeedsEveryoneReadyThenRunsTheGameOnTheRoomsScript()
	{
		using (UI ui = new UI())
		using (Peer lobby = new Peer())
		{
			// The engine is a shell script that sleeps a second and is made executable with chmod,
			// so starting the game runs it on a Unix-like system.
			string engine = Path.Combine(ui.Folder, "spring.exe");
			File.WriteAllText(engine, "#!/bin/sh\nsleep 1\n");
			Process.Start("chmod", "+x " + engine).WaitForExit();
			BattleRoom room = Host(ui, lobby, out int port);
			Button start = (Button)UI.Get(room, "buttonStart");
			using (Peer bob = new Peer(port))
			{
				Join(bob, "bob", "secret");
				SendSyncList(bob, "ARMCOM,CORSOLAR");
				// Discards the lobby's two-byte notice for bob's join, so the reads after the
				// start line up.
				lobby.Read(2);
				Member(room, 0).m_checkReady.Checked = true;
				// Only the host is ready here, so start stays off.
				Assert.False(start.Enabled);
				// Together these bytes make bob ready and set team 1's side, and the pump waits
				// for both the start button and CORE.
				bob.Send(7, 1, 12, 1);
				Assert.True(UI.Pump(() => start.Enabled && room.m_BattleStateManager.Teams[1].m_Side == BattleStateManager.SIDE.CORE));

				UI.Call(room, "buttonStart_Click", null, EventArgs.Empty);
				Assert.Contains((byte)BATTLEPACK.PACK_START, bob.ReadAll());
				Assert.Equal(new byte[] { 43, 1 }, lobby.Read(2));
				Assert.Equal(new byte[] { 43, 0 }, lobby.Read(2));
				string script = File.ReadAllText(Path.Combine(ui.Folder, "script.txt"));
				// The map, mod, host address, port and metal come from the room; myplayer=0 is the
				// host, alice.
				Assert.Contains("map=Comet.smf\nmod=XTA\nhostip=127.0.0.1\nhostport=" + port + "\nmyplayer=0\nmetal=1000\n", script);
				// Each player line pairs a member with its team, ally team and side, and bob's
				// CORE comes from his side change above.
				Assert.Contains("player=0 alice team=0 allyteam=0 side=ARM\nplayer=1 bob team=1 allyteam=1 side=CORE\n", script);
				Assert.False(start.Enabled);
			}
		}
	}

	[Fact]
	public void BootLeaveAndCloseReachTheLobby()
	{
		using (UI ui = new UI())
		using (Peer lobby = new Peer())
		{
			BattleRoom room = Host(ui, lobby, out int port);
			using (Peer bob = new Peer(port))
			{
				Join(bob, "bob", "secret");
				lobby.Read(2);
				((BattleServer)UI.Get(room, "m_Server")).BootUser(Member(room, 1));
				Assert.Equal((byte)BATTLEPACK.PACK_BOOTED, bob.ReadAll().Last());
				// Bob answers with the one-byte packet 5, and the lobby then sees 41 with 1 twice.
				bob.Send(5);
				Assert.Equal(new byte[] { 41, 1, 41, 1 }, lobby.Read(4));
				Assert.Single(room.m_BattleStateManager.OrderedMembers);
				// A socket that polls readable yet receives zero bytes shows that the host ended
				// bob's connection.
				Assert.True(UI.Pump(() => bob.Socket.Poll(0, SelectMode.SelectRead) && bob.Socket.Receive(new byte[64]) == 0), "the host closes a leaver's connection");
				using (Peer carol = new Peer(port))
				{
					// bob left before his sync list: the host waits for carol's alone
					Join(carol, "carol", "secret");
					lobby.Read(2);
					SendSyncList(carol, "ARMCOM,CORSOLAR");
					Assert.True(UI.Pump(() => Member(room, 0).m_Synced));
				}
				room.Close();
				// Closing the room sends 17, then 27 with battle id 7 in network order, the same
				// message the list test uses to drop a battle.
				Assert.Equal(Wire.Join(17, 27, Wire.Net(7, 4)), lobby.Read(6));
			}
		}
	}
}

public class JoinerRoomTests
{
	/// <summary>
	/// Builds a 38-byte member record: a four-byte id, 10 empty bytes, the 20-byte name, then team,
	/// zero, the ready flag and zero.
	/// </summary>
	static byte[] Member(int id, string name, int team, int ready) => Wire.Join(BitConverter.GetBytes(id), Wire.Str("", 10), Wire.Str(name, 20), team, 0, ready, 0);

	[Fact]
	public void AJoinerSyncsFollowsTheHostAndSendsItsChanges()
	{
		// The units ARMCOM and CORMEX form the joiner's sync list, which the host reads below.
		using (UI ui = new UI("ARMCOM\nCORMEX"))
		using (Peer lobby = new Peer())
		using (Peer host = new Peer())
		{
			ClientMain form = lobby.LogIn(ui);
			// Set after LogIn, which names the user alice, so the room marks member 1, bob, as the
			// current user.
			UserInfo.Name = "bob";
			ui.Answer<BattleLoginPrompt>(p => { });
			Thread accept = new Thread(() =>
			{
				host.Accept();
				host.Take(65);
				// ally team 0 holds team 1, then team 0; ally team 1 holds team 2; carol comes after bob
				byte[] teams = Wire.Join(0, 1, 0, 0, 0, 0, 1, 0, 0, Enumerable.Repeat(new byte[] { 255, 0, 0 }, 4).SelectMany(b => b).ToArray());
				// The reply is the acceptance '!', 1, 0, then PACK_LIST with the team table and
				// three members, then PACK_MAP with the 32-byte map name.
				host.Socket.Send(Wire.Join('!', 1, 0, (byte)BATTLEPACK.PACK_LIST, 0, 7, new byte[7], 7, teams, 3, Member(0, "alice", 0, 1), Member(1, "bob", 1, 0),
					Member(2, "carol", 2, 0), (byte)BATTLEPACK.PACK_MAP, Wire.Str("Comet", 32)));
			});
			accept.Start();
			// The double-click blocks until the join finishes, which is why the host side runs on
			// its own thread.
			BattleListTests.Join(form, host.Port);
			accept.Join();
			BattleRoom room = Global.battleRoom;
			Assert.NotNull(room);

			// The joiner sends its sync list first: a type byte and a ushort length, then that
			// many ASCII bytes.
			byte[] sync = host.Read(3);
			Assert.Equal((byte)BATTLEPACK.PACK_SYNCLIST, sync[0]);
			Assert.Equal("ARMCOM,CORMEX", Encoding.ASCII.GetString(host.Read(BitConverter.ToUInt16(sync, 1))));
			// The host replies with its own six-byte sync list, the resources 2500 and 800 (metal
			// reads 2500), team 0's side and a chat line from member 0.
			host.Send((byte)BATTLEPACK.PACK_SYNCLIST, BitConverter.GetBytes((ushort)6), "CORMEX",
				(byte)BATTLEPACK.PACK_CHANGERESOURCES, BitConverter.GetBytes(2500), BitConverter.GetBytes(800),
				(byte)BATTLEPACK.PACK_CHANGESIDE, 0, 1, (byte)BATTLEPACK.PACK_MESSAGE, BitConverter.GetBytes((ushort)2), BitConverter.GetBytes(0), "hi");
			Assert.Equal(new byte[] { (byte)BATTLEPACK.PACK_SYNCED }, host.Read(1));
			Assert.True(UI.Pump(() => ((RichTextBox)UI.Get(room, "m_PrevMessages")).Text.Contains("alice: hi")));
			// The disabled list equals the host's payload, CORMEX.
			Assert.Equal(new[] { "CORMEX" }, ((ListBox)UI.Get(room, "listDisabledUnits")).Items.Cast<string>());
			Assert.Equal("Comet", room.SMapName);
			Assert.Equal(2500, room.m_BattleStateManager.metal);
			BattleStateManager.TeamInfo[] teamInfo = room.m_BattleStateManager.Teams;
			// Ally team 0 keeps the order of the packet, with team 1 before team 0.
			Assert.Equal(new[] { teamInfo[1], teamInfo[0] }, room.m_BattleStateManager.AllyTeams[0].m_Members.Cast<BattleStateManager.TeamInfo>());
			Assert.Equal(BattleStateManager.SIDE.CORE, room.m_BattleStateManager.Teams[0].m_Side);
			BattleStateManager.BattleMemberInfo bob = (BattleStateManager.BattleMemberInfo)room.m_BattleStateManager.Members[1];
			Assert.True(bob.m_currUser);
			Assert.True(bob.m_Synced);
			Assert.False(((BattleStateManager.BattleMemberInfo)room.m_BattleStateManager.Members[2]).m_Synced);
			Assert.Equal(1, room.GetID());

			// Each change is sent as soon as the control changes: index 4 gives PACK_CHANGETEAM 4,
			// and the tick gives PACK_READY 1.
			bob.m_CBTeam.SelectedIndex = 4;
			bob.m_checkReady.Checked = true;
			Assert.Equal(new byte[] { (byte)BATTLEPACK.PACK_CHANGETEAM, 4, (byte)BATTLEPACK.PACK_READY, 1 }, host.Read(4));
			host.Send((byte)BATTLEPACK.PACK_BOOTED);
			Assert.True(UI.Pump(() => Global.battleRoom == null && ui.Messages.Contains("Booted from battle room")));
			// After the boot the joiner also sends PACK_LEAVE to the host.
			Assert.Contains((byte)BATTLEPACK.PACK_LEAVE, host.ReadAll());
		}
	}

	[Fact]
	public void AJoinerWhoseHostIsGoneStopsItsKeepAliveBeforeItSaysSo()
	{
		using (UI ui = new UI())
		using (Peer lobby = new Peer())
		using (Peer host = new Peer())
		{
			ClientMain form = lobby.LogIn(ui);
			ui.Answer<BattleLoginPrompt>(p => { });
			// Accepts the joiner with only '!', 1, 0 and no member list.
			Thread accept = new Thread(() => { host.Accept(); host.Take(65); host.Socket.Send(Wire.Join('!', 1, 0)); });
			accept.Start();
			BattleListTests.Join(form, host.Port);
			accept.Join();
			// The client's keep-alive timer, reached two reflection steps into the room.
			System.Windows.Forms.Timer keepAlive = (System.Windows.Forms.Timer)UI.Get(UI.Get(Global.battleRoom, "m_Client"), "m_Timer");
			bool stopped = true;
			// Runs for every message box the UI closes, and stays true only if the timer was
			// already off each time.
			ui.Seen = () => stopped &= !keepAlive.Enabled;
			// Closing a socket with unread data can reset the connection rather than end it, so
			// the bytes are drained first.
			host.ReadAll();
			host.Socket.Close();
			// Allows up to 15 seconds for the keep-alive to notice that the host is gone.
			Assert.True(UI.Pump(() => Global.battleRoom == null, 15000));
			Assert.NotEmpty(ui.Messages);
			Assert.True(stopped);
		}
	}
}

public class BattleStateTests
{
	[Fact]
	public void TeamsAllyTeamsAndAlliancesKeepInStep()
	{
		using (UI ui = new UI())
		{
			Button start = new Button();
			// The manager is built on a fresh list view, with the start button whose Enabled state
			// the test watches.
			BattleStateManager bsm = new BattleStateManager(new ListViewEx(), start, new MenuItem());
			bsm.Clear(true);
			// Alice and carol share BLUE while bob is alone on RED; the assert shows RED as team 1
			// in ally team 1.
			bsm.AddMember(false, 0, true, BattleStateManager.TeamColor.BLUE, -1, "alice", "", 1);
			bsm.AddMember(false, 1, false, BattleStateManager.TeamColor.RED, -1, "bob", "", 0);
			bsm.AddMember(true, 2, false, BattleStateManager.TeamColor.BLUE, -1, "carol", "", 0);
			Assert.Equal(1, bsm.Teams[1].m_AllyTeamID);
			Assert.False(start.Enabled);

			// Start enables only once member 1 is ready, and turns off again when he is not.
			bsm.SetReady(1);
			Assert.True(start.Enabled);
			bsm.SetNotReady(1);
			Assert.False(start.Enabled);

			// A repeated alliance is stored once and an alliance of an ally team with itself is
			// not stored at all, so ally team 0 lists only 1 and ally team 1 lists nothing.
			bsm.AddAlliance(0, 1);
			bsm.AddAlliance(0, 1);
			bsm.AddAlliance(1, 1);
			Assert.Equal(new object[] { (byte)1 }, bsm.AllyTeams[0].m_AlliedTo.ToArray());
			Assert.Empty(bsm.AllyTeams[1].m_AlliedTo);
			Assert.Equal(AllyState.AllyStates.ALLIEDTO, ((BattleStateManager.BattleMemberInfo)bsm.Members[1]).m_allyState.State);

			// Moving bob into team 0 gives him internal id 1, second there; the emptied team 1
			// loses its ally team and its alliance, and bob's ally state is cleared.
			bsm.MemberChangeTeam(1, 0, 255);
			Assert.Equal(1, ((BattleStateManager.BattleMemberInfo)bsm.Members[1]).m_InternalID);
			Assert.Equal((byte)BattleStateManager.TeamColor.NONE, bsm.Teams[1].m_AllyTeamID);
			Assert.Empty(bsm.AllyTeams[0].m_AlliedTo);
			Assert.Null(((BattleStateManager.BattleMemberInfo)bsm.Members[1]).m_allyState);

			// Bob joins team 2, and moving that team into ally team 0 puts it after team 0, with
			// internal id 1.
			bsm.MemberChangeTeam(1, 2, 255);
			bsm.TeamChangeAllyTeam(2, 0);
			Assert.Equal(new[] { bsm.Teams[0], bsm.Teams[2] }, bsm.AllyTeams[0].m_Members.Cast<BattleStateManager.TeamInfo>());
			Assert.Equal(1, bsm.Teams[2].m_InternalID);
			// Removing bob takes team 2 out of ally team 0, leaving one team, and start is enabled
			// again.
			bsm.RemoveMember(1);
			Assert.Single(bsm.AllyTeams[0].m_Members);
			Assert.True(start.Enabled);
		}
	}

	[Fact]
	public void PlaceholdersAndANewLeaderKeepTheListsInStep()
	{
		using (UI ui = new UI())
		{
			// Null is passed for the start button here.
			BattleStateManager bsm = new BattleStateManager(new ListViewEx(), null, new MenuItem());
			bsm.AddMember(false, 1, false, BattleStateManager.TeamColor.RED, 2, "bob", "", 0);
			bsm.AddMember(false, 2, false, BattleStateManager.TeamColor.RED, 0, "carol", "", 0);
			// Carol, added second, is first in team 1.
			Assert.Same(bsm.Members[2], bsm.Teams[1].m_Members[0]);
			// Team 1 moves from ally team 1 to ally team 2, leaving ally team 1 empty.
			bsm.TeamChangeAllyTeam(1, 2);
			Assert.Equal(new[] { bsm.Teams[1] }, bsm.AllyTeams[2].m_Members.Cast<BattleStateManager.TeamInfo>());
			Assert.Empty(bsm.AllyTeams[1].m_Members);

			bsm.AddMember(false, 3, false, BattleStateManager.TeamColor.GREEN, -1, "dave", "", 0);
			bsm.AddMember(false, 4, false, BattleStateManager.TeamColor.GREEN, -1, "erin", "", 0);
			// With erin as leader, removing dave leaves erin alone in team 2 with internal id 0.
			bsm.SetTeamLeader(4);
			bsm.RemoveMember(3);
			Assert.Equal(new[] { bsm.Members[4] }, bsm.Teams[2].m_Members.Cast<object>());
			Assert.Equal(0, ((BattleStateManager.BattleMemberInfo)bsm.Members[4]).m_InternalID);
		}
	}
}
