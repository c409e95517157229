using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ModelInsideData;
using TransEMV;
using TransStructures;
using Xunit;
using F = TransEMV.Tests.TerminalFixture;

namespace TransEMV.Tests
{
    public class BatchTests
    {
        /// <summary>
        /// A true third argument to F.Record makes a refund, totalled apart from the charges.
        /// </summary>
        static readonly string Card1 = F.Card("458011112222333"), Card2 = F.Card("532610555566667"),
            Card3 = F.Card("458099998888777");

        /// <summary>
        /// Reads each named file's bytes keyed by its name; a missing file throws, so every name
        /// must exist after Install.
        /// </summary>
        static Dictionary<string, byte[]> Snapshot(string dir, params string[] names)
        {
            return names.ToDictionary(n => n, n => File.ReadAllBytes(Path.Combine(dir, n)));
        }

        [Fact]
        public void StartBatchSendsTranFileAndNextRunReceivesOnlyWhatChanged()
        {
            using (F t = new F())
            {
                t.Install();
                foreach (string f in new[] { "Config.xml", "CAKey.xml", "BinTable.xml" })
                    Assert.Equal(File.ReadAllBytes(Path.Combine(t.HostData, f)), File.ReadAllBytes(t.P(f)));
                // Files the next run must not receive again, captured before the host's Config.xml
                // changes.
                Dictionary<string, byte[]> kept = Snapshot(t.Dir, "1003.txt", "1059.txt", "CAKey.txt", "CAKey.xml", "NEG.bin", "terminal.cfg");
                // Appending a comment changes only Config.xml on the host, so the run should fetch
                // that file alone.
                File.AppendAllText(Path.Combine(t.HostData, "Config.xml"), "<!-- changed -->");
                t.Tran(F.Record(Card1, 12550), F.Record(Card2, 4000), F.Record(Card3, 2500, true));
                t.ClearLog();

                Assert.Equal(0, t.Batch());

                // The 0 here and FileNumber 1 afterwards show the file number moving from 0 to 1
                // over this one batch.
                Assert.Contains("1401 1234567|0|" + F.Today, t.Log());
                // Three records; 16550 is the two charges, 12550 plus 4000, and 2500 is Card3's
                // refund on its own.
                Assert.Contains("1403 3|16550|2500", t.Log());
                Assert.False(File.Exists(t.P("tran.txt")));
                Assert.Equal(1, t.Data.FileNumber);
                string report = t.Report();
                Assert.Contains(F.Mask(Card1) + " חיוב 125.50", report);
                Assert.Contains("חיובים: 2 סכום: 165.50", report);
                Assert.Contains("זיכויים: 1 סכום: 25.00", report);
                Assert.Equal(File.ReadAllBytes(Path.Combine(t.HostData, "Config.xml")), File.ReadAllBytes(t.P("Config.xml")));
                // Any byte change in a kept file counts as a second download.
                foreach (KeyValuePair<string, byte[]> f in kept)
                    Assert.True(f.Value.SequenceEqual(File.ReadAllBytes(t.P(f.Key))), f.Key + " was received again");
                Assert.False(File.Exists(t.P("TransLock.txt")));
            }
        }

        [Fact]
        public void WebServiceBatchReturnsTotalsAndReportAndHandsBackABadRecord()
        {
            using (F t = new F())
            {
                // The fourth argument gives this record retailer 7654321, not the terminal's
                // 1234567, so it is the one handed back.
                string bad = F.Record(Card1, 100, false, 7654321);
                string records = string.Join(";", F.Record(Card1, 12550), F.Record(Card2, 4000), bad, F.Record(Card3, 2500, true));
                TransEMVDLL dll = new TransEMVDLL(t.Dir, true);
                StartBatchOut result;

                // PartialMessage because one of four records was refused while the others went
                // through.
                Assert.Equal((int)TransReturnCode.PartialMessage, dll.StartBatch(records, out result));

                Assert.Equal(bad, dll.contentData);
                Assert.Equal(1, result.ReceiptNo);
                // Only the three good records count: 16550 from 12550 and 4000, 2500 from the
                // refund.
                Assert.Equal(3, result.NumberOfRec);
                Assert.Equal(16550, result.TotalCreditTransSum);
                Assert.Equal(2500, result.TotalDebitTransSum);
                Assert.Contains(F.Mask(Card3) + " זיכוי 25.00", result.TransactionsReport);
                Assert.Contains("1403 3|16550|2500", t.Log());
            }
        }

