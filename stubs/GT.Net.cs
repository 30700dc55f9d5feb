// Stand-in for GT.Net, the networking toolkit (real work): a client whose object channels run over real TCP
// links to the media space server stand-in, which relays each object to the other clients.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using Stubs;

namespace GT.Net
{
    public enum Reliability { Reliable }
    public enum MessageAggregation { Aggregatable }
    public enum Ordering { Ordered }

    public class ChannelDeliveryRequirements
    {
        public ChannelDeliveryRequirements(Reliability reliability, MessageAggregation aggregation, Ordering ordering) { }
    }

    public class MessageDeliveryRequirements
    {
        public MessageDeliveryRequirements(Reliability reliability, MessageAggregation aggregation, Ordering ordering) { }
    }

    public abstract class ClientConfiguration
    {
    }

    public enum SummaryErrorCode { MessagesCannotBeSent, InvalidIncomingMessage, UserException, RemoteUnavailable, TransportBacklogged }

    public class ErrorSummary
    {
        private SummaryErrorCode errorcode;
        public ErrorSummary(SummaryErrorCode errorcode) { this.errorcode = errorcode; }
        public SummaryErrorCode ErrorCode { get { return errorcode; } }
    }

    public delegate void ErrorEventNotication(ErrorSummary summary);

    public interface IObjectChannel
    {
        void Send(object obj);
        void Send(object obj, MessageDeliveryRequirements mdr);
        object DequeueMessage(int index);
    }

    public class Client : IDisposable
    {
        private List<ObjectChannel> connexions = new List<ObjectChannel>();

        public event ErrorEventNotication ErrorEvent;

        public Client(ClientConfiguration configuration)
        {
        } // end Client()

        // The links that are still open
        public List<ObjectChannel> Connexions { get { lock (connexions) return new List<ObjectChannel>(connexions); } }

        public void Start()
        {
            // Links open in OpenObjectChannel()
        } // end Start()

        // Throws when nothing listens at host:port
        public IObjectChannel OpenObjectChannel(string host, string port, byte channel, ChannelDeliveryRequirements cdr)
        {
            ObjectChannel opened = new ObjectChannel(this, new TcpClient(host, int.Parse(port)), channel);
            lock (connexions) connexions.Add(opened);
            return opened;
        } // end OpenObjectChannel()

        // Receives what has arrived; a link that the far end closed is dropped
        public void Update()
        {
            foreach (ObjectChannel c in Connexions)
                if (!c.Receive())
                {
                    c.Close();
                    lock (connexions) connexions.Remove(c);
                }
        } // end Update()

        public void Stop()
        {
            foreach (ObjectChannel c in Connexions) c.Close();
            lock (connexions) connexions.Clear();
        } // end Stop()

        public void Dispose() { Stop(); }

        internal void RaiseError(SummaryErrorCode code)
        {
            if (ErrorEvent != null) ErrorEvent(new ErrorSummary(code));
        } // end RaiseError()
    }

    public class ObjectChannel : IObjectChannel
    {
        private Client client;
        private TcpClient tcp;
        private NetworkStream stream;
        private byte channel;
        private Queue<object> received = new Queue<object>();

        internal ObjectChannel(Client client, TcpClient tcp, byte channel)
        {
            this.client = client;
            this.tcp = tcp;
            this.channel = channel;
            stream = tcp.GetStream();
        } // end ObjectChannel()

        public void Send(object obj) { Send(obj, null); }

        public void Send(object obj, MessageDeliveryRequirements mdr)
        {
            try
            {
                Wire.Write(stream, channel, Wire.Pack(obj));
            }
            catch (IOException)
            {
                client.RaiseError(SummaryErrorCode.MessagesCannotBeSent);
            }
            catch (ObjectDisposedException)
            {
                client.RaiseError(SummaryErrorCode.MessagesCannotBeSent);
            }
        } // end Send()

        public object DequeueMessage(int index)
        {
            lock (received) return (received.Count > 0) ? received.Dequeue() : null;
        } // end DequeueMessage()

        internal bool Receive()
        {
            try
            {
                while (tcp.Client.Poll(0, SelectMode.SelectRead))
                {
                    if (tcp.Client.Available == 0) return false; // closed by the far end
                    byte from;
                    object obj = Wire.Unpack(Wire.Read(stream, out from));
                    if (from == channel) lock (received) received.Enqueue(obj);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        } // end Receive()

        internal void Close() { tcp.Close(); }
    }
}

namespace GT.Net.Utils
{
    // Plain: a link that the far end drops is noticed by Client.Update(), so no pings are sent
    public class PingBasedDisconnector
    {
        public static PingBasedDisconnector Install(Client client, TimeSpan timeout)
        {
            return new PingBasedDisconnector();
        } // end Install()
    }
}
