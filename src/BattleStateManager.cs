using System;
using System.Windows.Forms;
using System.IO;

using ClientControls;

namespace SpringClient
{
	/// <summary>
	/// Tracks who is in the battle room, their team and ally team, and the list rows and controls
	/// that show them. Team and ally team lists are indexed by internal IDs, so every method that
	/// moves a member keeps the two in step.
	/// </summary>
	public class BattleStateManager
	{
		// Info class for each currently connected battle member
		#region BattleMemberInfo
		public class BattleMemberInfo
		{
			public int m_ID;			// User ID of this member
			public int m_ConnID;		// Connection ID of this member
			public string m_Name;		// Username of this member
			public string m_Clan;		// Clan of this member
			/// <summary>
			/// Position of this member in its team's m_Members list. RemoveAt uses it directly, so
			/// it must match the list index. Zero marks the team leader.
			/// </summary>
			public byte m_InternalID;   // ID of this member within the team

			public bool m_Synced = false;    // Whether or not this user is synced
			public bool m_currUser = false;  // Whether one of these is the current user's entry or not
			public bool	m_bSpectator;    // Whether this user is a spectator or not

			/// <summary>
			/// NONE (255) means the member has not been placed in a team yet.
			/// </summary>
			public TeamColor m_TeamID;				// ID of this members team
			public ListViewItem m_lvi;				// ListView entry for this member
			public ComboBox m_CBTeam;				// ComboBox for the teams selection
			public ComboBox m_CBAllyTeam;				// ComboBox for the ally teams selection
			public CheckBox m_checkReady;			// CheckBox for Ready option
			public AllyState m_allyState;
		};
		#endregion
		// Info class for each team
		#region TeamInfo
		public class TeamInfo
		{
			/// <summary>
			/// Index into m_Teams, from 0 to MAXTEAMS - 1.
			/// </summary>
			public byte m_TeamID;				// The ID of this team
			/// <summary>
			/// 255 (TeamColor.NONE) means the team is in no ally team. The constructor and Clear
			/// start it at 255.
			/// </summary>
			public byte m_AllyTeamID;			// The ID of the ally team which this team is part of
			/// <summary>
			/// Position of this team in its ally team's m_Members list. TeamChangeAllyTeam removes
			/// by this index.
			/// </summary>
			public byte m_InternalID;			// The ID of this team within its ally team
			/// <summary>
			/// May hold null placeholders when a member is given an internal ID past the end of the
			/// list.
			/// </summary>
			public System.Collections.ArrayList m_Members; // The list of team members which are part of this team.
			public SIDE m_Side;				// The side this team is assigned
		};
		#endregion
		// Info class for each ally team
		#region AllyTeamInfo
		public class AllyTeamInfo
		{
			public byte m_AllyTeamID;          // The ID of this ally team
			public System.Collections.ArrayList m_Members;  // The teams which are part of this ally team
			/// <summary>
			/// Holds ally team IDs as bytes, not TeamInfo objects. The link is one-way: A allied to
			/// B does not put A in B's list.
			/// </summary>
			public System.Collections.ArrayList m_AlliedTo; // The teams which this ally team has allied to
		};
		#endregion

		/// <summary>
		/// Sizes both the team and ally team arrays and the choices in each selector, which are 0
		/// to 6.
		/// </summary>
		private const int MAXTEAMS = 7;

		/// <summary>
		/// Keys are the int user IDs passed to AddMember, and values are BattleMemberInfo.
		/// </summary>
		System.Collections.Hashtable    m_Members;  // Maps the client IDs of the current members
				// to their entries within m_OrderedMembers

		TeamInfo[]						m_Teams;    // The teams in this battle
		AllyTeamInfo[]					m_AllyTeams;// The ally teams in this battle

		/// <summary>
		/// Keeps join order, which the hashtable does not.
		/// </summary>
		System.Collections.ArrayList	m_OrderedMembers; // The ordered list of current members

		BattleMemberInfo				m_Self; // The info for the local user

		StreamWriter					m_DebugWriter;

		public int metal;
		public int energy;
		public int maxUnits;
		public int startPosType;
		public int gameGoalType;

		ListViewEx						m_lv;
		Button							m_Start;
		MenuItem						m_menuOptions;

		public System.Collections.Hashtable Members
		{
			get { return m_Members; }
		}

		public TeamInfo[] Teams
		{
			get { return m_Teams; }
		}

		public AllyTeamInfo[] AllyTeams
		{
			get { return m_AllyTeams; }
		}

		public System.Collections.ArrayList OrderedMembers
		{
			get { return m_OrderedMembers; }
		}

		bool m_Debug = false;

