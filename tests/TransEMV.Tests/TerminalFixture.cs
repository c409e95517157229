using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using ModelInsideData;
using Xunit;

// The library keeps static state (ConfigApp, the window set-up): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TransEMV.Tests
{
    /// <summary>
    /// A terminal folder in a temporary directory and the host stand-in on a free loopback port,
    /// answering from its own copy of the sample data. Dispose stops the host and deletes both.
    /// </summary>
    public class TerminalFixture : IDisposable
    {
        public const long Retailer = 1234567;
        static int uidCount;

        public readonly string Root;
        public readonly string Dir;
        public readonly string HostData;
        public readonly HostStub.Host Host;

        public TerminalFixture(Action<StartInfo> edit = null, X509Certificate2 hostCert = null)
        {
            Root = Path.Combine(Path.GetTempPath(), "TransEMV.Tests." + Guid.NewGuid().ToString("N"));
            HostData = Path.Combine(Root, "host");
            CopyDir(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hostdata"), HostData);
            Host = new HostStub.Host(HostData, 0, hostCert);
            Host.Start();
            Dir = NewTerminal("T", Retailer, edit);
        }

        static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from))
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from))
                CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
        }

        /// <summary>
        /// A terminal folder under Root whose START points at the host, blacklist blocks of 2.
        /// </summary>
        public string NewTerminal(string name, long retailer, Action<StartInfo> edit = null)
        {
            string dir = Path.Combine(Root, name);
            Directory.CreateDirectory(dir);
            StartInfo s = new StartInfo
            {
                RetailerNumber = retailer, Address = "127.0.0.1", TcpipPort = Host.Port, SizeOfNegBlock = 2,
                MsgBxTimeOut = 1500, AutoSetDateTime = false
            };
            if (edit != null)
                edit(s);
            Write(Path.Combine(dir, "START.txt"), s);
            return dir;
        }

        public void EditStart(Action<StartInfo> edit)
        {
            StartInfo s = Read<StartInfo>(P("START.txt"));
            edit(s);
            Write(P("START.txt"), s);
        }

        public string P(string name)
        {
            return Path.Combine(Dir, name);
        }

        public static T Read<T>(string path)
        {
            using (StreamReader r = new StreamReader(path))
                return (T)new XmlSerializer(typeof(T)).Deserialize(r);
        }

        public static void Write<T>(string path, T obj)
        {
            using (StreamWriter w = new StreamWriter(path, false))
                new XmlSerializer(typeof(T)).Serialize(w, obj);
        }

        public DataInfo Data
        {
            get { return Read<DataInfo>(P("DATA.txt")); }
        }

        public JENRInfo Jenr
        {
            get { return Read<JENRInfo>(P("JENR.txt")); }
        }

        public int Batch()
        {
            return new TransEMVDLL(Dir).StartBatch();
        }

        /// <summary>
        /// The first run of a new terminal: parameters, blacklist, PIN pad files, download.
        /// </summary>
        public void Install()
        {
            Assert.Equal(0, Batch());
        }

        public void Tran(params string[] records)
        {
            File.WriteAllLines(P("tran.txt"), records);
        }

        public string[] Log()
        {
            lock (Host.Log)
                return Host.Log.ToArray();
        }

        public void ClearLog()
        {
            lock (Host.Log)
                Host.Log.Clear();
        }

        public string Report()
        {
            return File.ReadAllText(P("Report" + Retailer + ".txt"));
        }

        public static string Today
        {
            get { return DateTime.Now.ToString("yyyyMMdd"); }
        }

        /// <summary>
        /// A card number: the prefix and its Luhn check digit.
        /// </summary>
        public static string Card(string prefix)
        {
            int sum = 0;
            for (int i = 0; i < prefix.Length; i++)
            {
                int d = (prefix[prefix.Length - 1 - i] - '0') * (i % 2 == 0 ? 2 : 1);
                sum += d > 9 ? d - 9 : d;
            }
            return prefix + (10 - sum % 10) % 10;
        }

        public static string Mask(string pan)
        {
            return pan.Substring(0, 6) + new string('*', pan.Length - 10) + pan.Substring(pan.Length - 4);
        }

        public static string B64(string s)
        {
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(s));
        }

        /// <summary>
        /// A transaction record as a POS program writes it: a charge, or a refund.
        /// </summary>
        public static string Record(string pan, long amount, bool refund = false, long retailer = Retailer)
        {
            string uid = DateTime.Now.ToString("yyyyMMddHHmmss") + Interlocked.Increment(ref uidCount).ToString("D9");
            return B64(string.Join("|", uid, "0200", pan, refund ? "200000" : "000000", amount, "", "376", "1", retailer));
        }

        /// <summary>
        /// Runs a program and gives its output; a non-zero exit code throws.
        /// </summary>
        public static string Run(string file, string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new Exception(file + " " + args + ": " + output);
                return output.Trim();
            }
        }

        public string[] HostNeg(int gen)
        {
            return File.ReadAllLines(Path.Combine(HostData, "neg" + gen + ".txt"));
        }

        /// <summary>
        /// What NEG.bin should hold for these cards, in this order.
        /// </summary>
        public static byte[] NegRecords(IEnumerable<string> cards)
        {
            return cards.SelectMany(c => new TransModel.NegHashInfo(c).Record).ToArray();
        }

        public byte[] NegBin()
        {
            return PRUtility.SecurityUtility.ReadAshEMVFile(P("NEG.bin"));
        }

        public void Dispose()
        {
            Host.Stop();
            try
            {
                Directory.Delete(Root, true);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// A proxy in front of the host that spoils its replies of one AppMsgId: with cut, the first
    /// one is passed on and the connection then reset; otherwise the last byte of each is flipped.
    /// </summary>
    public class SpoilingProxy : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly int hostPort;
        readonly string appMsgId;
        readonly bool cut;

        public SpoilingProxy(int hostPort, string appMsgId, bool cut)
        {
            this.hostPort = hostPort;
            this.appMsgId = appMsgId;
            this.cut = cut;
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    TcpClient host = new TcpClient("127.0.0.1", hostPort);
                    new Thread(() => Pump(client, host)) { IsBackground = true }.Start();
                    new Thread(() => Replies(host, client)) { IsBackground = true }.Start();
                }
            }
            catch
            {
            }
        }

        static void Pump(TcpClient from, TcpClient to)
        {
            try
            {
                from.GetStream().CopyTo(to.GetStream());
            }
            catch
            {
            }
            to.Close();
        }

        static byte[] ReadExact(Stream s, int n)
        {
            byte[] b = new byte[n];
            for (int got = 0, r; got < n; got += r)
            {
                if ((r = s.Read(b, got, n - got)) <= 0)
                    return null;
            }
            return b;
        }

        void Replies(TcpClient host, TcpClient client)
        {
            try
            {
                Stream hs = host.GetStream(), cs = client.GetStream();
                byte[] head, body;
                while ((head = ReadExact(hs, 28)) != null
                       && (body = ReadExact(hs, int.Parse(Encoding.ASCII.GetString(head, 22, 6)))) != null)
                {
                    bool hit = Encoding.ASCII.GetString(body, 0, 4) == appMsgId;
                    if (hit && !cut)
                        body[body.Length - 1] ^= 0xFF;
                    cs.Write(head, 0, head.Length);
                    cs.Write(body, 0, body.Length);
                    if (hit && cut)
                    {
                        // The host's next message comes once the library has handled this one and
                        // acknowledged it. A reset, not a close: the library takes an ended stream
                        // for a slow host.
                        ReadExact(hs, 28);
                        client.Client.LingerState = new LingerOption(true, 0);
                        client.Client.Close();
                        break;
                    }
                }
            }
            catch
            {
            }
            client.Close();
            host.Close();
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
