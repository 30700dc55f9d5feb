// Stand-in for the media space server (a host's server: plain). A console program: it relays every object
// that one GT client sends to every other client on the port given on its command line, and serves the
// shared dictionary on port 6969. Tests start its hosts in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GroupLab.Networking;
using Stubs;

namespace MediaSpaceServer
{
    public class Program
    {
        public const int SD_PORT = 6969;

        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            new ObjectRelay(port);
            new DictionaryServer(SD_PORT);
            Console.WriteLine("Media space server stand-in: objects on port " + port + ", shared dictionary on port " + SD_PORT);
            Thread.Sleep(Timeout.Infinite);
        } // end Main()
    }

    // Accepts clients on a port of this machine's loopback and reads their frames
    public abstract class Host
    {
        private TcpListener listener;
        protected List<Stream> clients = new List<Stream>();
        private bool stopped = false;

        protected Host(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread accepter = new Thread(new ThreadStart(Accept));
            accepter.IsBackground = true;
            accepter.Start();
        } // end Host()

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public void Stop()
        {
            listener.Stop();
            lock (clients)
            {
                stopped = true;
                foreach (Stream s in clients) s.Close();
            }
        } // end Stop()

        protected virtual void Welcome(Stream client)
        {
            lock (clients)
            {
                if (stopped) client.Close(); // accepted as the host stopped
                clients.Add(client);
            }
        } // end Welcome()

        protected abstract void Received(Stream from, byte channel, byte[] data);

        protected void Send(Stream to, byte channel, byte[] data)
        {
            try
            {
                Wire.Write(to, channel, data);
            }
            catch (Exception)
            {
                to.Close();
            }
        } // end Send()

        private void Accept()
        {
            try
            {
                while (true)
                {
                    Thread reader = new Thread(new ParameterizedThreadStart(Serve));
                    reader.IsBackground = true;
                    reader.Start(listener.AcceptTcpClient().GetStream());
                }
            }
            catch (SocketException)
            {
                // Stopped
            }
        } // end Accept()

        private void Serve(object client)
        {
            Stream stream = (Stream)client;
            try
            {
                Welcome(stream);
                while (true)
                {
                    byte channel;
                    byte[] data = Wire.Read(stream, out channel);
                    Received(stream, channel, data);
                }
            }
            catch (Exception)
            {
            }
            lock (clients) clients.Remove(stream);
            stream.Close();
        } // end Serve()
    }

    // Relays every object to every other client, never back to its sender
    public class ObjectRelay : Host
    {
        public ObjectRelay(int port) : base(port) { }

        protected override void Received(Stream from, byte channel, byte[] data)
        {
            lock (clients)
                foreach (Stream s in clients.ToArray())
                    if (s != from) Send(s, channel, data);
        } // end Received()
    }

    // Holds the shared dictionary and tells every client of each change
    public class DictionaryServer : Host
    {
        private Dictionary<string, object> store = new Dictionary<string, object>();
        private int lastid = 0;

        public DictionaryServer(int port) : base(port) { }

        protected override void Welcome(Stream client)
        {
            lock (store)
            {
                Wire.Write(client, 0, Wire.Pack(new object[] { ++lastid, new Dictionary<string, object>(store) }));
                base.Welcome(client);
            }
        } // end Welcome()

        // A change is { key, value, removed, sender }
        protected override void Received(Stream from, byte channel, byte[] data)
        {
            object[] change = (object[])Wire.Unpack(data);
            string key = (string)change[0];
            lock (store)
            {
                object previous;
                bool present = store.TryGetValue(key, out previous);
                SubscriptionNotification reason = present ? SubscriptionNotification.Update : SubscriptionNotification.New;
                if ((bool)change[2])
                {
                    if (!present) return;
                    store.Remove(key);
                    reason = SubscriptionNotification.Remove;
                }
                else if (store.ContainsKey(key + ".transient"))
                    reason = SubscriptionNotification.New; // A transient key's values are told, not kept
                else
                    store[key] = change[1];
                byte[] note = Wire.Pack(new object[] { reason, key, change[1], previous, change[3] });
                lock (clients)
                    foreach (Stream s in clients.ToArray())
                        Send(s, 0, note);
            }
        } // end Received()
    }
}
