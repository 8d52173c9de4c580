/*
 * Wraps one Socket with asynchronous reads and sends of an exact byte count, and reports each
 * finished operation on the thread of a given Control. Every call builds its own state object,
 * which travels through BeginReceive or BeginSend to the matching callback. The callback reissues
 * the operation until the whole count is done, then passes the result to the caller's delegate
 * through Control.BeginInvoke. The typed Send overloads turn a value into a byte array and funnel
 * into the one Send that takes an array, offset and count.
 */
using System;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Text;
using Phoenix;

namespace SpringClient
{
	public class SocketHandler
	{
		#region Delegates

		public delegate void delRead(byte[] read);
		public delegate void delReadID(byte[] read, int id);
		public delegate void delSend();

		#endregion

		/// <summary>
		/// Progress of one read: offset is where the next receive writes, and toRead counts the
		/// bytes still missing. Each Read overload sets only the delegate that matches the callback
		/// it chooses.
		/// </summary>
		private class StateReadObject
		{
			public Socket s;
			public byte[] buffer;
			public int offset;
			public int toRead;
			public int id;
			public delRead ReadCallback;
			public delReadID ReadIDCallback;
			public Control calledFrom;
		}

		/// <summary>
		/// Progress of one send. SendCallback and calledFrom are null when the caller asked for no
		/// notice.
		/// </summary>
		private class StateSendObject
		{
			public Socket s;
			public byte[] buffer;
			public int offset;
			public int toSend;
			public delSend SendCallback;
			public Control calledFrom;
		}

		public bool Connected
		{
			get
			{
				return m_Socket.Connected;
			}
		}
		
		public SocketHandler(Socket s)
		{
			m_Socket = s;
		}

		/// <summary>
		/// The id is copied into each id-carrying read as it starts, so changing it later leaves
		/// pending reads unaffected.
		/// </summary>
		public void SetID(int id)
		{
			m_ID = id;
		}

		#region Reading

		/// <summary>
		/// Delivers exactly amount bytes to readCallback on calledFrom's thread, along with the id
		/// current at this call; for example, Read(4, cb, form) with id 7 later runs cb(four-byte
		/// buffer, 7). Unlike the other overload, a socket error while starting reaches the caller.
		/// </summary>
		public void Read(int amount, delReadID readCallback, Control calledFrom)
		{
			try
			{
				StateReadObject state = new StateReadObject();	
				state.buffer = new byte[amount];
				state.s = m_Socket;
				state.toRead = amount;
				state.ReadIDCallback = readCallback;		
				state.offset = 0;
				state.calledFrom = calledFrom;
				state.id = m_ID;
				m_Socket.BeginReceive(state.buffer, state.offset, amount, 0, new AsyncCallback(ReadIDCallback), state);
			}
			catch(Exception e)
			{
				throw e;
			}
		}

		/// <summary>
		/// A socket error or disposed socket while starting is swallowed, so readCallback then
		/// never runs.
		/// </summary>
		public void Read(int amount, delRead readCallback, Control calledFrom)
		{
			try
			{
				StateReadObject state = new StateReadObject();	
				state.buffer = new byte[amount];
				state.s = m_Socket;
				state.toRead = amount;
				state.ReadCallback = readCallback;
				state.offset = 0;
				state.calledFrom = calledFrom;

				m_Socket.BeginReceive(state.buffer, state.offset, amount, 0, new AsyncCallback(ReadCallback), state);
			}		
			catch(ObjectDisposedException) {}
			catch(SocketException) {}
			catch(Exception e)
			{
				throw e;
			}			
		}