		// Colour enumeration, maps the colour selected for each team to the static team number
		#region TeamColor
		public enum TeamColor : int
		{
			BLUE    = 0,
			RED     = 1,
			GREEN   = 2,
			YELLOW  = 3,
			ORANGE  = 4,
			WHITE   = 5,
			BLACK   = 6,
			/// <summary>
			/// Also used as the "none" value for byte team and ally team IDs.
			/// </summary>
			NONE    = 255
		};
		#endregion
		/// <summary>
		/// The numeric value is used directly as the list row's ImageIndex.
		/// </summary>
		public enum SIDE : int
		{
			ARM     = 0,
			CORE    = 1
		};

		public BattleStateManager(ListViewEx lve, Button Start, MenuItem menuOptions)
		{
			if(m_Debug)
				m_DebugWriter = new StreamWriter(File.OpenWrite("bsmlog.txt"));

			m_Start = Start;
			m_lv = lve;
			m_menuOptions = menuOptions;

			// init array lists and tables
			m_Members = new System.Collections.Hashtable();
			m_Teams = new TeamInfo[BattleStateManager.MAXTEAMS];
			m_AllyTeams = new AllyTeamInfo[BattleStateManager.MAXTEAMS];

			m_OrderedMembers = new System.Collections.ArrayList();

			// Create the team info structures
			for(byte i=0; i<BattleStateManager.MAXTEAMS; i++)
			{
				m_Teams[i] = new TeamInfo();
				m_AllyTeams[i] = new AllyTeamInfo();
				m_Teams[i].m_TeamID = i;
				m_Teams[i].m_AllyTeamID = (byte)TeamColor.NONE;
				m_AllyTeams[i].m_AllyTeamID = i;

				m_Teams[i].m_Members = new System.Collections.ArrayList();
				m_AllyTeams[i].m_Members = new System.Collections.ArrayList();
				m_AllyTeams[i].m_AlliedTo = new System.Collections.ArrayList();
				m_Teams[i].m_InternalID = 0;
			}

			metal = 1000;
			energy = 1000;
			maxUnits = 500;
			startPosType = 0;
			gameGoalType = 0;
		}

		~BattleStateManager()
		{
			if(m_Debug)
				m_DebugWriter.Close();
		}

		#region SetSync / SetUnsync
		public bool SetSync(int id)
		{
			try
			{
				BattleMemberInfo info = (BattleMemberInfo)m_Members[id];
				info.m_Synced = true;
				// Column 5 shows sync state: "*" when synced, empty when not.
				info.m_lvi.SubItems[5].Text = "*";

				return true;
			}
			catch(Exception e)
			{
				MessageBox.Show(e.ToString());
				return false;
			}
		}

		public bool SetUnsync(int id)
		{
			try
			{
				BattleMemberInfo info = (BattleMemberInfo)m_Members[id];
				info.m_Synced = false;
				info.m_lvi.SubItems[5].Text = "";

				return true;
			}
			catch(Exception e)
			{
				MessageBox.Show(e.ToString());
				return false;
			}
		}

		public void SetUnsyncAll()
		{
			try
			{
				System.Collections.IDictionaryEnumerator enumerator = m_Members.GetEnumerator();

				while(enumerator.MoveNext())
				{
					BattleMemberInfo info = (BattleMemberInfo)enumerator.Value;
					info.m_Synced = false;
					info.m_lvi.SubItems[5].Text = "";
				}
			}
			catch(Exception e)
			{
				MessageBox.Show(e.ToString());
			}
		}

		#endregion

		#region SetTeamLeader
		public void SetTeamLeader(int id)
		{
			if(!m_Members.ContainsKey(id))
				throw new Exception(string.Format("User {0} does not exist in the battle room", id));

			// Get the info for this member
			BattleMemberInfo bmi = (BattleMemberInfo)m_Members[id];
			// Spectators have no team, so there is no leader to change.
			if(bmi.m_bSpectator) return;

			// Get the members team info
			TeamInfo ti = (TeamInfo)m_Teams[(byte)bmi.m_TeamID];

			// For each team member, disable the ally team selection of the old leader and
			//  renumber their internal IDs
			foreach(BattleMemberInfo membi in ti.m_Members)
			{
				// Members above the new leader's old position shift down one to fill the gap.
				// Example: if the member at 2 becomes leader, members at 0 and 1 move to 1 and 2,
				// and the member at 3 stays at 3.
				if(membi != null && !ReferenceEquals(bmi, membi))
				{
					// The old leader loses the ally team selector. If that is the local user, the
					// options menu is disabled too.
					if(membi.m_InternalID == 0)
					{
						membi.m_CBAllyTeam.Enabled = false;

						if(Equals(membi, m_Self))
							m_menuOptions.Enabled = false;
					}
					if(membi.m_InternalID < bmi.m_InternalID)
						membi.m_InternalID++;
				}
			}
			// Set the ID to zero, and move the member to the head of the list to match
			bmi.m_InternalID = 0;
			ti.m_Members.Remove(bmi);
			ti.m_Members.Insert(0, bmi);

			// If it is the local user, enable the cb and options
			if(Equals(bmi, m_Self))
			{
				bmi.m_CBAllyTeam.Enabled = true;
				m_menuOptions.Enabled = true;
			}
		}
		#endregion

