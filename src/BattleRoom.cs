/*
 * Runs one battle room window, either as host through BattleServer or as joiner through
 * BattleClient, and keeps the room's state in a BattleStateManager that is shared with the member
 * list. The Change methods follow one path: they return early when nothing changed, write the
 * state, and redisplay it through ShowSettings. The host then relays the change, and a joiner
 * sends only its own local changes. Starting writes script.txt from the state and runs the engine;
 * closing stops the server or client once, and the host also tells the lobby.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using ClientControls;

namespace SpringClient
{
	/// <summary>
	/// The window of a battle room, for its host or for a joined member. The host runs the room
	/// through BattleServer, a joiner through BattleClient; both keep the room's state in
	/// BattleStateManager. A local change goes out through them; a change that comes in is applied
	/// here, and the host relays it.
	/// </summary>
	public class BattleRoom : System.Windows.Forms.Form
	{
		/// <summary>
		/// This state is what the Change methods update and what GetScript turns into the engine
		/// script.
		/// </summary>
		public BattleStateManager m_BattleStateManager;

		private ClientMain m_Parent;
		private BattleServer m_Server;
		private BattleClient m_Client;
		private ConnectionManager m_CM;
		/// <summary>
		/// Only the host uses this, to tell the lobby the battle is gone when the window closes.
		/// </summary>
		private uint m_BattleID;
		/// <summary>
		/// The host listens on this port; it is also written to the script as hostport for every
		/// player.
		/// </summary>
		private ushort m_Port;
		private bool m_Host;
		/// <summary>
		/// A joiner's player id; GetID gives 0 instead when hosting.
		/// </summary>
		private int m_Slot;
		private byte m_MaxPlayers;
		private string m_Mod;
		/// <summary>
		/// This is written as map= in the script, and stays empty until SetMap runs.
		/// </summary>
		private string m_MapFile = "";
		/// <summary>
		/// Lets Shutdown run only once, whether it is called from Closing or from outside.
		/// </summary>
		private bool m_Running;
		/// <summary>
		/// This is true while ShowSettings writes the controls, so their change handlers skip those
		/// writes and don't send them back out as local changes.
		/// </summary>
		private bool m_Showing;

		/// <summary>
		/// buttonMap_Click compares against this to skip setting the same map again.
		/// </summary>
		public string SMapName = "";

		#region Controls
		private System.Windows.Forms.MainMenu mainMenu;
		private System.Windows.Forms.MenuItem menuOptions;
		private System.Windows.Forms.MenuItem menuSideArm;
		private System.Windows.Forms.MenuItem menuSideCore;
		private ClientControls.ListViewEx m_lvMembers;
		private System.Windows.Forms.ImageList imageSides;
		private System.Windows.Forms.RichTextBox m_PrevMessages;
		private System.Windows.Forms.TextBox textInput;
		private System.Windows.Forms.Panel panelSettings;
		private System.Windows.Forms.TextBox textMap;
		private System.Windows.Forms.Button buttonMap;
		private System.Windows.Forms.NumericUpDown numericMetal;
		private System.Windows.Forms.NumericUpDown numericEnergy;
		private System.Windows.Forms.NumericUpDown numericMaxUnits;
		private System.Windows.Forms.ComboBox comboStartPos;
		private System.Windows.Forms.ComboBox comboGameGoal;
		private System.Windows.Forms.Button buttonBoot;
		private System.Windows.Forms.ListBox listDisabledUnits;
		private System.Windows.Forms.Button buttonStart;
		#endregion

		public bool Running
		{
			get { return m_Running; }
		}

		public BattleRoom(ClientMain parent, uint id, ushort port, bool host, bool spectator, ConnectionManager cm, int slot, byte maxPlayers, string mod)
		{
			InitializeComponent();

			m_Parent = parent;
			m_BattleID = id;
			m_Port = port;
			m_Host = host;
			m_CM = cm;
			m_Slot = slot;
			m_MaxPlayers = maxPlayers;
			m_Mod = mod;
			m_Running = true;

			// A joiner passes null for the start button, since it never shows one.
			m_BattleStateManager = new BattleStateManager(m_lvMembers, host ? buttonStart : null, menuOptions);
			if(host)
			{
				m_Server = new BattleServer(m_lvMembers, m_PrevMessages);
				// The host starts from cleared state with the default limits, before ShowSettings
				// below puts them on the controls.
				m_BattleStateManager.Clear(true);
				m_BattleStateManager.metal = Global.DefaultMaxMetal;
				m_BattleStateManager.energy = Global.DefaultMaxEnergy;
				m_BattleStateManager.maxUnits = Global.DefaultMaxUnits;
			}
			else
			{
				m_Client = new BattleClient(m_lvMembers, m_PrevMessages);
			}

			// Only the host can edit settings; labels and the disabled-units list stay enabled, so
			// joiners can still scroll the list.
			foreach(Control c in panelSettings.Controls)
			{
				if(!(c is Label) && c != listDisabledUnits)
					c.Enabled = host;
			}
			buttonStart.Visible = host;
			// The start button begins disabled; nothing in this file enables it, and the state
			// manager holds it for the host.
			buttonStart.Enabled = false;
			ShowSettings();
			this.Text = "Battle Room - " + mod + " - " + UserInfo.Name;
		}

		/// <summary>
		/// The host adds itself as member 0 to match GetID, and does so before the server starts.
		/// If starting fails, Close runs Closing and so Shutdown.
		/// </summary>
		private void BattleRoom_Load(object sender, System.EventArgs e)
		{
			if(m_Host)
			{
				AddMember(false, 0, true, BattleStateManager.TeamColor.BLUE, -1, UserInfo.Name, UserInfo.Clan, 0);
				if(!m_Server.StartServer(m_Port, m_MaxPlayers))
					Close();
			}
			else
			{
				if(!m_Client.Start(m_CM))
					Close();
			}
		}

		/// <summary>
		/// Shutdown runs first; the lobby message is host only, and a SocketException from it is
		/// swallowed so the close still finishes.
		/// </summary>
		private void BattleRoom_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			Shutdown();
			try
			{
				if(m_Host)
					m_Parent.SendDestroyBattleMessageCallback(m_BattleID);
			}
			catch(System.Net.Sockets.SocketException)
			{
				// The lobby connection is gone; the keep-alive tells the user.
			}
			// The global is cleared only if it still points at this room.
			if(Global.battleRoom == this)
				Global.battleRoom = null;
		}

		public void Shutdown()
		{
			// Errors from stopping are shown to the user and not rethrown, so the Closing handler
			// goes on.
			if(!m_Running)
				return;
			m_Running = false;
			try
			{
				if(m_Host)
					m_Server.Stop();
				else
					m_Client.Stop();
			}
			catch(Exception e)
			{
				MessageBox.Show(e.ToString());
			}
		}

		public int GetID()
		{
			// The host is always player 0; this id becomes myplayer in the script and the chat
			// sender.
			return m_Host ? 0 : m_Slot;
		}

		#region Settings

		public void SetMap(string file, string name)
		{
			m_MapFile = file;
			SMapName = name;
			textMap.Text = name;
		}

		/// <summary>
		/// Host only: m_Server exists only when hosting.
		/// </summary>
		public void SetPassword(string password)
		{
			m_Server.SetPassword(password);
		}

		/// <summary>
		/// The Value setters throw when a value is outside 0 to 100000. Likewise, SelectedIndex
		/// must be -1 to 2 for the start position and -1 to 1 for the goal.
		/// </summary>
		private void ShowSettings()
		{
			m_Showing = true;
			numericMetal.Value = m_BattleStateManager.metal;
			numericEnergy.Value = m_BattleStateManager.energy;
			numericMaxUnits.Value = m_BattleStateManager.maxUnits;
			comboStartPos.SelectedIndex = m_BattleStateManager.startPosType;
			comboGameGoal.SelectedIndex = m_BattleStateManager.gameGoalType;
			m_Showing = false;
		}

		/// <summary>
		/// local means the change came from this window's controls; remote changes arrive with
		/// local false and are only applied. The early return keeps a repeated value from being
		/// sent again.
		/// </summary>
		public void ChangeResources(bool local, int metal, int energy)
		{
			if(metal == m_BattleStateManager.metal && energy == m_BattleStateManager.energy)
				return;
			m_BattleStateManager.metal = metal;
			m_BattleStateManager.energy = energy;
			ShowSettings();
			if(local && m_Host)
				m_Server.SendChangeResourcesMessage(0, metal, energy);
		}

		public void ChangeMaxUnits(bool local, int units)
		{
			if(units == m_BattleStateManager.maxUnits)
				return;
			m_BattleStateManager.maxUnits = units;
			ShowSettings();
			if(local && m_Host)
				m_Server.SendChangeMaxUnitsMessage(0, units);
		}

		public void ChangeStartPosType(bool local, int type)
		{
			if(type == m_BattleStateManager.startPosType)
				return;
			m_BattleStateManager.startPosType = type;
			ShowSettings();
			if(local && m_Host)
				m_Server.SendChangeStartPosTypeMessage(0, type);
		}

		public void ChangeGoalType(bool local, int type)
		{
			if(type == m_BattleStateManager.gameGoalType)
				return;
			m_BattleStateManager.gameGoalType = type;
			ShowSettings();
			if(local && m_Host)
				m_Server.SendChangeGameGoalTypeMessage(0, type);
		}

		/// <summary>
		/// For example, typing " Tropical " sets the file "Tropical.smf" and the name "Tropical",
		/// then sends the name. Only the host reaches this, because the button is disabled for
		/// joiners.
		/// </summary>
		private void buttonMap_Click(object sender, System.EventArgs e)
		{
			string map = textMap.Text.Trim();
			if(map.Length == 0 || map == SMapName)
				return;
			SetMap(map + ".smf", map);
			m_Server.SendChangeMap(map);
		}

		/// <summary>
		/// Both the metal and the energy controls share this handler, and it sends both values even
		/// when only one changed.
		/// </summary>
		private void numericResources_ValueChanged(object sender, System.EventArgs e)
		{
			if(m_Host && !m_Showing)
				ChangeResources(true, (int)numericMetal.Value, (int)numericEnergy.Value);
		}

		private void numericMaxUnits_ValueChanged(object sender, System.EventArgs e)
		{
			if(m_Host && !m_Showing)
				ChangeMaxUnits(true, (int)numericMaxUnits.Value);
		}

		private void comboStartPos_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(m_Host && !m_Showing)
				ChangeStartPosType(true, comboStartPos.SelectedIndex);
		}

		private void comboGameGoal_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(m_Host && !m_Showing)
				ChangeGoalType(true, comboGameGoal.SelectedIndex);
		}

		#endregion

		#region Members

		public BattleStateManager.BattleMemberInfo AddMember(bool spectator, int id, bool self, BattleStateManager.TeamColor team, int internalTeamId, string name, string clan, byte ready)
		{
			return m_BattleStateManager.AddMember(spectator, id, self, team, internalTeamId, name, clan, ready);
		}

		/// <summary>
		/// Rebuilds the list from scratch, walking unit indexes 0 to count-1 and keeping the names
		/// UnitSync reports as disabled.
		/// </summary>
		public void PopulateDisabledUnits()
		{
			listDisabledUnits.Items.Clear();
			int count = UnitSync.GetUnitCount();
			for(int i=0; i<count; i++)
			{
				if(UnitSync.IsUnitDisabled(i))
					listDisabledUnits.Items.Add(UnitSync.GetUnitName(i));
			}
		}

		/// <summary>
		/// A remote change is written into the state. The host relays every change under the given
		/// id, while a joiner sends only its own local change.
		/// </summary>
		public void ChangeReady(bool local, int id, bool ready)
		{
			if(!local)
			{
				if(ready)
					m_BattleStateManager.SetReady(id);
				else
					m_BattleStateManager.SetNotReady(id);
			}
			if(m_Host)
				m_Server.SendReadyState(id, ready);
			else if(local)
				m_Client.SendReadyState(ready);
		}

		/// <summary>
		/// Returns without change when there is no member with that id, the member is a spectator,
		/// or the member is already on that team.
		/// </summary>
		public void ChangeTeam(int id, BattleStateManager.TeamColor to)
		{
			BattleStateManager.BattleMemberInfo bmi = (BattleStateManager.BattleMemberInfo)m_BattleStateManager.Members[id];
			if(bmi == null || bmi.m_bSpectator || bmi.m_TeamID == to)
				return;

			m_BattleStateManager.MemberChangeTeam(id, (byte)to, 255);
			if(m_Host)
				m_Server.SendChangeTeamMessage(id, to);
			else if(id == GetID())
				m_Client.SendChangeTeamMessage(to);
		}

		public void ChangeAllyTeam(bool local, byte team, byte to)
		{
			if(m_BattleStateManager.Teams[team].m_AllyTeamID == to)
				return;

			m_BattleStateManager.TeamChangeAllyTeam(team, to);
			if(m_Host)
				m_Server.SendChangeAllyTeamMessage(team, to);
			else if(local)
				m_Client.SendChangeAllyTeamMessage(to);
		}

		/// <summary>
		/// Only applies the change locally; nothing is sent.
		/// </summary>
		public void Changeside(byte team, byte side)
		{
			m_BattleStateManager.TeamChangeSide(team, side);
		}

		public void AddAlliance(byte from, byte to)
		{
			m_BattleStateManager.AddAlliance(from, to);
		}

		public void RemoveAlliance(byte from, byte to)
		{
			m_BattleStateManager.RemoveAlliance(from, to);
		}

		/// <summary>
		/// The host applies the alliance and broadcasts both ends. A joiner only sends the target
		/// and does not apply it here.
		/// </summary>
		public void SendAllyMessage(byte from, byte to)
		{
			if(m_Host)
			{
				AddAlliance(from, to);
				m_Server.SendAlliance(from, to);
			}
			else
				m_Client.SendAlliance(to);
		}

		public void SendRemoveAllyMessage(byte from, byte to)
		{
			if(m_Host)
			{
				RemoveAlliance(from, to);
				m_Server.SendRemoveAlliance(from, to);
			}
			else
				m_Client.SendRemoveAlliance(to);
		}

		/// <summary>
		/// The clicked item picks the side; the host looks up its own team through user id 0.
		/// </summary>
		private void menuSide_Click(object sender, System.EventArgs e)
		{
			byte side = (byte)(sender == menuSideArm ? BattleStateManager.SIDE.ARM : BattleStateManager.SIDE.CORE);
			if(m_Host)
			{
				byte team = (byte)m_BattleStateManager.GetUserTeam(0);
				Changeside(team, side);
				m_Server.SendChangeSide(team, side);
			}
			else
				m_Client.SendChangeSide(side);
		}

		private void buttonBoot_Click(object sender, System.EventArgs e)
		{
			// Every selected member is booted except id 0, which is the host itself; MultiSelect
			// is off, so at most one member is selected.
			foreach(BattleStateManager.BattleMemberInfo bmi in m_BattleStateManager.OrderedMembers)
			{
				if(bmi.m_lvi.Selected && bmi.m_ID != 0)
					m_Server.BootUser(bmi);
			}
		}

		#endregion

		#region Messages

		public void PostMessage(int id, string text)
		{
			if(m_Host)
				m_Server.PostMessage(id, text);
			else
				m_Client.PostMessage(id, text);
		}

		/// <summary>
		/// Only a non-empty Enter sends the text. The host sends it and also posts it locally as id
		/// 0, while a joiner only sends it under its own id.
		/// </summary>
		private void textInput_KeyDown(object sender, KeyEventArgs e)
		{
			if(e.KeyCode != Keys.Enter || textInput.Text.Length == 0)
				return;
			e.Handled = true;

			string text = textInput.Text;
			textInput.Text = "";
			if(m_Host)
			{
				m_Server.SendMessage(0, text);
				PostMessage(0, text);
			}
			else
				m_Client.SendMessage(GetID(), text);
		}

		#endregion

		#region Starting the game

		/// <summary>
		/// The order is: tell the joiners to start, mark the battle in progress, report state 1 to
		/// the lobby, then run the engine. Any failure is only shown to the user.
		/// </summary>
		private void buttonStart_Click(object sender, System.EventArgs e)
		{
			try
			{
				m_Server.SendStartBattle();
				m_Server.UpdateBattleProgress(true);
				SendBattleProgress(1);
				StartBattle();
			}
			catch(Exception x)
			{
				MessageBox.Show(x.ToString());
			}
		}

		/// <summary>
		/// The lock keeps another thread's send from landing between the packet type byte and the
		/// state byte.
		/// </summary>
		private void SendBattleProgress(byte state)
		{
			if(Global.connMan != null && Global.connMan.Connected)
			{
				lock(Global.connMan)
				{
					Global.connMan.Send((byte)PACKETS.PACK_BATTLEPROGRESS);
					Global.connMan.Send(state);
				}
			}
		}

		/// <summary>
		/// Writes the game's start script in the game folder from the room's state, and runs the
		/// engine on it. When the host's engine ends, the battle takes players again.
		/// </summary>
		public void StartBattle()
		{
			try
			{
				string script = Path.Combine(Global.SpringDirectory, "script.txt");
				// script.txt is overwritten on every start.
				File.WriteAllText(script, GetScript());

				// A full path is needed because, without the shell, the file name is not resolved
				// against WorkingDirectory; the argument is, through the working directory.
				ProcessStartInfo psi = new ProcessStartInfo(Path.GetFullPath(Path.Combine(Global.SpringDirectory, "spring.exe")), "script.txt");
				psi.WorkingDirectory = Global.SpringDirectory;
				psi.UseShellExecute = false;
				Process engine = Process.Start(psi);
				if(m_Host)
				{
					engine.EnableRaisingEvents = true;
					engine.Exited += new EventHandler(Engine_Exited);
				}
			}
			catch(Exception e)
			{
				MessageBox.Show(e.ToString(), "Failed to start the game");
				// After a failure the host still reports the battle as not running; for a joiner
				// Engine_Exited returns at once.
				Engine_Exited(null, null);
			}
		}

		private void Engine_Exited(object sender, System.EventArgs e)
		{
			if(!m_Host)
				return;
			// Exited fires on a worker thread, so the work is moved to the UI thread before
			// touching the server or the lobby connection.
			if(InvokeRequired)
			{
				BeginInvoke(new EventHandler(Engine_Exited), new object[] {sender, e});
				return;
			}
			m_Server.UpdateBattleProgress(false);
			SendBattleProgress(0);
		}

		/// <summary>
		/// The host uses the local address of its lobby socket, and a joiner uses the remote
		/// address of its connection to the host. hostip is empty when the host has no lobby
		/// connection. A member line looks like "player=3 Name team=1 allyteam=0 side=1", and each
		/// ally pair gives one alliance line.
		/// </summary>
		private string GetScript()
		{
			IPEndPoint host = null;
			if(m_Host && Global.connMan != null && Global.connMan.Connected)
				host = (IPEndPoint)Global.connMan.socket.LocalEndPoint;
			else if(!m_Host)
				host = (IPEndPoint)m_CM.socket.RemoteEndPoint;

			BattleStateManager bsm = m_BattleStateManager;
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("map={0}\nmod={1}\nhostip={2}\nhostport={3}\nmyplayer={4}\n", m_MapFile, m_Mod, host == null ? "" : host.Address.ToString(), m_Port, GetID());
			sb.AppendFormat("metal={0}\nenergy={1}\nmaxunits={2}\nstartpostype={3}\ngamegoaltype={4}\n", bsm.metal, bsm.energy, bsm.maxUnits, bsm.startPosType, bsm.gameGoalType);
			foreach(BattleStateManager.BattleMemberInfo bmi in bsm.OrderedMembers)
			{
				if(bmi.m_bSpectator)
					sb.AppendFormat("spectator={0} {1}\n", bmi.m_ID, bmi.m_Name);
				else
				{
					// Teams is indexed by the member's team colour cast to a byte.
					BattleStateManager.TeamInfo ti = bsm.Teams[(byte)bmi.m_TeamID];
					sb.AppendFormat("player={0} {1} team={2} allyteam={3} side={4}\n", bmi.m_ID, bmi.m_Name, ti.m_TeamID, ti.m_AllyTeamID, ti.m_Side);
				}
			}
			foreach(BattleStateManager.AllyTeamInfo ai in bsm.AllyTeams)
			{
				foreach(byte to in ai.m_AlliedTo)
					sb.AppendFormat("alliance={0} {1}\n", ai.m_AllyTeamID, to);
			}
			return sb.ToString();
		}

		#endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// textMap is narrowed to 70 after AddSetting, so it ends at x 146, before the Set button
		/// at 150.
		/// </summary>
		private void InitializeComponent()
		{
			this.mainMenu = new System.Windows.Forms.MainMenu();
			this.menuOptions = new System.Windows.Forms.MenuItem();
			this.menuSideArm = new System.Windows.Forms.MenuItem();
			this.menuSideCore = new System.Windows.Forms.MenuItem();
			this.m_lvMembers = new ClientControls.ListViewEx();
			this.imageSides = new System.Windows.Forms.ImageList();
			this.m_PrevMessages = new System.Windows.Forms.RichTextBox();
			this.textInput = new System.Windows.Forms.TextBox();
			this.panelSettings = new System.Windows.Forms.Panel();
			this.textMap = new System.Windows.Forms.TextBox();
			this.buttonMap = new System.Windows.Forms.Button();
			this.numericMetal = new System.Windows.Forms.NumericUpDown();
			this.numericEnergy = new System.Windows.Forms.NumericUpDown();
			this.numericMaxUnits = new System.Windows.Forms.NumericUpDown();
			this.comboStartPos = new System.Windows.Forms.ComboBox();
			this.comboGameGoal = new System.Windows.Forms.ComboBox();
			this.buttonBoot = new System.Windows.Forms.Button();
			this.listDisabledUnits = new System.Windows.Forms.ListBox();
			this.buttonStart = new System.Windows.Forms.Button();
			this.panelSettings.SuspendLayout();
			this.SuspendLayout();
			// 
			// mainMenu
			// 
			this.mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {this.menuOptions});
			// 
			// menuOptions
			// 
			this.menuOptions.Enabled = false;
			this.menuOptions.Index = 0;
			this.menuOptions.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {this.menuSideArm, this.menuSideCore});
			this.menuOptions.Text = "Options";
			// 
			// menuSideArm
			// 
			this.menuSideArm.Index = 0;
			this.menuSideArm.Text = "Side &0 (Arm)";
			this.menuSideArm.Click += new System.EventHandler(this.menuSide_Click);
			// 
			// menuSideCore
			// 
			this.menuSideCore.Index = 1;
			this.menuSideCore.Text = "Side &1 (Core)";
			this.menuSideCore.Click += new System.EventHandler(this.menuSide_Click);
			// 
			// imageSides: side 0, side 1, and 2 for a spectator
			// 
			this.imageSides.ImageSize = new System.Drawing.Size(16, 16);
			this.imageSides.Images.Add(new System.Drawing.Bitmap(16, 16));
			this.imageSides.Images.Add(new System.Drawing.Bitmap(16, 16));
			this.imageSides.Images.Add(new System.Drawing.Bitmap(16, 16));
			// 
			// m_lvMembers
			// 
			this.m_lvMembers.Columns.Add("Name", 120, System.Windows.Forms.HorizontalAlignment.Left);
			this.m_lvMembers.Columns.Add("Team", 60, System.Windows.Forms.HorizontalAlignment.Left);
			this.m_lvMembers.Columns.Add("Ally team", 60, System.Windows.Forms.HorizontalAlignment.Left);
			this.m_lvMembers.Columns.Add("Ally state", 70, System.Windows.Forms.HorizontalAlignment.Left);
			this.m_lvMembers.Columns.Add("Ready", 50, System.Windows.Forms.HorizontalAlignment.Left);
			this.m_lvMembers.Columns.Add("Sync", 40, System.Windows.Forms.HorizontalAlignment.Left);
			this.m_lvMembers.Dock = System.Windows.Forms.DockStyle.Top;
			this.m_lvMembers.MultiSelect = false;
			this.m_lvMembers.Name = "m_lvMembers";
			this.m_lvMembers.Size = new System.Drawing.Size(420, 200);
			this.m_lvMembers.SmallImageList = this.imageSides;
			// 
			// m_PrevMessages
			// 
			this.m_PrevMessages.Dock = System.Windows.Forms.DockStyle.Fill;
			this.m_PrevMessages.Name = "m_PrevMessages";
			this.m_PrevMessages.ReadOnly = true;
			// 
			// textInput
			// 
			this.textInput.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.textInput.MaxLength = CONSTANTS.MAXMESSAGELEN;
			this.textInput.Name = "textInput";
			this.textInput.KeyDown += new System.Windows.Forms.KeyEventHandler(this.textInput_KeyDown);
			// 
			// panelSettings
			// 
			this.panelSettings.Dock = System.Windows.Forms.DockStyle.Right;
			this.panelSettings.Name = "panelSettings";
			this.panelSettings.Size = new System.Drawing.Size(200, 460);
			AddSetting("Map", this.textMap, 0);
			this.buttonMap.Location = new System.Drawing.Point(150, 4);
			this.buttonMap.Size = new System.Drawing.Size(44, 22);
			this.buttonMap.Name = "buttonMap";
			this.buttonMap.Text = "Set";
			this.buttonMap.Click += new System.EventHandler(this.buttonMap_Click);
			this.panelSettings.Controls.Add(this.buttonMap);
			this.textMap.Width = 70;
			AddSetting("Metal", this.numericMetal, 1);
			AddSetting("Energy", this.numericEnergy, 2);
			AddSetting("Max units", this.numericMaxUnits, 3);
			AddSetting("Start pos", this.comboStartPos, 4);
			AddSetting("Game goal", this.comboGameGoal, 5);
			this.numericMetal.Maximum = this.numericEnergy.Maximum = this.numericMaxUnits.Maximum = new decimal(100000);
			this.numericMetal.ValueChanged += new System.EventHandler(this.numericResources_ValueChanged);
			this.numericEnergy.ValueChanged += new System.EventHandler(this.numericResources_ValueChanged);
			this.numericMaxUnits.ValueChanged += new System.EventHandler(this.numericMaxUnits_ValueChanged);
			this.comboStartPos.DropDownStyle = this.comboGameGoal.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboStartPos.Items.AddRange(new object[] {"Fixed", "Random", "Choose in game"});
			this.comboStartPos.SelectedIndexChanged += new System.EventHandler(this.comboStartPos_SelectedIndexChanged);
			this.comboGameGoal.Items.AddRange(new object[] {"Commander ends", "Game continues"});
			this.comboGameGoal.SelectedIndexChanged += new System.EventHandler(this.comboGameGoal_SelectedIndexChanged);
			this.buttonBoot.Location = new System.Drawing.Point(76, 172);
			this.buttonBoot.Name = "buttonBoot";
			this.buttonBoot.Text = "Boot";
			this.buttonBoot.Click += new System.EventHandler(this.buttonBoot_Click);
			AddSetting("Disabled units", this.listDisabledUnits, 7);
			this.listDisabledUnits.Size = new System.Drawing.Size(118, 120);
			this.buttonStart.Location = new System.Drawing.Point(76, 340);
			this.buttonStart.Name = "buttonStart";
			this.buttonStart.Text = "Start";
			this.buttonStart.Click += new System.EventHandler(this.buttonStart_Click);
			this.panelSettings.Controls.AddRange(new System.Windows.Forms.Control[] {this.buttonBoot, this.buttonStart});
			// 
			// BattleRoom
			// 
			this.ClientSize = new System.Drawing.Size(620, 460);
			this.Controls.Add(this.m_PrevMessages);
			this.Controls.Add(this.textInput);
			this.Controls.Add(this.m_lvMembers);
			this.Controls.Add(this.panelSettings);
			this.Menu = this.mainMenu;
			this.Name = "BattleRoom";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.BattleRoom_Closing);
			this.Load += new System.EventHandler(this.BattleRoom_Load);
			this.panelSettings.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Rows are 28 pixels apart, with the label at 8 + row*28 and the control 4 pixels higher.
		/// For example, row 3 puts its label at y 92 and its control at y 88. Row 6 is left free
		/// for the Boot button at y 172.
		/// </summary>
		private void AddSetting(string text, System.Windows.Forms.Control control, int row)
		{
			System.Windows.Forms.Label label = new System.Windows.Forms.Label();
			label.Location = new System.Drawing.Point(4, 8 + row * 28);
			label.Size = new System.Drawing.Size(72, 20);
			label.Text = text;
			control.Location = new System.Drawing.Point(76, 4 + row * 28);
			control.Width = 118;
			this.panelSettings.Controls.Add(label);
			this.panelSettings.Controls.Add(control);
		}
		#endregion
	}
}