		/// <summary>
		/// A receive may return fewer bytes than asked, so it is reissued for the remainder until
		/// the whole buffer is filled. Only then is the caller's delegate invoked. A receive of
		/// nothing means the other side closed the connection: the read ends and the socket is
		/// closed, so its owner finds it no longer Connected.
		/// </summary>
		private void ReadCallback(IAsyncResult iar)
		{			
			try
			{
				StateReadObject state = (StateReadObject)iar.AsyncState;
				// EndReceive returns 0 when the peer closes: the read ends there, with no callback.
				int read = state.s.EndReceive(iar);
				// The toRead > 0 test lets a zero-length read finish with an empty buffer instead
				// of closing the socket.
				if (read == 0 && state.toRead > 0)
				{
					state.s.Close();
					return;
				}

				// Example: asked for 10, a first receive of 4 leaves offset 4 and toRead 6, so the
				// next receive fills the remaining 6 bytes.
				state.offset += read;
				state.toRead -= read;			
				
				if (state.toRead > 0)
				{
					state.s.BeginReceive(state.buffer, state.offset, state.toRead, 0, new AsyncCallback(ReadCallback), state);					
				}
				else
				{
					// BeginInvoke queues the delegate on calledFrom's thread and returns at once,
					// so this callback does not wait for the handler.
					state.calledFrom.BeginInvoke(state.ReadCallback, new Object[] {state.buffer});																
				}			
			}	
			catch(SocketException) {}
			catch(ObjectDisposedException) {}
			catch(Exception e)
			{
				MessageBox.Show(e.ToString());
			}
		}

		/// <summary>
		/// Same as ReadCallback, but it hands back the id captured when the read began.
		/// </summary>
		private void ReadIDCallback(IAsyncResult iar)
		{			
			try
			{
				StateReadObject state = (StateReadObject)iar.AsyncState;
				int read = state.s.EndReceive(iar);
				if (read == 0 && state.toRead > 0)
				{
					state.s.Close();
					return;
				}

				state.offset += read;
				state.toRead -= read;			
				
				if (state.toRead > 0)
				{
					state.s.BeginReceive(state.buffer, state.offset, state.toRead, 0, new AsyncCallback(ReadIDCallback), state);					
				}
				else
				{
					// The buffer and id go in that order, matching delReadID's parameters.
					state.calledFrom.BeginInvoke(state.ReadIDCallback, new Object[] {state.buffer, state.id});																
				}			
			}	
			catch(SocketException) {}
			catch(ObjectDisposedException) {}
			catch(Exception e)
			{
				MessageBox.Show(e.ToString());				
			}
		}

		#endregion

		#region Sending

		public void Send(byte[] data)
		{
			Send(data, 0, data.Length, null, null);
		}

		public void Send(byte[] data, delSend SendCallback, Control calledFrom)
		{
			Send(data, 0, data.Length, SendCallback, calledFrom);
		}

		
		/// <summary>
		/// The numeric overloads size the buffer to the type: 1 byte for byte, 2 for short and
		/// ushort, 4 for int, uint and float, 8 for long, ulong and double.
		/// </summary>
		public void Send(int data)
		{
			Send(data, null, null);
		}
		
		public void Send(int data, delSend SendCallback, Control calledFrom)
		{		
			byte[] buffer = new byte[4]; // send 4 chars
			ByteConverter.ToNetworkBytes(data, buffer, 0);
			Send(buffer, SendCallback, calledFrom);
		}

		public void Send(uint data)
		{
			Send(data, null, null);
		}

		public void Send(uint data, delSend SendCallback, Control calledFrom)
		{
			byte[] buffer = new byte[4]; // send 4 chars
			ByteConverter.ToNetworkBytes(data, buffer, 0);
			Send(buffer, SendCallback, calledFrom);
		}

		public void Send(double data)
		{
			Send(data, null, null);
		}

		public void Send(double data, delSend SendCallback, Control calledFrom)
		{		
			byte[] buffer = new byte[8]; // send 8 chars
			ByteConverter.ToNetworkBytes(data, buffer, 0);
			Send(buffer, SendCallback, calledFrom);
		}

		public void Send(float data)
		{
			Send(data, null, null);
		}
		
		public void Send(float data, delSend SendCallback, Control calledFrom)
		{		
			byte[] buffer = new byte[4]; // send 4 chars
			ByteConverter.ToNetworkBytes(data, buffer, 0);
			Send(buffer, SendCallback, calledFrom);
		}

		public void Send(short data)
		{
			Send(data, null, null);
		}
		
