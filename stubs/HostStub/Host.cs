// A stand-in for the card-clearing host (not the real host): connections, framing, acknowledgements.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using TransStructures;

namespace HostStub
{
    // One message the stand-in sends.
    class Reply
    {
        public int Code, AppId, Seq = 1, Reason, Field;
        public string Error = "000000";
        public bool Compressed;
        public byte[] Data = new byte[0];
    }

    // One connection: the replies still to send, one an acknowledgement, the last one sent, and
    // the retailer whose transactions it sends (1401 to 1403).
    class Connection
    {
        public Queue<Reply> Pending = new Queue<Reply>();
        public Reply Last;
        public string Retailer;
    }

    /// <summary>
    /// The host stand-in on 127.0.0.1: a thread a connection, its state in memory only.
    /// </summary>
    public partial class Host
    {
        static readonly Encoding Hebrew = Encoding.GetEncoding("iso-8859-8");

        /// <summary>
        /// One line a request: its AppMsgId and data text ("1402 345 bytes" for the binary 1402
        /// and 2001). Lock it to read it while the host runs.
        /// </summary>
        public List<string> Log = new List<string>();

        readonly string dataFolder;
        readonly X509Certificate2 serverCert;
        readonly List<TcpClient> clients = new List<TcpClient>();
        TcpListener listener;
        volatile bool running;
        int messageId;

