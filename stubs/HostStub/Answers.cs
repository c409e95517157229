// A stand-in for the card-clearing host (not the real host): its answer to each request.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using TransStructures;

namespace HostStub
{
    // What the host keeps of a retailer.
    class RetailerState
    {
        public long LastFileNumber = -1, OpenFileNumber;
        public List<Tx> OpenRecords = new List<Tx>();
        public int NextSession = 1, ResumeBase;
        public List<Session> Sessions = new List<Session>();
    }

    class Session
    {
        public int Number;
        public DateTime Date;
        public List<Tx> Records;
    }

    // A transaction record: card, refund (processing code "20..."), amount in agorot (0 if bad).
    class Tx
    {
        public string Pan = "";
        public bool Refund;
        public long Amount;

        public Tx(string record)
        {
            string[] f = record.Split('|');
            if (f.Length > 4)
            {
                Pan = f[2];
                Refund = f[3].StartsWith("20");
                long.TryParse(f[4], NumberStyles.None, CultureInfo.InvariantCulture, out Amount);
            }
        }
    }

    public partial class Host
    {
        readonly object state = new object();
        readonly Dictionary<string, RetailerState> retailers = new Dictionary<string, RetailerState>();
        int approval;

        // The retailer's state; call it under the state lock.
        RetailerState Of(string retailer)
        {
            string key = retailer.Trim().TrimStart('0');
            RetailerState r;
            if (!retailers.TryGetValue(key, out r))
                retailers[key] = r = new RetailerState();
            return r;
        }

        // 1001 retailer|ws|ParammClalimVer|8 dates: 1002, 1003 for another version, later dates, OK.
        Reply[] BusinessCalc(string text)
        {
            string[] f = text.Split('|');
            if (f.Length != 11)
                return null;
            int gen = CurrentGen(), version;
            List<Reply> r = new List<Reply>();
            r.Add(Text(AppMsgID.DynamicMishudarMasof,
                DateTime.Now.ToString("yyyyMMddHHmmss") + "|" + gen + "|" + (ReadList().Count > 0 ? "1" : "0")));
            if (!int.TryParse(f[2], out version) || version != gen)
            {
                List<string> cards = ReadNeg(gen);
                r.Add(Text(AppMsgID.ParammClalim, gen + "|" + (cards == null ? 0 : cards.Count)));
            }
            string tkefim = Path.Combine(dataFolder, "tkefim.txt");
            string[] dates = File.Exists(tkefim) ? File.ReadAllLines(tkefim).Select(l => l.Trim()).ToArray() : new string[0];
            for (int i = 0; i < Math.Min(dates.Length, 8); i++)
            {
                if (dates[i].Length == 8 && Digits(dates[i]) && string.CompareOrdinal(dates[i], f[3 + i]) > 0)
                    r.Add(Text(AppMsgID.TkefimFutureManpik3 + i, dates[i]));
            }
            r.Add(Ok());
            return r.ToArray();
        }

        // 1401 retailer|FileNumber|DateOpenFile: an error for a file number already taken, else OK.
        Reply[] OpenBatch(Connection conn, string text)
        {
            string[] f = text.Split('|');
            long file = long.Parse(f[1]);
            lock (state)
            {
                RetailerState r = Of(f[0]);
                if (file <= r.LastFileNumber)
                    return new[]
                    {
                        Error(AppMsgID.TransactionBatchResult, file == r.LastFileNumber
                            ? ReasonCodeTypes.TRANS_DATA_ALREADY_SENT : ReasonCodeTypes.TERMINAL_DATA_RESET)
                    };
                r.OpenFileNumber = file;
                r.OpenRecords = new List<Tx>();
            }
            conn.Retailer = f[0];
            return new[] { Ok() };
        }

        // 1402: block number 4, count 3, BlockTotal 12, then each record as its length 4 and its bytes.
        Reply[] KeepRecords(Connection conn, byte[] data)
        {
            List<Tx> records = new List<Tx>();
            int pos = 19;
            for (int i = int.Parse(Encoding.ASCII.GetString(data, 4, 3)); i > 0; i--)
            {
                int len = int.Parse(Encoding.ASCII.GetString(data, pos, 4));
                records.Add(new Tx(Encoding.ASCII.GetString(data, pos + 4, len)));
                pos += 4 + len;
            }
            lock (state)
                Of(conn.Retailer).OpenRecords.AddRange(records);
            return new[] { Ok() };
        }