		#region SetReady SetNotReady
		public void SetReady(int id)
		{
			try
			{
				if(!m_Members.Contains(id))
					return;
				BattleMemberInfo info = (BattleMemberInfo)m_Members[id];
				if(info.m_bSpectator)
					return;

				info.m_checkReady.Checked = true;

				if(m_Start != null)
				{
					// Determine if everyone is ready or not
					System.Collections.IDictionaryEnumerator enumerator = m_Members.GetEnumerator();

					bool AllReady = true;
					while(enumerator.MoveNext())
					{
						// Spectators are skipped, so a room holding only spectators counts as all
						// ready.
						if(!((BattleMemberInfo)enumerator.Value).m_bSpectator && !((BattleMemberInfo)enumerator.Value).m_checkReady.Checked)
						{
							AllReady = false;
							break;
						}
					}

					// If everyone is ready, we can enable the Start button
					if(AllReady)
						m_Start.Enabled = true;
				}
			}
			catch(Exception e)
			{
				MessageBox.Show(e.ToString());
			}
		}

		public void SetNotReady(int id)
		{
			try
			{
				if(!m_Members.Contains(id))
					return;
				BattleMemberInfo info = (BattleMemberInfo)m_Members[id];
				if(info.m_bSpectator)
					return;

				// One member not ready is enough to disable Start, so the other members are not
				// checked here.
				info.m_checkReady.Checked = false;

				// If not everyone is ready, we cannot have the Start button enabled
				if(m_Start != null)
					m_Start.Enabled = false;
			}
			catch(Exception e)
			{
				MessageBox.Show(e.ToString());
			}
		}
		#endregion

		#region Clear
		public void Clear(bool server)
		{
			m_Members.Clear();
			m_OrderedMembers.Clear();

			foreach(AllyTeamInfo ally in m_AllyTeams)
			{
				ally.m_Members.Clear();
				ally.m_AlliedTo.Clear();
			}

			foreach(TeamInfo team in m_Teams)
			{
				team.m_Members.Clear();
				team.m_InternalID = 0;
				// After Clear, every team starts in no ally team, so MemberChangeTeam will put
				// each new team into the ally team with its own number.
				team.m_AllyTeamID = (byte)TeamColor.NONE;
				team.m_Side = SIDE.ARM;
			}
		}
		#endregion

		#region GetUserTeam
		public TeamColor GetUserTeam(int id)
		{
			if(!m_Members.Contains(id))
				throw new Exception(string.Format("User {0} not found", id));

			BattleMemberInfo info = (BattleMemberInfo)m_Members[id];
			return info.m_TeamID;
		}
		#endregion

		#region GetAllyTeam
		public byte GetAllyTeam(TeamColor id)
		{
			return m_Teams[(byte)id].m_AllyTeamID;
		}
		#endregion



