/*
 * Runs a loopback test of the media space library. Two connections go to the same server: one acts
 * as an office and one as home, and both share one Control. The office sends a chat message and
 * transmits video through a VideoManager, while event handlers on the home side print chat and
 * count remote frames. Main pumps Windows messages until five frames arrive or 3000 passes of at
 * least 10 ms go by. It then shuts both connections down and returns 0 on success or 1 otherwise.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using GroupLab.Networking;
using MEdiaSpaceCore;

namespace Example
{
    // The smallest display a caller writes
    class Display : MediaSpaceConnection
    {
        private bool isoffice;

        public Display(Control synchroot, bool isoffice) : base(synchroot) { this.isoffice = isoffice; }

        public override bool IsOffice { get { return isoffice; } }

        protected override void OnChatNotified(object sender, SubscriptionEventArgs e)
        {
        } // end OnChatNotified()
    }

    class Program
    {
        static int frames = 0;

        // Usage: Example.exe host port (the media space server stand-in's)
        static int Main(string[] args)
        {
            Control synchroot = new Control();
            // Reading Handle forces the control's window handle to be created on this thread,
            // since a Control without a handle cannot take Invoke or BeginInvoke calls.
            IntPtr handle = synchroot.Handle;
            Display office = new Display(synchroot, true);
            Display home = new Display(synchroot, false);
            // The || short-circuits, so home never connects if the office fails; a missing
            // argument or a non-numeric port throws before any connection.
            if (!office.Connect(args[0], int.Parse(args[1])) || !home.Connect(args[0], int.Parse(args[1])))
            {
                Console.WriteLine("Cannot connect to the media space server at " + args[0] + ":" + args[1]);
                return 1;
            }

            home.ChatUpdated += new ChatUpdatedHandler(home_ChatUpdated);
            VideoManager officevideo = new VideoManager(office, new Size(160, 120), 10.0f, 50);
            VideoManager homevideo = new VideoManager(home, new Size(160, 120), 10.0f, 50);
            homevideo.RemoteFrameReceived += new FrameReceivedHandler(homevideo_RemoteFrameReceived);

            office.SendChatMessage("Hello from the office");
            officevideo.StartVideo();
            officevideo.StartTransmitting();
            for (int i = 0; i < 3000 && frames < 5; i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }

            officevideo.StopVideo();
            office.Disconnect(true);
            home.Disconnect(true);
            office.Dispose();
            home.Dispose();
            return (frames >= 5) ? 0 : 1;
        } // end Main()

        static void home_ChatUpdated(string sender, string message)
        {
            Console.WriteLine("home: chat from " + sender + ": " + message);
        } // end home_ChatUpdated()

        static void homevideo_RemoteFrameReceived(object sender, Bitmap frame)
        {
            frames++;
            Console.WriteLine("home: frame " + frame.Width + "x" + frame.Height + " from the office");
        } // end homevideo_RemoteFrameReceived()
    }
}
