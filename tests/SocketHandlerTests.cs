using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using SpringClient;
using Xunit;

public class SocketHandlerTests
{
	[Fact]
	public void AReadEndsWhenTheOtherSideCloses()
	{
		using (UI ui = new UI())
		using (Peer server = new Peer())
		using (Form form = new Form())
		{
			// Reading Handle makes WinForms create the form's window handle before the form is
			// passed to the reads.
			IntPtr handle = form.Handle;
			ConnectionManager cm = new ConnectionManager();
			cm.Connect(0x0100007F, server.Port);
			server.Accept();
			int calls = 0;
			// Each read asks for four bytes, but the server sends only two before closing, so
			// neither callback should run.
			cm.socketHandler.Read(4, new SocketHandler.delRead(b => calls++), form);
			cm.socketHandler.Read(4, new SocketHandler.delReadID((b, id) => calls++), form);
			server.Send(1, 2);
			server.Socket.Close();

			// The 200 ms wait lets the close arrive first; processor time over the next second
			// must stay under 500 ms.
			UI.Wait(200);
			TimeSpan before = Process.GetCurrentProcess().TotalProcessorTime;
			UI.Wait(1000);
			TimeSpan used = Process.GetCurrentProcess().TotalProcessorTime - before;
			Assert.Equal(0, calls);
			Assert.True(used < TimeSpan.FromMilliseconds(500), "the process spun for " + used);
			Assert.False(cm.Connected);
		}
	}
}

public class ConnectionManagerTests
{
	[Fact]
	public void ConnectGoesToTheGivenHostAndAReadFailsWhenTheOtherSideCloses()
	{
		using (UI ui = new UI())
		using (Peer server = new Peer())
		{
			// The name is unresolvable, so the test fails if Connect uses ServerLoc instead of the
			// host it is given.
			Global.ServerLoc = "nowhere.invalid";
			ConnectionManager cm = new ConnectionManager();
			Assert.True(cm.Connect("127.0.0.1", server.Port));
			server.Accept();
			server.Send(1);
			server.Socket.Close();
			Exception failure = null;
			// A background thread runs the read so that a spinning read cannot hang the test.
			Thread read = new Thread(() => { try { cm.Read(new byte[2]); } catch (Exception e) { failure = e; } }) { IsBackground = true };
			read.Start();
			// The read asks for two bytes after one was sent, so it must end within five seconds
			// with a SocketException.
			Assert.True(read.Join(5000), "the read spins");
			Assert.IsType<SocketException>(failure);
		}
	}

	[Fact]
	public void AJoinersKeepAliveAfterItsConnectionDroppedReportsItOnce()
	{
		using (UI ui = new UI())
		using (Peer server = new Peer())
		{
			new ClientMain().Show();
			ConnectionManager cm = new ConnectionManager();
			cm.Connect(0x0100007F, server.Port);
			cm.Disconnect();
			ConnectionTimer timer = new ConnectionTimer(new BattleServer(new ClientControls.ListViewEx(), new RichTextBox()), cm, 5);
			// timerCallback is invoked by name twice after the disconnect, and ui.Messages must
			// still be empty afterwards.
			UI.Call(timer, "timerCallback", new object[] { null });
			UI.Call(timer, "timerCallback", new object[] { null });
			UI.Wait(100);
			Assert.Empty(ui.Messages);
		}
	}
}
