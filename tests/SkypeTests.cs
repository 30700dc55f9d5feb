/*
 * Drives SkypeManager against the SKYPE4COMLib client and checks, through a log of its events,
 * what happens when a call is placed, stopped, answered and disposed. Because the client is
 * shared, everything runs in a single test.
 */
using System;
using System.Collections.Generic;
using SKYPE4COMLib;
using Xunit;

namespace MEdiaSpaceCore.Tests
{
    public class SkypeTests
    {
        private List<string> log = new List<string>();

        private void Log(string line) { log.Add(line); }

        // One test: the Skype object is static, shared by every manager
        [Fact]
        public void CallsArePlacedStoppedAndAnswered()
        {
            SkypeManager skype = new SkypeManager();
            skype.CallConnected += delegate(bool talking) { Log("connected " + talking); };
            skype.CallingAvailable += delegate(bool available) { Log("available " + available); };
            skype.CallIncoming += delegate { Log("incoming"); };
            Assert.True(skype.IsAvailable);
            // CurrentUsername is expected to match the account the tests run under.
            Assert.Equal(Environment.UserName, skype.CurrentUsername);

            skype.StartCall(); // no TargetUsername: no call
            Assert.Empty(log);

            skype.TargetUsername = "ann.home";
            skype.StartCall();
            // Placing a call makes calling unavailable, then reports the connection, then makes
            // calling available again.
            Assert.Equal(new string[] { "available False", "connected True", "available True" }, log.ToArray());
            Assert.True(skype.IsTalking);

            log.Clear();
            skype.StopCall();
            Assert.False(skype.IsTalking);
            // Only the last two entries are checked, because StopCall may log other events before
            // them.
            Assert.Equal(new string[] { "connected False", "available True" }, log.GetRange(log.Count - 2, 2).ToArray());

            log.Clear();
            // RingIn makes the client ring, and the manager answers on its own: the log shows the
            // incoming call before it connects.
            SkypeClass.RingIn();
            Assert.Equal(new string[] { "incoming", "connected True", "available True" }, log.ToArray());
            Assert.True(skype.IsTalking);

            skype.Dispose();
            Assert.False(skype.IsTalking);

            // Another manager uses the same client; the disposed one hears no more
            log.Clear();
            SkypeManager again = new SkypeManager();
            again.TargetUsername = "ann.home";
            again.StartCall();
            Assert.True(again.IsTalking);
            // The new manager has no handlers, so an empty log shows that the disposed manager's
            // handlers did not fire.
            Assert.Empty(log);
            again.Dispose();
        } // end CallsArePlacedStoppedAndAnswered()
    }
}
