/*
 * Checks that office and home, the two displays inherited from Displays, share one state: a change
 * made through one display raises the matching events on the other, and sometimes on both. Each
 * test adds handlers that write to the inherited log through Log, makes one change, then polls
 * with WaitFor until the expected lines or values appear. Checking the log's exact contents shows
 * both which events fired and in what order they came.
 */
using System;
using Xunit;

namespace MEdiaSpaceCore.Tests
{
    public class SharedStateTests : Displays
    {
        [Fact]
        public void SettingRaisesStateUpdatedOnBothDisplays()
        {
            // Handlers go on both displays, so the test proves that StateUpdated fires on the
            // display that changed the setting as well as on the other one.
            office.StateUpdated += delegate(object sender, string key) { Log("office " + key); };
            home.StateUpdated += delegate(object sender, string key) { Log("home " + key); };
            office.Setting("peekduration", 12);
            // WaitFor returns false if the condition never holds, and asserting its result turns
            // that timeout into a test failure.
            Assert.True(WaitFor(delegate { return Logged("office peekduration") && Logged("home peekduration"); }));
            // Reading the setting back through home shows that the value itself arrived, not just
            // the event.
            Assert.Equal(12, home.Setting("peekduration"));
        } // end SettingRaisesStateUpdatedOnBothDisplays()

        [Fact]
        public void ChatLineReachesTheOtherDisplayOnceNotForItsAttribute()
        {
            home.ChatUpdated += delegate(string sender, string message) { Log(sender + ": " + message); };
            office.SendChatMessage("hello home");
            Assert.True(WaitFor(delegate { return home.chatnotified == 2; })); // the line and its .transient attribute
            office.SendChatMessage("still there?");
            // A log count of two after the second message shows ChatUpdated ran once per line,
            // even though chatnotified counted two notifications for the first line.
            Assert.True(WaitFor(delegate { return log.Count == 2; }));
            // The handler receives "Office" as the sender, so the display sending the message
            // supplies its own name.
            Assert.Equal(new string[] { "Office: hello home", "Office: still there?" }, log.ToArray());
        } // end ChatLineReachesTheOtherDisplayOnceNotForItsAttribute()

        [Fact]
        public void SkypeUserNamesAndTheirRemoval()
        {
            home.HomeSkypeUserUpdated += delegate(string name) { Log("home " + name); };
            home.OfficeSkypeUserUpdated += delegate(string name) { Log("office " + name); };
            // These writes go straight to the shared Dictionary without any setter method, and the
            // events still reach home.
            office.Dictionary["/skype/office"] = "ann.office";
            office.Dictionary["/skype/home"] = "bob.home";
            // Removing the key still raises HomeSkypeUserUpdated, with an empty name, which gives
            // the third entry "home ".
            office.Dictionary.Remove("/skype/home");
            Assert.True(WaitFor(delegate { return log.Count == 3; }));
            Assert.Equal(new string[] { "office ann.office", "home bob.home", "home " }, log.ToArray());
        } // end SkypeUserNamesAndTheirRemoval()

        [Fact]
        public void PhoneLockRefusesASecondUserUntilUnlocked()
        {
            office.PhoneLocked += delegate(string user, bool locked) { Log(user + " " + locked); };
            // LockPhone returns true when the lock is granted to this user.
            Assert.True(office.LockPhone("ann", true));
            // The test waits for the event before trying home, so the lock has reached home by the
            // time bob asks.
            Assert.True(WaitFor(delegate { return Logged("ann True"); }));
            // While ann holds the lock, home refuses another user.
            Assert.False(home.LockPhone("bob", true));

            Assert.True(office.LockPhone("ann", false));
            Assert.True(WaitFor(delegate { return Logged("ann False"); }));
            // Once ann has released the lock, bob can take it, and he can then release his own
            // lock.
            Assert.True(home.LockPhone("bob", true));
            Assert.True(home.LockPhone("bob", false));
        } // end PhoneLockRefusesASecondUserUntilUnlocked()

