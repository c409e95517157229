/*
 * Tests the TransLock.txt lock that guards a run, and the roll-over of LOGS/Trans.log. A run built
 * as TransEMVDLL(dir, true) that finds a fresh lock waits it out and then runs. A stale lock is
 * taken over instead. Under a fresh lock with duplicate transmit, a batch still sends its records
 * but leaves every file outside LOGS byte for byte as it was. An over-size Trans.log is renamed to
 * a timestamped file when the terminal is installed, and older rolled logs are removed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TransEMV;
using TransStructures;
using Xunit;
using F = TransEMV.Tests.TerminalFixture;

namespace TransEMV.Tests
{
    /// <summary>
    /// App.config: DuplicateTransmit true, MaxSizeLogFile 50000. START: MsgBxTimeOut 1500 ms.
    /// </summary>
    public class LockAndLogTests
    {
        /// <summary>
        /// Age 0 gives a fresh lock that must be waited out; age 60 gives a stale one that is taken
        /// over at once.
        /// </summary>
        [Theory]
        [InlineData(0, true)]
        [InlineData(60, false)]
        public void WebServiceRunWaitsOutAFreshLockAndTakesOverAStaleOne(int lockAgeMinutes, bool waits)
        {
            using (F t = new F())
            {
                t.Install();
                File.WriteAllText(t.P("TransLock.txt"), "another run");
                // The lock's age is set through its last write time.
                File.SetLastWriteTime(t.P("TransLock.txt"), DateTime.Now.AddMinutes(-lockAgeMinutes));
                t.ClearLog();
                StartBatchOut result;
                Stopwatch watch = Stopwatch.StartNew();

                Assert.Equal(0, new TransEMVDLL(t.Dir, true).StartBatch(out result));

                // Only the waiting case checks the elapsed time, which must be at least the 1500
                // ms timeout.
                Assert.True(!waits || watch.ElapsedMilliseconds >= 1500);
                Assert.Contains("1405 1234567|0|" + F.Today, t.Log());
                // A stale lock is taken over, and so deleted at the end; another run's is left alone.
                Assert.Equal(waits, File.Exists(t.P("TransLock.txt")));
            }
        }

        [Fact]
        public void DuplicateTransmitUnderAFreshLockSendsWithoutUpdatingAnyFile()
        {
            using (F t = new F())
            {
                t.Install();
                File.WriteAllText(t.P("TransLock.txt"), "another run");
                // LOGS is left out because the run still writes its log there; every other file is
                // compared.
                Func<string, bool> kept = f => !f.Contains("LOGS");
                var before = Directory.GetFiles(t.Dir, "*", SearchOption.AllDirectories).Where(kept)
                    .ToDictionary(f => f, f => File.ReadAllBytes(f));
                StartBatchOut result;

                Assert.Equal(0, new TransEMVDLL(t.Dir, true).StartBatch(F.Record(F.Card("458011112222333"), 700), out result));

                // One record of 700 is counted as credit and appears in the log line.
                Assert.Equal(1, result.NumberOfRec);
                Assert.Equal(700, result.TotalCreditTransSum);
                Assert.Contains("1403 1|700|0", t.Log());
                string[] after = Directory.GetFiles(t.Dir, "*", SearchOption.AllDirectories).Where(kept).ToArray();
                // Equal path lists show that no file was created or deleted; the loop then shows
                // that none changed.
                Assert.Equal(before.Keys.OrderBy(f => f), after.OrderBy(f => f));
                foreach (string f in after)
                    Assert.True(before[f].SequenceEqual(File.ReadAllBytes(f)), f + " changed");
            }
        }

        [Fact]
        public void TransLogRollsOverPastMaxSizeAndOldLogsGo()
        {
            using (F t = new F(s => s.BackUpTran = 1))
            {
                string logs = t.P("LOGS");
                Directory.CreateDirectory(logs);
                // 60000 characters is past the 50000 MaxSizeLogFile, so Install must roll this log
                // over.
                string full = new string('x', 60000);
                File.WriteAllText(Path.Combine(logs, "Trans.log"), full);
                string old = Path.Combine(logs, "Trans_20200101000000.log");
                File.WriteAllText(old, "old");
                // Backdated three days so that it counts as an old log, while the new rolled file
                // is current.
                File.SetLastWriteTime(old, DateTime.Now.AddDays(-3));

                t.Install();

                Assert.False(File.Exists(old));
                // Exactly one rolled file is left: the old one is gone, and the full log was
                // renamed rather than copied or truncated.
                string rolled = Directory.GetFiles(logs, "Trans_*.log").Single();
                Assert.Equal(full, File.ReadAllText(rolled));
                string log = File.ReadAllText(Path.Combine(logs, "Trans.log"));
                // No run of x shows that Trans.log started fresh, and NotEmpty shows that Install
                // then wrote to it.
                Assert.DoesNotContain("xxx", log);
                Assert.NotEmpty(log);
            }
        }
    }
}
