/*
 * Main window of a lobby client that logs in over a socket, lists chatrooms and battles, and hands
 * server events to its two managers. Main loads the configuration and runs the form; the
 * constructor creates the shared connection in Global before the chat and battle managers. The
 * Connect handler sends the login packet and reads the reply on the UI thread. On success,
 * Connected starts the connection's listener with this form and a one-minute keep-alive timer.
 * Disconnected tears both down, and the public methods below forward incoming events to
 * ChatroomManager and BattleManager.
 */
namespace SpringClient
{
  using System;
  using System.Drawing;
  using System.Windows.Forms;
  using System.Text;
  using System.Threading;
  using System.Net.Sockets;
  using System.Runtime.InteropServices;

  public class ClientMain : System.Windows.Forms.Form
  {
    private System.Windows.Forms.ListView ChatroomList;
    private System.Windows.Forms.ColumnHeader Chatroom;
    private System.Windows.Forms.ColumnHeader NumInside;
    /// <summary>
    /// Native entry point, called once from the constructor. The DLL is loaded from a path relative
    /// to the process's current directory.
    /// </summary>
    [DllImport(".\\Unitsync.dll")]
    private static extern int InitArchiveScanner();
    private System.Windows.Forms.TabControl ChatTabs;
    private System.Windows.Forms.MainMenu mainMenu1;
    private System.Windows.Forms.MenuItem menuFile;
    private System.Windows.Forms.MenuItem menuFileConnect;
    private System.Windows.Forms.MenuItem menuFileDisconnect;
    private System.Windows.Forms.Splitter splitter1;
    private System.Windows.Forms.MenuItem menuItem1;
    private System.Windows.Forms.TabPage tabBattleList;
    private System.Windows.Forms.MenuItem menuFileRegister;
    private System.Windows.Forms.MenuItem menuChatroomsCreateChat;
    private System.Windows.Forms.MenuItem menuChatroomsCloseChat;
    private System.Windows.Forms.MenuItem menuChatrooms;
    private System.Windows.Forms.ListView BattleList;
    private System.Windows.Forms.Splitter splitter2;
    private System.Windows.Forms.Panel panel1;
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.Container components = null;
    private System.Windows.Forms.ColumnHeader columnHeader1;
    private System.Windows.Forms.ColumnHeader columnHeader2;
    private System.Windows.Forms.MenuItem menuBattle;
    private System.Windows.Forms.MenuItem menuBattleHost;
    private System.Windows.Forms.ColumnHeader columnHeader3;
    /// <summary>
    /// Owns the rows of BattleList; the battle messages below are passed straight to it.
    /// </summary>
    BattleManager battleMan = null;
    /// <summary>
    /// Owns the chat tabs and the chatroom list, both passed in by the constructor.
    /// </summary>
    ChatroomManager ChatMan = null;
    private System.Windows.Forms.MenuItem menuItemConfiguration;
    private System.Windows.Forms.ColumnHeader columnHeader4;
    private System.Windows.Forms.ColumnHeader columnHeader5;
    private System.Windows.Forms.ColumnHeader columnHeader6;
    private System.Windows.Forms.ColumnHeader columnHeader7;
    /// <summary>
    /// Keep-alive timer; it is non-null only between Connected and Disconnected or closing.
    /// </summary>
    System.Threading.Timer timer;
    
    public ClientMain()
    {
      //
      // Required for Windows Form Designer support
      //


      InitializeComponent();
      
      // The connection must exist in Global before anything else runs, because the managers, menu
      // handlers and timer all reach it there.
      Global.connMan = new ConnectionManager();

      Global.PrimaryForm = this;

      ChatMan = new ChatroomManager(ChatTabs, ChatroomList);

      battleMan = new BattleManager(this, BattleList);

      // Runs after InitializeComponent, so the managers receive the created controls rather than
      // null.
      InitArchiveScanner();
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      if( disposing )
      {
        if (components != null) 
        {
          components.Dispose();
        }
      }
      base.Dispose( disposing );
    }

