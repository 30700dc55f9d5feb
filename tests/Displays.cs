using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using GroupLab.Networking;
using MediaSpaceServer;
using Xunit;

// One dictionary server on its fixed port for the whole run: no two tests share it at once
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MEdiaSpaceCore.Tests
{
    // The smallest displays the tests need
    public class TestDisplay : MediaSpaceConnection
    {
        private bool isoffice;
        public int tweening = 0, tweeningframes = 1, chatnotified = 0;

        public TestDisplay(Control synchroot, bool isoffice) : base(synchroot) { this.isoffice = isoffice; }

        public override bool IsOffice { get { return isoffice; } }
        public override int OfficeTweening { get { return tweening; } }
        public override int OfficeTweeningFrames { get { return tweeningframes; } }
        public object Setting(string key) { return this[key]; }
        public void Setting(string key, object value) { this[key] = value; }

        protected override void OnChatNotified(object sender, SubscriptionEventArgs e) { chatnotified++; }
    }

    // An office and a home display on one synch root, connected to the server stand-in
    public class Displays : IDisposable
    {
        /// <summary>
        /// Static, so every test class in the run shares the one server on the fixed port.
        /// </summary>
        public static DictionaryServer dictionary = new DictionaryServer(Program.SD_PORT);
        public static ObjectRelay relay = new ObjectRelay(0);

        protected Control synchroot = new Control();
        protected TestDisplay office, home;
        protected List<string> log = new List<string>(); // What the displays raised

        /// <summary>
        /// Locks on log itself, the same lock VideoTests takes around its own lists.
        /// </summary>
        protected void Log(string line) { lock (log) log.Add(line); }
        protected bool Logged(string line) { lock (log) return log.Contains(line); }

        public Displays()
        {
            // Reading Handle creates the control's window handle, which BeginInvoke on synchroot
            // needs even though the control is never shown.
            IntPtr handle = synchroot.Handle;
            office = Connected(true);
            home = Connected(false);
        } // end Displays()

        protected TestDisplay Connected(bool isoffice)
        {
            TestDisplay display = new TestDisplay(synchroot, isoffice);
            Assert.True(display.Connect("127.0.0.1", relay.Port));
            return display;
        } // end Connected()

        // Pumps the synch root's messages until done, within a bound, and once more after
        public static bool WaitFor(Func<bool> done)
        {
            // At most 1000 rounds of 10 ms, about ten seconds plus pumping time.
            for (int i = 0; i < 1000 && !done(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // One more pump runs posts queued after the last check before the final answer.
            Application.DoEvents();
            return done();
        } // end WaitFor()

        public virtual void Dispose()
        {
            // Expected disconnects first, then Dispose, for both displays.
            office.Disconnect(true);
            home.Disconnect(true);
            office.Dispose();
            home.Dispose();
        } // end Dispose()
    }
}