        [Fact]
        public void TranPtrSendsEachTerminalsTransactions()
        {
            using (F t = new F())
            {
                string second = t.NewTerminal("T2", 7654321);
                // TranPtr lists one terminal folder per line; the library is then built on the
                // root folder, not on a terminal.
                File.WriteAllLines(Path.Combine(t.Root, "TranPtr"), new[] { t.Dir, second });
                Assert.Equal(0, new TransEMVDLL(t.Root).StartBatch());
                t.Tran(F.Record(Card1, 1000));
                // The second terminal's record carries its own retailer, 7654321.
                File.WriteAllLines(Path.Combine(second, "tran.txt"), new[] { F.Record(Card2, 2000, false, 7654321) });
                t.ClearLog();

                Assert.Equal(0, new TransEMVDLL(t.Root).StartBatch());

                string[] log = t.Log();
                // A separate 1403 for each terminal, each with only its own record, shows the two
                // files were not merged.
                Assert.Contains("1403 1|1000|0", log);
                Assert.Contains("1403 1|2000|0", log);
                Assert.Contains("1701 1234567", log);
                foreach (string dir in new[] { t.Dir, second })
                {
                    Assert.False(File.Exists(Path.Combine(dir, "tran.txt")));
                    Assert.Equal(1, F.Read<DataInfo>(Path.Combine(dir, "DATA.txt")).FileNumber);
                }
                // The report file is named after that terminal's retailer.
                Assert.Contains(F.Mask(Card2), File.ReadAllText(Path.Combine(second, "Report7654321.txt")));
            }
        }

        [Fact]
        public void ProgressWindowShowsTheStepsAndCloses()
        {
            using (F t = new F(s => s.DynamicPrint = true))
            {
                // seen is a set, so a text shown twice counts once; the count check below counts
                // distinct texts.
                HashSet<string> seen = new HashSet<string>();
                List<Form> forms = new List<Form>();
                // On the window's thread: each label's text when the window is first seen, then every change.
                EventHandler idle = delegate
                {
                    // Except(forms) hooks each window once although Idle fires many times; ToList
                    // takes the list before forms is changed inside the loop.
                    foreach (Form f in Application.OpenForms.OfType<TransEMVForm>().Except(forms).ToList())
                    {
                        forms.Add(f);
                        foreach (Control c in f.Controls)
                        {
                            seen.Add(c.Name + ": " + c.Text);
                            // TextChanged catches every later text, even several set between two
                            // Idle events.
                            c.TextChanged += (o, e) => seen.Add(((Control)o).Name + ": " + ((Control)o).Text);
                        }
                    }
                };
                Application.Idle += idle;
                int ret;
                try
                {
                    ret = t.Batch();
                }
                finally
                {
                    // Removing the handler in finally keeps it out of later tests even when the
                    // batch throws.
                    Application.Idle -= idle;
                }

                Assert.Equal(0, ret);
                Assert.Single(forms);
                Assert.Contains("DisplayTerminal: מסוף: 1234567", seen);
                Assert.Contains("DisplayMsgCode: מתקבל מסר - 1002", seen);
                Assert.Contains("DisplayMsgBlock: בלוק - 3", seen);
                // At least five distinct step texts; on failure the message lists everything seen.
                Assert.True(seen.Count(s => s.StartsWith("DisplayProccessMsg: ")) >= 5, string.Join("\n", seen));
                // The window must be closed and hidden by the time Batch returns.
                Assert.Empty(Application.OpenForms.OfType<TransEMVForm>());
                Assert.False(forms[0].Visible);
            }
        }

        [Fact]
        public void ProgressWindowTimerStartedBeforeTheWindowExistsStartsOnceItLoads()
        {
            DisplayProc display = new DisplayProc(1);
            Thread window = new Thread(() =>
            {
                // The sleep makes StartTimer and CloseDialog run before ShowDialog creates the
                // window.
                Thread.Sleep(300);
                display.ShowDialog();
            });
            window.Start();

            display.StartTimer();

            display.CloseDialog();
            // If the early close did not take effect, ShowDialog would not return and the join
            // would time out after ten seconds; this thread is not a background thread, so it
            // would also keep the process alive.
            Assert.True(window.Join(10000));
        }

