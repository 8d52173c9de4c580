/*
 * Keeps the battles the client knows about in a table keyed by battle id, and shows each one as a
 * row in a Windows Forms list view. CreateBattle builds the row and stores it on the host info.
 * The update methods and DestroyBattle then find that row through the stored reference and change
 * its subitems by fixed column index. JoinBattle reads those same columns back from the selected
 * row, checks the mod through Unitsync and sends a fixed-length login. On a '!' reply it opens a
 * battle room that takes over the connection, so column order and reply byte order must stay in
 * step.
 */
using System;
using System.Collections;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SpringClient
{
	/// <summary>
	/// Describes one advertised battle; lvi is filled in by CreateBattle so later updates can reach
	/// the battle's row.
	/// </summary>
	public class BattleHostInfo 
	{
		public ListViewItem lvi;
		
		public uint id;
		public string battlename;
		public string clan;
		public string hostername;
		public ushort port;
		public byte numplayers;
		public uint interfaceaddress;
		public string mapname;
		public bool password;

		public byte currplayers;

		public bool inProgress;
	}

	public class BattleManager
	{
		private ListView battleList;
		/// <summary>
		/// Maps each battle id (uint) to its BattleHostInfo.
		/// </summary>
		private SortedList m_Battles;
		private ClientMain m_PrimaryForm;

		[DllImport(".\\Unitsync.dll", EntryPoint="GetPrimaryModCount")]
		private static extern int GetPrimaryModCount();

		[DllImport(".\\Unitsync.dll", EntryPoint="GetPrimaryModName")]
		private static extern string GetPrimaryModName(int index);

		[DllImport(".\\Unitsync.dll", EntryPoint="GetPrimaryModIndex")]
		private static extern int GetPrimaryModIndex(string modname);
		
		[DllImport(".\\Unitsync.dll", EntryPoint="GetPrimaryModArchive")]
		private static extern string GetPrimaryModArchive(int index);
		
		[DllImport(".\\Unitsync.dll", EntryPoint="AddAllArchives")]
		private static extern void AddAllArchives(string root);

		
		public BattleManager(ClientMain primaryForm, ListView BattleList)
		{
			battleList = BattleList;
			m_Battles = new SortedList();
			m_PrimaryForm = primaryForm;
		}

		/// <summary>
		/// A battle whose id is already present is ignored, so the first entry and its row are
		/// kept.
		/// </summary>
		public void CreateBattle(BattleHostInfo bhi)
		{
			//Check if this battle already exists
			if (m_Battles.ContainsKey(bhi.id))
			{
				return;
			}

			//Create list item from host info
			ListViewItem tempItem = null;

			//Parse battle type from battle name
			string battleType = "None";
			string battleName = bhi.battlename;
			// Only the first bar splits: "XTA|Fun|game" gives type "XTA" and name "Fun|game"; with
			// no bar the type stays "None" and the whole name is shown.
			if (bhi.battlename.IndexOf("|") != -1)
			{
				battleType = bhi.battlename.Substring(0,bhi.battlename.IndexOf("|"));
				battleName = bhi.battlename.Substring(bhi.battlename.IndexOf("|")+1);
			}

			// Columns 0 to 4 come from this array, then subitem 5 is password, 6 is in-progress
			// and 7 is the id; the update methods and JoinBattle depend on these indexes.
			string[] lvmgr = new string[5];
			lvmgr[0] = battleName;
			lvmgr[1] = bhi.hostername;
			lvmgr[2] = battleType;
			lvmgr[3] = bhi.mapname;
			// Shows current over maximum players, for example 3 of 8 becomes "3\8".
			lvmgr[4] = bhi.currplayers.ToString() + @"\" + bhi.numplayers.ToString() ;
			tempItem = new ListViewItem(lvmgr);

			if(!bhi.password)
			{
				tempItem.SubItems.Add("No");			
			}
			else 
			{
				tempItem.SubItems.Add("Yes");			
			}

			if (bhi.inProgress)
			{
				tempItem.SubItems.Add("*");
			}
			else
			{
				tempItem.SubItems.Add("");
			}
			// The id goes last because JoinBattle reads it from the final subitem.
			tempItem.SubItems.Add(bhi.id.ToString());
			
			//make this part of the battle info
			bhi.lvi = tempItem;

			//Add to battle list
			m_Battles.Add(bhi.id,bhi);
			battleList.Items.Add( tempItem);
		}

		public void MapUpdate(uint id, string mapname)
		{
			// Updates for ids that are not in the table are silently dropped, here and in the
			// methods below.
			if (!m_Battles.ContainsKey(id))
			{
				return;
			}
			
			BattleHostInfo bhi = (BattleHostInfo) m_Battles[id];
			bhi.mapname = mapname;
			bhi.lvi.SubItems[3].Text = mapname;
		}

		public void SizeUpdate(uint id, byte newsize)
		{
			if (!m_Battles.ContainsKey(id))
			{
				return;
			}

			BattleHostInfo bhi = (BattleHostInfo) m_Battles[id];
			bhi.currplayers = newsize;
			// Only the current count changes; the maximum shown comes from the value stored at
			// creation.
			bhi.lvi.SubItems[4].Text = bhi.currplayers.ToString() + @"\" + bhi.numplayers.ToString() ;
		}

		public void ProgressUpdate(uint id, byte newState)
		{
			if (!m_Battles.ContainsKey(id))
			{
				return;
			}

			BattleHostInfo bhi = (BattleHostInfo) m_Battles[id];
			// Any nonzero state counts as in progress.
			bhi.inProgress = (newState==0?false:true);
			if (bhi.inProgress)
			{
				bhi.lvi.SubItems[6].Text = "*";
			}
			else
			{
				bhi.lvi.SubItems[6].Text = "";
			}
		}

		public void DestroyBattle(uint id)
		{
			if (!m_Battles.ContainsKey(id))
			{
				return;
			}

			BattleHostInfo tempbattle = (BattleHostInfo) m_Battles[id];
			// The row is removed through the stored reference before the table entry that holds it
			// is dropped.
			battleList.Items.Remove(tempbattle.lvi);

			m_Battles.Remove(id);
		}

		public void Clear()
		{
			battleList.Items.Clear();
			m_Battles.Clear();
		}

		public void JoinBattle(ListViewItem lvi)
		{
			// Created before the try block so the catch handler can disconnect it.
			ConnectionManager connMgr = new ConnectionManager();
			try 
			{
				//Check if currentyly in battle
				if (Global.battleRoom != null && Global.battleRoom.Running)
				{
					return;
				}

				//Check if running game first
				if (lvi.SubItems[6].Text == "*")
				{
					MessageBox.Show("Game is in progress, cannot join");
					return;
				}

				//Check if mod is installed
				string gametype;
				gametype = lvi.SubItems[2].Text;
				bool ModInstalled = false;
				int ModCount = GetPrimaryModCount();
				// The loop checks every installed mod name, and a single exact match is enough.
				for(int i=0; i < ModCount; i++)
				{
					if (gametype == GetPrimaryModName(i))
					{
						ModInstalled = true;
					}
				}
				if (!ModInstalled)
				{
					MessageBox.Show("You dont have the gametype used in this game installed");
					return;
				}
				Global.SelectedMod = gametype;
					

				//Show battle login prompt
				BattleLoginPrompt BattlePass;
				// The prompt gets true for any password column value other than "No".
				if (lvi.SubItems[5].Text == "No")
				{
					BattlePass =new BattleLoginPrompt(false);
				}
				else
				{
					BattlePass =new BattleLoginPrompt(true);
				}
				if(BattlePass.ShowDialog() == DialogResult.Cancel)
				{
					return;
				}

				//lookup last SubItem --> battle id
				uint battleid = System.Convert.ToUInt32(lvi.SubItems[lvi.SubItems.Count-1].Text);
				if (!m_Battles.ContainsKey(battleid))
				{
					MessageBox.Show(String.Format("Battle id {0} not found", battleid),"Error");
					return;
				}
				BattleHostInfo bhi = (BattleHostInfo) m_Battles[battleid];
				if (bhi == null )
				{
					throw new Exception(String.Format("Battle {0} ref null" , battleid));
				}
				
				//Join a battle
				connMgr.Connect(bhi.interfaceaddress,bhi.port);
				// The name, password and clan are padded with nul characters up to their maximum
				// lengths, so shorter values go out as fixed-size fields.
				StringBuilder sb= new StringBuilder(UserInfo.Name,CONSTANTS.MAXNAME);
				StringBuilder passwd= new StringBuilder(BattlePass.Password,CONSTANTS.MAXPASSWD);
				StringBuilder clan= new StringBuilder("",CONSTANTS.MAXCLAN);
				bool spectator = BattlePass.Spectator;

				for(int i=sb.Length;i<CONSTANTS.MAXNAME; i++)
				{
					sb.Append('\0');
				}
				for(int i=passwd.Length;i<CONSTANTS.MAXPASSWD; i++)
				{
					passwd.Append('\0');
				}
				for(int i=clan.Length;i<CONSTANTS.MAXCLAN; i++)
				{
					clan.Append('\0');
				}

				// The user id is sent as four bytes in the machine's byte order, as BitConverter
				// produces them.
				byte[] buffer = new Byte[4];
				System.BitConverter.GetBytes(UserInfo.ID).CopyTo(buffer,0);

				//The battle login
				connMgr.Send(buffer);
				connMgr.Send(System.Text.Encoding.ASCII.GetBytes(passwd.ToString()));
				connMgr.Send(System.Text.Encoding.ASCII.GetBytes(clan.ToString()));
				connMgr.Send(System.Text.Encoding.ASCII.GetBytes(sb.ToString()));
				if (spectator)
				{
					connMgr.Send((byte) 1);
				}
				else
				{
					connMgr.Send((byte) 0);
				}
				byte[] reply = new byte[1];
				// The first reply byte is a status; anything other than '!' throws into the catch
				// handler.
				connMgr.Read(reply);
				char substatus = (char) reply[0];
				if (substatus == '!')
				{
					//Success
					
					//Wait a little bit for server to finish reply, ugly but works
					Thread.Sleep(100);
					connMgr.Read(reply);
					// The second reply byte is the slot number; it goes to Unitsync and to the
					// battle room.
					int nSlotNumber = reply[0];

					//Initialize Unitsync
					ClientControls.UnitSync.Init(false,nSlotNumber);
					int modindex = GetPrimaryModIndex(Global.SelectedMod);
					string root = GetPrimaryModArchive(modindex);
					// Loads the archives under the selected mod's archive root.
					AddAllArchives(root);

					connMgr.Read(reply);
					// The third reply byte is nonzero when the server treats this client as a
					// player.
					byte receivedisPlayer = reply[0];

					Boolean isPlayer = false;
					if (receivedisPlayer != 0)
					{
						isPlayer = true;
					}

					// The open connection is handed to the battle room and stays open after this
					// method returns.
					Global.battleRoom = new BattleRoom(m_PrimaryForm,bhi.id,bhi.port, false,isPlayer,connMgr,nSlotNumber,0,lvi.SubItems[2].Text);
					Global.battleRoom.Show();
				}
				else
				{
					throw new Exception("Failed to log into battle");
				}

			}
			catch(Exception e)
			{
				// Any failure closes the connection and shows the full exception text.
				connMgr.Disconnect();
				MessageBox.Show(e.ToString());
			}
		}
	}
}
