/*
 * Runs the host side of a battle room over TCP: it accepts joining clients, checks capacity and
 * password, gives each an ID, and relays team, alliance, side, ready, chat, map and settings
 * changes among them. AcceptConnection reads a fixed join block and passes it to HandleConnection,
 * which records the member and hands the socket to MessageLoop. MessageLoop reads a one-byte
 * packet type and dispatches to a handler; each handler reads its payload and then queues the next
 * MessageLoop read. Three tables keyed by connection ID (m_CMs, m_UserInfoByConnID, m_ConnTimers)
 * are filled in HandleConnection and emptied in UserDisconnected and Stop. The m_Unsynced set and
 * m_UnsyncedCount track members whose unit sync list has not arrived.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Text;
using ClientControls;

namespace SpringClient{
	public class BattleServer{
		
		//States
		
		private Hashtable m_ConnTimers = new Hashtable();
		/// <summary>
		/// Connection ID to ConnectionManager. Together with m_UserInfoByConnID and m_ConnTimers it
		/// is filled in HandleConnection and emptied in UserDisconnected and Stop.
		/// </summary>
		private Hashtable m_CMs = new Hashtable();
		/// <summary>
		/// Connection ID to the member info added to the battle room for that connection. The
		/// player counts and most broadcasts walk this table.
		/// </summary>
		private Hashtable m_UserInfoByConnID = new Hashtable();
		
		/// <summary>
		/// Used only as the listen backlog. The real cap on players is m_MaxPlayers, which
		/// HandleConnection checks.
		/// </summary>
		private const int MAXCONNECTIONS = 32;
		/// <summary>
		/// Last connection ID handed out. HandleConnection increments it before use, so IDs start
		/// at 1.
		/// </summary>
		private int m_LastID = 0;
		private Hashtable m_Unsynced = new Hashtable(); // connection IDs whose sync list has not come
		private Socket m_Listener;
		
		/// <summary>
		/// Set by StartServer. HandleConnection compares it against a count of non-spectator
		/// players.
		/// </summary>
		private byte m_MaxPlayers = 0;
		/// <summary>
		/// An empty string turns off the password check in HandleConnection.
		/// </summary>
		private string Password = "";
		private ListViewEx m_lv;
		private RichTextBox m_PrevMessages;
		
		/// <summary>
		/// Kept in step with m_Unsynced. When it reaches 0 in HandlePackSyncListHelper, the room is
		/// marked synced.
		/// </summary>
		private byte m_UnsyncedCount = 0;
        
        /// <summary>
        /// Set through UpdateBattleProgress. While true, AcceptConnection refuses every new socket
        /// with PACK_DENY.
        /// </summary>
        private bool m_bInProgress = false;
        [DllImport("User32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int wMsg, int wParam, int lParam);
        [DllImport("User32.dll")]
        private static extern int GetScrollPos(IntPtr hWnd, int nBar);
        [DllImport("User32.dll")]
        private static extern bool GetScrollRange(IntPtr hWnd, int nBar, ref int lpMinPos, ref int lpMaxPos);
        
        //Unitsync dll functions
        [DllImport(".\\Unitsync.dll", CharSet=CharSet.Ansi)]
        private static extern int GetPrimaryModIndex(string modname);
        [DllImport(".\\Unitsync.dll", CharSet=CharSet.Ansi)]
        private static extern string GetPrimaryModArchive(int index);
        [DllImport(".\\Unitsync.dll", CharSet=CharSet.Ansi)]
        private static extern void AddAllArchives(string root);

		/// <summary>
		/// Keeps the chat box for PostMessage. The list view is stored but not read in this file.
		/// </summary>
		public BattleServer(ListViewEx lv, RichTextBox prevMessages){
			m_lv = lv;
			m_PrevMessages = prevMessages;
		}
		
		/// <summary>
		/// Removes a connection in a fixed order. First come unit sync and the unsynced tally. Then
		/// the sync flags are reset to only member 0, the member and its table entries are dropped,
		/// and its timer is stopped. The others are told of the leave and get new sync diffs. The
		/// socket is closed last. The tables are emptied before SendUserDisconnect, so the
		/// departing connection gets no packets and is left out of the player count. An ID not in
		/// the table is ignored, so a second call for the same ID does nothing.
		/// </summary>
		public void UserDisconnected(int id){
			try{
				if(!m_UserInfoByConnID.ContainsKey(id)) 
					return;
					
				BattleStateManager.BattleMemberInfo bmi 
				   = (BattleStateManager.BattleMemberInfo)m_UserInfoByConnID[id];
				
				// Drops the client from unit sync before new diffs are made in SendSyncLists, so
				// the diffs no longer include its units.
				UnitSync.RemoveClient(id);
				// A member who leaves before its sync list came is no longer waited for
				if(m_Unsynced.Contains(id)){
					m_Unsynced.Remove(id);
					m_UnsyncedCount--;
				}
				// Marks every member unsynced, then marks member 0 synced. SendSyncedPack(0) below
				// tells clients about member 0.
				Global.battleRoom.m_BattleStateManager.SetUnsyncAll();
				Global.battleRoom.m_BattleStateManager.SetSync(0);
				
				//Remove the player information
				Global.battleRoom.m_BattleStateManager.RemoveMember(id);
				
				// Fetched before removal so the socket can still be closed at the end.
				ConnectionManager cm = (ConnectionManager)m_CMs[id];
				m_CMs.Remove(id);
				m_UserInfoByConnID.Remove(id);
				if(m_ConnTimers.Contains(id))
					((ConnectionTimer)m_ConnTimers[id]).Stop();
				m_ConnTimers.Remove(id);
				
				
				// Rebuilt because the set of synced clients has changed.
				Global.battleRoom.PopulateDisabledUnits();
				
				SendUserDisconnect(id);
				
				SendSyncedPack(0);
				
				SendSyncLists();
				
				// The member is gone, so its connection closes and its reads end
				try{
					cm.Disconnect();
				}catch(SocketException){
				}
			}catch(Exception e){
				MessageBox.Show(e.ToString());
			}
		}
		
		/// <summary>
		/// Sends each connected client its own unit diff from UnitSync.GetClientDiff. The packet is
		/// a type byte, a ushort length and the diff as ASCII. For a 5-character diff the buffer is
		/// 8 bytes: the type at 0, the length at 1–2, the text at 3–7. A failed send to one client
		/// is swallowed so the others still get theirs.
		/// </summary>
		private void SendSyncLists(){
			try{
				foreach(DictionaryEntry de in m_CMs){
					ConnectionManager cm = (ConnectionManager)de.Value;
					if(cm != null){
						int ord = (int)de.Key;
                    
					    string temp = UnitSync.GetClientDiff(ord);
					
						
					
						byte[] buffer = new byte[temp.Length + 3];
						buffer[0] = (byte)BATTLEPACK.PACK_SYNCLIST;
                        // The length is the string's character count. ASCII gives one byte per
                        // character, so it matches the bytes copied at offset 3.
                        BitConverter.GetBytes((ushort)temp.Length).CopyTo(buffer, 1);
        
                        Encoding.ASCII.GetBytes(temp, 0, temp.Length, buffer, 3);
                    
                        try{
                            cm.Send(buffer);
                        }catch(SocketException){
						}catch(ObjectDisposedException){
						}
					}
				}
			}catch(ObjectDisposedException e){
				MessageBox.Show(e.ToString());
			}
			catch(NullReferenceException e){
				MessageBox.Show(e.ToString());
			}
		}
		
		/// <summary>
		/// True only when a listener exists and that socket's Connected property is false. Without
		/// a listener it returns false.
		/// </summary>
		public bool isRunning(){
			if(m_Listener != null){
				if(m_Listener.Connected)
					return false;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns false at once if a listener already exists. Otherwise it sets up unit sync for
		/// Global.SelectedMod, resets the sync state and progress flag, and starts listening. On
		/// any exception the listener is closed and set to null, so a later call can try again.
		/// </summary>
		public bool StartServer(int port, byte maxplayers){
			if(m_Listener != null)
                return false;
            try{
            	m_bInProgress = false;
            
				// Unit sync is set up before the socket opens, so the first join can already be
				// handled against the mod's archives.
				UnitSync.Init(true, 0);
				int modindex = GetPrimaryModIndex(Global.SelectedMod);
				string modarchive = GetPrimaryModArchive(modindex);
            
				// Loads the archives of the selected mod's primary archive into unit sync.
				AddAllArchives(modarchive);
            
				Global.battleRoom.m_BattleStateManager.SetSync(0);

                m_UnsyncedCount = 0;
                m_Unsynced.Clear();
                m_MaxPlayers = maxplayers;
                
                m_Listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // ReuseAddress lets the port be bound again right after a previous server on it
                // was closed.
                m_Listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);

                
                // Binds to every local IPv4 address on the given port.
                m_Listener.Bind(new IPEndPoint(IPAddress.Any, port));
                m_Listener.Listen(MAXCONNECTIONS);
                
                // Each accepted socket re-arms BeginAccept inside AcceptConnection, so one call
                // here keeps accepting until the listener is closed.
                m_Listener.BeginAccept(new AsyncCallback(AcceptConnection), m_Listener);
                
                
            }catch(Exception e){
        		MessageBox.Show(e.ToString(), "Exception in BattleServer::StartServer");
        		if(m_Listener != null){
        			m_Listener.Close();
        			m_Listener = null;
        		}
        		return false;
        	}
            return true;
		}
        
        /// <summary>
        /// Accept callback. It turns off Nagle's algorithm, wraps the socket, and either refuses it
        /// (battle in progress) or queues a read of the join block. Every path that continues
        /// re-arms BeginAccept on the listener. An ObjectDisposedException means the listener was
        /// closed, so accepting stops there.
        /// </summary>
        public void AcceptConnection(IAsyncResult iar){
    		try{
    			Socket tempsock = (Socket)iar.AsyncState;
    			
    			Socket realsock = tempsock.EndAccept(iar);
    			
    			realsock.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, 1);
    			
    			ConnectionManager tempcm = new ConnectionManager(realsock);
    			
    			// A refused socket gets one PACK_DENY byte and is closed, and accepting goes on.
    			if(m_bInProgress){
    				tempcm.Send((byte)BATTLEPACK.PACK_DENY);
    				tempcm.Disconnect();
    				
    				tempsock.BeginAccept(new AsyncCallback(AcceptConnection), tempsock);
    				return;
    			}
    			
    			
    			// Layout of the join block: a 4-byte int, then fixed-width password, clan and name
    			// fields, then one spectator byte. HandleConnection parses it at these same
    			// offsets.
    			int PRECONNECTSIZE = sizeof(int) 
    								   + CONSTANTS.MAXPASSWD 
    								   + CONSTANTS.MAXCLAN 
    								   + CONSTANTS.MAXNAME
    								   + sizeof(byte);
    			
    			// HandleConnection runs only after this whole block has been read.
    			tempcm.socketHandler.Read(PRECONNECTSIZE, delegate(byte[] data){
    				HandleConnection(data, tempcm);
    			}, Global.PrimaryForm);
    			
    			tempsock.BeginAccept(new AsyncCallback(AcceptConnection), tempsock);
    			
    		}catch(SocketException){
    			// A socket error on one accept should not stop the server, so accepting is
    			// re-armed on the same listener.
    			try{
    				((Socket)iar.AsyncState).BeginAccept(new AsyncCallback(AcceptConnection), iar.AsyncState);
    			}catch(ObjectDisposedException){
    			}
    			return;
    		}catch(ObjectDisposedException){
    			return; // the room closed its listener
    		}catch(Exception e){
    			MessageBox.Show(e.ToString(),"Exception in BattleServer::WaitForConnections");
    		}
        }
        
        public void UpdateBattleProgress(bool running){
        	m_bInProgress = running;
        }
        
        public void SetPassword(string pass){
        	Password = pass;
        }
        
        
        /// <summary>
        /// Parses the join block, applies the player cap and password, gives out an ID, and adds
        /// the member to the room. It then sends, in order: the accept reply, the full battle list,
        /// a team change if one is chosen, the map and the current settings. The first MessageLoop
        /// read is queued last. A refused client gets PACK_DENY and is closed before any state
        /// changes.
        /// </summary>
        public void HandleConnection(byte[] buffer, ConnectionManager m_CMPreConnect){
        	try{
				BitConverter.ToInt32(buffer, 0);
				// Each text field is fixed width and padded with NULs. TrimEnd removes the
				// padding; for example, "bob" followed by NULs becomes "bob".
				string password = Encoding.ASCII.GetString(buffer, sizeof(int), CONSTANTS.MAXPASSWD).TrimEnd("\0".ToCharArray());
				string clan = Encoding.ASCII.GetString(buffer, sizeof(int) + CONSTANTS.MAXPASSWD, CONSTANTS.MAXCLAN).TrimEnd("\0".ToCharArray());
				string name = Encoding.ASCII.GetString(buffer, sizeof(int) + CONSTANTS.MAXPASSWD + CONSTANTS.MAXCLAN, CONSTANTS.MAXNAME).TrimEnd("\0".ToCharArray());
				
				// The last byte of the block: 0 means a player, any other value means a spectator.
				byte spectator = buffer[buffer.Length-1];

				IDictionaryEnumerator en = m_UserInfoByConnID.GetEnumerator();
				// Starts at 1, counting one player beyond the connected members, then adds each
				// connected non-spectator.
				int currUsers = 1;
				while(en.MoveNext()){
					BattleStateManager.BattleMemberInfo bmitemp = (BattleStateManager.BattleMemberInfo)en.Value;
					if(!bmitemp.m_bSpectator) currUsers ++;
				}
				
				// Only players are capped. Example: with m_MaxPlayers 4 and three connected
				// players, currUsers is 4, so a player is denied but a spectator is still let in.
				if(currUsers >= m_MaxPlayers 
					&& spectator == 0){
					m_CMPreConnect.Send((byte)BATTLEPACK.PACK_DENY);
					m_CMPreConnect.Disconnect();
					return;
				}

				// An empty Password accepts any supplied password.
				if(Password.Length != 0){
					
					if(password != Password){
						m_CMPreConnect.Send((byte)BATTLEPACK.PACK_DENY);
						m_CMPreConnect.Disconnect();
						return;
					}
				}

				// Picks the next free ID. If it is taken, the loop steps forward and wraps to 1
				// once it passes 10000. For example, if 10001 is in use, the next candidate is 1.
				// IDs are never 0.
				m_LastID++;
				
				while(m_CMs.Contains(m_LastID)){
					if (m_LastID > 10000) {
						m_LastID = 1;
					} else {
						m_LastID++;
					}
				}

				BattleStateManager.BattleMemberInfo m_bmi = null;
				
				if(spectator == 0){
					m_bmi = Global.battleRoom.AddMember(
																		false,
																		m_LastID,
																		false,
																		BattleStateManager.TeamColor.BLUE, 
																		-1,
																		name,
																		clan,
																		0);
				}else{
					m_bmi = Global.battleRoom.AddMember(
																		true,
																		m_LastID,
																		false,
																		BattleStateManager.TeamColor.BLUE,
																		-1,
																		name,
																		clan,
																		0);
				}

				// A new member has not sent its sync list yet, so everyone is marked unsynced. The
				// member stays counted in m_Unsynced until HandlePackSyncListHelper or
				// UserDisconnected removes it.
				Global.battleRoom.m_BattleStateManager.SetUnsyncAll();
				m_UnsyncedCount += 1;
				m_Unsynced[m_LastID] = true;
				
				m_bmi.m_ConnID = m_LastID;


				// Added to both tables before SendNewUser. Its count therefore includes the new
				// member, and its loop skips the new member by connection ID.
				m_UserInfoByConnID.Add(m_bmi.m_ConnID, m_bmi);
				m_CMs.Add(m_bmi.m_ConnID, m_CMPreConnect);
				
				m_CMPreConnect.socketHandler.SetID(m_bmi.m_ConnID);
				
				// The accept reply is three single bytes: PACK_ACCEPT, the ID and the spectator
				// flag. The ID is sent as one byte.
				m_CMPreConnect.Send((byte)BATTLEPACK.PACK_ACCEPT);
				m_CMPreConnect.Send((byte)m_LastID);
				m_CMPreConnect.Send(spectator);
				
				SendNewUser(m_bmi);
				
				// Passing 1 as the initialize flag marks this as the first full list for this
				// client.
				SendBattleList(m_CMPreConnect, 1);
				
				// A new player goes to the first team with no members. The client is told with a
				// PACK_CHANGETEAM packet: the 4-byte member ID, then the team byte. If every team
				// has members, no team change is sent.
				if(spectator == 0){
					foreach(BattleStateManager.TeamInfo ti 
								  in Global.battleRoom.m_BattleStateManager.Teams){
						if(ti.m_Members.Count == 0){
							
							
							Global.battleRoom.ChangeTeam(m_bmi.m_ID, 
															 (BattleStateManager.TeamColor)ti.m_TeamID);
							m_CMPreConnect.Send((byte)BATTLEPACK.PACK_CHANGETEAM);
							m_CMPreConnect.Send(BitConverter.GetBytes(m_bmi.m_ID));
							m_CMPreConnect.Send(ti.m_TeamID);
							
							break;
						}
					}
				}
				
				m_CMPreConnect.Send((byte)BATTLEPACK.PACK_MAP);
				m_CMPreConnect.Send(
					Encoding.ASCII.GetBytes(
					                        Global.battleRoom.SMapName.PadRight(CONSTANTS.MAXMAPNAME, '\0')
					                        )
					    );
				BattleStateManager bstatemanager = Global.battleRoom.m_BattleStateManager;
				// Sender 0 matches no member's m_ID that is skipped here, so every connected
				// member, including the new one, receives the current settings.
				SendChangeResourcesMessage(0, bstatemanager.metal, bstatemanager.energy);
				SendChangeMaxUnitsMessage(0, bstatemanager.maxUnits);
				SendChangeStartPosTypeMessage(0, bstatemanager.startPosType);
				SendChangeGameGoalTypeMessage(0, bstatemanager.gameGoalType);
				
				
				
				// The timer is keyed by connection ID so UserDisconnected and Stop can find it and
				// stop it.
				ConnectionTimer ct = new ConnectionTimer(this, m_CMPreConnect, m_bmi.m_ID);
			
				this.m_ConnTimers.Add(m_bmi.m_ConnID, ct);
			
				m_CMPreConnect.socketHandler.Read(1, MessageLoop, Global.PrimaryForm);
			}catch(Exception e){
				MessageBox.Show(e.ToString());
			}

        }
        
        /// <summary>
        /// Sends a PACK_NEWUSER packet for bmi to every other connected member: 4-byte ID, padded
        /// clan, padded name, team byte, the m_InternalID value, and a spectator byte. For a
        /// player, it also reports the new size to the lobby server.
        /// </summary>
        private void SendNewUser(BattleStateManager.BattleMemberInfo bmi){
        	try{
				IDictionaryEnumerator en = m_UserInfoByConnID.GetEnumerator();
				// Despite its name, this counts 1 plus every non-spectator in the table, the new
				// member included.
				int spectators = 1;
				while(en.MoveNext()){
					BattleStateManager.BattleMemberInfo bmitemp = (BattleStateManager.BattleMemberInfo)en.Value;
					if(!bmitemp.m_bSpectator) spectators ++;
					
					
					if(bmitemp.m_ConnID != bmi.m_ConnID){
						ConnectionManager cm = (ConnectionManager)m_CMs[(int)en.Key];
						// Holding the connection's lock keeps another sender that also locks it
						// from putting its bytes between the parts of this packet.
						lock(cm){
							cm.Send((byte)BATTLEPACK.PACK_NEWUSER);
				
							cm.Send(BitConverter.GetBytes(bmi.m_ConnID));

							cm.Send(Encoding.ASCII.GetBytes(bmi.m_Clan.PadRight(CONSTANTS.MAXCLAN, '\0')));
							cm.Send(Encoding.ASCII.GetBytes(bmi.m_Name.PadRight(CONSTANTS.MAXNAME, '\0')));

							cm.Send((byte)bmi.m_TeamID);
				
							cm.Send(bmi.m_InternalID);
							
							if(bmi.m_bSpectator){
								cm.Send((byte)1);
							}else{
								cm.Send((byte)0);
							}
						}
			
					}
				}
				
				if(!bmi.m_bSpectator && Global.connMan != null && Global.connMan.Connected){
					Global.connMan.Send((byte)PACKETS.PACK_BATTLESIZEUPDATE);
					Global.connMan.Send((byte)spectators);
				}
				
			}catch(Exception e){
				MessageBox.Show(e.ToString());
			}
        }
        
        /// <summary>
        /// Writes the full room state to one connection in three sections. First the ally teams: a
        /// count byte, then each team's allied list as a count and bytes. Then the teams: a count
        /// byte, then ally ID, internal ID and side for each. Then the members in OrderedMembers
        /// order: 4-byte ID, clan and name padded with NULs, team, internal ID, ready byte and
        /// spectator byte. Counts are sent as single bytes.
        /// </summary>
        private void SendBattleList(ConnectionManager cm, byte initialize){
        	
        	cm.Send((byte)BATTLEPACK.PACK_LIST);
			cm.Send((byte)initialize);
        	
			cm.Send((byte)Global.battleRoom.m_BattleStateManager.AllyTeams.Length);
			
			IEnumerator en = Global.battleRoom.m_BattleStateManager.AllyTeams.GetEnumerator();
			while(en.MoveNext()){
				BattleStateManager.AllyTeamInfo ati = (BattleStateManager.AllyTeamInfo)en.Current;
			
				cm.Send((byte)ati.m_AlliedTo.Count);
			
				foreach(byte bai in ati.m_AlliedTo){
			
					cm.Send(bai);
					
				}
			}
        	
			cm.Send((byte)Global.battleRoom.m_BattleStateManager.Teams.Length);
			
			en = Global.battleRoom.m_BattleStateManager.Teams.GetEnumerator();
			
			while(en.MoveNext()){
				BattleStateManager.TeamInfo hti = (BattleStateManager.TeamInfo)en.Current;
			
				cm.Send(hti.m_AllyTeamID);
			
				cm.Send(hti.m_InternalID);
			
				cm.Send((byte)hti.m_Side);
			
			}
			

		


			
			cm.Send((byte)Global.battleRoom.m_BattleStateManager.OrderedMembers.Count);
			
			en = Global.battleRoom.m_BattleStateManager.OrderedMembers.GetEnumerator();

			while(en.MoveNext()){
				BattleStateManager.BattleMemberInfo bmitemp = (BattleStateManager.BattleMemberInfo)en.Current;
			
				StringBuilder tempclan = new StringBuilder(bmitemp.m_Clan);
				StringBuilder tempname = new StringBuilder(bmitemp.m_Name);
				
				// Pads clan and name to their fixed widths so each record has a fixed size. Text
				// already at full width is sent as it is.
				while(tempclan.Length < CONSTANTS.MAXCLAN)
					tempclan.Append('\0');
				while(tempname.Length < CONSTANTS.MAXNAME)
					tempname.Append('\0');
				

				cm.Send(BitConverter.GetBytes(bmitemp.m_ID));
				cm.Send(Encoding.ASCII.GetBytes(tempclan.ToString()));
				cm.Send(Encoding.ASCII.GetBytes(tempname.ToString()));
				
				cm.Send((byte)bmitemp.m_TeamID);
				cm.Send(bmitemp.m_InternalID);
			
				
				// A spectator is always sent as not ready, even if its ready box is checked.
				if(!bmitemp.m_bSpectator && bmitemp.m_checkReady.Checked){
					cm.Send((byte)1);
				}else{
					cm.Send((byte)0);
				}
				
				if(bmitemp.m_bSpectator){
					cm.Send((byte)1);
				}else{
					cm.Send((byte)0);
				}
			}
        }
        
        /// <summary>
        /// Tells every connected member except the one with m_ID equal to id about that member's
        /// team change.
        /// </summary>
        public void SendChangeTeamMessage(int id, BattleStateManager.TeamColor to){
        	IDictionaryEnumerator en = m_UserInfoByConnID.GetEnumerator();
				
			while(en.MoveNext()){
				BattleStateManager.BattleMemberInfo bmi = (BattleStateManager.BattleMemberInfo)en.Value;
				if(bmi.m_ID != id){
					ConnectionManager cm = (ConnectionManager)m_CMs[(int)en.Key];
					lock(cm){
						cm.Send((byte)BATTLEPACK.PACK_CHANGETEAM);
						cm.Send(BitConverter.GetBytes(id));
						cm.Send((byte)to);
					}
				}
			}
        }
        
        /// <summary>
        /// Sends PACK_START to every connection, then clears the ready box of the member stored
        /// under key 0.
        /// </summary>
        public void SendStartBattle(){
        	try{
				IDictionaryEnumerator en = m_CMs.GetEnumerator();
				
				while(en.MoveNext()){
					ConnectionManager cm = (ConnectionManager)en.Value;

					lock(cm){
						cm.Send((byte)BATTLEPACK.PACK_START);
					}
				
				
				}
			
				BattleStateManager.BattleMemberInfo bmi = (BattleStateManager.BattleMemberInfo)Global.battleRoom.m_BattleStateManager.Members[0];
				bmi.m_checkReady.Checked = false;
			}catch(Exception e){
				MessageBox.Show(e.ToString());
			}
        }
        
        /// <summary>
        /// No sender is skipped here, so every connected member gets the ally team change.
        /// </summary>
        public void SendChangeAllyTeamMessage(byte team, byte to){
        	IDictionaryEnumerator en = m_UserInfoByConnID.GetEnumerator();
				
			while(en.MoveNext()){
				ConnectionManager cm = (ConnectionManager)m_CMs[(int)en.Key];
				lock(cm){
					cm.Send((byte)BATTLEPACK.PACK_CHANGEALLYTEAM);
					cm.Send(team);
					cm.Send(to);
				}
			}
        }
        
        /// <summary>
        /// Skips the member whose m_ID equals sender. Passing 0 reaches every connected member,
        /// since connection IDs start at 1. Metal and energy each go out as 4 bytes.
        /// </summary>
        public void SendChangeResourcesMessage(int sender, int metal, int energy){
        	IDictionaryEnumerator en = m_UserInfoByConnID.GetEnumerator();
        	
			while(en.MoveNext()){
				BattleStateManager.BattleMemberInfo bmi = (BattleStateManager.BattleMemberInfo)en.Value;
				if(bmi.m_ID != sender){
					ConnectionManager cm = (ConnectionManager)m_CMs[(int)en.Key];
					lock(cm){
						cm.Send((byte)BATTLEPACK.PACK_CHANGERESOURCES);
						cm.Send(BitConverter.GetBytes(metal));
						cm.Send(BitConverter.GetBytes(energy));
					}
				}
			}
        }
        
        /// <summary>
        /// Same pattern as SendChangeResourcesMessage, with one 4-byte unit limit.
        /// </summary>
        public void SendChangeMaxUnitsMessage(int sender, int maxUnits){
        	IDictionaryEnumerator en = m_UserInfoByConnID.GetEnumerator();
        	
			while(en.MoveNext()){
				BattleStateManager.BattleMemberInfo bmi = (BattleStateManager.BattleMemberInfo)en.Value;
				if(bmi.m_ID != sender){
					ConnectionManager cm = (ConnectionManager)m_CMs[(int)en.Key];
					lock(cm){
						cm.Send((byte)BATTLEPACK.PACK_CHANGEMAXUNITS);
						cm.Send(BitConverter.GetBytes(maxUnits));
					}
				}
			}
        }
        
        /// <summary>
        /// Same pattern, with the start position type as 4 bytes.
        /// </summary>
        public void SendChangeStartPosTypeMessage(int sender, int type){
        	IDictionaryEnumerator en = m_UserInfoByConnID.GetEnumerator();
        	
			while(en.MoveNext()){
				BattleStateManager.BattleMemberInfo bmi = (BattleStateManager.BattleMemberInfo)en.Value;
				if(bmi.m_ID != sender){
					ConnectionManager cm = (ConnectionManager)m_CMs[(int)en.Key];
					lock(cm){
						cm.Send((byte)BATTLEPACK.PACK_CHANGESTARTPOSTYPE);
						cm.Send(BitConverter.GetBytes(type));
					}
				}
			}
        }
        
        /// <summary>
        /// Same pattern, with the game goal type as 4 bytes.
        /// </summary>
        public void SendChangeGameGoalTypeMessage(int sender, int type){
        	IDictionaryEnumerator en = m_UserInfoByConnID.GetEnumerator();
        	
			while(en.MoveNext()){
				BattleStateManager.BattleMemberInfo bmi = (BattleStateManager.BattleMemberInfo)en.Value;
				if(bmi.m_ID != sender){
					ConnectionManager cm = (ConnectionManager)m_CMs[(int)en.Key];
					lock(cm){
						cm.Send((byte)BATTLEPACK.PACK_CHANGEGAMEGOALTYPE);
						cm.Send(BitConverter.GetBytes(type));
					}
				}
			}
        }
        
        /// <summary>
        /// Handles one packet-type byte from connection currID. Most cases queue a read of that
        /// type's payload, and its handler queues the next MessageLoop read. PACK_LEAVE,
        /// PACK_KEEPALIVE and PACK_SYNCED carry no payload and are handled here. A socket or
        /// disposal error removes the user. An unknown type throws into the generic catch, and
        /// nothing is queued after it, so reading stops for that connection.
        /// </summary>
        public void MessageLoop(byte[] buffer, int currID){
        	ConnectionManager cm = null;
        	try{
        		cm = (ConnectionManager)m_CMs[currID];
				
				// The connection may already have been removed by UserDisconnected while a read
				// was pending.
				if(cm == null) return;
        		
				switch((BATTLEPACK)buffer[0]){
					
					case BATTLEPACK.PACK_MESSAGE:
						cm.socketHandler.Read(sizeof(ushort), HandlePackBattleMessage, Global.PrimaryForm);
						break;
						
					case BATTLEPACK.PACK_LEAVE:
						HandlePackLeaveBattle((BattleStateManager.BattleMemberInfo)
													 Global.battleRoom.m_BattleStateManager.Members[currID]);
						cm.socketHandler.Read(1, MessageLoop, Global.PrimaryForm);
						break;
						
					case BATTLEPACK.PACK_CHANGETEAM:
						cm.socketHandler.Read(1, HandlePackChangeTeam, Global.PrimaryForm);
						break;
						
					case BATTLEPACK.PACK_CHANGEALLYTEAM:
						cm.socketHandler.Read(1, HandlePackChangeAllyTeam, Global.PrimaryForm);
						break;
						
					case BATTLEPACK.PACK_READY:
						cm.socketHandler.Read(1, HandlePackReady, Global.PrimaryForm);
						break;
						
					case BATTLEPACK.PACK_KEEPALIVE:
						cm.socketHandler.Read(1, MessageLoop, Global.PrimaryForm);
						break;
						
					case BATTLEPACK.PACK_ALLIANCE:
						cm.socketHandler.Read(1, HandlePackAddAlliance, Global.PrimaryForm);
						break;
						
					case BATTLEPACK.PACK_REMOVEALLIANCE:
						cm.socketHandler.Read(1, HandlePackRemoveAlliance, Global.PrimaryForm);
						break;
						
					case BATTLEPACK.PACK_CHANGESIDE:
						cm.socketHandler.Read(1, HandlePackChangeSide, Global.PrimaryForm);
						break;
						
					case BATTLEPACK.PACK_SYNCLIST:
						// The sync list starts with a 2-byte length, which HandlePackSyncList
						// reads first.
						cm.socketHandler.Read(2, HandlePackSyncList, Global.PrimaryForm);
						break;
						
					case BATTLEPACK.PACK_SYNCED:
						HandlePackSynced(currID);
						break;
						
					default:
						throw new Exception(
						                    string.Format("Bad message from {0}",
						                                  ((BattleStateManager.BattleMemberInfo)
						                                   Global.battleRoom.m_BattleStateManager.Members[currID]).m_Name));
				    
				}
			}catch(ObjectDisposedException){
				UserDisconnected(currID);
			}catch(SocketException){
				UserDisconnected(currID);
			}catch(Exception e){
				MessageBox.Show(e.ToString(), "Exception in BattleServer::ConnectionHandler()");
			}
        }
        
        /// <summary>
        /// Reads the 2-byte length, then queues a read of exactly that many bytes for
        /// HandlePackSyncListHelper. On a socket error the connection is closed instead.
        /// </summary>
        private void HandlePackSyncList(byte[] buffer, int id){
        	try{
        		ushort len = BitConverter.ToUInt16(buffer, 0);
        		
        		ConnectionManager cm = (ConnectionManager)m_CMs[id];
        		try{
        			cm.socketHandler.Read(len, HandlePackSyncListHelper, Global.PrimaryForm);
        		}catch(ObjectDisposedException e){
        			MessageBox.Show(e.ToString());
        		}catch(SocketException){
        			cm.Disconnect();
        		}
        	}catch(ArgumentOutOfRangeException e){
        		MessageBox.Show(e.ToString());
        	}
        }
        
        
        /// <summary>
        /// Gives the client's sync list to unit sync. Each waiting pass shows a message box and
        /// sleeps one second, so nothing goes on until UnitsProcessed returns true. If AddClient
        /// fails, the client is closed and no further read is queued. When the last pending list
        /// arrives, the count is 0 and the room is marked synced. Every connection then gets a
        /// fresh diff.
        /// </summary>
        private void HandlePackSyncListHelper(byte[] buffer, int id){
        	try{
        		string synclist = Encoding.ASCII.GetString(buffer);
        		while(!UnitSync.UnitsProcessed()){
        			MessageBox.Show("Waiting on unit syncer to finish processing units");
        			System.Threading.Thread.Sleep(TimeSpan.FromSeconds(1));
        		}
        		ConnectionManager cm = (ConnectionManager)m_CMs[id];
        		
				if(!UnitSync.AddClient(id, synclist)){
					MessageBox.Show("Failed to add client to unit sync server, kicking");
					cm.Disconnect();
					return;
				}
				
				m_UnsyncedCount--;
				m_Unsynced.Remove(id);
        		
				// Example: with two lists pending, the first arrival leaves 1 and nothing is
				// marked. The second leaves 0, which marks member 0 synced, broadcasts that, and
				// rebuilds the disabled units.
				if(m_UnsyncedCount==0){
					Global.battleRoom.m_BattleStateManager.SetSync(0);
					SendSyncedPack(0);
					Global.battleRoom.PopulateDisabledUnits();
				}
        		
			SendSyncLists();
			        		
			cm.socketHandler.Read(1, MessageLoop, Global.PrimaryForm);
        	}catch(ObjectDisposedException e){
        			MessageBox.Show(e.ToString());
        	}catch(NullReferenceException e){
        			MessageBox.Show(e.ToString());
        	}
        }
        
        /// <summary>
        /// Sends a 5-byte PACK_SYNCED packet, the type plus the 4-byte id, to every connection
        /// except the one keyed by id. With id 0 every connection receives it. A connection whose
        /// send fails is closed.
        /// </summary>
        private void SendSyncedPack(int id){
        	try{
				IDictionaryEnumerator en = m_CMs.GetEnumerator();
			
				// One buffer is reused for every receiver; its contents are the same for each.
				byte[] buffer = new byte[sizeof(byte) + sizeof(int)];
			
				while(en.MoveNext()){
					if((int)en.Key != id){
						ConnectionManager cm = (ConnectionManager)en.Value;
					
                        buffer[0] = (byte)BATTLEPACK.PACK_SYNCED;
                        BitConverter.GetBytes(id).CopyTo(buffer, 1);
                        
                        
                        try{
                            cm.Send(buffer);
                        }catch(SocketException){
							cm.Disconnect();
						}  
					}
				}
        	}catch(NullReferenceException e){
			MessageBox.Show(e.ToString());
			}catch(InvalidOperationException e){
				MessageBox.Show(e.ToString());
			}
        }
        
        /// <summary>
        /// The client reports that it is synced. The flag is set locally, all other connections are
        /// told, and the next packet type is read.
        /// </summary>
        private void HandlePackSynced(int id){
      
			Global.battleRoom.m_BattleStateManager.SetSync(id);
			SendSyncedPack(id);
			ConnectionManager cm = (ConnectionManager)m_CMs[id];
			cm.socketHandler.Read(1, MessageLoop, Global.PrimaryForm);
			
        }
        
        /// <summary>
        /// The one payload byte is the ally team to join. The alliance is added and broadcast only
        /// when both the member's and its team's m_InternalID are 0. In every case the next read is
        /// queued.
        /// </summary>
        private void HandlePackAddAlliance(byte[] buffer, int id){
        	try{
        	
        		BattleStateManager.BattleMemberInfo bmi = 
        			(BattleStateManager.BattleMemberInfo)Global.battleRoom.m_BattleStateManager.Members[id];
        		
        		byte teamid = (byte)bmi.m_TeamID;
        		// The member's own ally team comes from its team's entry, not from the packet.
        		byte allyteamid = Global.battleRoom.m_BattleStateManager.Teams[teamid].m_AllyTeamID;
        		
        		byte toallyteamid = buffer[0];
        		
        		if(bmi.m_InternalID==0 && Global.battleRoom.m_BattleStateManager.Teams[teamid].m_InternalID==0){
        			Global.battleRoom.AddAlliance(allyteamid, toallyteamid);
        		
        			SendAlliance(allyteamid, toallyteamid);
        		}
        		
        		ConnectionManager cm = (ConnectionManager)m_CMs[id];
			
			
				cm.socketHandler.Read(1, MessageLoop, Global.PrimaryForm);
			}catch(Exception e){
				MessageBox.Show(e.ToString());
			}
        }
        /// <summary>
        /// Same checks as HandlePackAddAlliance, but it removes the alliance between the sender's
        /// ally team and the given one.
        /// </summary>
        private void HandlePackRemoveAlliance(byte[] buffer, int id){
        	try{
        	
        		BattleStateManager.BattleMemberInfo bmi = 
        			(BattleStateManager.BattleMemberInfo)Global.battleRoom.m_BattleStateManager.Members[id];
        		
        		byte teamid = (byte)bmi.m_TeamID;
        		byte allyteamid = Global.battleRoom.m_BattleStateManager.Teams[teamid].m_AllyTeamID;
        		
        		byte toallyteamid = buffer[0];
        		
        		if(bmi.m_InternalID==0 && Global.battleRoom.m_BattleStateManager.Teams[teamid].m_InternalID==0){
        			Global.battleRoom.RemoveAlliance(allyteamid, toallyteamid);
						
					SendRemoveAlliance(allyteamid, toallyteamid);
				}
        		
        		
				ConnectionManager cm = (ConnectionManager)m_CMs[id];
			
			
				cm.socketHandler.Read(1, MessageLoop, Global.PrimaryForm);
			}catch(Exception e){
				MessageBox.Show(e.ToString());
			}
        }
        
        /// <summary>
        /// Changes the side of the sender's own team to the payload byte and broadcasts it, but
        /// only when the member's m_InternalID is 0.
        /// </summary>
        private void HandlePackChangeSide(byte[] buffer, int id){
        	try{
        	
        		BattleStateManager.BattleMemberInfo bmi = 
        			(BattleStateManager.BattleMemberInfo)Global.battleRoom.m_BattleStateManager.Members[id];
        		
        		byte teamid = (byte)bmi.m_TeamID;
        		
        		
        		byte changeto = buffer[0];
        		
        		if(bmi.m_InternalID==0){
        			Global.battleRoom.Changeside(teamid, changeto);
						
					SendChangeSide(teamid, changeto);
				}
        		
        		
				ConnectionManager cm = (ConnectionManager)m_CMs[id];
			
			
				cm.socketHandler.Read(1, MessageLoop, Global.PrimaryForm);
			}catch(Exception e){
				MessageBox.Show(e.ToString());
			}
        }
        
        
        /// <summary>
        /// Payload byte 0 means not ready; any other value means ready. The change is applied
        /// through the battle room, and the next read is queued.
        /// </summary>
        private void HandlePackReady(byte[] buffer, int id){
        	try{
				if(buffer[0] == 0){
					Global.battleRoom.ChangeReady(false, id, false);
				}else{
					Global.battleRoom.ChangeReady(false, id, true);
				}
				ConnectionManager cm = (ConnectionManager)m_CMs[id];
			
			
				cm.socketHandler.Read(1, MessageLoop, Global.PrimaryForm);
			}catch(Exception e){
				MessageBox.Show(e.ToString());
			}
        }
        
        /// <summary>
        /// Moves the sending member to the team given by the payload byte. The battle room's
        /// ChangeTeam applies the change.
        /// </summary>
        private void HandlePackChangeTeam(byte[] buffer, int id){
        	try{
				BattleStateManager.TeamColor tempteam = (BattleStateManager.TeamColor)buffer[0];
				BattleStateManager.BattleMemberInfo tempbmi 
					= (BattleStateManager.BattleMemberInfo)Global.battleRoom.m_BattleStateManager.Members[id];
				
				Global.battleRoom.ChangeTeam(tempbmi.m_ID, tempteam);
				
				ConnectionManager cm = (ConnectionManager)m_CMs[id];
				
				
				cm.socketHandler.Read(1, MessageLoop, Global.PrimaryForm);
				
        	}catch(Exception e){
        		MessageBox.Show(e.ToString());
        	}
        }
        
        /// <summary>
        /// Sets the ally team of the sender's team from the payload byte, only when the member's
        /// m_InternalID is 0.
        /// </summary>
        private void HandlePackChangeAllyTeam(byte[] buffer, int id){
        	try{
				BattleStateManager.TeamColor tempteam = (BattleStateManager.TeamColor)buffer[0];
				BattleStateManager.BattleMemberInfo tempbmi 
					= (BattleStateManager.BattleMemberInfo)Global.battleRoom.m_BattleStateManager.Members[id];
				
				if(tempbmi.m_InternalID==0){
					Global.battleRoom.ChangeAllyTeam(false, (byte)tempbmi.m_TeamID, (byte)tempteam);
				}
				
				ConnectionManager cm = (ConnectionManager)m_CMs[id];
				
				
				cm.socketHandler.Read(1, MessageLoop, Global.PrimaryForm);
				
        	}catch(Exception e){
        		MessageBox.Show(e.ToString());
        	}
        }
        
        /// <summary>
        /// After the 2-byte length, a chat packet carries 4 bytes plus the text; for "hi", 6 bytes
        /// are read. A length over MAXMESSAGELEN closes the connection. The next MessageLoop read
        /// is queued right after the body read.
        /// </summary>
        private void HandlePackBattleMessage(byte[] buffer, int id){
        	try{
        		ushort len = BitConverter.ToUInt16(buffer, 0);
        		
        		int totallen = sizeof(int) + len;
        		
			ConnectionManager cm = (ConnectionManager)m_CMs[id];
			
			if(len > CONSTANTS.MAXMESSAGELEN){
				cm.Disconnect();
				return;
			}

			cm.socketHandler.Read(totallen, delegate(byte[] data){
				// The first 4 bytes are overwritten with this connection's ID. The relayed sender
				// is therefore always the real connection, whatever those bytes held.
				BitConverter.GetBytes(id).CopyTo(data, 0);
				HandlePackBattleMessageQuote(data);
			}, Global.PrimaryForm);
			
			cm.socketHandler.Read(1, MessageLoop, Global.PrimaryForm);
        	}catch(Exception e){
        		MessageBox.Show(e.ToString());
        	}
        }
        
        /// <summary>
        /// Splits the buffer into the 4-byte sender ID and the ASCII text. The text is relayed to
        /// all connections and shown locally.
        /// </summary>
        private void HandlePackBattleMessageQuote(byte[] buffer){
        	try{
			int id = BitConverter.ToInt32(buffer, 0);
			string message = Encoding.ASCII.GetString(buffer, sizeof(int), buffer.Length - sizeof(int));
			
			SendMessage(id, message);
			Global.battleRoom.PostMessage(id, message);
        	}catch(Exception e){
        		MessageBox.Show(e.ToString());
        	}
        }
        
        /// <summary>
        /// Expects the member to be removed from the tables already. The player count therefore
        /// excludes it, starts at 1, and adds each remaining non-spectator. Every connection then
        /// gets PACK_LEAVE with the 4-byte ID, and the lobby server gets the new size.
        /// </summary>
        private void SendUserDisconnect(int id){
			IDictionaryEnumerator en = m_UserInfoByConnID.GetEnumerator();
			byte currentusers = 1;
			while(en.MoveNext()){
				BattleStateManager.BattleMemberInfo bmitemp = (BattleStateManager.BattleMemberInfo)en.Value;
					
				if(!bmitemp.m_bSpectator) currentusers++;
			}
				
			en = m_CMs.GetEnumerator();
				
			while(en.MoveNext()){
					
				if((int)en.Key != 0){
					ConnectionManager cm = (ConnectionManager)en.Value;
					lock(cm){
						cm.Send((byte)BATTLEPACK.PACK_LEAVE);
						cm.Send(BitConverter.GetBytes(id));
					}
				}
					
			}
				
			if(Global.connMan != null && Global.connMan.Connected){
				Global.connMan.Send((byte)PACKETS.PACK_BATTLESIZEUPDATE);
				Global.connMan.Send(currentusers);
			}
        	
        }
        
        /// <summary>
        /// Removes the member, then counts the remaining connections' non-spectators, starting at 1
        /// and skipping bmi by reference. The lobby server is sent that count only if bmi was a
        /// player.
        /// </summary>
        private void HandlePackLeaveBattle(BattleStateManager.BattleMemberInfo bmi){
        	try{
        		UserDisconnected(bmi.m_ConnID);
			
				IDictionaryEnumerator en = m_CMs.GetEnumerator();
			
			
				byte currentusers = 1;
			
				while(en.MoveNext()){
					BattleStateManager.BattleMemberInfo bmitemp
						= (BattleStateManager.BattleMemberInfo)m_UserInfoByConnID[(int)en.Key];
					
					if(!ReferenceEquals(bmitemp, bmi)){
						if(!bmitemp.m_bSpectator) currentusers++;
					}
				}
			
			
				if(!bmi.m_bSpectator && Global.connMan != null && Global.connMan.Connected){
					Global.connMan.Send((byte)PACKETS.PACK_BATTLESIZEUPDATE);
					Global.connMan.Send(currentusers);
				}
        	
			
			}catch(Exception e){
				MessageBox.Show(e.ToString());
			}
        }
        
        /// <summary>
        /// Only sends PACK_BOOTED; this method does not close the connection or remove the member.
        /// </summary>
        public void BootUser(BattleStateManager.BattleMemberInfo bmi){
        	try{
				ConnectionManager cm = (ConnectionManager)m_CMs[bmi.m_ConnID];
			
				cm.Send((byte)BATTLEPACK.PACK_BOOTED);
			}catch(Exception e){
				MessageBox.Show(e.ToString());
			}
        }
        
        /// <summary>
        /// Sends a chat packet to every connection: type, 2-byte length, 4-byte sender ID, ASCII
        /// text. Text of 65535 characters or more returns false and sends nothing, because its
        /// length would not fit in the ushort.
        /// </summary>
        public bool SendMessage(int id, string data){

        	if(data.Length >= System.UInt16.MaxValue) 
        		return false;
        		
        	ushort len = (ushort)data.Length;
        	byte[] datagram = Encoding.ASCII.GetBytes(data);
        	
        	
			IDictionaryEnumerator en = m_CMs.GetEnumerator();
			while(en.MoveNext()){
				if((int)en.Key != 0){

					ConnectionManager cm = (ConnectionManager)en.Value;
					lock(cm){
						cm.Send((byte)BATTLEPACK.PACK_MESSAGE);
						cm.Send(BitConverter.GetBytes(len));
						cm.Send(BitConverter.GetBytes(id));
						cm.Send(datagram);
					}
				}
			}
			
			return true;
        }
        
        /// <summary>
        /// Sends the map name, padded with NULs to MAXMAPNAME, to every connection. If the lobby
        /// link is up, the lobby server also gets it as PACK_MAPUPDATE.
        /// </summary>
        public void SendChangeMap(string filename){
			IDictionaryEnumerator en = m_CMs.GetEnumerator();
		
			while(en.MoveNext()){
				if((int)en.Key != 0){
					ConnectionManager cm = (ConnectionManager)en.Value;
					lock(cm){
						cm.Send((byte)BATTLEPACK.PACK_MAP);
						cm.Send(Encoding.ASCII.GetBytes(filename.PadRight(CONSTANTS.MAXMAPNAME, '\0')));
					}
                }
        	}
			if(Global.connMan != null && Global.connMan.Connected){
				Global.connMan.Send((byte)PACKETS.PACK_MAPUPDATE);
				Global.connMan.Send(Encoding.ASCII.GetBytes(filename.PadRight(CONSTANTS.MAXMAPNAME, '\0')));
			}
        }
        
        /// <summary>
        /// Broadcasts to every connection, including the one whose team changed side.
        /// </summary>
        public void SendChangeSide(byte team, byte to){
        	try{
				IDictionaryEnumerator en = m_CMs.GetEnumerator();
			
				while(en.MoveNext()){
					ConnectionManager cm = (ConnectionManager)en.Value;
					lock(cm){
						cm.Send((byte)BATTLEPACK.PACK_CHANGESIDE);
						cm.Send(team);
						cm.Send(to);
					}
				}
			}catch(Exception e){
				MessageBox.Show(e.ToString());
			}
        }
        
        /// <summary>
        /// Sends the new alliance to every connection.
        /// </summary>
        public void SendAlliance(byte team, byte to){
        	try{
				IDictionaryEnumerator en = m_CMs.GetEnumerator();
			
				while(en.MoveNext()){
					ConnectionManager cm = (ConnectionManager)en.Value;
					lock(cm){
						cm.Send((byte)BATTLEPACK.PACK_ALLIANCE);
						cm.Send(team);
						cm.Send(to);
					}
				}
			}catch(Exception e){
				MessageBox.Show(e.ToString());
			}
        }
        
        /// <summary>
        /// Sends the removed alliance to every connection.
        /// </summary>
        public void SendRemoveAlliance(byte team, byte to){
        	try{
				IDictionaryEnumerator en = m_CMs.GetEnumerator();
			
				while(en.MoveNext()){
					ConnectionManager cm = (ConnectionManager)en.Value;
					lock(cm){
						cm.Send((byte)BATTLEPACK.PACK_REMOVEALLIANCE);
						cm.Send(team);
						cm.Send(to);
					}
				}
			}catch(Exception e){
				MessageBox.Show(e.ToString());
			}
        }
        
        /// <summary>
        /// Sends a PACK_READY packet to every connection except the one keyed by id: the 4-byte id,
        /// then 1 for ready or 0.
        /// </summary>
        public void SendReadyState(int id, bool state){
        	
        	IDictionaryEnumerator en = m_CMs.GetEnumerator();
				
			while(en.MoveNext()){
				if((int)en.Key != id){
					ConnectionManager cm = (ConnectionManager)en.Value;
					lock(cm){
						cm.Send((byte)BATTLEPACK.PACK_READY);
						cm.Send(BitConverter.GetBytes(id));
					
						if(state){
							cm.Send((byte)1);
						}else{
							cm.Send((byte)0);
						}
					}
				}
			}
        }
		
		/// <summary>
		/// Writes "name: text" to the chat box, or "id: text" when userid is not a member. It
		/// always returns true.
		/// </summary>
		public bool PostMessage(int userid, string data){
			
			if(Global.battleRoom.m_BattleStateManager.Members.ContainsKey(userid)){
				BattleStateManager.BattleMemberInfo bmi = 
					(BattleStateManager.BattleMemberInfo)Global.battleRoom.m_BattleStateManager.Members[userid];
				
				
				m_PrevMessages.AppendText(bmi.m_Name.ToString() + ": ");
				
			}else{
				m_PrevMessages.AppendText(userid + ": ");
			}
			
			m_PrevMessages.AppendText(data + "\n");
    		
    		m_PrevMessages.Update();
    		
    		// When the chat box does not have focus, a WM_VSCROLL with SB_BOTTOM scrolls it to its
    		// last line.
    		if(!m_PrevMessages.Focused){
    			SendMessage(m_PrevMessages.Handle, Win32.WM_VSCROLL, Win32.SB_BOTTOM, 0);
    		}
			
			return true;
		}
		
		/// <summary>
		/// Shuts the server down: frees unit sync, clears the room, closes the listener and every
		/// connection. The finally block always empties the tables, stops all timers and, if the
		/// lobby link is up, sends PACK_LEAVEBATTLE. Because m_Listener ends up null, StartServer
		/// can run again afterwards.
		/// </summary>
		public void Stop(){
            try{
				UnitSync.Free();
				Global.battleRoom.m_BattleStateManager.Clear(true);
				
				try{
					
					if(m_Listener != null){
						// Closing the listener makes the pending accept end with
						// ObjectDisposedException, which AcceptConnection treats as the end of
						// accepting.
						m_Listener.Close();
					}
				    m_Listener = null;
				}catch(SocketException){
				    
				}
                IDictionaryEnumerator en = m_CMs.GetEnumerator();
                        
                while(en.MoveNext()){
                    try{
        				ConnectionManager tempcm = (ConnectionManager)en.Value;

        				tempcm.Disconnect();
        			    
        			}catch(SocketException){
        				
        			}
                }
                        
			}catch(Exception e){
				MessageBox.Show(e.ToString());
			}finally{
				m_CMs.Clear();
				m_UserInfoByConnID.Clear();
				foreach(ConnectionTimer ct in m_ConnTimers.Values)
					ct.Stop();
				m_ConnTimers.Clear();
				if(Global.connMan != null && Global.connMan.Connected){
					try{
						Global.connMan.Send((byte)PACKETS.PACK_LEAVEBATTLE);
					}catch(SocketException){
					}
				}
			}
		}
	}
}
