/*
 * Tests VideoManager on the office and home displays: local frames, privacy blinds, the away
 * overlay, frame size, transmission over Raw and Jpeg, waiting for the ACK, and tweening. The
 * constructor gives office a 160x120 manager at 20 frames per second. Its events count local
 * frames, log Describe's summary of each frame, and record each transmitted frame's corner colour
 * together with the local frame count at that moment. Frame events arrive off the test thread, so
 * the shared lists are read and written under a lock on log. Dispose stops both managers before
 * disposing the base.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using EasyImages;
using Xunit;

namespace MEdiaSpaceCore.Tests
{
    public class VideoTests : Displays
    {
        private VideoManager officevideo, homevideo = null;
        /// <summary>
        /// sent counts the packets office reports through VideoPacketSent, whether or not an ACK
        /// came back.
        /// </summary>
        private int officeframes = 0, homeframes = 0, sent = 0;
        private List<int> sentafter = new List<int>(); // officeframes at each frame transmitted
        /// <summary>
        /// transmitted holds the bottom-right colour of each frame that was sent, and camera holds
        /// the same pixel of each frame seen by the tap in the tweening test.
        /// </summary>
        private List<Color> transmitted = new List<Color>(), camera = new List<Color>();

        public VideoTests()
        {
            officevideo = new VideoManager(office, new Size(160, 120), 20.0f, 50);
            officevideo.LocalFrameReceived += delegate(object sender, Bitmap frame) { officeframes++; Log(Describe(frame)); };
            officevideo.FrameTransmitted += delegate(object sender, Bitmap frame)
            {
                lock (log) { sentafter.Add(officeframes); transmitted.Add(frame.GetPixel(159, 119)); }
            };
            office.VideoPacketSent += delegate(object packet) { sent++; };
        } // end VideoTests()

        /// <summary>
        /// The home manager is created only by the tests that need it, so homevideo can still be
        /// null when Dispose runs.
        /// </summary>
        private void StartHomeVideo()
        {
            homevideo = new VideoManager(home, new Size(160, 120), 20.0f, 50);
            homevideo.LocalFrameReceived += delegate(object sender, Bitmap frame) { homeframes++; };
            // Remote frames are logged with their size, and Count matches those lines to confirm
            // frames arrived.
            homevideo.RemoteFrameReceived += delegate(object sender, Bitmap frame) { Log("home " + frame.Width + "x" + frame.Height); };
        } // end StartHomeVideo()

        // The frame's size, what its bottom right corner shows, and whether the time is drawn in orange
        private static string Describe(Bitmap frame)
        {
            Color corner = frame.GetPixel(frame.Width - 1, frame.Height - 1);
            // The corner is read as a camera frame if its green is 0, as the overlay if its red is
            // under 50, and as blinds otherwise. A lime overlay, (0,255,0), has green above 0 and
            // red of 0, so it reads as overlay.
            string described = frame.Width + "x" + frame.Height + ((corner.G == 0) ? " camera" : (corner.R < 50) ? " overlay" : " blinds");
            // Scans the top-left area, half the width by a sixth of the height (80x20 at 160x120),
            // for an orange pixel with red over 200, green over 100 and blue under 80; (255,165,0)
            // matches.
            for (int x = 0; x < frame.Width / 2; x++)
                for (int y = 0; y < frame.Height / 6; y++)
                {
                    Color c = frame.GetPixel(x, y);
                    if (c.R > 200 && c.G > 100 && c.B < 80) return described + " time";
                }
            return described;
        } // end Describe()

        private static Bitmap Filled(Color color)
        {
            Bitmap bitmap = new Bitmap(160, 120);
            Graphics.FromImage(bitmap).Clear(color);
            return bitmap;
        } // end Filled()

        private int Count(string line)
        {
            // The lock is on log, the same object the frame handlers lock, so the count is never
            // taken while a list is being changed.
            lock (log) return log.FindAll(delegate(string l) { return l == line; }).Count;
        } // end Count()

        public override void Dispose()
        {
            officevideo.StopVideo();
            if (homevideo != null) homevideo.StopVideo();
            base.Dispose();
        } // end Dispose()

        [Fact]
        public void LocalVideoShowsBlindsOverlayTimeAndNewSize()
        {
            officevideo.StartVideo();
            Assert.True(WaitFor(delegate { return Logged("160x120 camera time"); }));
            // With full blinds the corner stops reading as camera, yet the time is still drawn.
            officevideo.PrivacyBlinds = 100;
            Assert.True(WaitFor(delegate { return Logged("160x120 blinds time"); }));
            officevideo.PrivacyBlinds = 0;
            officevideo.AwayOverlay = Filled(Color.Lime);
            officevideo.IsAway = true;
            Assert.True(WaitFor(delegate { return Logged("160x120 overlay time"); }));
            officevideo.IsAway = false;
            // Changing the frame size takes effect on the running video, and later frames come out
            // at 320x240.
            officevideo.SetFrameSize(new Size(320, 240));
            Assert.True(WaitFor(delegate { return Logged("320x240 camera time"); }));

            officevideo.StopVideo();
            int stopped = officeframes;
            StartHomeVideo();
            homevideo.StartVideo();
            Assert.True(WaitFor(delegate { return homeframes >= 3; }));
            // Home's camera produces three frames while officeframes stays the same, so office's
            // manager no longer delivers frames after StopVideo.
            Assert.Equal(stopped, officeframes);
        } // end LocalVideoShowsBlindsOverlayTimeAndNewSize()

        [Theory]
        [InlineData(VideoManager.Protocol.Raw)]
        [InlineData(VideoManager.Protocol.Jpeg)]
        public void FramesReachTheOtherDisplayAtTheSameSize(VideoManager.Protocol protocol)
        {
            StartHomeVideo();
            officevideo.SetProtocol(protocol);
            officevideo.SetCompression(80);
            officevideo.StartVideo();
            officevideo.StartTransmitting();
            Assert.True(WaitFor(delegate { return Count("home 160x120") >= 3; }));
            // Both the packet count and the transmission log have to show at least three frames.
            Assert.True(sent >= 3 && sentafter.Count >= 3);

            // Once the away frame has gone, no camera frame is handled
            officevideo.AwayOverlay = Filled(Color.Lime);
            officevideo.IsAway = true;
            // The test waits until a transmitted frame has a lime corner, which means the away
            // overlay has gone out.
            Assert.True(WaitFor(delegate { lock (log) return transmitted.Exists(delegate(Color c) { return c.G > 200 && c.R < 50; }); }));
            homevideo.StartVideo(); // the same camera: its frames reach the office's camera client too
            Assert.True(WaitFor(delegate { return homeframes >= 1; }));
            // From this point office's frame count must not rise while home's camera keeps
            // producing frames.
            int away = officeframes;
            Assert.True(WaitFor(delegate { return homeframes >= 4; }));
            Assert.Equal(away, officeframes);
        } // end FramesReachTheOtherDisplayAtTheSameSize()

        [Fact]
        public void NoFrameGoesWhileAnAckIsOutstanding()
        {
            officevideo.StartVideo();
            officevideo.StartTransmitting(); // home has no VideoManager, so no ACK comes back
            // The first frame goes out straight away, without waiting for an ACK.
            Assert.True(WaitFor(delegate { return sent == 1; }));
            int first = officeframes;
            Assert.True(WaitFor(delegate { return officeframes >= first + 5; }));
            // Office handled at least five more local frames, yet sent is still 1, so no frame
            // goes out until the outstanding ACK arrives.
            Assert.Equal(1, sent);
        } // end NoFrameGoesWhileAnAckIsOutstanding()

        [Theory]
        [InlineData(VideoManager.Protocol.Raw, 0)]
        [InlineData(VideoManager.Protocol.Jpeg, 12)]
        public void VideoPacketRoundTripKeepsSizeAndColour(VideoManager.Protocol protocol, int error)
        {
            Bitmap bitmap = Filled(Color.FromArgb(200, 40, 90));
            // The packet is encoded at quality 90 and decoded again. Raw must give back the exact
            // colour, while Jpeg may differ by up to 12 in each channel.
            Bitmap back = new VideoManager.VideoPacket(bitmap, protocol, 90).GetBitmap();
            Assert.Equal(bitmap.Size, back.Size);
            Color c = back.GetPixel(80, 60);
            Assert.InRange(c.R, 200 - error, 200 + error);
            Assert.InRange(c.G, 40 - error, 40 + error);
            Assert.InRange(c.B, 90 - error, 90 + error);
        } // end VideoPacketRoundTripKeepsSizeAndColour()

        // Mode 1 sends a camera frame, the most changed; mode 2 the running average, which no camera frame shows
        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void TweeningSendsOnceEveryTweeningFrames(int mode)
        {
            // Tweening is set on the display before the manager starts transmitting.
            office.tweening = mode;
            office.tweeningframes = 3;
            // A separate client on the same camera records which colours the camera actually
            // produced, to compare against what was sent.
            CameraClient tap = new CameraClient("DefaultCamera");
            tap.ReceivedFrame += delegate(object sender, CameraEventArgs e) { lock (log) camera.Add(e.Bitmap.GetPixel(159, 119)); };
            StartHomeVideo();
            officevideo.SetProtocol(VideoManager.Protocol.Raw);
            officevideo.SetTransmitRate(20.0f, true);
            officevideo.StartVideo();
            tap.Start();
            officevideo.StartTransmitting();
            Assert.True(WaitFor(delegate { return sentafter.Count >= 6; }));
            tap.Stop();

            lock (log)
            {
                for (int i = 1; i < sentafter.Count; i++)
                    Assert.True(sentafter[i] - sentafter[i - 1] >= 3);
                int fromcamera = transmitted.FindAll(delegate(Color c) { return camera.Contains(c); }).Count;
                // In mode 1 every sent colour is one the camera produced, while in mode 2 at least
                // one sent colour never came from the camera.
                if (mode == 1) Assert.Equal(transmitted.Count, fromcamera);
                else Assert.True(fromcamera < transmitted.Count);
            }
        } // end TweeningSendsOnceEveryTweeningFrames()
    }
}