        [Fact]
        public void FileTransferIsRequestedOfTheOtherDisplayOnly()
        {
            office.FileTransferRequested += delegate(string path) { Log("office " + path); };
            home.FileTransferRequested += delegate(string path) { Log("home " + path); };
            // Writing a size under a /filetransfer/ path asks for the file, and the log shows that
            // only home, the other display, raises FileTransferRequested.
            office.Dictionary["/filetransfer/notes.txt"] = 2048;
            Assert.True(WaitFor(delegate { return Logged("home /filetransfer/notes.txt"); }));

            // Cancelling on home writes a receiverack of -2 and the reason under the same path,
            // and both reach office.
            home.CancelTransferRequest("/filetransfer/notes.txt", "no room");
            // The Dictionary value is a boxed object, so the comparison is done through Equals on
            // an int.
            Assert.True(WaitFor(delegate { return (-2).Equals(office.Dictionary["/filetransfer/notes.txt/receiverack"]); }));
            Assert.Equal("no room", office.Dictionary["/filetransfer/notes.txt/error"]);
            Assert.Equal(new string[] { "home /filetransfer/notes.txt" }, log.ToArray());
        } // end FileTransferIsRequestedOfTheOtherDisplayOnly()

        [Fact]
        public void DoorAvailabilityTriggerAndStatus()
        {
            home.DoorAvailableChanged += delegate(bool available) { Log("available " + available); };
            home.DoorTriggered += delegate(bool triggered) { Log("triggered"); };
            home.DoorStatusChanged += delegate(bool status) { Log("status " + status); };
            office.SetDoorAvailable(true);
            office.TriggerDoor();
            office.DoorStatus = false;
            // All three door events come through in the order the calls were made.
            Assert.True(WaitFor(delegate { return log.Count == 3; }));
            Assert.Equal(new string[] { "available True", "triggered", "status False" }, log.ToArray());
            // Setting DoorStatus on office changes the value that home reads.
            Assert.Equal(false, home.DoorStatus);
        } // end DoorAvailabilityTriggerAndStatus()

        [Fact]
        public void MotionTrigger()
        {
            home.MotionTriggered += delegate(bool triggered) { Log("motion " + triggered); };
            // Triggering motion on office sets IsMotionTriggered on home as well as raising the
            // event there.
            office.MotionTrigger(true);
            Assert.True(WaitFor(delegate { return Logged("motion True"); }));
            Assert.True(home.IsMotionTriggered);
        } // end MotionTrigger()

        [Fact]
        public void DoorbellsRingOnTheOtherDisplayAndTheirKeysAreGone()
        {
            home.OfficeDoorbellTriggered += delegate(bool rung) { Log("office bell"); };
            office.HomeDoorbellTriggered += delegate(bool rung) { Log("home bell"); };
            office.RingOfficeDoorbell();
            home.RingHomeDoorbell();
            // Each doorbell rings only on the display that did not ring it: office rings the
            // office bell for home, and home rings the home bell for office.
            Assert.True(WaitFor(delegate { return Logged("office bell") && Logged("home bell"); }));
            // After ringing, both doorbell keys are removed from the shared Dictionary.
            Assert.True(WaitFor(delegate { return !office.Dictionary.Contains("/phidgets/officedoorbell") && !office.Dictionary.Contains("/phidgets/homedoorbell"); }));
        } // end DoorbellsRingOnTheOtherDisplayAndTheirKeysAreGone()

        [Fact]
        public void PeekStartsAndStops()
        {
            home.PeekStarted += delegate { Log("started"); };
            home.PeekStopped += delegate { Log("stopped"); };
            office.TriggerPeek(true);
            // IsPeeking turns true on home before the stop is sent, so "started" is logged ahead
            // of "stopped".
            Assert.True(WaitFor(delegate { return home.IsPeeking; }));
            office.TriggerPeek(false);
            Assert.True(WaitFor(delegate { return Logged("stopped"); }));
            Assert.Equal(new string[] { "started", "stopped" }, log.ToArray());
        } // end PeekStartsAndStops()
    }
}
