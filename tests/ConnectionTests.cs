using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using MediaSpaceServer;
using Xunit;

namespace MEdiaSpaceCore.Tests
{
    public class ConnectionTests : Displays
    {
        /// <summary>
        /// Disconnected arguments in the order raised; ConnectionLost is counted apart, so a test
        /// can tell a lost link from an expected disconnect.
        /// </summary>
        private List<bool> disconnected = new List<bool>();
        private int lost = 0;

        private void Watch(TestDisplay display)
        {
            display.Disconnected += delegate(bool expected) { disconnected.Add(expected); };
            display.ConnectionLost += delegate { lost++; };
        } // end Watch()

        [Fact]
        public void ConnectThenDisconnectAsExpected()
        {
            TestDisplay display = new TestDisplay(synchroot, true);
            int connected = 0;
            display.Connected += delegate { connected++; };
            Watch(display);
            Assert.True(display.Connect("127.0.0.1", relay.Port));
            Assert.Equal(1, connected);
            Assert.True(display.IsConnected);

            display.Disconnect(true);
            Assert.False(display.IsConnected);
            Assert.Equal(new bool[] { true }, disconnected.ToArray());
            Assert.Equal(0, lost);
        } // end ConnectThenDisconnectAsExpected()

        [Fact]
        public void ServerGoneRaisesConnectionLost()
        {
            // A relay of its own, so stopping it leaves the shared relay up for the displays the
            // fixture connected.
            ObjectRelay gone = new ObjectRelay(0);
            TestDisplay display = new TestDisplay(synchroot, true);
            Watch(display);
            Assert.True(display.Connect("127.0.0.1", gone.Port));

            gone.Stop();
            Assert.True(WaitFor(delegate { return lost > 0; }));
            Assert.False(display.IsConnected);

            // Disconnecting again waits for the lost link's update to end; then its posts are pumped
            bool pumped = false;
            Assert.True(display.Connect("127.0.0.1", relay.Port));
            display.Disconnect(true);
            // Queued behind whatever the lost link already posted to synchroot, so once this runs
            // those posts have run too.
            synchroot.BeginInvoke(new MethodInvoker(delegate { pumped = true; }));
            Assert.True(WaitFor(delegate { return pumped; }));
            Assert.Equal(1, lost);
            // false from the lost link, true from the explicit Disconnect; lost stays 1, so
            // reconnecting and disconnecting does not raise ConnectionLost again.
            Assert.Equal(new bool[] { false, true }, disconnected.ToArray());
        } // end ServerGoneRaisesConnectionLost()

        [Fact]
        public void DisposedDisplayHearsNoMore()
        {
            home.StateUpdated += delegate(object sender, string key) { Log("home " + key); };
            office.StateUpdated += delegate(object sender, string key) { Log("office " + key); };
            // home was connected by the fixture; after Dispose it must log nothing for office's
            // setting.
            home.Dispose();
            office.Setting("capturesize", "160x120");
            Assert.True(WaitFor(delegate { return Logged("office capturesize"); }));
            Assert.Equal(new string[] { "office capturesize" }, log.ToArray());
        } // end DisposedDisplayHearsNoMore()

        [Fact]
        public void ConnectWithNothingListeningFails()
        {
            // Port 0 lets the OS pick a free port; stopping the listener leaves that port with
            // nothing listening.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();

            TestDisplay display = new TestDisplay(synchroot, true);
            Assert.False(display.Connect("127.0.0.1", port));
            Assert.False(display.IsConnected);
        } // end ConnectWithNothingListeningFails()
    }
}