        /// <summary>
        /// Binds 127.0.0.1:port at once (port 0: a free one); Start accepts connections.
        /// </summary>
        public Host(string dataFolder, int port, X509Certificate2 serverCert = null)
        {
            this.dataFolder = dataFolder;
            this.serverCert = serverCert;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public int Port { get; private set; }

        public void Start()
        {
            if (running)
                return;
            if (listener == null)
            {
                listener = new TcpListener(IPAddress.Loopback, Port);
                listener.Start();
            }
            running = true;
            TcpListener l = listener;
            new Thread(() => AcceptLoop(l)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            running = false;
            if (listener != null)
                listener.Stop();
            listener = null;
            lock (clients)
            {
                clients.ForEach(c => c.Close());
                clients.Clear();
            }
        }

        void AcceptLoop(TcpListener l)
        {
            while (running)
            {
                TcpClient c;
                try
                {
                    c = l.AcceptTcpClient();
                }
                catch
                {
                    break;
                }
                lock (clients)
                    clients.Add(c);
                new Thread(() => Serve(c)) { IsBackground = true }.Start();
            }
        }

        void Say(string line)
        {
            Console.WriteLine("[" + Port + "] " + line);
        }

        static byte[] ReadExact(Stream s, int n)
        {
            byte[] b = new byte[n];
            for (int got = 0, r; got < n; got += r)
            {
                r = s.Read(b, got, n - got);
                if (r <= 0)
                    return null;
            }
            return b;
        }

        void Serve(TcpClient client)
        {
            Stream s = client.GetStream();
            try
            {
                if (serverCert != null)
                {
                    SslStream ssl = new SslStream(s, false, (o, cert, chain, errors) => cert != null);
                    ssl.AuthenticateAsServer(serverCert, true, SslProtocols.Tls12, false);
                    s = ssl;
                }
                Connection conn = new Connection();
                byte[] h;
                while (running && (h = ReadExact(s, TransHdr.GetLength())) != null)
                {
                    string hs = Encoding.ASCII.GetString(h);
                    TransHdr hdr = TransHdr.IsMatch(hs) ? new TransHdr(hs) : null;
                    byte[] body = hdr != null ? ReadExact(s, hdr.BodyLength) : null;
                    bool quit = body != null && (hdr.MessageCode == 101 || hdr.MessageCode == 102);
                    Reply reply = body != null && !quit && body.Length >= TransHdrBody.Length ? Answer(conn, hdr, body) : null;
                    if (reply == null)
                    {
                        Say("<- " + (quit ? "quit" : "not understood") + ", closing");
                        break;
                    }
                    Send(s, conn, reply, hdr.MessageID);
                }
            }
            catch (Exception e)
            {
                Say("connection ended: " + e.Message);
            }
            finally
            {
                lock (clients)
                    clients.Remove(client);
                s.Close();
                client.Close();
            }
        }

        // The reply to send now, the others of the exchange kept for the acknowledgements; null
        // for a message it does not know.
        Reply Answer(Connection conn, TransHdr hdr, byte[] body)
        {
            TransHdrBody hb = new TransHdrBody(Encoding.ASCII.GetString(body, 0, TransHdrBody.Length));
            byte[] data = body.Skip(TransHdrBody.Length).ToArray();
            int id = hb.AppMsgId;
            if (data.Length == 0 && conn.Last != null && id == conn.Last.AppId
                && (conn.Pending.Count > 0 || id == (int)AppMsgID.DownloadFileReply))
            {
                Say("<- ack " + id + " seq " + hb.MsgSeq);
                return conn.Pending.Count > 0 ? conn.Pending.Dequeue() : Ok();
            }
            string text = Encoding.UTF8.GetString(data);
            string line = id.ToString("D4") + " " + (id == (int)AppMsgID.Transaction_1402 || id == (int)AppMsgID.AuthReq ? data.Length + " bytes" : text);
            lock (Log)
                Log.Add(line);
            Say("<- " + hdr.MessageCode + " " + line);
            Reply[] replies = Request(conn, id, text, data);
            conn.Pending = new Queue<Reply>(replies ?? new Reply[0]);
            return replies == null ? null : conn.Pending.Dequeue();
        }

        Reply[] Request(Connection conn, int id, string text, byte[] data)
        {
            switch ((AppMsgID)id)
            {
                case AppMsgID.BusinessCalcInfo: return BusinessCalc(text);
                case AppMsgID.Transaction_1401: return OpenBatch(conn, text);
                case AppMsgID.Transaction_1402: return conn.Retailer == null ? null : KeepRecords(conn, data);
                case AppMsgID.Transaction_1403: return conn.Retailer == null ? null : CloseBatch(conn, text);
                case AppMsgID.TransactionReport: return Report(text);
                case AppMsgID.CheckNegEdition: return BlackList(text);
                case AppMsgID.PinPadParamsReq: return PinPad(text);
                case AppMsgID.RavSapak: return new[] { Ok() };
                case AppMsgID.DownloadReq: return DownloadList();
                case AppMsgID.DownloadFileReq: return DownloadFile(text);
                case AppMsgID.AuthReq: return Authorize(Encoding.ASCII.GetString(data));
            }
            return null;
        }

        void Send(Stream s, Connection conn, Reply r, int replyId)
        {
            TransHdr hdr = new TransHdr(r.Code, Interlocked.Increment(ref messageId) % 1000000);
            hdr.ReplyID = replyId;
            hdr.Error = r.Error;
            hdr.BodyLength = TransHdrBody.Length + r.Data.Length;
            TransHdrBody hb = new TransHdrBody(r.AppId, r.Seq) { Reason = r.Reason, FieldInErr = r.Field, Compressed = r.Compressed };
            byte[] msg = Encoding.ASCII.GetBytes(hdr.ToString() + hb.ToString()).Concat(r.Data).ToArray();
            s.Write(msg, 0, msg.Length);
            s.Flush();
            conn.Last = r;
            Say("-> " + r.Code + " " + r.AppId + " seq " + r.Seq + " error " + r.Error + " reason " + r.Reason
                + " field " + r.Field + ", " + r.Data.Length + " bytes");
        }

        static Reply Ok()
        {
            return new Reply { Code = (int)MessageCodeType.OkResponse, AppId = (int)AppMsgID.OkResponse };
        }

        // A reply; its message code is the hundreds of its AppMsgId (1002: 1000).
        static Reply Make(AppMsgID id, byte[] data, int seq = 1)
        {
            return new Reply { Code = (int)id / 100 * 100, AppId = (int)id, Data = data, Seq = seq };
        }

        static Reply Text(AppMsgID id, string data)
        {
            return Make(id, Hebrew.GetBytes(data));
        }

        static Reply Error(AppMsgID id, ReasonCodeTypes reason, int field = 0)
        {
            Reply r = Make(id, new byte[0]);
            r.Error = "000001";
            r.Reason = (int)reason;
            r.Field = field;
            return r;
        }
    }
}