    /// <summary>
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ClientMain));
      this.ChatroomList = new System.Windows.Forms.ListView();
      this.Chatroom = new System.Windows.Forms.ColumnHeader();
      this.NumInside = new System.Windows.Forms.ColumnHeader();
      this.splitter1 = new System.Windows.Forms.Splitter();
      this.ChatTabs = new System.Windows.Forms.TabControl();
      this.tabBattleList = new System.Windows.Forms.TabPage();
      this.panel1 = new System.Windows.Forms.Panel();
      this.splitter2 = new System.Windows.Forms.Splitter();
      this.BattleList = new System.Windows.Forms.ListView();
      this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
      this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
      this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
      this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
      this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
      this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
      this.mainMenu1 = new System.Windows.Forms.MainMenu();
      this.menuFile = new System.Windows.Forms.MenuItem();
      this.menuFileConnect = new System.Windows.Forms.MenuItem();
      this.menuFileDisconnect = new System.Windows.Forms.MenuItem();
      this.menuItem1 = new System.Windows.Forms.MenuItem();
      this.menuFileRegister = new System.Windows.Forms.MenuItem();
      this.menuItemConfiguration = new System.Windows.Forms.MenuItem();
      this.menuChatrooms = new System.Windows.Forms.MenuItem();
      this.menuChatroomsCreateChat = new System.Windows.Forms.MenuItem();
      this.menuChatroomsCloseChat = new System.Windows.Forms.MenuItem();
      this.menuBattle = new System.Windows.Forms.MenuItem();
      this.menuBattleHost = new System.Windows.Forms.MenuItem();
      this.columnHeader7 = new System.Windows.Forms.ColumnHeader();
      this.ChatTabs.SuspendLayout();
      this.tabBattleList.SuspendLayout();
      this.SuspendLayout();
      // 
      // ChatroomList
      // 
      this.ChatroomList.AllowColumnReorder = true;
      this.ChatroomList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
                                                                                    this.Chatroom,
                                                                                    this.NumInside});
      this.ChatroomList.Dock = System.Windows.Forms.DockStyle.Top;
      this.ChatroomList.FullRowSelect = true;
      this.ChatroomList.Location = new System.Drawing.Point(0, 0);
      this.ChatroomList.MultiSelect = false;
      this.ChatroomList.Name = "ChatroomList";
      this.ChatroomList.Size = new System.Drawing.Size(624, 128);
      this.ChatroomList.TabIndex = 0;
      this.ChatroomList.View = System.Windows.Forms.View.Details;
      this.ChatroomList.DoubleClick += new System.EventHandler(this.ChatroomList_DoubleClick);
      // 
      // Chatroom
      // 
      this.Chatroom.Text = "Chatroom";
      this.Chatroom.Width = 62;
      // 
      // NumInside
      // 
      this.NumInside.Text = "# Inside";
      // 
      // splitter1
      // 
      this.splitter1.Dock = System.Windows.Forms.DockStyle.Top;
      this.splitter1.Location = new System.Drawing.Point(0, 128);
      this.splitter1.Name = "splitter1";
      this.splitter1.Size = new System.Drawing.Size(624, 3);
      this.splitter1.TabIndex = 1;
      this.splitter1.TabStop = false;
      // 
      // ChatTabs
      // 
      this.ChatTabs.Controls.Add(this.tabBattleList);
      this.ChatTabs.Dock = System.Windows.Forms.DockStyle.Fill;
      this.ChatTabs.Location = new System.Drawing.Point(0, 131);
      this.ChatTabs.Name = "ChatTabs";
      this.ChatTabs.SelectedIndex = 0;
      this.ChatTabs.Size = new System.Drawing.Size(624, 491);
      this.ChatTabs.TabIndex = 2;
      this.ChatTabs.SelectedIndexChanged += new System.EventHandler(this.ChatTabs_SelectedIndexChanged);
      // 
      // tabBattleList
      // 
      this.tabBattleList.Controls.Add(this.panel1);
      this.tabBattleList.Controls.Add(this.splitter2);
      this.tabBattleList.Controls.Add(this.BattleList);
      this.tabBattleList.Location = new System.Drawing.Point(4, 22);
      this.tabBattleList.Name = "tabBattleList";
      this.tabBattleList.Size = new System.Drawing.Size(616, 465);
      this.tabBattleList.TabIndex = 0;
      this.tabBattleList.Text = "Battles";
      // 
      // panel1
      // 
      this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
      this.panel1.Location = new System.Drawing.Point(0, 459);
      this.panel1.Name = "panel1";
      this.panel1.Size = new System.Drawing.Size(616, 6);
      this.panel1.TabIndex = 2;
      // 
      // splitter2
      // 
      this.splitter2.Dock = System.Windows.Forms.DockStyle.Top;
      this.splitter2.Location = new System.Drawing.Point(0, 456);
      this.splitter2.Name = "splitter2";
      this.splitter2.Size = new System.Drawing.Size(616, 3);
      this.splitter2.TabIndex = 1;
      this.splitter2.TabStop = false;
      // 
      // BattleList
      // 
      this.BattleList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
                                                                                 this.columnHeader1,
                                                                                 this.columnHeader2,
                                                                                 this.columnHeader7,
                                                                                 this.columnHeader3,
                                                                                 this.columnHeader5,
                                                                                 this.columnHeader4,
                                                                                 this.columnHeader6});
      this.BattleList.Dock = System.Windows.Forms.DockStyle.Top;
      this.BattleList.FullRowSelect = true;
      this.BattleList.Location = new System.Drawing.Point(0, 0);
      this.BattleList.Name = "BattleList";
      this.BattleList.Size = new System.Drawing.Size(616, 456);
      this.BattleList.TabIndex = 0;
      this.BattleList.View = System.Windows.Forms.View.Details;
      this.BattleList.DoubleClick += new System.EventHandler(this.BattleList_DoubleClick);
      // 
      // columnHeader1
      // 
      this.columnHeader1.Text = "Name";
      this.columnHeader1.Width = 100;
      // 
      // columnHeader2
      // 
      this.columnHeader2.Text = "Host";
      this.columnHeader2.Width = 80;
      // 
      // columnHeader3
      // 
      this.columnHeader3.Text = "Map";
      this.columnHeader3.Width = 80;
      // 
      // columnHeader5
      // 
      this.columnHeader5.Text = "Players";
      // 
      // columnHeader4
      // 
      this.columnHeader4.Text = "Password";
      // 
      // columnHeader6
      // 
      this.columnHeader6.Text = "In Game";
      // 
      // mainMenu1
      // 
      this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                              this.menuFile,
                                                                              this.menuChatrooms,
                                                                              this.menuBattle});
      // 
      // menuFile
      // 
      this.menuFile.Index = 0;
      this.menuFile.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                              this.menuFileConnect,
                                                                              this.menuFileDisconnect,
                                                                              this.menuItem1,
                                                                              this.menuFileRegister,
                                                                              this.menuItemConfiguration});
      this.menuFile.Text = "File";
      // 
      // menuFileConnect
      // 
      this.menuFileConnect.Index = 0;
      this.menuFileConnect.Text = "&Connect";
      this.menuFileConnect.Click += new System.EventHandler(this.menuFileConnect_Click);
      // 
      // menuFileDisconnect
      // 
      this.menuFileDisconnect.Index = 1;
      this.menuFileDisconnect.Text = "&Disconnect";
      this.menuFileDisconnect.Visible = false;
      this.menuFileDisconnect.Click += new System.EventHandler(this.menuFileDisconnect_Click);
      // 
      // menuItem1
      // 
      this.menuItem1.Index = 2;
      this.menuItem1.Text = "-";
      // 
      // menuFileRegister
      // 
      this.menuFileRegister.Index = 3;
      this.menuFileRegister.Text = "&Register";
      this.menuFileRegister.Click += new System.EventHandler(this.menuFileRegister_Click);
      // 
      // menuItemConfiguration
      // 
      this.menuItemConfiguration.Enabled = false;
      this.menuItemConfiguration.Index = 4;
      this.menuItemConfiguration.Text = "&Configuration";
      this.menuItemConfiguration.Click += new System.EventHandler(this.menuItemConfiguration_Click);
      // 
      // menuChatrooms
      // 
      this.menuChatrooms.Index = 1;
      this.menuChatrooms.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                   this.menuChatroomsCreateChat,
                                                                                   this.menuChatroomsCloseChat});
      this.menuChatrooms.Text = "Chatrooms";
      this.menuChatrooms.Visible = false;
      // 
      // menuChatroomsCreateChat
      // 
      this.menuChatroomsCreateChat.Index = 0;
      this.menuChatroomsCreateChat.Text = "Create Chat";
      this.menuChatroomsCreateChat.Click += new System.EventHandler(this.menuChatroomsCreateChat_Click);
      // 
      // menuChatroomsCloseChat
      // 
      this.menuChatroomsCloseChat.Enabled = false;
      this.menuChatroomsCloseChat.Index = 1;
      this.menuChatroomsCloseChat.Text = "&Close Chat";
      this.menuChatroomsCloseChat.Click += new System.EventHandler(this.menuFileCloseChat_Click);
      // 
      // menuBattle
      // 
      this.menuBattle.Index = 2;
      this.menuBattle.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                               this.menuBattleHost});
      this.menuBattle.Text = "Battles";
      this.menuBattle.Visible = false;
      // 
      // menuBattleHost
      // 
      this.menuBattleHost.Index = 0;
      this.menuBattleHost.Text = "&Host";
      this.menuBattleHost.Click += new System.EventHandler(this.menuBattleHost_Click);
      // 
      // columnHeader7
      // 
      this.columnHeader7.Text = "Gametype";
      this.columnHeader7.Width = 100;
      // 
      // ClientMain
      // 
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      this.ClientSize = new System.Drawing.Size(624, 622);
      this.Controls.Add(this.ChatTabs);
      this.Controls.Add(this.splitter1);
      this.Controls.Add(this.ChatroomList);
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.Menu = this.mainMenu1;
      this.Name = "ClientMain";
      this.Text = "Spring Lobby - Not Connected";
      this.Closing += new System.ComponentModel.CancelEventHandler(this.ClientMain_Closing);
      this.Load += new System.EventHandler(this.ClientMain_Load);
      this.ChatTabs.ResumeLayout(false);
      this.tabBattleList.ResumeLayout(false);
      this.ResumeLayout(false);

    }

    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main() 
    {
      // Loads settings before the form is built, so Global values such as the server address are
      // ready for the Connect handler.
      Configuration.GetConfiguration();
      Application.Run(new ClientMain());
    }

    private void menuFileConnect_Click(object sender, System.EventArgs e)
    {
      // Any exception during connect or login is shown as text in a message box instead of ending
      // the program.
      try
      {
        Global.connMan.Connect(Global.ServerLoc, Global.ServerPort);
        
        if(!Global.connMan.Connected)
        {
          MessageBox.Show("Could not connect to server", "Connection error");
          return;
        }

        // The login dialog repeats until one of these happens: a login succeeds, the server blocks
        // the user, or the dialog is cancelled. A plain login failure leaves the socket open and
        // asks again.
        bool loop = true;
        Login login = new Login();
        while(loop)
        {
          DialogResult result = login.ShowDialog();
          if(result == DialogResult.OK)
          {
            byte[] buffer = new byte[1];

            // Login packet: the byte 1 and the client's major and minor version, then name and
            // password as fixed-width NUL-padded ASCII. PadRight only lengthens a string, so each
            // field is exactly MAXNAME or MAXPASSWD bytes only when the entry is no longer than
            // that.
            Global.connMan.Send(new byte[] {1, CONSTANTS.VERMAJOR, CONSTANTS.VERMINOR});
            byte[] Name = System.Text.Encoding.ASCII.GetBytes(login.User.PadRight(CONSTANTS.MAXNAME, '\0'));
            byte[] PassWord = System.Text.Encoding.ASCII.GetBytes(login.Pass.PadRight(CONSTANTS.MAXPASSWD, '\0'));
            Global.connMan.Send(Name);
            Global.connMan.Send(PassWord);

            // The reply starts with a single tag byte. A tag with no case here leaves loop true,
            // so the dialog is shown again.
            Global.connMan.Read(buffer, 0, 1);
            byte[] loginerrb = null;
            switch((PACKETS)buffer[0])
            {
              case PACKETS.PACK_LOGGEDIN:
                // The success body is a 4-byte user ID followed by a MAXNAME-byte name. Trailing
                // NULs are trimmed from the name before it is used in the window title.
                byte[] id = new byte[4 + CONSTANTS.MAXNAME];
                Global.connMan.Read(id, 0, 4 + CONSTANTS.MAXNAME);
                UserInfo.ID = Phoenix.ByteConverter.ToInt32(id, 0);
                UserInfo.Name = System.Text.Encoding.ASCII.GetString(id, 4, CONSTANTS.MAXNAME).TrimEnd("\0".ToCharArray());
                loop = false;
                // Connected must run only after UserInfo is filled, because it builds the title
                // from UserInfo.Name.
                this.Connected();
                break;
              case PACKETS.PACK_LOGINFAILED:
                loginerrb = new byte[1];
                Global.connMan.Read(loginerrb);
                switch((LOGINERROR)loginerrb[0])
                {
                  case LOGINERROR.LOGINERROR_VERSION:
                    MessageBox.Show("Client out of date.  Please update");
                    break;
                  case LOGINERROR.LOGINERROR_USER:
                    MessageBox.Show("Login failed, user already logged in");
                    break;
                  case LOGINERROR.LOGINERROR_PASSWORD:
                    MessageBox.Show("Login failed, unknown username or bad password");
                    break;
                  default:
                    MessageBox.Show("Login failed, unknown error");
                    break;
                }
                break;
              case PACKETS.PACK_BLOCKED:
                loginerrb = new byte[1];
                Global.connMan.Read(loginerrb);
                switch((LOGINERROR)loginerrb[0])
                {
                  case LOGINERROR.LOGINERROR_VERSION:
                    MessageBox.Show("Client out of date.  Please update");
                    break;
                  case LOGINERROR.LOGINERROR_USER:
                    MessageBox.Show("Login failed, user not found.  Maximum log in attempts exceeded.");
                    break;
                  case LOGINERROR.LOGINERROR_PASSWORD:                    
                    MessageBox.Show("Login failed, wrong password.  Maximum log in attempts exceeded.");
                    break;
                  default:
                    MessageBox.Show("Login failed, unknown error.  Maximum log in attempts exceeded.");
                    break;
                }
                // Unlike a plain failure, a block closes the connection and ends the loop.
                Global.connMan.Disconnect();
                loop = false;
                break;
            }
          }
          else
          {
            // Cancelling the dialog drops the connection that was just opened.
            Global.connMan.Disconnect();
            loop = false;
          }
        }
      }
      catch(Exception caught)
      {
        MessageBox.Show(caught.ToString());
      }
    }

    public void DestroyBattleMessage(uint ID)
    {
      battleMan.DestroyBattle(ID);
    }

    public void BattleProgressMessage(uint ID, byte newstate)
    {
      battleMan.ProgressUpdate(ID, newstate);
    }
    /// <summary>
    /// Returns every menu to the logged-out state and empties the chat list and battle list. It
    /// also stops the keep-alive and shuts down and closes any open battle room. It is reached from
    /// the Disconnect menu and, through BeginInvoke, from the timer thread.
    /// </summary>
    public void Disconnected()
    {
      this.menuChatrooms.Visible = false;
      this.menuFileConnect.Visible = true;
      this.menuFileDisconnect.Visible = false;
      this.menuBattle.Visible = false;
      ChatMan.CloseAllChatrooms();
      ChatroomList.Items.Clear();
      UserInfo.LoggedIn = false;
      if(timer != null)
      {
        timer.Dispose();
        timer = null;
	    }
      this.menuItemConfiguration.Enabled = false;
      battleMan.Clear();
      if(Global.battleRoom != null)
      {
        Global.battleRoom.Shutdown();
        Global.battleRoom.Close();
        Global.battleRoom = null;
      }
      
      this.Text = "Spring Lobby - Not Connected";
    }
    public void Connected()
    {
      this.menuFileConnect.Visible = false;
      this.menuFileDisconnect.Visible = true;
      this.menuChatrooms.Visible = true;
      this.menuBattle.Visible = true;
      UserInfo.LoggedIn = true;
      this.Text = String.Format("Spring Lobby - {0}", UserInfo.Name);
      // The listener gets this form, so server events come back through the public methods below.
      Global.connMan.StartListener(this);
      this.menuItemConfiguration.Enabled = true;
      Configuration.GetConfiguration();
      // The first keep-alive fires one minute after login and then once every minute.
      timer = new System.Threading.Timer(new System.Threading.TimerCallback(timerCallback), null, TimeSpan.FromMinutes(1.0), TimeSpan.FromMinutes(1.0));
    }

    private void ClientMain_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      if(Global.battleRoom != null)
      {
        Global.battleRoom.Shutdown();
        Global.battleRoom.Close();
      }
      if(Global.connMan != null)
      {
        Global.connMan.Disconnect();
      }
      // The keep-alive hands its work to this window, so it ends with it
      if(timer != null)
      {
        timer.Dispose();
        timer = null;
      }
    }

    private void menuFileDisconnect_Click(object sender, System.EventArgs e)
    {
      Global.connMan.Disconnect();
      this.Disconnected();
    }

    /// <summary>
    /// The row holds name, size and the ID in sub-items 0, 1 and 2. Only two column headers exist,
    /// so the ID is stored but not displayed. It is the key the lookup methods below match on.
    /// </summary>
    public void AddChat(string name, Guid id, short size)
    {
      System.Windows.Forms.ListViewItem list = new ListViewItem(new string[] {name, size.ToString(), id.ToString()}, -1);
      this.ChatroomList.Items.Add(list);
    }

    public void UpdateChatSize(Guid id, short size)
    {
      foreach(ListViewItem list in this.ChatroomList.Items)
      {
        // Matches by comparing the ID's string form; the first matching row is updated.
        if(list.SubItems[2].Text == id.ToString())
        {
          list.SubItems[1].Text = size.ToString();
          break;
        }
      }
    }

    public void PostChatMessage(Guid chatid, int userid, string message)
    {
      ChatMan.ChatMessagePost(userid, chatid, message);
    }

    public void UserChatAdd(Guid chatid, int userid, string name, string clan, bool notify)
    {
        ChatMan.AddUserToChatroom(chatid, userid, name, clan, notify);
    }

    public void AddBattle(BattleHostInfo bhi)
    {
      battleMan.CreateBattle(bhi);
    }

    public void RemoveChat(Guid id)
    {
      foreach(ListViewItem list in this.ChatroomList.Items)
      {
        // Parses the stored text back into a Guid. The break ends the loop right after the
        // removal, before the enumeration can move on.
        if(new Guid(list.SubItems[2].Text) == id)
        {
          this.ChatroomList.Items.Remove(list);
          break;
        }
      }
    }

    public void EnterChat(Guid id)
    {
      // If no row has this ID, the room is entered with an empty name. If several rows match, the
      // last one's name wins because the loop does not break.
      string chatname = "";
      foreach(ListViewItem list in this.ChatroomList.Items)
      {
        if(id == new Guid(list.SubItems[2].Text))
        {
          chatname = list.SubItems[0].Text;          
        }
      }
      
      ChatMan.EnterChatroom(id, chatname);
    }

    public void UserChatRemove(Guid chatid, int userid)
    {
      ChatMan.RemoveUserFromChatroom(chatid, userid);
    }

    public void HostBattle(uint ID, ushort port, string mapname, byte password, byte maxplayers)
    {
      // Uses Global.SelectedMod, which the Host menu set from the truncated game type. The map
      // file name is the map name plus ".smf".
      Global.battleRoom = new BattleRoom(this, ID, port, true, false, Global.connMan, 0, maxplayers, Global.SelectedMod);
      Global.battleRoom.SetMap(mapname + ".smf", mapname);
      Global.battleRoom.Show();
      if(password != 0)
      {
        // The password byte only signals that one exists; the text itself comes from
        // Global.BattleRoomPassword, which the Host menu stored.
        Global.battleRoom.SetPassword(Global.BattleRoomPassword);
      }
    }

    /// <summary>
    /// Sends the byte 27 followed by the battle ID.
    /// </summary>
    public void SendDestroyBattleMessageCallback(uint ID)
    {
      Global.connMan.Send((byte) 27);
      Global.connMan.Send(ID);
    }
    private void ChatroomList_DoubleClick(object sender, System.EventArgs e)
    {
      System.Windows.Forms.ListView lv = (System.Windows.Forms.ListView) sender;
      System.Windows.Forms.ListView.SelectedListViewItemCollection ls = lv.SelectedItems;

      foreach(System.Windows.Forms.ListViewItem list in ls)
      {
        this.ChatMan.RequestEnterChatroom(list);
      }

    }

    /// <summary>
    /// Finds the room ID by matching the selected tab's caption against the chat-list names, taking
    /// the first match. Guid.Empty means no row matched, and nothing is sent to the manager.
    /// </summary>
    private void menuFileCloseChat_Click(object sender, System.EventArgs e)
    {
      string roomname = this.ChatTabs.SelectedTab.Text;
      Guid roomid = Guid.Empty;
      foreach(ListViewItem list in this.ChatroomList.Items)
      {
        if(roomname == list.SubItems[0].Text)
        {
          roomid = new Guid(list.SubItems[2].Text);
          break;
        }
      }

      if(roomid == Guid.Empty)
      {
        MessageBox.Show("Error closing chat tab.  Bad bug!", "Error");
        return;
      }

      this.ChatMan.LeaveChatroom(roomid);
    }

    private void ChatTabs_SelectedIndexChanged(object sender, System.EventArgs e)
    {
      // Close Chat is enabled only when a chat tab, not the battle tab, is selected; a single tab
      // can only be the battle tab.
      if(((TabControl) sender).TabCount == 1 || ((TabControl) sender).SelectedTab.Name == "tabBattleList")
      {
        this.menuChatroomsCloseChat.Enabled = false;
      }
      else
      {
        this.menuChatroomsCloseChat.Enabled = true;
      }
    }

    private void menuFileRegister_Click(object sender, System.EventArgs e)
    {
      System.Diagnostics.Process.Start("http://www.lobby-site.example/aspnet/register.aspx");
    }

    private void menuChatroomsCreateChat_Click(object sender, System.EventArgs e)
    {
      ChatCreate cc = new ChatCreate();
      if(DialogResult.OK == cc.ShowDialog())
      {
        // The name is padded with NULs up to MAXCHATNAME. The capacity argument does not cut a
        // longer name, so such a name is sent at its full length.
        StringBuilder sb = new StringBuilder(cc.ChatName, CONSTANTS.MAXCHATNAME);
        while(sb.Length < CONSTANTS.MAXCHATNAME)
        {
          sb.Append('\0');
        }

        // The byte 24 is sent first, then the padded name.
        Global.connMan.Send(new byte[] {24});
        Global.connMan.Send((string)sb.ToString());
      }
    }

    private void BattleList_DoubleClick(object sender, System.EventArgs e)
    {
      System.Windows.Forms.ListView lv = (System.Windows.Forms.ListView) sender;
      System.Windows.Forms.ListView.SelectedListViewItemCollection ls = lv.SelectedItems;

      foreach(System.Windows.Forms.ListViewItem list in ls)
      {
         battleMan.JoinBattle(list);
      }
    }
    private void menuBattleHost_Click(object sender, System.EventArgs e)
    {
      BattleHost bh = new BattleHost();
      if(DialogResult.OK == bh.ShowDialog())
      {
        string gametype = bh.Gametype;
        // The game type is cut to 25 characters. The battle name field is "gametype|battlename",
        // padded with NULs and then cut to MAXBATTLENAME. For example, a 30-character game type
        // keeps its first 25 characters, then '|' and the battle name follow.
        if(gametype.Length > 25)
        {
          gametype = gametype.Substring(0, 25);
        }

        StringBuilder sb = new StringBuilder(gametype, CONSTANTS.MAXBATTLENAME);
        sb.Append('|');
        sb.Append(bh.BattleName);
        while(sb.Length < CONSTANTS.MAXBATTLENAME)
        {
          sb.Append('\0');
        }

        string str = sb.ToString();
        if(str.Length > CONSTANTS.MAXBATTLENAME)
        {
          str = str.Substring(0, CONSTANTS.MAXBATTLENAME);
        }
        // Host request fields go in this order: byte 25, the name field, max players as one byte,
        // port as ushort, map name padded to MAXMAPNAME, and a password flag byte.
        Global.connMan.Send((byte) 25);
        Global.connMan.Send(System.Text.Encoding.ASCII.GetBytes(str));
        Global.connMan.Send((byte) bh.MaxPlayers);
        Global.connMan.Send((ushort)bh.Port);
        Global.connMan.Send(System.Text.Encoding.ASCII.GetBytes(bh.Mapname.PadRight(CONSTANTS.MAXMAPNAME, '\0')));

        // These are kept for HostBattle, which applies them when the battle room is opened later.
        Global.BattleRoomPassword = bh.Password;
        Global.SelectedMod = gametype;

        if(bh.Password.Length == 0)
        {
          Global.connMan.Send((byte) 0);
        }
        else
        {
          Global.connMan.Send((byte) 1);
        }
      }
    }

    /// <summary>
    /// Runs on a thread-pool thread, so the UI teardown is sent to the form's thread with
    /// BeginInvoke and not called directly. The lock keeps this send from interleaving with other
    /// code that locks the same connection object.
    /// </summary>
    private void timerCallback(object state)
    {
      try
      {
        lock(Global.connMan)
        {
          if(Global.connMan == null || Global.connMan.Connected == false)
          {
            this.BeginInvoke(new MethodInvoker(this.Disconnected));
            return;
          }

          // Keep-alive: the single byte 37, sent once per timer tick.
          Global.connMan.Send((byte) 37);
        }
      }
      catch(SocketException)
      {
        // A socket error is treated as a lost connection and leads to the same teardown as an
        // unconnected state.
        this.BeginInvoke(new MethodInvoker(this.Disconnected));
      }
      catch(Exception inner)
      {
        this.BeginInvoke(new MethodInvoker(this.Disconnected));
        MessageBox.Show(inner.ToString());
      }
    }
    private void ClientMain_Load(object sender, System.EventArgs e)
    {
      
    }
    private void menuItemConfiguration_Click(object sender, System.EventArgs e)
    {
      Configuration ness = new Configuration();
      ness.ShowDialog();
    }

    public void MapUpdate(uint id, string newname)
    {
      this.battleMan.MapUpdate(id, newname);
    }

    public void BattleSizeUpdate(uint id, byte size)
    {
      this.battleMan.SizeUpdate(id, size);
    }
  }
}
