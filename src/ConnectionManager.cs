/*
 * Opens a TCP connection, then decodes the server's byte stream as a chain of reads. A one-byte
 * packet type is read first, MessageHandler picks the fixed payload size and handler for that
 * type, and each handler decodes its fields, passes them to the ClientMain form and requests the
 * next type byte. Connect, or the socket constructor, must run before StartListener, because the
 * listener needs the socket and SocketHandler they create. A join-chat reply arrives in two reads,
 * and the chat id is carried between them in a FIFO queue. The Send and Read overloads instead
 * move bytes directly on the socket, looping until every requested byte has gone through.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections;
using System.Windows.Forms;
using Phoenix;

namespace SpringClient
{
	/// <summary>
	/// Summary description for ConnectionManager.
	/// </summary>
	public class ConnectionManager
	{
		/// <summary>
		/// Null until Connect or the socket constructor sets it; every member except Disconnect
		/// dereferences it without a check.
		/// </summary>
		private Socket s;
		/// <summary>
		/// Set by StartListener; every handler reports decoded values to this form and passes it to
		/// each SocketHandler read.
		/// </summary>
		private ClientMain PrimaryForm;
		private SocketHandler m_SocketHandler;
		/// <summary>
		/// Chat ids from join-chat headers waiting for their user block; HandlePackJoinChat
		/// enqueues and HandlePackJoinChatItem dequeues, so ids pair with blocks in arrival order.
		/// </summary>
		private Queue	m_Chatids;

		public bool Connected
		{
			get { return s.Connected; }
		}
		public SocketHandler socketHandler
		{
			get { return m_SocketHandler; }
		}

		public Socket socket
		{
			get { return s; }
		}

		/// <summary>
		/// Leaves the socket, handler and queue null, so Connect must be called before any other
		/// member except Disconnect.
		/// </summary>
		public ConnectionManager() 
		{
		}

		/// <summary>
		/// Wraps an already connected socket, giving the same state Connect would leave.
		/// </summary>
		public ConnectionManager(Socket sock)
		{
			s = sock;
			m_SocketHandler = new SocketHandler(s);
			m_Chatids = new Queue();
		}

		/// <summary>
		/// Replaces the socket, SocketHandler and chat-id queue, so any ids still queued for an
		/// earlier connection are dropped. A failed connect surfaces as an exception from
		/// Socket.Connect, so a normal return is the socket's Connected state after success.
		/// </summary>
		public bool Connect(string IP, int port)
		{
			s = new Socket(
				AddressFamily.InterNetwork, 
				SocketType.Stream, 
				ProtocolType.Tcp);	
			IPEndPoint endpoint = null;

			// Accepts a host name or address text; only the first resolved address is tried.
			System.Net.IPHostEntry ent = System.Net.Dns.Resolve(IP);
			System.Net.IPAddress ip = ent.AddressList[0];
			endpoint = new IPEndPoint(ip, port);
			s.Connect(endpoint);

			m_SocketHandler = new SocketHandler(s);
			m_Chatids = new Queue();

			return s.Connected;
		}

		/// <summary>
		/// Same setup as the string overload, but the address is given as a number and no name
		/// lookup happens.
		/// </summary>
		public bool Connect(long IP, int port)
		{
			s = new Socket(
				AddressFamily.InterNetwork, 
				SocketType.Stream, 
				ProtocolType.Tcp);	
			IPEndPoint endpoint = null;

			IPAddress ip = new IPAddress(Convert.ToInt64(IP));
			endpoint = new IPEndPoint(ip, port);
			s.Connect(endpoint);

			m_SocketHandler = new SocketHandler(s);
			m_Chatids = new Queue();

			return s.Connected;
		}


		public bool StartListener(ClientMain form)
		{
			try
			{
				// A socket that is not connected makes this return false without reading anything.
				if (!s.Connected)
					return false;

				PrimaryForm = form;
				// Starts the chain by asking for the first one-byte packet type.
				m_SocketHandler.Read(1, new SocketHandler.delRead(MessageHandler), PrimaryForm);
			}
			catch
			{
				// Any exception from starting the read is reported only as false.
				return false;
			}

			return true;				
		}

		/// <summary>
		/// Called with the one-byte packet type. Each case asks for that packet's fixed payload
		/// size, and the chosen handler must request the next type byte itself, or the stream stops
		/// being read.
		/// </summary>
		private void MessageHandler(byte[]msg) 
		{
			try
			{
				switch((PACKETS)msg[0])
				{
					case PACKETS.PACK_CHATLIST:
						//2
						m_SocketHandler.Read(2, new SocketHandler.delRead(HandlePackChatList), PrimaryForm);
						break;
					case PACKETS.PACK_JOINCHAT:
						//20
						m_SocketHandler.Read(20, new SocketHandler.delRead(HandlePackJoinChat), PrimaryForm);
						break;
					case PACKETS.PACK_CHATMESSAGE:
						//2
						m_SocketHandler.Read(2, new SocketHandler.delRead(HandlePackChatMessage), PrimaryForm);
						break;
					// 50 bytes with the shown widths: a 16-byte chat id, a 4-byte user id, 20 name
					// bytes and 10 clan bytes.
					case PACKETS.PACK_USERENTERCHAT:
						//20+CONSTANTS.MAXNAME+CONSTANTS.MAXCLAN
						m_SocketHandler.Read(20+CONSTANTS.MAXNAME+CONSTANTS.MAXCLAN, new SocketHandler.delRead(HandlePackUserEnterChat), PrimaryForm);
						break;
					case PACKETS.PACK_USERLEAVECHAT:
						//20
						m_SocketHandler.Read(20, new SocketHandler.delRead(HandlePackUserLeaveChat), PrimaryForm);
						break;
					case PACKETS.PACK_BATTLELIST:
						// Only the 4-byte battle count comes first; HandlePackBattleList sizes the
						// entries from it.
						m_SocketHandler.Read(4, new SocketHandler.delRead(HandlePackBattleList), PrimaryForm);
						break;
					case PACKETS.PACK_CREATECHAT:
						// A 16-byte chat id followed by 20 name bytes, 36 in all.
						m_SocketHandler.Read(16 + CONSTANTS.MAXCHATNAME, new SocketHandler.delRead(HandlePackCreateChat), PrimaryForm);
						break;
					case PACKETS.PACK_FAILEDCREATECHAT:
						// This packet has no payload, so its handler runs at once and requests the
						// next type byte.
						HandlePackFailedCreateChat();
						break;
					case PACKETS.PACK_CHATDESTROYED:
						m_SocketHandler.Read(16, new SocketHandler.delRead(HandlePackChatDestroyed), PrimaryForm);
						break;
					case PACKETS.PACK_BATTLECREATESUCCESS:
						m_SocketHandler.Read(8 + CONSTANTS.MAXMAPNAME, new SocketHandler.delRead(HandlePackBattleCreateSuccess), PrimaryForm);
						break;
					case PACKETS.PACK_BATTLECREATEFAILED:
						HandlePackBattleCreateFailed();
						break;
					case PACKETS.PACK_CREATEBATTLE:
						// 124 bytes: 4 id, 50 name, 10 clan, 20 host name, 2 port, 1 player count,
						// 4 interface address, 32 map name and 1 password flag.
						m_SocketHandler.Read(12+CONSTANTS.MAXBATTLENAME+CONSTANTS.MAXCLAN+CONSTANTS.MAXNAME+CONSTANTS.MAXMAPNAME, new SocketHandler.delRead(HandlePackCreateBattle), Global.PrimaryForm);
						break;
					case PACKETS.PACK_DESTROYBATTLE:
						m_SocketHandler.Read(4, new SocketHandler.delRead(HandlePackDestroyBattle), PrimaryForm);
						break;
					case PACKETS.PACK_BOOTFROMCHAT:
						m_SocketHandler.Read(4, new SocketHandler.delRead(HandlePackBootFromChat), PrimaryForm);
						break;
					case PACKETS.PACK_CHATSIZEUPDATE:
						// A 16-byte chat id and a 2-byte size.
						m_SocketHandler.Read(18, new SocketHandler.delRead(HandlePackChatSizeUpdate), PrimaryForm);
						break;
					case PACKETS.PACK_BATTLESIZEUPDATE:
						m_SocketHandler.Read(5, new SocketHandler.delRead(HandlePackBattleSizeUpdate), PrimaryForm);
						break;
					case PACKETS.PACK_MAPUPDATE:
						// A 4-byte battle id and 32 map-name bytes.
						m_SocketHandler.Read(CONSTANTS.MAXMAPNAME+4, new SocketHandler.delRead(HandlePackMapUpdate), PrimaryForm);
						break;
					case PACKETS.PACK_BATTLEPROGRESS:
						m_SocketHandler.Read(5, new SocketHandler.delRead(HandlePackBattleProgress), PrimaryForm);
						break;
					// No read is requested here, so an unknown type ends the read chain.
					default:
						MessageBox.Show("Bad message");
						break;
				}
			}
			catch(Exception e)
			{
				// Reading also stops after an exception, since no next read is requested.
				MessageBox.Show(e.ToString());
				return;
			}
		}

		private void HandlePackBattleSizeUpdate(byte[] buffer)
		{
			try
			{
				UInt32 battleid = ByteConverter.ToUInt32(buffer, 0);
				// The player count is the single byte after the 4-byte battle id.
				byte numplayers = buffer[4];	

				PrimaryForm.BattleSizeUpdate(battleid, numplayers);
			
				m_SocketHandler.Read(1, new SocketHandler.delRead(MessageHandler), PrimaryForm);
			}
			catch(Exception e)
			{
				MessageBox.Show(e.ToString());
				return;
			}
		}

		private void HandlePackMapUpdate(byte[] buffer)
		{
			try
			{
				UInt32 battleid = ByteConverter.ToUInt32(buffer, 0);
				// Names are sent zero-padded to their full width; trailing zero bytes are removed.
				string mapname = Encoding.ASCII.GetString(buffer, 4, CONSTANTS.MAXMAPNAME).TrimEnd("\0".ToCharArray());
					
				PrimaryForm.MapUpdate(battleid, mapname);
			
				m_SocketHandler.Read(1, new SocketHandler.delRead(MessageHandler), PrimaryForm);
			}
			catch(Exception e)
			{
				MessageBox.Show(e.ToString());
				return;
			}
		}

		private void HandlePackChatSizeUpdate(byte[] buffer)
		{
			try
			{
				int index = 0;
				// ToGUID and ToInt16 advance index past what they read, so the size is taken from
				// offset 16.
				Guid ID = ByteConverter.ToGUID(buffer, ref index);
				Int16 size = ByteConverter.ToInt16(buffer, ref index);
			
				PrimaryForm.UpdateChatSize(ID, size);

				m_SocketHandler.Read(1, new SocketHandler.delRead(MessageHandler), PrimaryForm);
			}
			catch(Exception e)
			{
				MessageBox.Show(e.ToString());
				return;
			}

		}

		private void HandlePackChatList(byte[] buffer)
		{
			try
			{
				// Only the count arrives here; each chat entry is read separately.
				Int16 numchats = ByteConverter.ToInt16(buffer, 0);
			
				// 38 bytes per entry: 16-byte id, 2-byte user count, 20 name bytes.
				int buffsize = 16 + 2 + CONSTANTS.MAXCHATNAME;
				for(int i=0;i<numchats;i++)
					m_SocketHandler.Read(buffsize, new SocketHandler.delRead(HandlePackChatListItem), PrimaryForm);

				// Requested after the per-chat reads, so that the entries are issued first.
				m_SocketHandler.Read(1, new SocketHandler.delRead(MessageHandler), PrimaryForm);
			}
			catch(Exception e)
			{
				MessageBox.Show(e.ToString());
				return;
			}
		}

		/// <summary>
		/// Requests no further read, because HandlePackChatList already requested the next type
		/// byte after the entries.
		/// </summary>
		private void HandlePackChatListItem(byte[] buffer)
		{
			try
			{
				int index = 0;

				Guid ID = ByteConverter.ToGUID(buffer, ref index);
				Int16 numusers = ByteConverter.ToInt16(buffer, ref index);
				string name = Encoding.ASCII.GetString(buffer, index, CONSTANTS.MAXCHATNAME);
				PrimaryForm.AddChat(name, ID, numusers);
			}
			catch(Exception e)
			{
				MessageBox.Show(e.ToString());
				return;
			}
		}

		private void HandlePackJoinChat(byte[] buffer)
		{
			int index = 0;

			Guid ID = ByteConverter.ToGUID(buffer, ref index);
			int numusers = ByteConverter.ToInt32(buffer, ref index);

			// 34 bytes per user: a 4-byte id, 20 name bytes and 10 clan bytes.
			int buffsize = 4 + CONSTANTS.MAXNAME + CONSTANTS.MAXCLAN;
			// Caps the count so that 34 times it stays within int; with these widths the largest
			// accepted count is 63161283.
			if(numusers < 0 || numusers > int.MaxValue / buffsize)
			{
				MessageBox.Show("Bad message");
				return;
			}

			PrimaryForm.EnterChat(ID);
			// The local user is added to the chat before the users listed by the server.
			PrimaryForm.UserChatAdd(ID, UserInfo.ID,UserInfo.Name, UserInfo.Clan, false);

			buffsize = buffsize * numusers;

			// Queued before the block read is requested, so HandlePackJoinChatItem can dequeue the
			// matching id.
			m_Chatids.Enqueue(ID);
			m_SocketHandler.Read(buffsize, new SocketHandler.delRead(HandlePackJoinChatItem), PrimaryForm);			
			m_SocketHandler.Read(1, new SocketHandler.delRead(MessageHandler), PrimaryForm);			
		}

		/// <summary>
		/// Walks the block 34 bytes at a time; a 68-byte block adds two users, and an empty block
		/// adds none.
		/// </summary>
		private void HandlePackJoinChatItem(byte[] buffer)
		{
			try
			{
				Guid ID = (Guid) m_Chatids.Dequeue();
				int buffIndex = 0;
				while(buffIndex < buffer.Length)
				{
					int userID = ByteConverter.ToInt32(buffer, buffIndex);
					buffIndex += 4;
					string name = Encoding.ASCII.GetString(buffer, buffIndex, CONSTANTS.MAXNAME).TrimEnd("\0".ToCharArray());
					buffIndex += CONSTANTS.MAXNAME;
					string clan = Encoding.ASCII.GetString(buffer, buffIndex, CONSTANTS.MAXCLAN).TrimEnd("\0".ToCharArray());
					buffIndex += CONSTANTS.MAXCLAN;
					PrimaryForm.UserChatAdd(ID, userID, name, clan, true);
				}

			}
			catch(Exception e)
			{
				MessageBox.Show(e.ToString());
				return;
			}
		}

		private void HandlePackChatMessage(byte[] buffer)
		{
			try
			{
				// The 2-byte text length sets the size of the second read.
				ushort textlen = ByteConverter.ToUInt16(buffer, 0);
				// A 4-byte user id, a 16-byte chat id and the text; a 5-byte text gives 25.
				int buffsize = 4 + 16 + textlen;
				m_SocketHandler.Read(buffsize, new SocketHandler.delRead(HandlePackChatMessageQuote), PrimaryForm);			
				m_SocketHandler.Read(1, new SocketHandler.delRead(MessageHandler), PrimaryForm);
			}
			catch(Exception e)
			{
				MessageBox.Show(e.ToString());
				return;
			}
		}

		private void HandlePackChatMessageQuote(byte[] buffer)
		{
			try
			{
				int index = 0;

				int userid = ByteConverter.ToInt32(buffer, ref index);
				Guid chatID = ByteConverter.ToGUID(buffer, ref index);
				// The text is every byte after the 20 header bytes, with no trimming.
				string text = Encoding.ASCII.GetString(buffer, index, buffer.Length-index);

				PrimaryForm.PostChatMessage(chatID, userid, text);
			}
			catch(Exception e)
			{
				MessageBox.Show(e.ToString());
				return;
			}
		}

		/// <summary>
		/// Like the join-chat block entries, but with the chat id in front of each user.
		/// </summary>
		private void HandlePackUserEnterChat(byte[] buffer)
		{
			try
			{
				int index = 0;
				Guid ID = ByteConverter.ToGUID(buffer, ref index);
				int userid = ByteConverter.ToInt32(buffer, ref index);
				string name = Encoding.ASCII.GetString(buffer, index, CONSTANTS.MAXNAME).TrimEnd("\0".ToCharArray());
				// GetString does not move index, so the name width is added by hand before the
				// clan is read.
				index += CONSTANTS.MAXNAME;
				string clan = Encoding.ASCII.GetString(buffer, index, CONSTANTS.MAXCLAN).TrimEnd("\0".ToCharArray());

				PrimaryForm.UserChatAdd(ID, userid, name, clan, true);			
				m_SocketHandler.Read(1, new SocketHandler.delRead(MessageHandler), PrimaryForm);
			}
			catch(Exception e)
			{
				MessageBox.Show(e.ToString());
				return;
			}
		}

		private void HandlePackUserLeaveChat(byte[] buffer)
		{
			int index = 0;
			Guid ID = ByteConverter.ToGUID(buffer, ref index);
			int userid = ByteConverter.ToInt32(buffer, ref index);

			PrimaryForm.UserChatRemove(ID, userid);
			m_SocketHandler.Read(1, new SocketHandler.delRead(MessageHandler), PrimaryForm);
		}

		private void HandlePackBootFromChat(byte[] buffer)
		{
			// Only the 4-byte user id is decoded before the next type byte is requested.
			int userid = ByteConverter.ToInt32(buffer, 0);

			m_SocketHandler.Read(1, new SocketHandler.delRead(MessageHandler), PrimaryForm);		
		}

		private void HandlePackCreateChat(byte[] buffer)
		{
			int index = 0;
			
			Guid ID = ByteConverter.ToGUID(buffer, ref index);
			string name = Encoding.ASCII.GetString(buffer, index, CONSTANTS.MAXCHATNAME).TrimEnd("\0".ToCharArray());

			// A chat created by this packet is listed with one user.
			PrimaryForm.AddChat(name, ID, 1);
			
			m_SocketHandler.Read(1, new SocketHandler.delRead(MessageHandler), PrimaryForm);
		}

		private void HandlePackFailedCreateChat()
		{
			MessageBox.Show("Failed to create chatroom", "Error");

			m_SocketHandler.Read(1, new SocketHandler.delRead(MessageHandler), PrimaryForm);
		}

		private void HandlePackChatDestroyed(byte[] buffer)
		{
			int index = 0;
			Guid ID = ByteConverter.ToGUID(buffer, ref index);

			PrimaryForm.RemoveChat(ID);

			m_SocketHandler.Read(1, new SocketHandler.delRead(MessageHandler), PrimaryForm);
		}

		/// <summary>
		/// Layout: 4-byte id, 2-byte port at 4, 32 map bytes at 6, then the relay byte at 38 and
		/// the game-mode byte at 39.
		/// </summary>
		private void HandlePackBattleCreateSuccess(byte[] buffer)
		{
			uint id = ByteConverter.ToUInt32(buffer, 0);
			ushort port = ByteConverter.ToUInt16(buffer, 4);
			string mapName = Encoding.ASCII.GetString(buffer, 6, CONSTANTS.MAXMAPNAME).TrimEnd("\0".ToCharArray());
			byte relayType = buffer[6+CONSTANTS.MAXMAPNAME];
			byte gameMode = buffer[7+CONSTANTS.MAXMAPNAME];

			// The next type byte is requested before HostBattle runs, unlike most handlers, which
			// call the form first.
			m_SocketHandler.Read(1, new SocketHandler.delRead(MessageHandler), PrimaryForm);
			PrimaryForm.HostBattle(id, port, mapName, relayType, gameMode);
		}

		private void HandlePackBattleCreateFailed()
		{
			// Clears the shared battle room before telling the user.
			Global.battleRoom = null;

			MessageBox.Show("Failed to create battle");
			m_SocketHandler.Read(1, new SocketHandler.delRead(MessageHandler), PrimaryForm);
		}

		private void HandlePackBattleProgress(byte[] buffer)
		{
			try
			{
				UInt32 battleid = ByteConverter.ToUInt32(buffer, 0);
				byte progress = buffer[4];	

				PrimaryForm.BattleProgressMessage(battleid, progress);
			
				m_SocketHandler.Read(1, new SocketHandler.delRead(MessageHandler), PrimaryForm);
			}
			catch(Exception e)
			{
				MessageBox.Show(e.ToString());
				return;
			}
		}

		/// <summary>
		/// Offsets follow the 124-byte layout requested in MessageHandler: the host name starts at
		/// 84, the port at 104, the player count at 106, the interface address at 107 and the map
		/// name at 111.
		/// </summary>
		private void HandlePackCreateBattle(byte[] buffer)
		{
			try
			{
				//Create the battle information
				BattleHostInfo info = new BattleHostInfo();
				info.id = ByteConverter.ToUInt32(buffer, 0);
				info.battlename = Encoding.ASCII.GetString(buffer, 4, CONSTANTS.MAXBATTLENAME).TrimEnd("\0".ToCharArray());
				info.clan = Encoding.ASCII.GetString(buffer, 4+CONSTANTS.MAXBATTLENAME, CONSTANTS.MAXCLAN).TrimEnd("\0".ToCharArray());
				info.hostername = Encoding.ASCII.GetString(buffer, 
										4+CONSTANTS.MAXBATTLENAME+CONSTANTS.MAXCLAN, 
										CONSTANTS.MAXNAME).TrimEnd("\0".ToCharArray());
				info.port = ByteConverter.ToUInt16(buffer, 4+CONSTANTS.MAXBATTLENAME+CONSTANTS.MAXCLAN+CONSTANTS.MAXNAME);
				info.numplayers = buffer[6+CONSTANTS.MAXBATTLENAME+CONSTANTS.MAXCLAN+CONSTANTS.MAXNAME];
				info.interfaceaddress = ByteConverter.ToUInt32(buffer, (7+CONSTANTS.MAXBATTLENAME+CONSTANTS.MAXCLAN+CONSTANTS.MAXNAME));
				info.mapname = Encoding.ASCII.GetString(buffer, (11+CONSTANTS.MAXBATTLENAME+CONSTANTS.MAXCLAN+CONSTANTS.MAXNAME), CONSTANTS.MAXMAPNAME).TrimEnd("\0".ToCharArray());
				// This packet carries no current count or progress flag, so the new battle gets
				// one player and is not in progress.
				info.currplayers = 1;
			
				// The password flag is the last byte, at offset 123; any nonzero value means a
				// password is set.
				if(buffer[11+CONSTANTS.MAXBATTLENAME+CONSTANTS.MAXCLAN+CONSTANTS.MAXNAME+CONSTANTS.MAXMAPNAME] == 0)
					info.password = false;
				else
					info.password = true;

				info.inProgress = false;

				PrimaryForm.AddBattle(info);
			
				m_SocketHandler.Read(1, new SocketHandler.delRead(MessageHandler), PrimaryForm);
			}
			catch(Exception e)
			{
				MessageBox.Show(e.ToString());
				return;
			}
		}

		private void HandlePackDestroyBattle(byte[] buffer)
		{
			try
			{
				uint id = ByteConverter.ToUInt32(buffer, 0);

				PrimaryForm.DestroyBattleMessage(id);

				m_SocketHandler.Read(1, new SocketHandler.delRead(MessageHandler), PrimaryForm);
			}
			catch(Exception e)
			{
				MessageBox.Show(e.ToString());
				return;
			}
		}

		private void HandlePackBattleList(byte[] buffer)
		{
			try
			{
				// 126 bytes per battle: the 124-byte create-battle layout plus a current-player
				// byte and an in-progress byte.
				int itemsize = 4 + CONSTANTS.MAXBATTLENAME + CONSTANTS.MAXCLAN + CONSTANTS.MAXNAME
									+ 2 + 1 + 4 + CONSTANTS.MAXMAPNAME + 1 + 1 + 1;

				int numitems = ByteConverter.ToInt32(buffer, 0);
				// Keeps itemsize times numitems within int; the largest accepted count is
				// 17043521.
				if(numitems < 0 || numitems > int.MaxValue / itemsize)
				{
					MessageBox.Show("Bad message");
					return;
				}

				int buffsize = itemsize * numitems;
				// With no battles no entry read is requested, and reading goes straight on to the
				// next type byte.
				if(buffsize == 0) // no battles
				{
					m_SocketHandler.Read(1, new SocketHandler.delRead(MessageHandler), PrimaryForm);
					return;
				}

				// The same SocketHandler as m_SocketHandler, reached through the property.
				socketHandler.Read(buffsize, new SocketHandler.delRead(HandlePackBattleListItems), PrimaryForm);

				m_SocketHandler.Read(1, new SocketHandler.delRead(MessageHandler), PrimaryForm);
			}
			catch(Exception e)
			{
				MessageBox.Show(e.ToString());
				return;
			}
		}

		private void HandlePackBattleListItems(byte[] buffer)
		{
			try
			{
				int itemsize = 4 + CONSTANTS.MAXBATTLENAME + CONSTANTS.MAXCLAN + CONSTANTS.MAXNAME
									+ 2 + 1 + 4 + CONSTANTS.MAXMAPNAME + 1 + 1 + 1;

				// Integer division, so 252 bytes gives two battles and a trailing partial entry is
				// not read.
				int numitems = buffer.Length / itemsize;
				int buffIndex = 0;

				for(int i=0;i<numitems;i++)
				{
					BattleHostInfo info = new BattleHostInfo();
					info.id = ByteConverter.ToUInt32(buffer, buffIndex);
					buffIndex += 4;
					info.battlename = Encoding.ASCII.GetString(buffer, buffIndex, CONSTANTS.MAXBATTLENAME).TrimEnd("\0".ToCharArray());
					buffIndex += CONSTANTS.MAXBATTLENAME;
					info.clan = Encoding.ASCII.GetString(buffer, buffIndex, CONSTANTS.MAXCLAN).TrimEnd("\0".ToCharArray());
					buffIndex += CONSTANTS.MAXCLAN;
					info.hostername = Encoding.ASCII.GetString(buffer, buffIndex, CONSTANTS.MAXNAME).TrimEnd("\0".ToCharArray());
					buffIndex += CONSTANTS.MAXNAME;
					info.port = ByteConverter.ToUInt16(buffer, buffIndex);
					buffIndex += 2;
					info.numplayers = buffer[buffIndex]; buffIndex += 1;
					info.interfaceaddress = ByteConverter.ToUInt32(buffer, buffIndex);
					buffIndex += 4;
					info.mapname = Encoding.ASCII.GetString(buffer, buffIndex, CONSTANTS.MAXMAPNAME).TrimEnd("\0".ToCharArray());
					buffIndex += CONSTANTS.MAXMAPNAME;
					
					if(buffer[buffIndex] == 0)
						info.password = false;
					else
						info.password = true;
					
					buffIndex++;

					info.currplayers = buffer[buffIndex++];
					// Any nonzero byte marks the battle as in progress.
					info.inProgress = (buffer[buffIndex++]==0) ? false : true;

					PrimaryForm.AddBattle(info);
				}
			}
			catch(Exception e)
			{
				MessageBox.Show(e.ToString());
				return;
			}
		}

		public void Disconnect()
		{
			// Does nothing if no socket was ever created; a socket that is not connected is closed
			// without shutdown.
			if(s!=null)
			{
				if(s.Connected)
					s.Shutdown(SocketShutdown.Both);
				s.Close();
			}
		}


		/// <summary>
		/// Sends amount bytes from offset, returning false only when the socket is not connected or
		/// the range passes the array's end; socket errors propagate as exceptions.
		/// </summary>
		public bool Send(byte[] data, int offset, int amount)
		{
			if (!s.Connected || offset+amount > data.Length)
				return false;
		
			int left = 0;
			do
			{
				// Socket.Send may accept fewer bytes than asked, so the loop resends the rest
				// until amount bytes have gone.
				left += s.Send(data, offset+left, amount-left, SocketFlags.None);
			}while(left < amount);

			return true;
		}

		public bool Send(byte[] data, int amount)
		{
			// Same as the offset overload with offset zero.
			if (!s.Connected || amount > data.Length)
				return false;
		
			int left = 0;
			do
			{
				left += s.Send(data, left, amount-left, SocketFlags.None);
			}while(left < amount);

			return true;
		}

		public bool Send(byte[] data)
		{
			if (!s.Connected)
				return false;
			int left = 0;
			do
			{
				left += s.Send(data, left, data.Length-left, SocketFlags.None);
			}while(left < data.Length);

			return true;
		}
		
		/// <summary>
		/// ByteConverter writes the value into a fixed 4-byte buffer before sending; the other
		/// numeric overloads do the same with 2, 8 or 16 bytes.
		/// </summary>
		public bool Send(int data)
		{
			if (!s.Connected)
				return false;

			byte[] outdata = new byte[4];
			ByteConverter.ToNetworkBytes(data, outdata, 0);
			int left = 0;
			do
			{
				left += s.Send(outdata, left, outdata.Length-left, SocketFlags.None);
			}while(left < outdata.Length);

			return true;
		}

		public bool Send(Guid data)
		{
			if (!s.Connected)
				return false;

			byte[] outdata = new byte[16];
			ByteConverter.ToNetworkBytes(data, outdata, 0);
			int left = 0;
			do
			{
				left += s.Send(outdata, left, outdata.Length-left, SocketFlags.None);
			}while(left < outdata.Length);

			return true;
		}

		public bool Send(UInt32 data)
		{
			if (!s.Connected)
				return false;
		
			byte[] outdata = new byte[4];
			ByteConverter.ToNetworkBytes(data, outdata, 0);
			int left = 0;
			do
			{
				left += s.Send(outdata, left, outdata.Length-left, SocketFlags.None);
			}while(left < outdata.Length);

			return true;
		}

		public bool Send(Int16 data)
		{
			if (!s.Connected)
				return false;
		
			byte[] outdata = new byte[2];
			ByteConverter.ToNetworkBytes(data, outdata, 0);
			int left = 0;
			do
			{
				left += s.Send(outdata, left, outdata.Length-left, SocketFlags.None);
			}while(left < outdata.Length);

			return true;
		}

		public bool Send(ushort data)
		{
			if (!s.Connected)
				return false;
		
			byte[] outdata = new byte[2];
			ByteConverter.ToNetworkBytes(data, outdata, 0);
			int left = 0;
			do
			{
				left += s.Send(outdata, left, outdata.Length-left, SocketFlags.None);
			}while(left < outdata.Length);

			return true;
		}

		public bool Send(Int64 data)
		{
			if (!s.Connected)
				return false;
		
			byte[] outdata = new byte[8];
			ByteConverter.ToNetworkBytes(data, outdata, 0);
			int left = 0;
			do
			{
				left += s.Send(outdata, left, outdata.Length-left, SocketFlags.None);
			}while(left < outdata.Length);

			return true;
		}

		public bool Send(ulong data)
		{
			if (!s.Connected)
				return false;
		
			byte[] outdata = new byte[8];
			ByteConverter.ToNetworkBytes(data, outdata, 0);
			int left = 0;
			do
			{
				left += s.Send(outdata, left, outdata.Length-left, SocketFlags.None);
			}while(left < outdata.Length);

			return true;
		}

		public bool Send(string data)
		{
			if (!s.Connected)
				return false;

			// Sent as raw ASCII bytes with no length or terminator added; Encoding.ASCII turns
			// characters outside ASCII into question marks.
			byte[] outdata = Encoding.ASCII.GetBytes(data);

			int left = 0;
			do
			{
				left += s.Send(outdata, left, outdata.Length-left, SocketFlags.None);
			}while(left < outdata.Length);

			return true;
		}

		public bool Send(byte data)
		{
			if (!s.Connected)
				return false;
		
			// One byte, sent with the same loop as the wider values.
			byte[] outdata = new byte[1];
			outdata[0] = data;

			int left = 0;
			do
			{
				left += s.Send(outdata, left, outdata.Length-left, SocketFlags.None);
			}while(left < outdata.Length);

			return true;
		}



		/*
		 * Reading
		 */


		public bool Read(byte[] dest, int offset, int amount)
		{
			// Fills exactly amount bytes of dest from offset, looping because one Receive can
			// return fewer bytes than asked. It works directly on the socket, outside the
			// SocketHandler read chain.
			if (!s.Connected)
				return false;

			int left = 0;
			do
			{
				int read = s.Receive(dest, left+offset, amount-left, SocketFlags.None);
				// Nothing read means the other side closed the connection
				if(read == 0)
					throw new SocketException((int)SocketError.ConnectionReset);
				left += read;
			}while(left < amount);

			return true;
		}



		/// <summary>
		/// Fills the whole of dest, using the same loop and end-of-stream rule as the offset
		/// overload.
		/// </summary>
		public bool Read(byte[] dest)
		{
			if (!s.Connected)
				return false;

			int left = 0;
			do
			{
				int read = s.Receive(dest, left, dest.Length-left, SocketFlags.None);
				// Nothing read means the other side closed the connection
				if(read == 0)
					throw new SocketException((int)SocketError.ConnectionReset);
				left += read;
			}while(left < dest.Length);

			return true;
		}
	}
}