		#region AddMember
		/// <summary>
		/// id is used both as the hashtable key and as the connection ID. internalTeamId -1 means
		/// "append to the end of the team". A ready value other than zero means ready. Adding a
		/// second member with the same id throws from Hashtable.Add.
		/// </summary>
		public BattleMemberInfo AddMember(bool spectator, int id, bool self, TeamColor teamid, int internalTeamId, string name, string clan, byte ready)
		{
			BattleMemberInfo info = null;

			info = new BattleMemberInfo();
			if(self) m_Self = info;

			// Start is disabled while the new member is added. CheckReady at the end turns it back
			// on only if everyone, including the new member, is ready.
			if(m_Start != null)
				m_Start.Enabled = false;

			info.m_ConnID = id;
			info.m_bSpectator = spectator;
			info.m_ID = id;
			// Starts as NONE so MemberChangeTeam does not try to remove the member from an earlier
			// team.
			info.m_TeamID = TeamColor.NONE;
			info.m_currUser = self;

			if(internalTeamId == -1)
				info.m_InternalID = (byte)m_Teams[(byte)teamid].m_Members.Count;
			else
				info.m_InternalID = (byte)internalTeamId;

			// The row has six columns: name, team, ally team, ally state, ready and sync. The
			// embedded controls below use these column indexes.
			info.m_lvi = new ListViewItem(new string[] {name, "", "", "", "", ""}, 2);
			m_lv.Items.Add(info.m_lvi);

			info.m_Name = name;
			info.m_Clan = clan;
			m_Members.Add(id, info);
			m_OrderedMembers.Add(info);

			if(!spectator)
			{   // Not a spectator
				info.m_lvi.ImageIndex = (int)(m_Teams[(int)teamid].m_Side);
				ComboBox CBTeam = new ComboBox();
				CheckBox checkReady = new CheckBox();
				ComboBox CBAllyTeam = new ComboBox();

				// Create the CBTeam for this user
				CBTeam.DropDownStyle = ComboBoxStyle.DropDownList;
	
				for(int i=0; i<MAXTEAMS; i++)
					CBTeam.Items.Add(i.ToString());

				CBTeam.Name = "TeamSelect";
				for(int i=0; i < BattleStateManager.MAXTEAMS; i++)
					CBAllyTeam.Items.Add(i.ToString());
				CBAllyTeam.Name = "AllyTeamSelect";

				info.m_CBTeam = CBTeam;
				info.m_CBAllyTeam = CBAllyTeam;
				info.m_checkReady = checkReady;
				// Must run after the combo boxes are assigned, because MemberChangeTeam sets their
				// SelectedIndex. The selected-index handler is attached after this call, so this
				// first selection does not send a team change.
				MemberChangeTeam(id, (byte)teamid, info.m_InternalID);

				// Enable only if current user
				if(self)
				{
					CBTeam.Enabled = true;
					CBTeam.SelectedIndexChanged += new EventHandler(this.SelfTeamSelectedIndexChanged);
				}
				else
					CBTeam.Enabled = false;

				// Add Ctrl
				m_lv.AddEmbeddedControl(CBTeam, 1, m_lv.Items.Count-1, DockStyle.Fill);
				
				// Setup get the ally team selected index changed
				if(self)
					CBAllyTeam.SelectedIndexChanged += new EventHandler(SelfAllyTeamSelectedIndexChanged);

				// Only the local user, and only as team leader (internal ID 0), picks the ally
				// team for the whole team.
				if(self && info.m_InternalID==0)
					CBAllyTeam.Enabled = true;
				else
					CBAllyTeam.Enabled = false;

				CBAllyTeam.DropDownStyle = ComboBoxStyle.DropDownList;

				checkReady.Checked = false;
				// Set before CheckedChanged is wired up, so the initial ready state is not sent
				// back to the server.
				if(ready != 0) checkReady.Checked = true;

				if(self)
				{
					checkReady.Enabled = true;
					checkReady.CheckedChanged += new EventHandler(this.checkReady_CheckedChanged);
				}
				else
					checkReady.Enabled = false;

				m_lv.AddEmbeddedControl(CBAllyTeam, 2, m_lv.Items.Count-1, DockStyle.Fill);
				m_lv.AddEmbeddedControl(checkReady, 4, m_lv.Items.Count-1, DockStyle.Left);

				if(self && info.m_InternalID==0)
					m_menuOptions.Enabled = true;
				else
					m_menuOptions.Enabled = false;

				UpdateAllyStates();
			}

			DebugOut("AddMember", (byte)info.m_ConnID, (byte)0);

			CheckReady();
			return info;
		}

		private void DebugOut(string func, byte from, byte to)
		{
			if(!m_Debug) return;
			m_DebugWriter.WriteLine("{0} called with {1} to {2}", func, from.ToString(), to.ToString());
			m_DebugWriter.WriteLine("Teams");
			for(int t = 0; t < m_Teams.Length; t++)
			{
				m_DebugWriter.WriteLine("Team: {0}    Allyteam: {1}", t.ToString(), m_Teams[t].m_AllyTeamID.ToString());
				for(int m = 0; m < m_Teams[t].m_Members.Count; m++)
				{
					m_DebugWriter.WriteLine("\tMember: {0} Team: {1}", ((BattleMemberInfo)(m_Teams[t].m_Members[m])).m_ConnID.ToString(),
						((BattleMemberInfo)(m_Teams[t].m_Members[m])).m_TeamID.ToString());
				}
				m_DebugWriter.WriteLine("");
			}

			m_DebugWriter.WriteLine("AllyTeams");
			for(int t = 0; t < m_AllyTeams.Length; t++)
			{
				m_DebugWriter.WriteLine("AllyTeam: {0}", t.ToString());
				for(int m = 0; m < m_AllyTeams[t].m_Members.Count; m++)
				{
					m_DebugWriter.WriteLine("\tMember: {0}  AllyTeam: {1}", ((TeamInfo)(m_AllyTeams[t].m_Members[m])).m_TeamID.ToString(),
						((TeamInfo)(m_AllyTeams[t].m_Members[m])).m_AllyTeamID);
				}
				m_DebugWriter.WriteLine("");
			}
			m_DebugWriter.WriteLine("----------------------------------");

			m_DebugWriter.Flush();
		}

