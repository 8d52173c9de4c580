/*
 * Runs the client side of a battle room over a ConnectionManager, turning server packets into
 * updates on Global.battleRoom and user actions into outgoing packets. Start sends the local unit
 * sync list, starts a 4-second keepalive timer and requests a one-byte packet type from
 * socketHandler.Read. ConnListener switches on that byte and requests the body length that type
 * needs, naming the handler that will decode it. A handler that finishes normally requests the
 * next type byte, so reads form a chain with one request outstanding at a time. The Send* helpers,
 * Stop and the timer tick lock the ConnectionManager, so a packet written in several Send calls is
 * not split by another of these writers.
 */
using System;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Text;
using System.Threading;
using ClientControls;
using System.Runtime.InteropServices;

namespace SpringClient
{
	/// <summary>
	/// The battle client class containing code for interacting with a battle server
	/// </summary>
	public class BattleClient
	{
		const int MAXCONNECTIONS = 32;

        /// <summary>
        /// SendMessage from User32 is what PostMessage calls to scroll the chat box. It is chosen
        /// over the instance SendMessage(int, string) below by its four-argument signature.
        /// </summary>
        [DllImport("User32.dll")]
        static extern int SendMessage(IntPtr hWnd, int wMsg, int wParam, int lParam);
        [DllImport("User32.dll")]
        static extern int GetScrollPos(IntPtr hWnd, int nBar);
        [DllImport("User32.dll")]
        static extern bool GetScrollRange(IntPtr hWnd, int nBar, ref int lpMinPos, ref int lpMaxPos);

		#region Constructors

        /// <summary>
        /// The WinForms timer raises Tick on the UI thread every 4000 ms. It stays stopped until
        /// Start succeeds. m_Stopped starts false, so a disconnect seen by the tick counts as a
        /// lost connection until Stop sets it.
        /// </summary>
        public BattleClient(ListViewEx lv, RichTextBox prevMessages)
        {
            m_Timer = new System.Windows.Forms.Timer();
            m_Timer.Interval = 4000;
            m_Timer.Tick += new EventHandler(m_Timer_Tick);
            m_Timer.Stop();
            m_lv = lv;
            m_PrevMessages = prevMessages;
            m_Stopped = false;
        }

		#endregion

		#region Connectivity

		/// <summary>
		/// Returns false without sending anything when cm is not connected. It also returns false
		/// after showing any exception thrown during setup. Otherwise it returns true once the read
		/// chain has been started.
		/// </summary>
		public bool Start(ConnectionManager cm)
		{
			try
			{

				if (!cm.Connected)
					return false;
				m_ConnectionManager = cm;

			    // Blocks the caller, polling once a second until UnitSync has processed units. z
			    // is post-incremented, so the first six polls pass quietly and a message box
			    // appears from the seventh poll on.
			    byte z = 0;
				while(!UnitSync.UnitsProcessed())
				{
						if (z++ > 5)
							MessageBox.Show("Waiting on UnitSync initializer");
						System.Threading.Thread.Sleep(TimeSpan.FromSeconds(1));
				}
                // Packet layout: type byte, ushort character count in machine byte order, then one
                // ASCII byte per character. For "abc" on a little-endian machine that gives six
                // bytes: PACK_SYNCLIST, 3, 0, 'a', 'b', 'c'.
                string diffString = UnitSync.GetCurrentList();
                byte[] diffIn = new byte[diffString.Length + 3];
				diffIn[0] = (byte)BATTLEPACK.PACK_SYNCLIST;
                BitConverter.GetBytes((ushort)diffString.Length).CopyTo(diffIn, 1);
                Encoding.ASCII.GetBytes(diffString, 0, diffString.Length, diffIn, 3);
                cm.Send(diffIn);

				// Counts one more sync list expected back from the server.
				// HandlePackSyncListHelper decrements it and reports PACK_SYNCED once it drops to
				// zero or below.
				m_UnsyncedQueue++;

				m_Timer.Start();

                // Starts the read chain by asking for the one-byte packet type. Every later read
                // either continues from ConnListener or from one of the handlers.
                m_ConnectionManager.socketHandler.Read(1, ConnListener, Global.PrimaryForm);
				
			}
			catch (Exception e)
			{
				MessageBox.Show(e.ToString());
				return false;
			}
			return true;
		}