		public void Send(short data, delSend SendCallback, Control calledFrom)
		{		
			byte[] buffer = new byte[2]; // send 2 chars
			ByteConverter.ToNetworkBytes(data, buffer, 0);
			Send(buffer, SendCallback, calledFrom);
		}

		public void Send(ushort data)
		{
			Send(data, null, null);
		}

		public void Send(ushort data, delSend SendCallback, Control calledFrom)
		{		
			byte[] buffer = new byte[2]; // send 2 chars
			ByteConverter.ToNetworkBytes(data, buffer, 0);
			Send(buffer, SendCallback, calledFrom);
		}

		public void Send(byte data)
		{
			Send(data, null, null);
		}
		
		public void Send(byte data, delSend SendCallback, Control calledFrom)
		{		
			byte[] buffer = new byte[1]; // send 1 chars
			buffer[0] = data;
			Send(buffer, SendCallback, calledFrom);
		}

		public void Send(long data)
		{
			Send(data, null, null);
		}

		public void Send(long data, delSend SendCallback, Control calledFrom)
		{		
			byte[] buffer = new byte[8]; // send 8 chars
			ByteConverter.ToNetworkBytes(data, buffer, 0);
			Send(buffer, SendCallback, calledFrom);
		}

		public void Send(ulong data)
		{
			Send(data, null, null);
		}
		
		public void Send(ulong data, delSend SendCallback, Control calledFrom)
		{		
			byte[] buffer = new byte[8]; // send 8 chars
			ByteConverter.ToNetworkBytes(data, buffer, 0);
			Send(buffer, SendCallback, calledFrom);
		}

		public void Send(string data)
		{
			Send(data, null, null);
		}

		public void Send(string data, delSend SendCallback, Control calledFrom)
		{		
			// ASCII gives one byte per char, with no length prefix or terminator; any char outside
			// ASCII becomes '?'.
			byte[] buffer = Encoding.ASCII.GetBytes(data);
			Send(buffer, SendCallback, calledFrom);
		}

		public void Send(byte[] data, int offset, int amount)
		{
			Send(data, offset, amount, null, null);
		}
		
		/// <summary>
		/// The state keeps the caller's array by reference, not a copy, so the array must stay
		/// unchanged until the send completes. A SocketException while starting is dropped with no
		/// notice.
		/// </summary>
		public void Send(byte[] data, int offset, int amount, delSend sendCallback, Control calledFrom)
		{
			try
			{
				StateSendObject state = new StateSendObject();
				state.buffer = data;
				state.calledFrom = calledFrom;
				state.offset = offset;
				state.s = m_Socket;
				state.SendCallback = sendCallback;
				state.toSend = amount;
				m_Socket.BeginSend(state.buffer, state.offset, state.toSend, 0, new AsyncCallback(SendCallback), state);
			}
			catch(SocketException) {}
			catch(Exception e)
			{
				throw e;
			}
		}
		
		private void SendCallback(IAsyncResult iar)
		{			
			try
			{
				StateSendObject state = (StateSendObject)iar.AsyncState;
				// A send may take fewer bytes than asked. Example: 8 bytes with 5 sent leaves
				// offset 5 and toSend 3 for the next BeginSend.
				int sent = state.s.EndSend(iar);

				state.offset += sent;
				state.toSend -= sent;			
				
				if (state.toSend > 0)
				{
					state.s.BeginSend(state.buffer, state.offset, state.toSend, 0, new AsyncCallback(SendCallback), state);					
				}
				else
				{
					// Sends started without a callback end here, which is why calledFrom can be
					// null for them.
					if (state.SendCallback == null)
						return;

					state.calledFrom.BeginInvoke(state.SendCallback);				
				}			
			}	
			catch(Exception e)
			{
				MessageBox.Show(e.ToString());
			}
		}
		#endregion

		/// <summary>
		/// The one socket that all reads and sends use, and the one the read callbacks close when
		/// the peer disconnects.
		/// </summary>
		Socket m_Socket;
		/// <summary>
		/// Copied into id-carrying reads; stays 0 until SetID is called.
		/// </summary>
		int m_ID;
	}
}
