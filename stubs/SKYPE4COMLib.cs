// Stand-in for SKYPE4COMLib, the Skype client's COM library (a host program: plain). The client starts when
// asked; Attach throws a COMException until it runs; a placed call is routed, then answered by the far end at
// once, and SkypeClass.RingIn rings a call in (for the tests and the example).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SKYPE4COMLib
{
    public enum TAttachmentStatus { apiAttachUnknown, apiAttachSuccess }
    public enum TUserStatus { cusOffline, cusOnline }
    public enum TCallStatus { clsUnplaced, clsRouting, clsEarlyMedia, clsRinging, clsInProgress, clsFinished }

    public delegate void CallStatusEventHandler(Call call, TCallStatus status);
    public delegate void UserStatusEventHandler(TUserStatus status);

    public class User
    {
        private string handle;
        public User(string handle) { this.handle = handle; }
        public string Handle { get { return handle; } }
    }

    public class UserCollection
    {
        public User this[string handle] { get { return new User(handle); } }
    }

    public class Client
    {
        private bool isrunning = false;
        public bool IsRunning { get { return isrunning; } }
        /// <summary>
        /// Both arguments are ignored here and only a flag is set, whereas the real Client.Start
        /// launches the Skype application.
        /// </summary>
        public void Start(bool minimized, bool nosplash) { isrunning = true; }
        /// <summary>
        /// Empty in this stub; the real Client.Minimize minimizes the Skype window.
        /// </summary>
        public void Minimize() { }
    }

    public class Call
    {
        private SkypeClass skype;
        private TCallStatus status = TCallStatus.clsUnplaced;

        internal Call(SkypeClass skype) { this.skype = skype; }

        public TCallStatus Status { get { return status; } }
        public void Answer() { SetStatus(TCallStatus.clsInProgress); }
        public void Finish() { SetStatus(TCallStatus.clsFinished); }

        internal void SetStatus(TCallStatus newstatus)
        {
            status = newstatus;
            skype.RaiseCallStatus(this, newstatus);
        } // end SetStatus()
    }

    public interface Skype
    {
        Client Client { get; }
        TAttachmentStatus AttachmentStatus { get; }
        string CurrentUserHandle { get; }
        TUserStatus CurrentUserStatus { get; }
        UserCollection User { get; }
        event CallStatusEventHandler CallStatus;
        event UserStatusEventHandler UserStatus;
        void Attach(int protocol, bool wait);
        void ChangeUserStatus(TUserStatus status);
        Call PlaceCall(string target, string target2, string target3, string target4);
    }

    public class SkypeClass : Skype
    {
        private static List<SkypeClass> attached = new List<SkypeClass>();

        private Client client = new Client();
        private TAttachmentStatus attachmentstatus = TAttachmentStatus.apiAttachUnknown;
        private TUserStatus userstatus = TUserStatus.cusOffline;
        private UserCollection users = new UserCollection();

        public event CallStatusEventHandler CallStatus;
        public event UserStatusEventHandler UserStatus;

        public Client Client { get { return client; } }
        public TAttachmentStatus AttachmentStatus { get { return attachmentstatus; } }
        public string CurrentUserHandle { get { return Environment.UserName; } } // The signed-in user stands in for the Skype account
        public TUserStatus CurrentUserStatus { get { return userstatus; } }
        public UserCollection User { get { return users; } }

        /// <summary>
        /// The protocol and wait arguments are ignored here; the real Attach requests the given API
        /// protocol version and, with wait true, blocks until the attachment completes.
        /// </summary>
        public void Attach(int protocol, bool wait)
        {
            if (!client.IsRunning) throw new COMException("The Skype client is not running.");
            attachmentstatus = TAttachmentStatus.apiAttachSuccess;
            lock (attached) attached.Add(this);
        } // end Attach()

        public void ChangeUserStatus(TUserStatus status)
        {
            userstatus = status;
            if (UserStatus != null) UserStatus(status);
        } // end ChangeUserStatus()

        public Call PlaceCall(string target, string target2, string target3, string target4)
        {
            Call call = new Call(this);
            call.SetStatus(TCallStatus.clsRouting);
            call.SetStatus(TCallStatus.clsInProgress);
            return call;
        } // end PlaceCall()

        // Rings a call in to every attached client
        public static void RingIn()
        {
            List<SkypeClass> ringing;
            lock (attached) ringing = new List<SkypeClass>(attached);
            foreach (SkypeClass skype in ringing) new Call(skype).SetStatus(TCallStatus.clsRinging);
        } // end RingIn()

        internal void RaiseCallStatus(Call call, TCallStatus status)
        {
            if (CallStatus != null) CallStatus(call, status);
        } // end RaiseCallStatus()
    }
}