		public bool isConnected()
		{
			if (m_ConnectionManager == null || !m_ConnectionManager.Connected)
				return false;
			return true;
		}
		
		/// <summary>
		/// m_Stopped is set before disconnecting so that a later timer tick does not report the
		/// disconnect as lost. The leave packet and the disconnect run under the same lock, so no
		/// keepalive can be written between them. UnitSync.Free runs even when there was no
		/// connection.
		/// </summary>
		public void Stop()
		{
			if (!(m_ConnectionManager == null) && m_ConnectionManager.Connected)
			{
                m_Stopped = true;
                lock (m_ConnectionManager)
                {
                    m_ConnectionManager.Send((byte)BATTLEPACK.PACK_LEAVE);
                    m_ConnectionManager.Disconnect();
                }
			}
            if (m_Timer != null)
                m_Timer.Stop();

            UnitSync.Free();
		}
		
		/// <summary>
		/// buffer holds only the one type byte. Each case asks for the fixed body size of its
		/// packet, or for a length prefix that is read in two steps. PACK_LIST and PACK_START carry
		/// no body read here. PACK_KEEPALIVE has no body, so it simply asks for the next type byte.
		/// </summary>
		private void ConnListener(byte[] buffer)
		{
            try
            {
                switch ((BATTLEPACK)buffer[0])
                {
                    case BATTLEPACK.PACK_MESSAGE:
                        // Only the two-byte text length is read here. HandlePackBattleMessage then
                        // asks for the text plus the 4-byte sender id.
                        m_ConnectionManager.socketHandler.Read(2, HandlePackBattleMessage, Global.PrimaryForm);
                        break;
                    case BATTLEPACK.PACK_LIST:
                        HandlePackBattleList();
                        break;
                    case BATTLEPACK.PACK_CHANGETEAM:
                        // The 5 bytes are a 4-byte connection id followed by one colour byte, as
                        // decoded by HandlePackChangeTeam.
                        m_ConnectionManager.socketHandler.Read(5, HandlePackChangeTeam, Global.PrimaryForm);
                        break;
                    case BATTLEPACK.PACK_CHANGEALLYTEAM:
                        m_ConnectionManager.socketHandler.Read(2, HandlePackChangeAllyTeam, Global.PrimaryForm);
                        break;
                    case BATTLEPACK.PACK_CHANGERESOURCES:
                        // The 8 bytes are two Int32 values, metal then energy.
                        m_ConnectionManager.socketHandler.Read(8, HandlePackResources, Global.PrimaryForm);
                        break;
                    case BATTLEPACK.PACK_CHANGEMAXUNITS:
                        m_ConnectionManager.socketHandler.Read(4, HandlePackMaxUnits, Global.PrimaryForm);
                        break;
                    case BATTLEPACK.PACK_CHANGESTARTPOSTYPE:
                        m_ConnectionManager.socketHandler.Read(4, HandlePackStartPosType, Global.PrimaryForm);
                        break;
                    case BATTLEPACK.PACK_CHANGEGAMEGOALTYPE:
                        m_ConnectionManager.socketHandler.Read(4, HandlePackGameGoalType, Global.PrimaryForm);
                        break;
                    case BATTLEPACK.PACK_LEAVE:
                        m_ConnectionManager.socketHandler.Read(4, HandlePackLeave, Global.PrimaryForm);
                        break;
                    case BATTLEPACK.PACK_NEWUSER:
                        // The body is the 4-byte connection id, the clan and name fields, then 3
                        // bytes for colour, ally team and spectator flag, which adds up to 7 +
                        // MAXNAME + MAXCLAN.
                        m_ConnectionManager.socketHandler.Read(7 + CONSTANTS.MAXNAME + CONSTANTS.MAXCLAN, HandlePackNewUser, Global.PrimaryForm);
                        break;
                    case BATTLEPACK.PACK_READY:
                        m_ConnectionManager.socketHandler.Read(5, HandlePackReady, Global.PrimaryForm);
                        break;
                    case BATTLEPACK.PACK_MAP:
                        m_ConnectionManager.socketHandler.Read(CONSTANTS.MAXMAPNAME, HandlePackMap, Global.PrimaryForm);
                        break;
                    case BATTLEPACK.PACK_KEEPALIVE:
                        m_ConnectionManager.socketHandler.Read(1, ConnListener, Global.PrimaryForm);
                        break;
                    case BATTLEPACK.PACK_START:
                        HandlePackStart();
                        break;
                    case BATTLEPACK.PACK_CHANGESIDE:
                        m_ConnectionManager.socketHandler.Read(2, HandlePackChangeSide, Global.PrimaryForm);
                        break;
                    case BATTLEPACK.PACK_ALLIANCE:
                        m_ConnectionManager.socketHandler.Read(2, HandlePackAddAlliance, Global.PrimaryForm);
                        break;
                    case BATTLEPACK.PACK_REMOVEALLIANCE:
                        m_ConnectionManager.socketHandler.Read(2, HandlePackRemoveAlliance, Global.PrimaryForm);
                        break;
                    // Being booted ends the read chain, because nothing is re-armed here. m_Timer
                    // is nulled after stopping, and the null check in Stop skips it later.
                    case BATTLEPACK.PACK_BOOTED:
                        {
                            Stop();
                            m_Timer.Stop();
                            this.m_Timer = null;
                            Global.battleRoom.Close();
                            MessageBox.Show("Booted from battle room");
                        }
                        break;
                    case BATTLEPACK.PACK_SYNCLIST:
                        m_ConnectionManager.socketHandler.Read(2, HandlePackSyncList, Global.PrimaryForm);
                        break;
                    case BATTLEPACK.PACK_SYNCED:
                        m_ConnectionManager.socketHandler.Read(4, HandlePackSynced, Global.PrimaryForm);
                        break;
                    // An unknown type throws. The general catch below shows the message and closes
                    // the battle room.
                    default:
                        throw (new Exception(String.Format("Bad message {0} to battle room client", buffer[0])));
                }
            }
            catch (SocketException)
            {
                MessageBox.Show("Connection lost - Battle Client");
                Global.battleRoom.Close();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
                Global.battleRoom.Close();
            }
		}

