// Stand-in for GroupLab.Networking's shared dictionary (real work). Every display keeps a local copy for
// reads, which its own writes change at once; the dictionary server of the media space server stand-in
// holds the truth and tells every display (the writer too) of each change, and the subscriptions whose
// pattern matches the changed path raise Notified on the dictionary's listening thread.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Stubs;

namespace GroupLab.Networking
{
    public enum ConnectionStatus { Disconnected, Connected }
    public enum SubscriptionNotification { New, Update, Remove }

    public class DisconnectedEventArgs : EventArgs
    {
    }

    public class SubscriptionEventArgs : EventArgs
    {
        private string path;
        private SubscriptionNotification reason;
        private object value, previousvalue;
        private int sender;

        public SubscriptionEventArgs(string path, SubscriptionNotification reason, object value, object previousvalue, int sender)
        {
            this.path = path;
            this.reason = reason;
            this.value = value;
            this.previousvalue = previousvalue;
            this.sender = sender;
        } // end SubscriptionEventArgs()

        public string Path { get { return path; } }
        public SubscriptionNotification Reason { get { return reason; } }
        public object Value { get { return value; } }
        public object PreviousValue { get { return previousvalue; } }
        public int Sender { get { return sender; } } // The Id of the writer
        // Whether the path names an attribute of a key, such as /chat/Home.transient
        public bool HasAttribute { get { return path.Substring(path.LastIndexOf('/') + 1).Contains("."); } }
    }

    public delegate void SubscriptionEventHandler(object sender, SubscriptionEventArgs e);

    public class SharedDictionary
    {
        private Dictionary<string, object> local = new Dictionary<string, object>();
        private List<Subscription> subscriptions = new List<Subscription>();
        private string url;
        private int id;
        private ConnectionStatus status = ConnectionStatus.Disconnected;
        private TcpClient tcp = null;
        private NetworkStream stream = null;

        public event EventHandler<DisconnectedEventArgs> Disconnected;

        public string Url { get { return url; } set { url = value; } } // tcp://host:port
        public int Id { get { return id; } }
        public ConnectionStatus Status { get { return status; } }

        // Connects and reads the server's copy before it returns
        public void Open()
        {
            Uri uri = new Uri(url);
            tcp = new TcpClient(uri.Host, uri.Port);
            stream = tcp.GetStream();
            byte channel;
            object[] welcome = (object[])Wire.Unpack(Wire.Read(stream, out channel));
            id = (int)welcome[0];
            lock (local)
            {
                local.Clear();
                foreach (KeyValuePair<string, object> entry in (Dictionary<string, object>)welcome[1])
                    local.Add(entry.Key, entry.Value);
            }
            status = ConnectionStatus.Connected;
            Thread listener = new Thread(new ParameterizedThreadStart(Listen));
            listener.IsBackground = true;
            listener.Start(stream);
        } // end Open()

        public void Close()
        {
            status = ConnectionStatus.Disconnected;
            if (tcp != null) tcp.Close();
        } // end Close()

        public bool Contains(string key)
        {
            lock (local) return local.ContainsKey(key);
        } // end Contains()

        public object this[string key]
        {
            get
            {
                object value;
                lock (local) return local.TryGetValue(key, out value) ? value : null;
            }
            set
            {
                lock (local) local[key] = value;
                Tell(new object[] { key, value, false, id });
            }
        }

        public void Add(string key, object value) { this[key] = value; }

        public void Remove(string key)
        {
            lock (local) local.Remove(key);
            Tell(new object[] { key, null, true, id });
        } // end Remove()

        internal void Attach(Subscription s) { lock (subscriptions) subscriptions.Add(s); }
        internal void Detach(Subscription s) { lock (subscriptions) subscriptions.Remove(s); }

        private void Tell(object[] change)
        {
            if (status != ConnectionStatus.Connected) return;
            try
            {
                Wire.Write(stream, 0, Wire.Pack(change));
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        } // end Tell()

        private void Listen(object link)
        {
            while (true)
            {
                object[] note;
                try
                {
                    byte channel;
                    note = (object[])Wire.Unpack(Wire.Read((Stream)link, out channel));
                }
                catch (Exception)
                {
                    break;
                }
                SubscriptionEventArgs e = new SubscriptionEventArgs((string)note[1], (SubscriptionNotification)note[0], note[2], note[3], (int)note[4]);
                lock (local)
                {
                    if (e.Reason == SubscriptionNotification.Remove) local.Remove(e.Path);
                    else local[e.Path] = e.Value;
                }
                Subscription[] matching;
                lock (subscriptions) matching = subscriptions.ToArray();
                foreach (Subscription s in matching)
                    if (s.Matches(e.Path)) s.Notify(e);
            }
            if (link == stream && status == ConnectionStatus.Connected)
            {
                status = ConnectionStatus.Disconnected;
                if (Disconnected != null) Disconnected(this, new DisconnectedEventArgs());
            }
        } // end Listen()
    }

    public class Subscription : Component, ISupportInitialize
    {
        private string pattern;
        private SharedDictionary dictionary = null;

        public event SubscriptionEventHandler Notified;

        // A last segment * or & stands for any one segment
        public string Pattern { get { return pattern; } set { pattern = value; } }

        public SharedDictionary Dictionary
        {
            get { return dictionary; }
            set
            {
                if (dictionary != null) dictionary.Detach(this);
                dictionary = value;
                if (dictionary != null) dictionary.Attach(this);
            }
        }

        public void BeginInit() { }
        public void EndInit() { }

        internal bool Matches(string path)
        {
            int cut = pattern.LastIndexOf('/') + 1;
            string last = pattern.Substring(cut);
            if (last != "*" && last != "&") return path == pattern;
            return path.Length > cut && path.StartsWith(pattern.Substring(0, cut)) && path.IndexOf('/', cut) < 0;
        } // end Matches()

        internal void Notify(SubscriptionEventArgs e)
        {
            if (Notified != null) Notified(this, e);
        } // end Notify()
    }
}