        // 1403 NumberOfRec|TotalCreditTransSum|TotalDebitTransSum: the session's 1404 result.
        Reply[] CloseBatch(Connection conn, string text)
        {
            string[] t = text.Split('|');
            if (t.Length != 3)
                return null;
            Session s;
            lock (state)
            {
                RetailerState r = Of(conn.Retailer);
                s = new Session { Number = r.NextSession++, Date = DateTime.Now.Date, Records = r.OpenRecords };
                r.Sessions.Add(s);
                r.OpenRecords = new List<Tx>();
                r.LastFileNumber = r.OpenFileNumber;
            }
            conn.Retailer = null;
            return new[]
            {
                Text(AppMsgID.TransactionBatchResult,
                    string.Join("|", s.Number, t[0], s.Records.Count, t[1], s.Records.Where(x => !x.Refund).Sum(x => x.Amount),
                        t[2], s.Records.Where(x => x.Refund).Sum(x => x.Amount)))
            };
        }

        static string Shekels(long agorot)
        {
            return agorot / 100 + "." + (agorot % 100).ToString("D2");
        }

        // 1405 retailer|session|date (session 0: all of the date): 1404 "RPT|", Hebrew in visual order.
        Reply[] Report(string text)
        {
            string[] f = text.Split('|');
            int number = int.Parse(f[1]);
            DateTime date = DateTime.ParseExact(f[2], "yyyyMMdd", CultureInfo.InvariantCulture);
            List<Session> sessions;
            lock (state)
                sessions = Of(f[0]).Sessions.Where(s => number != 0 ? s.Number == number : s.Date == date).ToList();
            List<string> lines = new List<string> { "דוח סיכום תנועות" };
            foreach (Session s in sessions)
            {
                lines.Add("מספר שידור: " + s.Number);
                lines.AddRange(s.Records.Select(x => Mask(x.Pan) + " " + (x.Refund ? "זיכוי" : "חיוב") + " " + Shekels(x.Amount)));
            }
            List<Tx> all = sessions.SelectMany(x => x.Records).ToList();
            lines.Add("חיובים: " + all.Count(x => !x.Refund) + " סכום: " + Shekels(all.Where(x => !x.Refund).Sum(x => x.Amount)));
            lines.Add("זיכויים: " + all.Count(x => x.Refund) + " סכום: " + Shekels(all.Where(x => x.Refund).Sum(x => x.Amount)));
            return new[]
            {
                Text(AppMsgID.TransactionBatchResult, "RPT|" + string.Join("\r\n", lines.Select(Visual)))
            };
        }

        // A blacklist stream's blocks from block 'from' on; none for no card, unless keepEmpty.
        static IEnumerable<Reply> Blocks(AppMsgID id, List<string> cards, int gen, int perBlock, int from, bool keepEmpty = false)
        {
            int n = Math.Max((cards.Count + perBlock - 1) / perBlock, keepEmpty ? 1 : 0);
            for (int b = Math.Max(from, 1); b <= n; b++)
            {
                List<string> part = cards.Skip((b - 1) * perBlock).Take(perBlock).ToList();
                byte[] data = Encoding.ASCII.GetBytes(gen.ToString("D6") + (b == n ? "1" : "0") + part.Count.ToString("D4"))
                    .Concat(part.SelectMany(Bcd)).ToArray();
                yield return Make(id, data, b);
            }
        }

        // 1501 retailer|gen|JENR restart code|RestartCode|StartBlockNo|records a block.
        Reply[] BlackList(string text)
        {
            string[] f = text.Split('|');
            if (f.Length != 6)
                return null;
            int gen = int.Parse(f[1]), restart = int.Parse(f[2]), start = int.Parse(f[4]);
            int perBlock = Math.Min(Math.Max(int.Parse(f[5]), 1), 9999), cur = CurrentGen();
            List<string> current = ReadNeg(cur) ?? new List<string>(), old = null;
            List<Reply> r = new List<Reply>();
            lock (state)
            {
                if (restart == (int)NegRestart.RemoveUpdate || restart == (int)NegRestart.AddUpdate)
                    old = ReadNeg(Of(f[0]).ResumeBase);
                else if (restart == 0 && gen != cur && (old = ReadNeg(gen)) != null)
                    Of(f[0]).ResumeBase = gen;
            }
            if (old != null)
            {
                if (restart != (int)NegRestart.AddUpdate)
                    r.AddRange(Blocks(AppMsgID.SendRemove, old.Except(current).ToList(), cur, perBlock, restart != 0 ? start : 1));
                r.AddRange(Blocks(AppMsgID.SendAdd, current.Except(old).ToList(), cur, perBlock, restart == (int)NegRestart.AddUpdate ? start : 1));
            }
            else if (restart != 0 || gen != cur)
                r.AddRange(Blocks(AppMsgID.SendBlackList, current, cur, perBlock, restart == (int)NegRestart.All ? start : 1, true));
            r.Add(Ok());
            return r.ToArray();
        }