		private void SelfTeamSelectedIndexChanged(object sender, System.EventArgs e)
		{
			ComboBox cb = (ComboBox)sender;
			// Disabled boxes are skipped, so programmatic changes to other members' boxes send
			// nothing.
			if(!cb.Enabled) return;

			Global.battleRoom.ChangeTeam(Global.battleRoom.GetID(), (TeamColor)cb.SelectedIndex);
		}

		private void SelfAllyTeamSelectedIndexChanged(object sender, System.EventArgs e)
		{
			ComboBox cb = (ComboBox)sender;
			if(!cb.Enabled) return;

			Global.battleRoom.ChangeAllyTeam(true, (byte)GetUserTeam(Global.battleRoom.GetID()), (byte)cb.SelectedIndex);
		}

		#endregion


		#region MiscTeamAllyChange

		public void TeamChangeSide(byte team, byte toSide)
		{
			// team is a byte, so only the upper bound can actually reject a value.
			if(team < 0 || team >= m_Teams.Length) return;

			TeamInfo info = m_Teams[team];

			info.m_Side = (SIDE)toSide;

			System.Collections.IDictionaryEnumerator enumerator = m_Members.GetEnumerator();

			while(enumerator.MoveNext())
			{	// enumerate all existing users
				BattleMemberInfo memberinfo = (BattleMemberInfo)enumerator.Value;
				if((byte)memberinfo.m_TeamID == team)
				{	// if this member is in the team
					memberinfo.m_lvi.ImageIndex = (int)toSide;	// change its icon
				}
			}
		}


		public void MemberChangeTeam(int userid, byte toteam, byte internalid)
		{
			if(!m_Members.Contains(userid)) return;

			BattleMemberInfo memberinfo = (BattleMemberInfo)m_Members[userid];
			if(memberinfo.m_bSpectator) return;

			// The member's slot in the old team is found by m_InternalID, so that ID must still be
			// the member's list position at this point.
			byte fromteam = (byte)memberinfo.m_TeamID;
			
			if(fromteam != (byte)TeamColor.NONE)
			{
				m_Teams[fromteam].m_Members.RemoveAt(memberinfo.m_InternalID);
			}
			memberinfo.m_TeamID = (TeamColor)toteam;

			// 255 means append. Any other value places the member at that position, padding the
			// list with nulls when it is past the end. Example: a team of 1 and internalid 3
			// inserts nulls at 1 and 2, then adds the member at 3.
			if(internalid == 255)
			{			
				memberinfo.m_InternalID = (byte)m_Teams[(byte)memberinfo.m_TeamID].m_Members.Count;
				m_Teams[(byte)memberinfo.m_TeamID].m_Members.Add(memberinfo);
			}
			else
			{
				if(internalid > (byte)m_Teams[(byte)memberinfo.m_TeamID].m_Members.Count)
				{
					for(byte b=(byte)m_Teams[(byte)memberinfo.m_TeamID].m_Members.Count; b<internalid; b++)
						m_Teams[(byte)memberinfo.m_TeamID].m_Members.Insert(b, null);
				}

				memberinfo.m_InternalID = internalid;
				// A member listed after a higher one of its team takes its placeholder
				if(internalid < m_Teams[(byte)memberinfo.m_TeamID].m_Members.Count && m_Teams[(byte)memberinfo.m_TeamID].m_Members[internalid] == null)
					m_Teams[(byte)memberinfo.m_TeamID].m_Members[internalid] = memberinfo;
				else
					m_Teams[(byte)memberinfo.m_TeamID].m_Members.Add(memberinfo);
			}
		
			// Remove the empty team if necessary
			if(fromteam != (byte)TeamColor.NONE && m_Teams[fromteam].m_Members.Count == 0)
			{
				// Remove this team from its ally team
				byte ateam = m_Teams[fromteam].m_AllyTeamID;
				m_AllyTeams[ateam].m_Members.Remove(m_Teams[fromteam]);
				m_Teams[fromteam].m_InternalID = 0;
				m_Teams[fromteam].m_AllyTeamID = (byte)TeamColor.NONE;
				m_Teams[fromteam].m_Side = SIDE.ARM;

				// Clear the ally teams allies if there are now are no teams in it
				if(m_AllyTeams[ateam].m_Members.Count == 0)
				{
					m_AllyTeams[ateam].m_AlliedTo.Clear();
					foreach(AllyTeamInfo aei in m_AllyTeams)
						if(aei.m_AlliedTo.Contains(ateam))
							aei.m_AlliedTo.Remove(ateam);
				}
			}

			// A team that has just gained its first member joins the ally team with the same
			// number as the team.
			if(m_Teams[(byte)memberinfo.m_TeamID].m_AllyTeamID == (byte)TeamColor.NONE)
				TeamChangeAllyTeam((byte)memberinfo.m_TeamID, (byte)memberinfo.m_TeamID);

			memberinfo.m_lvi.ImageIndex = (int)(m_Teams[toteam].m_Side);
			ComboBox CBTeam = memberinfo.m_CBTeam;
			ComboBox CBAllyTeam = memberinfo.m_CBAllyTeam;

			CBTeam.SelectedIndex = toteam;
			CBAllyTeam.SelectedIndex = (int)(m_Teams[(byte)memberinfo.m_TeamID].m_AllyTeamID);

			UpdateAllyStates();
			DebugOut("MemberChangeTeam", (byte)userid, toteam);
		}

