using System;
using System.Diagnostics;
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
			IntPtr handle = form.Handle;
			ConnectionManager cm = new ConnectionManager();
			cm.Connect(0x0100007F, server.Port);
			server.Accept();
			int calls = 0;
			cm.socketHandler.Read(4, new SocketHandler.delRead(b => calls++), form);
			cm.socketHandler.Read(4, new SocketHandler.delReadID((b, id) => calls++), form);
			server.Send(1, 2);
			server.Socket.Close();

			UI.Wait(200);
			TimeSpan before = Process.GetCurrentProcess().TotalProcessorTime;
			UI.Wait(1000);
			TimeSpan used = Process.GetCurrentProcess().TotalProcessorTime - before;
			Assert.Equal(0, calls);
			Assert.True(used < TimeSpan.FromMilliseconds(500), "the process spun for " + used);
		}
	}
}