        // 1600 retailer|ConfigHash|CAKeyHash|BinTableHash: each file whose hash differs, then OK.
        Reply[] PinPad(string text)
        {
            string[] f = text.Split('|');
            string[] names = { "Config.xml", "CAKey.xml", "BinTable.xml" };
            List<Reply> r = new List<Reply>();
            for (int i = 0; i < 3; i++)
            {
                string path = Path.Combine(dataFolder, names[i]);
                string hash = File.Exists(path) ? Hash(SHA1.Create(), File.ReadAllBytes(path)) : null;
                if (hash != null && !hash.Equals(f.Length > i + 1 ? f[i + 1] : "", StringComparison.OrdinalIgnoreCase))
                    r.Add(Text(AppMsgID.GetPinPadParams + i, hash + "|" + File.ReadAllText(path)));
            }
            r.Add(Ok());
            return r.ToArray();
        }

        // 1801: 1802, compressed, a line a file: name|version|length|manuf id|model|FVV|FVV type.
        Reply[] DownloadList()
        {
            List<string> lines = new List<string>();
            foreach (ListedFile lf in ReadList().Where(x => File.Exists(x.Path)))
            {
                byte[] bytes = File.ReadAllBytes(lf.Path);
                lines.Add(string.Join("|", lf.Name, lf.Version, bytes.Length, lf.ManufId, lf.Model, Hash(MD5.Create(), bytes), "1"));
            }
            MemoryStream m = new MemoryStream();
            using (GZipStream z = new GZipStream(m, CompressionMode.Compress))
            {
                byte[] b = Encoding.UTF8.GetBytes(string.Join("\n", lines));
                z.Write(b, 0, b.Length);
            }
            Reply r = Text(AppMsgID.DownloadInfoReply, Convert.ToBase64String(m.ToArray()));
            r.Compressed = true;
            return new[] { r };
        }

        // 1803 retailer|FileName|ManufId|Model|FileVersion|FileLen|FVV|FvvType: 1804 blocks of 4096
        // bytes when the host's version is newer, else one 1804 saying Same, Old or NotExist.
        Reply[] DownloadFile(string text)
        {
            string[] f = text.Split('|');
            if (f.Length != 8)
                return null;
            ListedFile lf = ReadList()
                .FirstOrDefault(x => x.Name == f[1] && x.ManufId == f[2] && x.Model == f[3] && File.Exists(x.Path));
            int c = lf == null ? 0 : f[4] == "" ? 1 : CompareVersions(lf.Version, f[4]);
            Download_1804_UpdateType type = lf == null ? Download_1804_UpdateType.NotExist : c > 0 ? Download_1804_UpdateType.New
                : c == 0 ? Download_1804_UpdateType.Same : Download_1804_UpdateType.Old;
            byte[] bytes = c > 0 ? File.ReadAllBytes(lf.Path) : new byte[0];
            List<Reply> r = new List<Reply>();
            for (int b = 1, n = Math.Max((bytes.Length + 4095) / 4096, 1); b <= n; b++)
            {
                byte[] head = Hebrew.GetBytes((int)type + (b == n ? "1" : "0") + (c > 0 ? b : 0).ToString("D6") + f[1] + "|");
                r.Add(Make(AppMsgID.DownloadFileReply, head.Concat(bytes.Skip((b - 1) * 4096).Take(4096)).ToArray(), b));
            }
            return r.ToArray();
        }

        // The fields of a transaction record as the library checks them, and their numbers.
        static readonly string[] Rules =
        {
            "^.{23}$", "^[0-9]{4}$", "^[0-9]{12,19}$", "^[0-9]{6}$", "^[0-9]{1,12}$", "^[0-9=]{0,37}$",
            "^[0-9]{3}$", "^[0-9]{1,3}$", "^[0-9]{1,10}$", "^[0-9]{0,4}$"
        };
        static readonly int[] FieldNumbers = { 37, 0, 2, 3, 4, 35, 49, 59, 42, 115 };

        // 2001, a record: a field error, a blocked card, or the next approval number.
        Reply[] Authorize(string record)
        {
            string[] f = record.TrimEnd('\r', '\n').Split('|');
            int bad = f.Length != 9 && f.Length != 10 ? 0 : -1;
            for (int i = 0; bad < 0 && i < f.Length; i++)
            {
                if (!Regex.IsMatch(f[i], Rules[i]) || (i == 2 && !Luhn(f[i])) || (i == 4 && long.Parse(f[i]) == 0))
                    bad = FieldNumbers[i];
            }
            if (bad >= 0)
                return new[] { Error(AppMsgID.AuthReq, ReasonCodeTypes.FIELD_ERROR, bad) };
            List<string> blocked = ReadNeg(CurrentGen());
            if (blocked != null && blocked.Contains(f[2]))
                return new[] { Error(AppMsgID.AuthReq, ReasonCodeTypes.CARD_BLOCKED) };
            lock (state)
                return new[] { Text(AppMsgID.AuthReq, (++approval % 10000000).ToString("D7")) };
        }
    }
}
