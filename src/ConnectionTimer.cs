using System;
using System.Threading;

namespace SpringClient
{
	/// <summary>
	/// Summary description for ConnectionTimer.
	/// </summary>
	public class ConnectionTimer
	{
		private ConnectionManager m_CM;
		private int m_ID;
		private BattleServer m_Server;
		private System.Threading.Timer m_Timer;

		public ConnectionTimer(BattleServer bs, ConnectionManager cm, int id)
		{
			m_Server = bs;
			m_CM = cm;
			m_ID = id;

			m_Timer = new System.Threading.Timer(new TimerCallback(timerCallback), m_Timer, 4000, 4000);
		}

		private void timerCallback(object state)
		{
			try
			{
				lock(m_CM)
				{

					m_CM.Send((byte)BATTLEPACK.PACK_KEEPALIVE);
					if(m_CM.Connected == false)
					{
						m_Server.UserDisconnected(m_ID);
						m_Timer.Dispose();
						m_Timer = null;
					}
				}
			}
			catch(System.Net.Sockets.SocketException)
			{
				m_Server.UserDisconnected(m_ID);
				m_Timer.Dispose();
				m_Timer = null;
			}
			catch(System.Exception e)
			{
				m_Server.UserDisconnected(m_ID);
				m_Timer.Dispose();
				m_Timer = null;
				System.Windows.Forms.MessageBox.Show(e.ToString());
			}
		}

		public void Stop()
		{
			if(m_Timer != null)
			{
				m_Timer.Dispose();
				m_Timer = null;
			}
		}
	}
}