		/// <summary>
		/// Renumbers team and member internal IDs by list order, skipping nulls. The local user
		/// gets the ally selector and options menu only as leader. Then, for every other player in
		/// a different ally team, it shows whether alliances exist in each direction.
		/// </summary>
		private void UpdateAllyStates()
		{
			if(m_Self == null) return;
			if(m_Self.m_bSpectator) return;
			
			// Update internal ids for users and teams
			foreach(AllyTeamInfo ai in m_AllyTeams)
			{
				byte team_id=0;
				foreach(TeamInfo ti in ai.m_Members)
				{
					if(ti == null) continue;
					ti.m_InternalID = team_id++;
					byte id = 0;
					foreach(BattleMemberInfo bi in ti.m_Members)
					{
						if(bi == null) continue;
						bi.m_InternalID = id++;
						if(bi.m_currUser)
						{
							if(bi.m_InternalID == 0)
							{
								bi.m_CBAllyTeam.Enabled = true;
								m_menuOptions.Enabled = true;
							}
							else
							{
								bi.m_CBAllyTeam.Enabled = false;
								m_menuOptions.Enabled = false;
							}
						}
					}
				}
			}
			
			System.Collections.IDictionaryEnumerator enumerator = m_Members.GetEnumerator();
			TeamInfo self_ti = m_Teams[(byte)m_Self.m_TeamID];
			AllyTeamInfo self_ai = m_AllyTeams[(byte)self_ti.m_AllyTeamID];

			// For each user determine whether theay are allied to self and self is allied to them
			while(enumerator.MoveNext())
			{
				BattleMemberInfo bmi = (BattleMemberInfo)enumerator.Value;

				// Exclude the current user and spectators
				if(bmi.m_currUser || bmi.m_bSpectator) continue;
			
				TeamInfo ti = m_Teams[(byte)bmi.m_TeamID];
				AllyTeamInfo ai = m_AllyTeams[(byte)ti.m_AllyTeamID];

				// Members in the same ally team as the local user are allied by definition, so no
				// ally state control is shown for them.
				if(ti.m_AllyTeamID == self_ti.m_AllyTeamID)
				{	// If they are on the same ally team, dont need an allystate control
					if(bmi.m_allyState != null)
					{	// remove it if one already exists
						m_lv.RemoveEmbeddedControl(bmi.m_allyState);
						bmi.m_allyState.Dispose();
						bmi.m_allyState = null;
					}
				}
				else
				{	// if they are not on the same ally team
					// ensure there is an allystate control for this user
					if(bmi.m_allyState == null)
					{
						bmi.m_allyState = new AllyState();
						bmi.m_allyState.Click += new EventHandler(m_allyState_Click);
						m_lv.AddEmbeddedControl(bmi.m_allyState, 3, m_lv.Items.IndexOf(bmi.m_lvi), DockStyle.Fill);
						bmi.m_allyState.Invalidate();
					}
					
					// determine if they are allied from us
					bool fnd = false;
					// AlliedFrom shows that their ally team lists the local user's ally team.
					// AlliedTo shows the reverse.
					foreach(byte b in ai.m_AlliedTo)
					{
						if(b == (byte)self_ti.m_AllyTeamID)
						{
							bmi.m_allyState.AlliedFrom(true);
							fnd = true;
						}
					}
					if(!fnd) bmi.m_allyState.AlliedFrom(false);

					// determine if we are allied from them
					fnd = false;
					foreach(byte b in self_ai.m_AlliedTo)
					{
						if(b == (byte)ti.m_AllyTeamID)
						{
							bmi.m_allyState.AlliedTo(true);
							fnd = true;
						}
					}
					if(!fnd) bmi.m_allyState.AlliedTo(false);
				}
			}
		}
		
