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

			// Sends a keepalive every 4000 ms, the first after 4000 ms. The state argument is
			// m_Timer before assignment, so it is null.
			m_Timer = new System.Threading.Timer(new TimerCallback(timerCallback), m_Timer, 4000, 4000);
		}

		private void timerCallback(object state)
		{
			try
			{
				// Locking m_CM keeps overlapping callbacks from sending at once.
				lock(m_CM)
				{
					// A callback that was queued before the timer stopped has nothing to do
					if(m_Timer == null)
						return;
					m_CM.Send((byte)BATTLEPACK.PACK_KEEPALIVE);
					if(m_CM.Connected == false)
					{
						Stop();
						// UserDisconnected runs on the form's thread through BeginInvoke.
						Global.PrimaryForm.BeginInvoke(new System.Windows.Forms.MethodInvoker(delegate { m_Server.UserDisconnected(m_ID); }));
					}
				}
			}
			catch(System.Net.Sockets.SocketException)
			{
				Stop();
				Global.PrimaryForm.BeginInvoke(new System.Windows.Forms.MethodInvoker(delegate { m_Server.UserDisconnected(m_ID); }));
			}
			catch(System.Exception e)
			{
				Stop();
				Global.PrimaryForm.BeginInvoke(new System.Windows.Forms.MethodInvoker(delegate { m_Server.UserDisconnected(m_ID); }));
				System.Windows.Forms.MessageBox.Show(e.ToString());
			}
		}

		public void Stop()
		{
			// Taken at once, so a callback and a stop together dispose the timer once
			System.Threading.Timer timer = Interlocked.Exchange(ref m_Timer, null);
			if(timer != null)
			{
				timer.Dispose();
			}
		}
	}
}