        /// <summary>
        /// First step of a sync list: a two-byte length. That many bytes are then requested for
        /// HandlePackSyncListHelper, which re-arms ConnListener itself.
        /// </summary>
        private void HandlePackSyncList(byte[] buffer)
        {
            try
            {
                ushort packLength = BitConverter.ToUInt16(buffer, 0);
                m_ConnectionManager.socketHandler.Read(packLength, HandlePackSyncListHelper, Global.PrimaryForm);
            }
            catch (ArgumentOutOfRangeException e)
            {
                MessageBox.Show(e.ToString());
            }
            catch (NullReferenceException e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Installs the server's diff, then counts it off against m_UnsyncedQueue. When no lists
        /// remain outstanding, it tells the server this client is synced and marks its own
        /// connection id as synced locally. This uses m_Self, so it needs HandlePackBattleList to
        /// have already found this user. If m_Self is still null, the NullReferenceException is
        /// caught and shown.
        /// </summary>
        private void HandlePackSyncListHelper(byte[] buffer)
        {
            try
            {
                string diffString = Encoding.ASCII.GetString(buffer);
                UnitSync.InstallClientDiff(diffString);
                
                m_UnsyncedQueue--;
                if (m_UnsyncedQueue <= 0)
                {
                    m_ConnectionManager.Send((byte)BATTLEPACK.PACK_SYNCED);
                    Global.battleRoom.m_BattleStateManager.SetSync(m_Self.m_ConnID);
                    Global.battleRoom.PopulateDisabledUnits();
                }
                m_ConnectionManager.socketHandler.Read(1, ConnListener, Global.PrimaryForm);
            }
            catch (ArgumentOutOfRangeException e)
            {
                MessageBox.Show(e.ToString());
            }
            catch (NullReferenceException e)
            {
                MessageBox.Show(e.ToString());
            }
        }
        /// <summary>
        /// The 4-byte body is the connection id of a member the server reports as synced.
        /// </summary>
        private void HandlePackSynced(byte[] buffer)
        {
            try
            {
                int connid = BitConverter.ToInt32(buffer, 0);
                Global.battleRoom.m_BattleStateManager.SetSync(connid);

                m_ConnectionManager.socketHandler.Read(1, ConnListener, Global.PrimaryForm);
            }
            catch (ArgumentOutOfRangeException e)
            {
                MessageBox.Show(e.ToString());
            }
            catch (NullReferenceException e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Body layout: Int32 connection id, NUL-padded clan of MAXCLAN bytes, NUL-padded name of
        /// MAXNAME bytes, colour byte, ally team byte and spectator flag. Any nonzero flag counts
        /// as true.
        /// </summary>
        private void HandlePackNewUser(byte[] buffer)
        {
            try
            {
                int index = 0;
                int connid = BitConverter.ToInt32(buffer, index);
                index += 4;
                string clan = Encoding.ASCII.GetString(buffer, index, CONSTANTS.MAXCLAN).TrimEnd("\0".ToCharArray());
                index += CONSTANTS.MAXCLAN;
                string name = Encoding.ASCII.GetString(buffer, index, CONSTANTS.MAXNAME).TrimEnd("\0".ToCharArray());
                index += CONSTANTS.MAXNAME;
                Byte b0 = buffer[index++], b1 = buffer[index++], b2 = buffer[index];
                bool spectate = false;
                
                
                if (b2 != 0)
                    spectate = true;

                Global.battleRoom.AddMember(spectate, connid, false, (BattleStateManager.TeamColor)b0, b1, name, clan, 0);

                // A new member changes the room, so every member is marked unsynced again.
                Global.battleRoom.m_BattleStateManager.SetUnsyncAll();
                m_ConnectionManager.socketHandler.Read(1, ConnListener, Global.PrimaryForm);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Unchecks the local ready box after the battle starts, unless this user is a spectator. A
        /// null m_Self is caught and shown.
        /// </summary>
        private void HandlePackStart()
        {
            try
            {
                Global.battleRoom.StartBattle();
                if (!m_Self.m_bSpectator)
                    m_Self.m_checkReady.Checked = false;
                m_ConnectionManager.socketHandler.Read(1, ConnListener, Global.PrimaryForm);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        private void HandlePackMap(byte[] map)
        {
            try
            {
                // The map name arrives NUL-padded to MAXMAPNAME bytes. It is trimmed and given a
                // file name, so "Foo" becomes "Foo.smf".
                string mapName = Encoding.ASCII.GetString(map).TrimEnd("\0".ToCharArray());

                Global.battleRoom.SetMap(mapName + ".smf", mapName);

                m_ConnectionManager.socketHandler.Read(1, ConnListener, Global.PrimaryForm);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Body: Int32 connection id, then a flag byte where any nonzero value means ready.
        /// </summary>
        private void HandlePackReady(byte[] buffer)
        {
            try
            {
                int connid = BitConverter.ToInt32(buffer, 0);
                bool b = false;
                if (buffer[4] != 0)
                    b = true;

                Global.battleRoom.ChangeReady(false, connid, b);

                m_ConnectionManager.socketHandler.Read(1, ConnListener, Global.PrimaryForm);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Removes the departed member by connection id. Every remaining member is marked unsynced,
        /// as for a new user.
        /// </summary>
        private void HandlePackLeave(byte[] buffer)
        {
            try
            {
                int connid = BitConverter.ToInt32(buffer, 0);

                Global.battleRoom.m_BattleStateManager.RemoveMember(connid);

                Global.battleRoom.m_BattleStateManager.SetUnsyncAll();
                m_ConnectionManager.socketHandler.Read(1, ConnListener, Global.PrimaryForm);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Prefixes the line with the member's name when the id is in Members, and with the raw id
        /// otherwise. Returns true in both cases.
        /// </summary>
        public bool PostMessage(int userid, string data)
        {
            if (Global.battleRoom.m_BattleStateManager.Members.ContainsKey(userid))
            {
                BattleStateManager.BattleMemberInfo member = (BattleStateManager.BattleMemberInfo)Global.battleRoom.m_BattleStateManager.Members[userid];
                m_PrevMessages.AppendText(member.m_Name.ToString() + ": ");
            }
            else
                m_PrevMessages.AppendText(userid.ToString() + ": ");

            m_PrevMessages.AppendText(data + "\n");
            m_PrevMessages.Update();

            // Scrolls to the bottom only while the box lacks focus, so a user working inside the
            // box is not moved.
            if (!m_PrevMessages.Focused)
                SendMessage(m_PrevMessages.Handle, Win32.WM_VSCROLL, Win32.SB_BOTTOM, 0);

            return true;
        }

        private void HandlePackChangeTeam(byte[] buffer)
        {
            try
            {
                int connid = BitConverter.ToInt32(buffer, 0);

                Global.battleRoom.ChangeTeam(connid, (BattleStateManager.TeamColor)buffer[4]);

                m_ConnectionManager.socketHandler.Read(1, ConnListener, Global.PrimaryForm);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Both raw bytes are passed straight to ChangeAllyTeam, with false as its first argument.
        /// </summary>
        private void HandlePackChangeAllyTeam(byte[] buffer)
        {
            try
            {
                Global.battleRoom.ChangeAllyTeam(false, buffer[0], buffer[1]);

                m_ConnectionManager.socketHandler.Read(1, ConnListener, Global.PrimaryForm);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Metal is read from offset 0 and energy from offset 4, both as Int32 in machine byte
        /// order.
        /// </summary>
        private void HandlePackResources(byte[] buffer)
        {
            try
            {
                int metal = BitConverter.ToInt32(buffer, 0);
                int engy = BitConverter.ToInt32(buffer, 4);

                Global.battleRoom.ChangeResources(false, metal, engy);

                m_ConnectionManager.socketHandler.Read(1, ConnListener, Global.PrimaryForm);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// The body is a single Int32 unit limit.
        /// </summary>
        private void HandlePackMaxUnits(byte[] buffer)
		{
			try
            {
                int units = BitConverter.ToInt32(buffer, 0);

                Global.battleRoom.ChangeMaxUnits(false, units);

                m_ConnectionManager.socketHandler.Read(1, ConnListener, Global.PrimaryForm);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// The body is a single Int32 start position type.
        /// </summary>
        private void HandlePackStartPosType(byte[] buffer)
        {
            try
            {
                int i = BitConverter.ToInt32(buffer, 0);

                Global.battleRoom.ChangeStartPosType(false, i);

                m_ConnectionManager.socketHandler.Read(1, ConnListener, Global.PrimaryForm);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// The body is a single Int32 game goal type.
        /// </summary>
        private void HandlePackGameGoalType(byte[] buffer)
        {
            try
            {
                int i = BitConverter.ToInt32(buffer, 0);

                Global.battleRoom.ChangeGoalType(false, i);
                
                m_ConnectionManager.socketHandler.Read(1, ConnListener, Global.PrimaryForm);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Rebuilds the whole room state from a list packet. It reads the body straight from
        /// m_ConnectionManager.Read instead of through callbacks. Body layout: start spot type
        /// byte; ally team count, and for each ally team a count followed by that many allied-to
        /// bytes; team count, and 3 bytes per team; member count, and one fixed-size record per
        /// member. The state is cleared first so that nothing from an earlier list remains.
        /// </summary>
        private void HandlePackBattleList()
        {
            try
            {
                BattleStateManager battle = Global.battleRoom.m_BattleStateManager;

                Global.battleRoom.m_BattleStateManager.Clear(false);

				// Start spot type
                byte[] buffer = new byte[1];
                m_ConnectionManager.Read(buffer);
                byte startSpotType = buffer[0];

				// Allocate the max teams for the ally teams
                m_ConnectionManager.Read(buffer);
                byte allyCount = buffer[0];
                int allyteamindex, k;
                byte cnt, teamindex;
                for (allyteamindex=0; allyteamindex<allyCount; allyteamindex++)
                {
                    // Alloc the teams for each ally team
                    m_ConnectionManager.Read(buffer);
                    cnt = buffer[0];

                    // AllyTeams and, further down, Teams are indexed by position, so entries must
                    // already exist for every index the server sends.
                    BattleStateManager.AllyTeamInfo info = battle.AllyTeams[allyteamindex];
					info.m_AlliedTo.Clear();
					info.m_Members.Clear();
                    for (k = 0; k < cnt; k++)
                    {
						m_ConnectionManager.Read(buffer);
                        info.m_AlliedTo.Add(buffer[0]);
                    }
                }

				// Add the teams to the ally teams
                m_ConnectionManager.Read(buffer);
                byte teamCount = buffer[0];
                // Each team record is: ally team id, where 255 means none; the team's slot within
                // that ally team; and its side.
                byte[] temp = new byte[3];
                for (teamindex = 0; teamindex < teamCount; teamindex++)
                {
                    // Teams may arrive out of slot order. Missing slots are padded with null so
                    // that a slot index can be used as a list index. For example, ally team 2
                    // holds 1 member and a record {2, 3, side} arrives: nulls go in at 1 and 2,
                    // then the team is appended at 3. A later record {2, 1, side} replaces the
                    // null at index 1.
                    m_ConnectionManager.Read(temp);
                    // fill in the gaps in the ally teams first
                    if (temp[0] != 255)
                        if (temp[1] > battle.AllyTeams[temp[0]].m_Members.Count)
                            for (int a = battle.AllyTeams[temp[0]].m_Members.Count; a < temp[1]; a++)
                                battle.AllyTeams[temp[0]].m_Members.Insert(a, null);
                    
                    // A team listed after a higher one of its ally team takes its placeholder
                    if (temp[0] != 255)
                        if (temp[1] < battle.AllyTeams[temp[0]].m_Members.Count)
                            battle.AllyTeams[temp[0]].m_Members[temp[1]] = battle.Teams[teamindex];
                        else
                            battle.AllyTeams[temp[0]].m_Members.Insert(temp[1], battle.Teams[teamindex]);

                    battle.Teams[teamindex].m_InternalID = temp[1];
                    battle.Teams[teamindex].m_AllyTeamID = temp[0];
                    battle.Teams[teamindex].m_Side = (BattleStateManager.SIDE)temp[2];
                }

				// Add the members to the battle
                m_ConnectionManager.Read(buffer);
                byte memberCount = buffer[0];

                // Member record: Int32 connection id, clan, name, then colour, ally team, handicap
                // and host flag bytes, which makes MAXCLAN + MAXNAME + 8 bytes.
                byte[] buf2 = new byte[CONSTANTS.MAXCLAN + CONSTANTS.MAXNAME + 8];
                for (Byte a=0; a<memberCount; a++)
                {
                    m_ConnectionManager.Read(buf2);
                    int connid = BitConverter.ToInt32(buf2, 0);
                    string clan = Encoding.ASCII.GetString(buf2, 4, CONSTANTS.MAXCLAN).TrimEnd("\0".ToCharArray());
                    string name = Encoding.ASCII.GetString(buf2, 4 + CONSTANTS.MAXCLAN, CONSTANTS.MAXNAME).TrimEnd("\0".ToCharArray());
                    BattleStateManager.TeamColor color = (BattleStateManager.TeamColor)buf2[4 + CONSTANTS.MAXCLAN + CONSTANTS.MAXNAME];
                    Byte allyteam = buf2[5 + CONSTANTS.MAXCLAN + CONSTANTS.MAXNAME], handicap = buf2[6 + CONSTANTS.MAXCLAN + CONSTANTS.MAXNAME];
                    bool host = false;
                    Byte h1 = buf2[7 + CONSTANTS.MAXCLAN + CONSTANTS.MAXNAME];
                    if (h1 != 0)
                        host = true;

                    // The record whose name equals the local user's name becomes m_Self. The sync,
                    // start and other handlers rely on it.
                    if (name == UserInfo.Name)
                        m_Self = Global.battleRoom.AddMember(host, connid, true, color, allyteam, name, clan, handicap);
                    else
                        Global.battleRoom.AddMember(host, connid, false, color, allyteam, name, clan, handicap);
                }

                // Only now is the next packet type requested, after the whole list has been
                // consumed.
                m_ConnectionManager.socketHandler.Read(1, ConnListener, Global.PrimaryForm);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }
		#region Helper functions

		/// <summary>
		/// The type byte and its value are sent as two writes. The lock keeps them adjacent with
		/// respect to the other locked writers. The other one-byte Send helpers below follow the
		/// same pattern.
		/// </summary>
		public void SendChangeTeamMessage(BattleStateManager.TeamColor to)
		{
            lock (m_ConnectionManager)
            {
                m_ConnectionManager.Send((byte)BATTLEPACK.PACK_CHANGETEAM);
                m_ConnectionManager.Send((byte)to);
            }
		}
        public void SendAlliance(byte to)
        {
            lock (m_ConnectionManager)
            {
                m_ConnectionManager.Send((byte)BATTLEPACK.PACK_ALLIANCE);
                m_ConnectionManager.Send(to);
            }
        }
        public void SendRemoveAlliance(byte to)
        {
            lock (m_ConnectionManager)
            {
                m_ConnectionManager.Send((byte)BATTLEPACK.PACK_REMOVEALLIANCE);
                m_ConnectionManager.Send(to);
            }
        }
        public void SendChangeSide(byte to)
		{
            lock (m_ConnectionManager)
            {
                m_ConnectionManager.Send((byte)BATTLEPACK.PACK_CHANGESIDE);
                m_ConnectionManager.Send(to);
            }
		}
		public void SendChangeAllyTeamMessage(byte to)
		{
            lock (m_ConnectionManager)
            {
                m_ConnectionManager.Send((byte)BATTLEPACK.PACK_CHANGEALLYTEAM);
                m_ConnectionManager.Send(to);
            }
		}
        /// <summary>
        /// The ready state goes out as one byte, 1 or 0.
        /// </summary>
        public void SendReadyState(bool state)
        {
            lock (m_ConnectionManager)
            {
                m_ConnectionManager.Send((byte)BATTLEPACK.PACK_READY);
                if (state)
                    m_ConnectionManager.Send((byte)1);
                else
                    m_ConnectionManager.Send((byte)0);
            }
        }
		
        /// <summary>
        /// Layout: type byte, ushort length, Int32 user id, then the ASCII text, matching what
        /// HandlePackBattleMessage reads. ASCII yields one byte per character, so the length field
        /// equals the byte count. Returns false for text longer than 65535 characters or when a
        /// send throws.
        /// </summary>
        public bool SendMessage(int userid, string data)
        {
            try
            {
                if (data.Length > ushort.MaxValue)
                    return false;

                ushort length = (ushort)data.Length;
                byte[] buffer = Encoding.ASCII.GetBytes(data);

                lock (m_ConnectionManager)
                {
                    m_ConnectionManager.Send((byte)BATTLEPACK.PACK_MESSAGE);
                    m_ConnectionManager.Send(BitConverter.GetBytes(length));
                    m_ConnectionManager.Send(BitConverter.GetBytes(userid));
                    m_ConnectionManager.Send(buffer);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Body: two bytes, passed on as alliance and team id.
        /// </summary>
        public void HandlePackChangeSide(byte[] buffer)
        {
            try
            {
                byte alliance = buffer[0];
                byte teamid = buffer[1];

                Global.battleRoom.Changeside(alliance, teamid);

                m_ConnectionManager.socketHandler.Read(1, ConnListener, Global.PrimaryForm);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }
        
        /// <summary>
        /// Body: two bytes, the target and the team making the alliance.
        /// </summary>
        public void HandlePackAddAlliance(byte[] buffer)
        {
            try
            {
                byte to = buffer[0];
                byte by = buffer[1];

                Global.battleRoom.AddAlliance(to, by);

                m_ConnectionManager.socketHandler.Read(1, ConnListener, Global.PrimaryForm);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }
        /// <summary>
        /// Body: the same two-byte layout as HandlePackAddAlliance.
        /// </summary>
        public void HandlePackRemoveAlliance(byte[] buffer)
        {
            try
            {
                byte to = buffer[0];
                byte by = buffer[1];

                Global.battleRoom.RemoveAlliance(to, by);

                m_ConnectionManager.socketHandler.Read(1, ConnListener, Global.PrimaryForm);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// The 4 extra bytes are the sender id that precedes the text. For example, a length of 5
        /// leads to a read of 9 bytes.
        /// </summary>
        public void HandlePackBattleMessage(byte[] buffer)
        {
            try
            {
                ushort len = BitConverter.ToUInt16(buffer, 0);

                int total_len = len + 4; // account for connid is 4 bytes

                m_ConnectionManager.socketHandler.Read(total_len, HandlePackBattleMessageQuote, Global.PrimaryForm);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// The first 4 bytes are the sender's connection id. Every remaining byte is decoded as
        /// ASCII text.
        /// </summary>
        private void HandlePackBattleMessageQuote(byte[] buffer)
        {
            try
            {
                int connid = BitConverter.ToInt32(buffer, 0);
                string data = Encoding.ASCII.GetString(buffer, 4, buffer.Length - 4);

                Global.battleRoom.PostMessage(connid, data);

                m_ConnectionManager.socketHandler.Read(1, ConnListener, Global.PrimaryForm);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }
        #endregion

        /// <summary>
        /// Sends a keepalive every tick and then checks the connection. A drop seen before Stop has
        /// run disposes the timer and closes the room. In the catch, the timer comes from sender,
        /// because m_Timer may already be null there.
        /// </summary>
        private void m_Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                lock (m_ConnectionManager)
                {
                    m_ConnectionManager.Send((byte)BATTLEPACK.PACK_KEEPALIVE);
                }

                if (!m_Stopped && !m_ConnectionManager.Connected)
                {
                    m_Timer.Stop();
                    m_Timer.Dispose();
                    m_Timer = null;
                    MessageBox.Show("Connection lost from battle host");
                    Global.battleRoom.Close();
                }
            }
            catch (Exception er)
            {
                System.Windows.Forms.Timer t = (System.Windows.Forms.Timer)sender;
                t.Stop();
                MessageBox.Show(er.ToString());
                Global.battleRoom.Close();
            }
        }

		#endregion

        #region Locals

        private ConnectionManager m_ConnectionManager;
		/// <summary>
		/// Number of sync lists sent by Start that have not yet been answered by the server. It
		/// reaches zero or below when the client is in sync.
		/// </summary>
		private int m_UnsyncedQueue = 0;
        /// <summary>
        /// The local user's entry, set only by HandlePackBattleList. It stays null until a list
        /// containing this user's name has been received.
        /// </summary>
        private BattleStateManager.BattleMemberInfo m_Self = null;

        ListViewEx m_lv;
        RichTextBox m_PrevMessages;
        System.Windows.Forms.Timer m_Timer;

        /// <summary>
        /// Set by Stop so the timer tick can tell a requested disconnect from a lost one.
        /// </summary>
        bool m_Stopped;

        #endregion
    }
}