		/// <summary>
		/// The team must be removed from its old ally team by its old internal ID before any
		/// internal IDs are renumbered. Teams that came after it in that ally team then move down
		/// one. The team is appended to the new ally team.
		/// </summary>
		public void TeamChangeAllyTeam(byte teamid, byte toallyteam)
		{
			byte fromteam = m_Teams[(byte)teamid].m_AllyTeamID;
			if(fromteam != (byte)TeamColor.NONE)
			{
				// Remove from the ally team
				m_AllyTeams[fromteam].m_Members.RemoveAt(m_Teams[teamid].m_InternalID);
			}
			
			foreach(TeamInfo i in m_Teams)
			{
				if(i.m_AllyTeamID == fromteam && i.m_InternalID > m_Teams[teamid].m_InternalID)
					i.m_InternalID--;
			}
			
			m_Teams[(byte)teamid].m_AllyTeamID = toallyteam;
			m_Teams[(byte)teamid].m_InternalID = (byte)m_AllyTeams[toallyteam].m_Members.Count;
			m_AllyTeams[toallyteam].m_Members.Add(m_Teams[teamid]);

			foreach(BattleMemberInfo bi in m_Teams[teamid].m_Members)
			{
				// The local leader's own box is left alone. Setting it would fire its handler and
				// send the change again.
				if(bi != null && !(bi.m_InternalID == 0 && bi.m_currUser))
					bi.m_CBAllyTeam.SelectedIndex = toallyteam;
			}
			
			// If we removed the last user from the ally team, clear the team alliances
			if(fromteam != (byte)TeamColor.NONE && m_AllyTeams[fromteam].m_Members.Count == 0)
			{
				m_AllyTeams[fromteam].m_AlliedTo.Clear();
				foreach(AllyTeamInfo aei in m_AllyTeams)
					if(aei.m_AlliedTo.Contains(fromteam))
						aei.m_AlliedTo.Remove(fromteam);
			}

			UpdateAllyStates();
			DebugOut("TeamChangeAllyTeam", teamid, toallyteam);
		}

		public void AddAlliance(byte fromally, byte toally)
		{
			// An ally team is never allied to itself. Duplicate alliances are ignored.
			if(fromally == toally) return;
			if(fromally < 0 || fromally >= m_AllyTeams.Length ||
				toally < 0 || toally >= m_AllyTeams.Length) return;

			foreach(byte i in m_AllyTeams[fromally].m_AlliedTo)
				if(i == toally) return;

			m_AllyTeams[fromally].m_AlliedTo.Add(toally);
			UpdateAllyStates();
		}

		public void RemoveAlliance(byte fromally, byte toally)
		{
			// Only the first matching entry is removed. Ally states are refreshed only if
			// something was removed.
			for(int i = 0; i < m_AllyTeams[fromally].m_AlliedTo.Count; i++)
			{
				if((byte)m_AllyTeams[fromally].m_AlliedTo[i] == toally)
				{
					m_AllyTeams[fromally].m_AlliedTo.RemoveAt(i);
					UpdateAllyStates();
					break;
				}
			}
		}
		#endregion

		#region RemoveMember
		public void RemoveMember(int id)
		{
			if(!m_Members.Contains(id)) return;

			BattleMemberInfo info = ((BattleMemberInfo)m_Members[id]);

			if(!info.m_bSpectator)
			{	// If not a spectator, remove from any teams and ally teams
				//  Cleaning up if it is the only user left of a team/ally team
				byte teamid = (byte)info.m_TeamID;
				// The member is removed by position, then members after it move down one so their
				// IDs match the list again.
				m_Teams[teamid].m_Members.RemoveAt(info.m_InternalID);
				foreach(BattleMemberInfo bi in m_Teams[teamid].m_Members)
				{
					if(bi != null && bi.m_InternalID > info.m_InternalID) bi.m_InternalID--;
				}
				if(m_Teams[teamid].m_Members.Count == 0)
				{
					byte allyTeam = m_Teams[teamid].m_AllyTeamID;
					m_AllyTeams[allyTeam].m_Members.Remove(m_Teams[teamid]);

					m_Teams[teamid].m_InternalID = 0;
					m_Teams[teamid].m_AllyTeamID = (byte)TeamColor.NONE;
					m_Teams[teamid].m_Side = SIDE.ARM;

					// Clear the ally teams allies if there are now are no teams in it
					if(m_AllyTeams[allyTeam].m_Members.Count == 0)
					{
						m_AllyTeams[allyTeam].m_AlliedTo.Clear();
						foreach(AllyTeamInfo aei in m_AllyTeams)
							if(aei.m_AlliedTo.Contains(allyTeam))
								aei.m_AlliedTo.Remove(allyTeam);
					}
				}
			}

			// Remove from the ordered members list and livelist
			for(int i=0; i<m_OrderedMembers.Count; i++)
			{
				BattleMemberInfo b = (BattleMemberInfo)m_OrderedMembers[i];

				if(b.m_ID == id)
				{
					m_OrderedMembers.RemoveAt(i);
					break;
				}
			}

			// The row index must be read while the item is still in the list, because the embedded
			// controls are removed by that row.
			m_lv.RemoveRow(m_lv.Items.IndexOf(info.m_lvi));
			m_lv.Items.Remove(info.m_lvi);

			// Remove from the members list
			m_Members.Remove(id);
			// Called after the hashtable removal, so the departed member gets no ally state
			// update.
			UpdateAllyStates();
			CheckReady();
		}
		#endregion
		