        [Fact]
        public void SessionArgumentFetchesThatSessionsReportAndSendsNothing()
        {
            using (F t = new F())
            {
                t.Install();
                t.Tran(F.Record(Card1, 1000));
                // Two runs make sessions 1 and 2, Card1 in the first and Card2 in the second;
                // Card3 stays pending.
                Assert.Equal(0, t.Batch());
                t.Tran(F.Record(Card2, 2000));
                Assert.Equal(0, t.Batch());
                t.Tran(F.Record(Card3, 3000));
                t.ClearLog();
                // Runs the console program as its own process under mono, asking for session 1.
                ProcessStartInfo psi = new ProcessStartInfo("mono",
                    "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Example.exe") + "\" batch \"" + t.Dir + "\" session=1")
                {
                    UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = t.Dir
                };
                // MONO_IOMAP=all lets Mono resolve paths whose case or separators differ from the
                // files on disk.
                psi.EnvironmentVariables["MONO_IOMAP"] = "all";

                using (Process p = Process.Start(psi))
                {
                    // Reading the output to its end before waiting keeps a full output pipe from
                    // blocking the child while the test waits.
                    string output = p.StandardOutput.ReadToEnd();
                    Assert.True(p.WaitForExit(60000));
                    Assert.Contains("Return code: Success", output);
                }

                // The host's Request sends 1401 to OpenBatch, so no 1401 line means no batch was
                // opened, only session 1 asked for.
                Assert.Contains("1405 1234567|1|" + F.Today, t.Log());
                Assert.DoesNotContain(t.Log(), l => l.StartsWith("1401"));
                // The pending Card3 record is not sent, so tran.txt remains.
                Assert.True(File.Exists(t.P("tran.txt")));
                Assert.Contains(F.Mask(Card1), t.Report());
                Assert.DoesNotContain(F.Mask(Card2), t.Report());
            }
        }

        [Fact]
        public void BackUpTranKeepsTheSentRecordsAndStatisAndDeletesOldBackups()
        {
            using (F t = new F(s => s.BackUpTran = 2))
            {
                t.Install();
                // An old backup with a Statis entry three days back; with BackUpTran 2 the run
                // must delete both the file and the entry.
                File.WriteAllText(t.P("tranOLD.bak"), "old");
                F.Write(t.P("Statis.xml"), new List<StatisInfo>
                {
                    new StatisInfo { Date = DateTime.Now.AddDays(-3), BackupFileName = "tranOLD.bak" }
                });
                string charge = F.Record(Card1, 1000), refund = F.Record(Card2, 500, true);
                t.Tran(charge, refund);

                Assert.Equal(0, t.Batch());

                Assert.False(File.Exists(t.P("tran.txt")));
                Assert.False(File.Exists(t.P("tranOLD.bak")));
                // Single fails unless exactly one backup, the new one, is left.
                string backup = Directory.GetFiles(t.Dir, "tran*.bak").Single();
                string[] sent = File.ReadAllLines(backup).Select(l => Encoding.ASCII.GetString(Convert.FromBase64String(l))).ToArray();
                string[] first = Encoding.ASCII.GetString(Convert.FromBase64String(charge)).Split('|');
                // Field 2 is the card; the backup keeps it masked, with the mask's stars written
                // as 9s.
                first[2] = F.Mask(Card1).Replace('*', '9');
                Assert.Equal(2, sent.Length);
                Assert.Equal(string.Join("|", first), sent[0]);
                // Single here also proves the old entry was removed.
                StatisInfo statis = F.Read<List<StatisInfo>>(t.P("Statis.xml")).Single();
                Assert.Equal(Path.GetFileName(backup), statis.BackupFileName);
                Assert.Equal(1, statis.SessionNumber);
                Assert.Equal(1000, statis.Totals.Sum(s => s.CreditSum));
                Assert.Equal(500, statis.Totals.Sum(s => s.DebitSum));
                Assert.Equal(1, F.Read<StatisInfo>(t.P("Total.xml")).SessionNumber);
            }
        }

