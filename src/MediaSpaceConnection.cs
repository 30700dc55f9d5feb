/*
 * Connects a client to a media space server over two links: a GT object channel that carries video
 * packets, and a shared dictionary on the same host whose keys hold settings, chat, user names, a
 * phone lock, sensor triggers and a peek flag. Connect opens the channel, then the dictionary,
 * attaches six path subscriptions and starts a polling timer. Disconnect undoes those steps under
 * a lock and raises the disconnect events. Each timer tick pumps the GT client and passes received
 * video objects to VideoPacketReceived, while subscription callbacks turn dictionary changes into
 * typed events. Subclasses supply IsOffice, the office settings and OnChatNotified.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Timers;
using System.Windows.Forms;

using GT.Net;
using GroupLab.Networking;
using EasyImages;

namespace MEdiaSpaceCore
{
    /// <summary>
    /// Construct it with a UI control, call Connect, and later call Disconnect and Dispose; the
    /// state fields below are shared between callers, the timer thread and the subscription
    /// callbacks.
    /// </summary>
    public abstract class MediaSpaceConnection : IDisposable
    {
        /// <summary>
        /// The same channel id is used to open the object channel in Connect and to dequeue from it
        /// in timer_Elapsed, so the two stay in step.
        /// </summary>
        protected const byte VIDEO_CHANNEL = 0;
        /// <summary>
        /// Interval of the polling timer. Each tick stops the timer until its own work is done, so
        /// the real period is this plus the time the tick takes.
        /// </summary>
        protected const int NETWORK_CHECK_RATE = 10; // milliseconds
        /// <summary>
        /// The shared dictionary port is fixed and joined to the IP given to Connect, so the port
        /// argument of Connect affects only the GT channel.
        /// </summary>
        protected const int SD_PORT = 6969;
        /// <summary>
        /// Holds the name of the user who took the phone lock.
        /// </summary>
        private const string LOCK_PATTERN = "/skype/phonelock";
        /// <summary>
        /// Written by a client whose lockuser differs from the name under LOCK_PATTERN, echoing
        /// that name back.
        /// </summary>
        private const string ACK_PATTERN = "/skype/phonelockack";
        #region Events

        // Connection events
        public event EventHandler Connected; // Called when the display successfully connects to the media space server

        /// <summary>
        /// Raised by Disconnect with its expected flag, before ConnectionLost.
        /// </summary>
        public event DisconnectedHandler Disconnected; // Called when the display is disconnected

        // Data events
        public event StateUpdatedHandler StateUpdated; // Called when state data is updated

        /// <summary>
        /// Raised only after Send returns without an exception; it is not raised when no channel is
        /// open.
        /// </summary>
        public event ObjectSentHandler VideoPacketSent;
        /// <summary>
        /// Raised on the timer thread once per dequeued object, without marshalling through
        /// synchroot.
        /// </summary>
        public event ObjectReceivedHandler VideoPacketReceived;

        public event ChatUpdatedHandler ChatUpdated;

        /// <summary>
        /// Each receives a user name, or null when its key is removed, and is invoked directly
        /// rather than through synchroot.
        /// </summary>
        public event SkypeUserUpdatedHandler HomeSkypeUserUpdated;
        public event SkypeUserUpdatedHandler OfficeSkypeUserUpdated;

        /// <summary>
        /// These and the trigger events below are posted with synchroot.BeginInvoke, so their
        /// handlers run on the thread that owns that control.
        /// </summary>
        public event FileTransferRequestedHandler FileTransferRequested;
        public event DoorAvailableChangedHandler DoorAvailableChanged;
        public event DoorStatusChangedHandler DoorStatusChanged;
        public event TriggerHandler MotionTriggered, DoorTriggered, OfficeDoorbellTriggered, HomeDoorbellTriggered;

        /// <summary>
        /// Raised only by Disconnect(false), after Disconnected.
        /// </summary>
        public event EventHandler ConnectionLost;

        /// <summary>
        /// Carries the locking user's name and whether the ack matched this instance's lockuser;
        /// see subSkype_Notified.
        /// </summary>
        public event PhoneLockedHandler PhoneLocked;
        /// <summary>
        /// Raised directly when the stored peek flag changes value.
        /// </summary>
        public event EventHandler PeekStarted, PeekStopped;

        #endregion

        /// <summary>
        /// isconnected gates the timer work, TriggerDoor and TriggerPeek, and Disconnect returns at
        /// once while it is false; connectedip is "" while disconnected.
        /// </summary>
        protected bool isconnected = false;
        protected string connectedip = "";
        /// <summary>
        /// Serialises Disconnect with timer ticks so a tick cannot poll a client that Disconnect is
        /// disposing. Monitor locks are reentrant, so a tick that holds the lock can still call
        /// Disconnect.
        /// </summary>
        private Object disconnectlock = new Object();
        private bool isdisconnecting = false;

        /// <summary>
        /// Name this instance last locked the phone for, or "" when it holds no lock; it is
        /// compared with the lock and ack values to tell this client's writes from the other
        /// side's.
        /// </summary>
        private string lockuser = "";

        // Networking objects
        protected SharedDictionary sd = new SharedDictionary();
        /// <summary>
        /// Six subscriptions built in the constructor and addressed by position; Connect attaches
        /// them to sd by setting Dictionary, and Disconnect detaches them again.
        /// </summary>
        protected List<Subscription> subscriptions = new List<Subscription>();

        // Properties


        public bool IsConnected { get { return isconnected; } } // Whether this client is connected to the media space server
        public SharedDictionary Dictionary { get { return sd; } } // The shared dictionary
        /// <summary>
        /// Reads and writes keys under the "/settings/" prefix, and a missing key reads as null.
        /// For example, this["OfficeCompression"] = 50 stores "/settings/OfficeCompression", and a
        /// notification for that path reaches StateUpdated with the key "OfficeCompression".
        /// </summary>
        protected object this[string key]//macro for using sd
        {
            get
            {//: sd["/settings/" + key]
                if (sd.Contains("/settings/" + key))
                    return sd["/settings/" + key];
                return null;
            }
            set
            {//: sd["/settings/" + key] = value
                sd.Add("/settings/" + key, value);
            }
        } //object this[string key]
        /// <summary>
        /// The control whose thread runs the events posted with BeginInvoke.
        /// </summary>
        public Control SynchRoot { get { return synchroot; } } // Access to the synch root

        /// <summary>
        /// Each Connect creates a new client, and Disconnect, a failed Connect or Dispose sets it
        /// back to null; GetConnectionActive needs it to be non-null.
        /// </summary>
        protected GT.Net.Client gtclient = null;
        /// <summary>
        /// Null until Connect opens it and again after Disconnect; TransmitVideoFrame and
        /// AcknowledgeVideoFrameReceived check it before sending.
        /// </summary>
        private IObjectChannel videostream = null;

        /// <summary>
        /// The subscriptions are configured here but get no dictionary; Connect attaches them only
        /// after sd reports Connected.
        /// </summary>
        public MediaSpaceConnection(Control synchroot)
        {
            this.synchroot = synchroot;
            // Initialize dictionary
            sd.Disconnected += new EventHandler<DisconnectedEventArgs>(sd_Disconnected);

            // Initialize subscriptions
            subscriptions.Add(new Subscription());
            subscriptions.Add(new Subscription());
            subscriptions.Add(new Subscription());
            subscriptions.Add(new Subscription());
            subscriptions.Add(new Subscription());
            subscriptions.Add(new Subscription());
            // Each subscription has its Pattern and Notified handler set between BeginInit and
            // EndInit; the chat, user, file transfer, sensor and video subscriptions below follow
            // the same steps.
            subscriptions[0].BeginInit();
            subscriptions[0].Pattern = "/settings/*";
            subscriptions[0].Notified += new SubscriptionEventHandler(subSettings_Notified);
            subscriptions[0].EndInit();
            subscriptions[1].BeginInit();
            subscriptions[1].Pattern = "/chat/*";
            subscriptions[1].Notified += new SubscriptionEventHandler(subChat_Notified);
            subscriptions[1].EndInit();
            subscriptions[2].BeginInit();
            subscriptions[2].Pattern = "/skype/*";
            subscriptions[2].Notified += new SubscriptionEventHandler(subSkype_Notified);
            subscriptions[2].EndInit();
            subscriptions[3].BeginInit();
            subscriptions[3].Pattern = "/filetransfer/&";
            subscriptions[3].Notified += new SubscriptionEventHandler(subFileTransfer_Notified);
            subscriptions[3].EndInit();
            subscriptions[4].BeginInit();
            subscriptions[4].Pattern = "/phidgets/*";
            subscriptions[4].Notified += new SubscriptionEventHandler(subPhidgets_Notified);
            subscriptions[4].EndInit();
            subscriptions[5].BeginInit();
            subscriptions[5].Pattern = "/video/*";
            subscriptions[5].Notified += new SubscriptionEventHandler(subVideo_Notified);
            subscriptions[5].EndInit();
        }

        /// <summary>
        /// The base class acts as the home side, so chat goes under "/chat/Home" unless a subclass
        /// returns true.
        /// </summary>
        public virtual bool IsOffice { get { return false; } }

        /// <summary>
        /// The office settings below throw unless a subclass overrides them; OfficeTweeningFrames
        /// has only a getter.
        /// </summary>
        public virtual string OfficeSkypeUsername
        {
            get { throw new NotImplementedException("This property is not implemented."); }
            set { throw new NotImplementedException("This property is not implemented."); }
        }
        public virtual string HomeSkypeUsername
        {
            get { throw new NotImplementedException("This property is not implemented."); }
            set { throw new NotImplementedException("This property is not implemented."); }
        }
        public virtual float OfficeCaptureRate
        {
            get { throw new NotImplementedException("This property is not implemented."); }
            set { throw new NotImplementedException("This property is not implemented."); }
        }
        public virtual Size OfficeCaptureSize
        {
            get { throw new NotImplementedException("This property is not implemented."); }
            set { throw new NotImplementedException("This property is not implemented."); }
        }
        public virtual VideoManager.Protocol OfficeProtocol
        {
            get { throw new NotImplementedException("This property is not implemented."); }
            set { throw new NotImplementedException("This property is not implemented."); }
        }
        public virtual int OfficeCompression
        {
            get { throw new NotImplementedException("This property is not implemented."); }
            set { throw new NotImplementedException("This property is not implemented."); }
        }
        public virtual float OfficeFrameRateFast
        {
            get { throw new NotImplementedException("This property is not implemented."); }
            set { throw new NotImplementedException("This property is not implemented."); }
        }
        public virtual float OfficeFrameRateSlow
        {
            get { throw new NotImplementedException("This property is not implemented."); }
            set { throw new NotImplementedException("This property is not implemented."); }
        }
        public virtual int OfficeMotionThreshold
        {
            get { throw new NotImplementedException("This property is not implemented."); }
            set { throw new NotImplementedException("This property is not implemented."); }
        }
        public virtual int OfficeMotionTriggerTimeout
        {
            get { throw new NotImplementedException("This property is not implemented."); }
            set { throw new NotImplementedException("This property is not implemented."); }
        }
        public virtual int OfficeTweening
        {
            get { throw new NotImplementedException("This property is not implemented."); }
            set { throw new NotImplementedException("This property is not implemented."); }
        }
        public virtual int OfficeTweeningFrames
        {
            get { throw new NotImplementedException("This property is not implemented."); }
        }
        public virtual int OfficePeekDuration
        {
            get { throw new NotImplementedException("This property is not implemented."); }
            set { throw new NotImplementedException("This property is not implemented."); }
        }

        /// <summary>
        /// A missing or null key reads as false; any other stored value must be a bool or the cast
        /// throws.
        /// </summary>
        public bool IsMotionTriggered { get { return (sd["/phidgets/motiontrigger"] == null) ? false : (bool)sd["/phidgets/motiontrigger"]; } }

        ////////////////////////////
        // CONNECT AND DISCONNECT //
        ////////////////////////////

        public virtual bool Connect(string ip, int port)
        {
            // Order matters: the GT client and video channel open first, then the shared
            // dictionary, and the timer starts only once both succeed. Any failure stops and
            // disposes the client and returns false without raising Connected.
            isdisconnecting = false;
            gtclient = new GT.Net.Client(new MEdiaSpaceClientConfiguration());

            gtclient.ErrorEvent += new ErrorEventNotication(gtclient_ErrorEvent);
            // Installs a ping based disconnector with a 30 second span on the client; a tick that
            // later finds no connexions calls Disconnect(false).
            GT.Net.Utils.PingBasedDisconnector.Install(gtclient, TimeSpan.FromSeconds(30));
            gtclient.Start();

            // Open the transfer channel
            try
            {
                // Reliable, aggregatable, ordered delivery; TransmitVideoFrame asks for the same
                // requirements on each message.
                ChannelDeliveryRequirements cdr = new ChannelDeliveryRequirements(Reliability.Reliable, MessageAggregation.Aggregatable, Ordering.Ordered);
                videostream = gtclient.OpenObjectChannel(ip, port.ToString(), VIDEO_CHANNEL, cdr);
            }//try
            catch
            {
                if (gtclient != null)
                {
                    gtclient.Stop();
                    gtclient.Dispose();
                    gtclient = null;
                }//if
                return false;
            }//catch

            // Connect to the shared data server
            sd.Url = "tcp://" + ip + ":" + SD_PORT;
            // A status other than Connected is turned into an exception, so both kinds of failure
            // share the cleanup in the catch block.
            try
            {
                sd.Open();
                if (sd.Status == ConnectionStatus.Connected)
                {
                    // Open subscriptions
                    foreach (Subscription s in subscriptions)
                        s.Dictionary = sd;
                }//if
                else
                {
                    throw new Exception();
                }//else
            }//try
            catch
            {
                // The dictionary and the client are both released, so nothing stays open after a
                // false return.
                sd.Close();
                if (gtclient != null)
                {
                    gtclient.Stop();
                    gtclient.Dispose();
                    gtclient = null;
                }//if
                return false;
            }//catch

            // Fire up the update loop
            timer = new System.Timers.Timer(NETWORK_CHECK_RATE);
            // System.Timers raises Elapsed on a thread-pool thread, so the tick and every event it
            // raises run off the UI thread.
            timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
            timer.Start();

            // Update states
            connectedip = ip;
            // Connected is raised right after, on the thread that called Connect.
            isconnected = true;

            // Fire event
            if (Connected != null) Connected(this, new EventArgs());

            return true;
        } //Connect()

        /// <summary>
        /// Returns at once when not connected, so a second call does nothing, such as the one
        /// timer_Elapsed makes after an error has already disconnected. Under the lock, the timer
        /// stops first so no tick polls the client being disposed. The steps then detach the
        /// subscriptions, release the channel, client and dictionary, and reset the state.
        /// </summary>
        public void Disconnect(bool expected)
        {
            isdisconnecting = true;
            if (!isconnected)
                return;

            lock (disconnectlock)
            {
                // Stop updating
                if (timer != null)
                {
                    timer.Stop();
                    timer.Dispose();
                    timer = null;
                }//if

                // Close subscriptions
                foreach (Subscription s in subscriptions)
                    s.Dictionary = null;

                // With the channel cleared, TransmitVideoFrame still returns packets but sends
                // nothing.
                videostream = null;

                // Close network connections
                if (gtclient != null)
                {
                    gtclient.Stop();
                    gtclient.Dispose();
                    gtclient = null;
                }//if
                sd.Close();

                // State is reset before the events fire, so handlers that read IsConnected see
                // false. Both events run while disconnectlock is held, on the calling thread,
                // which may be the timer thread.
                isconnected = false;
                connectedip = "";

                // Update UI
                if (Disconnected != null) Disconnected(expected);

                // Fire event
                if (!expected && ConnectionLost != null) ConnectionLost(this, new EventArgs());
            }//lock
        } //Disconnect()

        // To raise the StateUpdated event
        public void NotifyStateUpdated(object sender, string settingkey)
        {
            // subSettings_Notified also calls this, passing the last path segment as the key; the
            // event is raised on the caller's thread.
            if (StateUpdated != null) StateUpdated(sender, settingkey);
        } //NotifyStateUpdated()



        /// <summary>
        /// The packet is built and returned even when no channel is open or the send throws. Send
        /// exceptions are swallowed, and VideoPacketSent is then skipped.
        /// </summary>
        public virtual VideoManager.VideoPacket TransmitVideoFrame(Bitmap bmp, VideoManager.Protocol protocol, int compression)
        {
            VideoManager.VideoPacket packet = new VideoManager.VideoPacket(bmp, protocol, compression);
            if (videostream != null)
            {
                try
                {
                    videostream.Send(packet, new MessageDeliveryRequirements(Reliability.Reliable, MessageAggregation.Aggregatable, Ordering.Ordered));
                    if (VideoPacketSent != null) VideoPacketSent(packet);
                }//try
                catch
                {
                }//catch
            }//if
            return packet;
        } //TransmitVideoFrame()

        public virtual void AcknowledgeVideoFrameReceived()
        {
            // Sent without per-message delivery requirements, unlike frames; it does nothing
            // before Connect or after Disconnect.
            if (videostream != null) videostream.Send(new VideoManager.VideoACKPacket());
        } //AcknowledgeVideoFrameReceived()

        public void SendChatMessage(string message)
        {
            string path = "/chat/" + (IsOffice ? "Office" : "Home");
            sd.Add(path, message);
            // A second key, the chat path plus ".transient", stores this dictionary's Id next to
            // the message.
            sd[path + ".transient"] = sd.Id;
        } //SendChatMessage()

        protected virtual bool GetConnectionActive()
        {
            // Needs gtclient to be non-null, which means a successful Connect not yet undone;
            // returns true when at least one connexion exists.
            return gtclient.Connexions.Count > 0;
        } //GetConnectionActive()

        ////////////////////
        // FILE TRANSFERS //
        ////////////////////

        public void CancelTransferRequest(string path, string message)
        {
            // An empty message writes no error entry, but the -2 under receiverack is written in
            // every case.
            if (message != string.Empty) sd.Add(path + "/error", message);
            sd.Add(path + "/receiverack", -2);
        } //CancelTransferRequest()

        public void SetDoorAvailable(bool isavailable) { sd.Add("/phidgets/doorenabled", isavailable); }
        /// <summary>
        /// Storing the current time gives each trigger a new value, and subscribers receive true
        /// whatever the value is. This method and TriggerPeek write only while connected.
        /// </summary>
        public void TriggerDoor() { if (isconnected) sd.Add("/phidgets/doortrigger", DateTime.Now); }
        public void TriggerPeek(bool value) { if (isconnected) { sd.Add("/video/peek", value); } }
        public void MotionTrigger(bool value) { sd.Add("/phidgets/motiontrigger", value); }

        public void RingOfficeDoorbell() { sd.Add("/phidgets/officedoorbell", true); }
        public void RingHomeDoorbell() { sd.Add("/phidgets/homedoorbell", true); }

        /// <summary>
        /// Reads null when the key is absent; a stored value that is not a bool makes the cast
        /// throw.
        /// </summary>
        public bool? DoorStatus { get { return sd.Contains("/phidgets/officedoorstatus") ? (bool?)sd["/phidgets/officedoorstatus"] : null; } set { sd.Add("/phidgets/officedoorstatus", value); } }

        /// <summary>
        /// No lock and locked true: stores the user, sets lockuser and returns true. Lock held by
        /// the same user and locked false: removes the lock and the ack, clears lockuser and
        /// returns true. Every other case returns false with no change. For example, after
        /// LockPhone("a", true), LockPhone("b", true) and LockPhone("a", true) both return false.
        /// </summary>
        public bool LockPhone(string user, bool locked)
        {
            if (sd.Contains(LOCK_PATTERN))
            {
                if (user.Equals(sd[LOCK_PATTERN].ToString()))
                {
                    if (!locked)
                    {
                        sd.Remove(LOCK_PATTERN);
                        sd.Remove(ACK_PATTERN);
                        lockuser = "";
                        return true;
                    }//if
                    else
                        return false;
                }//if
                else return false;
            }//if
            else if (locked)
            {
                sd.Add(LOCK_PATTERN, user);
                lockuser = user;
                return true;
            }//if
            return false;
        }//LockPhone()

        /// <summary>
        /// Releases the dictionary, subscriptions and client without raising Disconnected or
        /// ConnectionLost. Afterwards the subscription list is empty, so a later Connect attaches
        /// nothing.
        /// </summary>
        public virtual void Dispose()
        {
            sd.Close();
            // Close subscriptions
            foreach (Subscription s in subscriptions)
            {
                s.Dictionary = null;
                s.Dispose();
            }//foreach
            subscriptions.Clear();
            if (gtclient != null)
            {
                gtclient.Dispose();
                gtclient = null;
            }//if
        }//Dispose()

        ////////////////////////////////
        // DICTIONARY EVENT RECEIVERS //
        ////////////////////////////////

        void sd_Disconnected(object sender, DisconnectedEventArgs e)
        {
        } //sd_Disconnected()

        private System.Windows.Forms.Control synchroot = null;

        /// <summary>
        /// UserException and RemoteUnavailable end the session as an unexpected disconnect, which
        /// raises ConnectionLost. The other listed codes and any unlisted code are ignored.
        /// </summary>
        private void gtclient_ErrorEvent(ErrorSummary summary)
        {
            switch (summary.ErrorCode)
            {
                case SummaryErrorCode.MessagesCannotBeSent:
                case SummaryErrorCode.InvalidIncomingMessage:
                    break;
                case SummaryErrorCode.UserException:
                case SummaryErrorCode.RemoteUnavailable:
                    Disconnect(false);
                    break;
                case SummaryErrorCode.TransportBacklogged:
                    break;
            }
        }//gtclient_ErrorEvent()

        /// <summary>
        /// The last peek value seen by subVideo_Notified; it starts false, so a first stored false
        /// raises nothing.
        /// </summary>
        private bool ispeeking = false;
        public bool IsPeeking { get { return ispeeking; } }

        private void subSettings_Notified(object sender, SubscriptionEventArgs e)
        {
            // "/settings/OfficeCompression" splits into "", "settings" and "OfficeCompression",
            // and the last part is passed on as the key. The event args object is passed as the
            // sender.
            string[] parts = e.Path.Split('/');
            NotifyStateUpdated(e, parts[parts.Length - 1]);
        } //subSettings_Notified()

        private void subChat_Notified(object sender, SubscriptionEventArgs e)
        {
            // Only newly created chat keys that have a value count. ChatUpdated gets the last path
            // segment, for example "Home" for "/chat/Home", and is skipped when e.HasAttribute is
            // set. OnChatNotified is called in both cases.
            if (e.Reason != SubscriptionNotification.New || e.Value == null) return;
            string[] parts = e.Path.Split('/');
            if (ChatUpdated != null && !e.HasAttribute) ChatUpdated(parts[parts.Length - 1], e.Value.ToString());
            OnChatNotified(sender, e);
        }//subChat_Notified()

        /// <summary>
        /// subChat_Notified calls this for every new chat key with a value, and the base version
        /// throws, so a subclass must override it.
        /// </summary>
        protected virtual void OnChatNotified(object sender, SubscriptionEventArgs e)
        {
            throw new NotImplementedException("This method must be implemented.");
        }//OnChatNotified()

        private void subSkype_Notified(object sender, SubscriptionEventArgs e)
        {
            // For the home and office keys, New or Update with a value passes the user name, and
            // Remove passes null. Each else binds to the inner if, so Remove is reported only when
            // that handler is attached.
            if (e.Path.EndsWith("home") && HomeSkypeUserUpdated != null)
                if ((e.Reason == SubscriptionNotification.New || e.Reason == SubscriptionNotification.Update) && e.Value != null)
                    HomeSkypeUserUpdated(e.Value.ToString());
                else if (e.Reason == SubscriptionNotification.Remove)
                    HomeSkypeUserUpdated(null);
                    
            // Check the values of the "/skype/office" and "skype/home" settings, and attempt to connect to user
            // if we see that the value changed. Also update the UI.
            if (e.Path.EndsWith("office") && OfficeSkypeUserUpdated != null)
                if ((e.Reason == SubscriptionNotification.New || e.Reason == SubscriptionNotification.Update) && e.Value != null)
                    OfficeSkypeUserUpdated(e.Value.ToString());
                else if (e.Reason == SubscriptionNotification.Remove)
                    OfficeSkypeUserUpdated(null);

            // Lock handshake, for example: A calls LockPhone("a", true). B, whose lockuser
            // differs, sees the new lock and writes "a" to the ack key; A's own lock value equals
            // its lockuser, so A writes nothing. When the ack arrives, A raises PhoneLocked("a",
            // true) because it matches lockuser, while B raises PhoneLocked("a", false).
            if (e.Path.EndsWith("phonelock") && e.Reason == SubscriptionNotification.New && !e.Value.ToString().Equals(lockuser))
            {
                this.sd.Add(ACK_PATTERN, e.Value.ToString());
            }//if
            else if (e.Path.EndsWith("phonelockack") && PhoneLocked != null)
            {
                if (e.Reason == SubscriptionNotification.New && e.Value.ToString().Equals(lockuser))
                {
                    PhoneLocked(e.Value.ToString(), true);
                }//if
                else if (e.Reason == SubscriptionNotification.Remove)
                {
                    // The name comes from PreviousValue when the ack is removed.
                    PhoneLocked(e.PreviousValue.ToString(), false);
                }//if
                else
                {
                    PhoneLocked(e.Value.ToString(), false);
                }//else
            }//else if
        } //subSkype_Notified()

            

        private System.Timers.Timer timer = null;

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopping the timer first keeps ticks from overlapping; it is restarted only at the
            // end of a tick that did not disconnect.
            if (timer != null) timer.Stop();
            lock (disconnectlock)
            {
                if (!isconnected) 
                    return;
                // Update channels
                try
                {
                    // Exceptions from Update or from the dequeue loop are swallowed, so the tick
                    // continues to the connexion check.
                    gtclient.Update();
                    // Receive objects
                    object temp;
                    // Dequeues until the queue is empty. With no VideoPacketReceived handler, the
                    // loop takes one object, drops it and stops.
                    while ((temp = videostream.DequeueMessage(VIDEO_CHANNEL)) != null && VideoPacketReceived != null)
                    {
                        VideoPacketReceived(temp);
                    }//while
                }//try
                catch
                {
                }//catch

                // No client or no connexions ends the session as an unexpected disconnect;
                // Disconnect sets timer to null, so polling does not resume.
                if (gtclient == null || gtclient.Connexions.Count == 0)
                {
                    Disconnect(false);
                    return;
                }//if
            }//lock
            if (timer != null) timer.Start();
        } //timer_Elapsed()

        private void subFileTransfer_Notified(object sender, SubscriptionEventArgs e)
        {
            // Ignores requests written by this dictionary, found by comparing e.Sender with sd.Id,
            // and posts the request path to the UI thread.
            if (e.Reason == SubscriptionNotification.New && e.Sender != sd.Id)
            {
                if (FileTransferRequested != null) synchroot.BeginInvoke(FileTransferRequested, e.Path);
            }//if
        } //subFileTransfer_Notified()

        private void subPhidgets_Notified(object sender, SubscriptionEventArgs e)
        {
            // Doorbell keys are removed after being reported, so the next ring creates the key
            // again as New, and the Remove notification this causes fails the reason check.
            // Without a handler, the key is left in place. The bool casts need bool values under
            // those keys.
            if (e.Reason == SubscriptionNotification.New || e.Reason == SubscriptionNotification.Update)
            {
                if (e.Path.EndsWith("/doorenabled") && DoorAvailableChanged != null) synchroot.BeginInvoke(DoorAvailableChanged, (bool)e.Value);
                // The stored value is a timestamp, so true is passed instead of it.
                if (e.Path.EndsWith("/doortrigger") && DoorTriggered != null) synchroot.BeginInvoke(DoorTriggered, true);
                if (e.Path.EndsWith("/motiontrigger") && MotionTriggered != null) synchroot.BeginInvoke(MotionTriggered, (bool)e.Value);
                if (e.Path.EndsWith("/officedoorbell") && OfficeDoorbellTriggered != null)
                {
                    synchroot.BeginInvoke(OfficeDoorbellTriggered, true);
                    // Delete dictionary variable, April 9th, 2012
                    sd.Remove(e.Path);
                }//if
                else if (e.Path.EndsWith("/homedoorbell") && HomeDoorbellTriggered != null)
                {
                    synchroot.BeginInvoke(HomeDoorbellTriggered, true);
                    // Delete dictionary variable, April 9th, 2012
                    sd.Remove(e.Path);
                }//if
                if (e.Path.EndsWith("/officedoorstatus") && DoorStatusChanged != null) synchroot.BeginInvoke(DoorStatusChanged, (bool)e.Value);
            }//if
        } //subPhidgets_Notified()

        private void subVideo_Notified(object sender, SubscriptionEventArgs e)
        {
            // Removal is ignored, and a write of the current value returns early, so PeekStarted
            // and PeekStopped alternate; both are raised directly, not through synchroot.
            if (e.Path.EndsWith("/peek") && e.Reason != SubscriptionNotification.Remove)
            {
                if (ispeeking == (bool)e.Value) return;
                ispeeking = (bool)e.Value;
                if (ispeeking && PeekStarted != null) PeekStarted(this, new EventArgs());
                if (!ispeeking && PeekStopped != null) PeekStopped(this, new EventArgs());
            }//if
        } //subVideo_Notified()
    }
}