		#region checkReady_CheckedChanged
		private void checkReady_CheckedChanged(object sender, System.EventArgs e)
		{
			try
			{
				CheckBox cb = (CheckBox)sender;

				// if the option is checked, check if this results in everyone being checked
				if(cb.Checked)
				{
					if(m_Start != null)
					{
						// Determine if everyone is ready or not
						System.Collections.IDictionaryEnumerator enumerator = m_Members.GetEnumerator();

						bool AllReady = true;
						while(enumerator.MoveNext())
						{
							if(!((BattleMemberInfo)enumerator.Value).m_bSpectator && !((BattleMemberInfo)enumerator.Value).m_checkReady.Checked)
							{
								AllReady = false;
								break;
							}
						}

						// If everyone is ready, we can enable the Start button
						if(AllReady)
							m_Start.Enabled = true;
					}
				}
				else
				{   // If the option is not checked, definitely disable the Start button
					if(m_Start != null)
						m_Start.Enabled = false;
				}
				// The local ready state is sent to the server whatever the outcome of the Start
				// check.
				Global.battleRoom.ChangeReady(true, Global.battleRoom.GetID(), cb.Checked);
			}
			catch(Exception x)
			{
				MessageBox.Show(x.ToString());
			}
		}
		#endregion

		/// <summary>
		/// This only ever enables Start. Disabling is left to AddMember, SetNotReady and unchecking
		/// the local box.
		/// </summary>
		private void CheckReady()
		{
			if(m_Start != null)
			{
				// Determine if everyone is ready or not
				System.Collections.IDictionaryEnumerator enumerator = m_Members.GetEnumerator();

				bool AllReady = true;
				while(enumerator.MoveNext())
				{
					if(!((BattleMemberInfo)enumerator.Value).m_bSpectator && !((BattleMemberInfo)enumerator.Value).m_checkReady.Checked)
					{
						AllReady = false;
						break;
					}
				}

				// If everyone is ready, we can enable the Start button
				if(AllReady)
					m_Start.Enabled = true;
			}
		}

		private void m_allyState_Click(object sender, System.EventArgs e)
		{
			AllyState state = (AllyState)sender;
			if(m_Debug)
				m_DebugWriter.WriteLine("Attempting to change ally state");

			System.Collections.IDictionaryEnumerator enumerator = m_Members.GetEnumerator();
			while(enumerator.MoveNext())
			{
				BattleMemberInfo bmi = (BattleMemberInfo)enumerator.Value;
				if(Equals(bmi.m_allyState, sender))
				{
					// Alliances are requested only through the clicked team's leader row.
					if(bmi.m_InternalID == 0)
					{
						TeamInfo selfTeam = (TeamInfo)m_Teams[(byte)m_Self.m_TeamID];
						TeamInfo mateTeam = (TeamInfo)m_Teams[(byte)bmi.m_TeamID];

						if(m_Debug)
							m_DebugWriter.WriteLine("Actually changing ally state");
						// Bit 1 of State is AlliedTo: the local team is already allied to that team, so a
						// click removes the alliance. Otherwise a click offers one. Bit 2 is AlliedFrom.
						if(((int)state.State & 1) != 0)
						{	// we are allied to them, send negative message
							Global.battleRoom.SendRemoveAllyMessage(selfTeam.m_AllyTeamID, mateTeam.m_AllyTeamID);
						}
						else
						{	// not allied yet, send positive message
							Global.battleRoom.SendAllyMessage(selfTeam.m_AllyTeamID, mateTeam.m_AllyTeamID);
						}
					}
					break;
				}
			}
		}
	}
}