        /// <summary>
        /// Codes by case: 0 converts; -1 is not base64; -2 lacks the last field, the retailer; -3
        /// has "1.00" where a whole amount is expected; -4 names 7654321 instead of the terminal's
        /// 1234567.
        /// </summary>
        [Theory]
        [InlineData("B:20261214100000000000001|0200|4580111122223337|000000|100||376|1|1234567", 0)]
        [InlineData("not base64 !", -1)]
        [InlineData("B:20261214100000000000001|0200|4580111122223337|000000|100||376|1", -2)]
        [InlineData("B:20261214100000000000001|0200|4580111122223337|000000|1.00||376|1|1234567", -3)]
        [InlineData("B:20261214100000000000001|0200|4580111122223337|000000|100||376|1|7654321", -4)]
        public void RecordConversionCodes(string record, int code)
        {
            EmvTran.clsTran tran = new EmvTran.clsTran { retailerNum = "1234567" };
            byte[] buf = null;
            EmvTran.clsISO iso = null;
            // "B:" marks plain text that the test encodes to base64 first; other inputs go in as
            // they are.
            if (record.StartsWith("B:"))
                record = F.B64(record.Substring(2));

            Assert.Equal(code, tran.convertTranRecord(record, ref buf, ref iso));
            // buf is filled only when the conversion succeeds.
            Assert.Equal(code == 0, buf != null);
        }

        [Fact]
        public void BadRecordStopsALocalBatchAndKeepsTheFile()
        {
            using (F t = new F())
            {
                t.Install();
                // A good record followed by text that is not base64, code -1 above.
                t.Tran(F.Record(Card1, 1000), "not base64 !");

                Assert.NotEqual(0, t.Batch());

                Assert.True(File.Exists(t.P("tran.txt")));
                // No 1403 and FileNumber still 0: the good record was not sent alone, the whole
                // batch stopped.
                Assert.DoesNotContain(t.Log(), l => l.StartsWith("1403"));
                Assert.Equal(0, t.Data.FileNumber);
            }
        }

        [Fact]
        public void ChangedRetailerWithATranFileElsewhereStopsAndKeepsTheTerminalsData()
        {
            using (F t = new F())
            {
                t.Install();
                // The transactions sit in a file outside the terminal folder, passed to StartBatch
                // by path.
                string file = Path.Combine(t.Root, "pending.txt");
                File.WriteAllLines(file, new[] { F.Record(Card1, 1000) });
                t.EditStart(s => s.RetailerNumber = 7654321);
                t.ClearLog();

                Assert.NotEqual(0, new TransEMVDLL(t.Dir).StartBatch(file));

                // Jenr keeps the original retailer: the terminal's data is not reset for the new
                // one.
                Assert.Equal(F.Retailer, t.Jenr.Retailer);
                Assert.True(File.Exists(file));
                Assert.Empty(t.Log());
            }
        }

        [Theory]
        [InlineData(0, ReasonCodeTypes.TRANS_DATA_ALREADY_SENT)]
        [InlineData(-1, ReasonCodeTypes.TERMINAL_DATA_RESET)]
        public void HostRefusingTheFileNumberKeepsTheTransactions(int offset, ReasonCodeTypes reason)
        {
            using (F t = new F())
            {
                t.Install();
                DataInfo data = t.Data;
                data.FileNumber = 5;
                F.Write(t.P("DATA.txt"), data);
                t.Tran(F.Record(Card1, 1000));
                Assert.Equal(0, t.Batch());
                data = t.Data;
                // Offset 0 sends 5 again, which the host already had; offset -1 sends 4, behind
                // it. Each gives the reason in its InlineData.
                data.FileNumber = 5 + offset;
                F.Write(t.P("DATA.txt"), data);
                t.Tran(F.Record(Card2, 2000));

                Assert.NotEqual(0, t.Batch());

                Assert.True(File.Exists(t.P("tran.txt")));
                // The file number stays at the rewound value, not advanced.
                Assert.Equal(5 + offset, t.Data.FileNumber);
                Assert.Contains(TransError.GetReasonCodeText((int)reason), t.Report());
                // Reason 1 resets the terminal's data: the files received from the host are deleted.
                Assert.Equal(reason == ReasonCodeTypes.TERMINAL_DATA_RESET, !File.Exists(t.P("1003.txt")));
                Assert.Equal(reason == ReasonCodeTypes.TERMINAL_DATA_RESET, !File.Exists(t.P("NEG.bin")));
            }
        }
    }
}
