using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;
using F = TransEMV.Tests.TerminalFixture;

namespace TransEMV.Tests
{
    public class BlacklistTests
    {
        static readonly byte[] Marker = { 0, (byte)'E', (byte)'N', (byte)'C' };

        // neg2 without two of its cards, and three new ones: two blocks of adds.
        static string[] WriteNeg3(F t)
        {
            string[] neg3 = t.HostNeg(2).Where(c => c != "4580000000000034" && c != "5326100000000020")
                .Concat(new[] { F.Card("458000000000006"), F.Card("458000000000007"), F.Card("458000000000008") }).ToArray();
            // Once neg3.txt is in the host's data folder, the tests expect the next run to reach
            // generation 3.
            File.WriteAllLines(Path.Combine(t.HostData, "neg3.txt"), neg3);
            return neg3;
        }

        [Fact]
        public void WholeListMakesNegBinAndALaterGenerationAppliesRemovesAndAdds()
        {
            using (F t = new F())
            {
                t.Install();
                Assert.Contains("1501 1234567|0|0|0|1|2", t.Log());
                Assert.Equal(F.NegRecords(t.HostNeg(2)), t.NegBin());
                Assert.Equal(2, t.Jenr.BlackListGen);
                string[] neg3 = WriteNeg3(t);
                t.ClearLog();

                Assert.Equal(0, t.Batch());

                // The request now starts from generation 2, the one Install left.
                Assert.Contains("1501 1234567|2|0|0|1|2", t.Log());
                Assert.Equal(F.NegRecords(neg3), t.NegBin());
                Assert.Equal(3, t.Jenr.BlackListGen);
                Assert.Equal("0", t.Data.FinishTransac);
            }
        }

        // Cut at 1502: a terminal that lost NEG.bin gets the whole list again; cut at 1504: the adds of an update.
        [Theory]
        [InlineData("1502", false, "1501 1234567|2|1|4|2|2")]
        [InlineData("1504", false, "1501 1234567|3|3|4|2|2")]
        [InlineData("1502", true, "1501 1234567|0|0|0|1|2")]
        public void InterruptedListResumesFromTheNextBlockOrStartsOverForANewGeneration(string cutAt, bool newGeneration, string request)
        {
            using (F t = new F())
            using (SpoilingProxy proxy = new SpoilingProxy(t.Host.Port, cutAt, true))
            {
                t.Install();
                string[] current = t.HostNeg(2);
                if (cutAt == "1502")
                    File.Delete(t.P("NEG.bin"));
                else
                    current = WriteNeg3(t);
                t.EditStart(s => s.TcpipPort = proxy.Port);
                Assert.NotEqual(0, t.Batch());
                // The restart code is the cut message less 1501: 1 for 1502, 3 for 1504.
                Assert.Equal(int.Parse(cutAt) - 1501, t.Jenr.NegRestartCode);
                // The block file named after the cut message holds the two records received before
                // the cut.
                Assert.Equal(2 * TransModel.NegHashInfo.GetLength(), new FileInfo(t.P(cutAt + ".bin")).Length);
                if (newGeneration)
                    current = WriteNeg3(t);
                t.EditStart(s => s.TcpipPort = t.Host.Port);
                t.ClearLog();

                Assert.Equal(0, t.Batch());

                // A resume repeats the generation and restart code; a new generation starts over
                // from 0|0|0.
                Assert.Contains(request, t.Log());
                Assert.Equal(F.NegRecords(current), t.NegBin());
                Assert.Equal(0, t.Jenr.NegRestartCode);
                Assert.Equal(current.SequenceEqual(t.HostNeg(2)) ? 2 : 3, t.Jenr.BlackListGen);
            }
        }

        [Fact]
        public void MergeThatMissesTheHostsCountIsDroppedAndTheWholeListFetchedNext()
        {
            using (F t = new F())
            {
                t.Install();
                // NEG.bin loses the list's first card, so applying neg3's changes cannot reach the
                // host's count.
                File.WriteAllBytes(t.P("NEG.bin"), F.NegRecords(t.HostNeg(2).Skip(1)));
                string[] neg3 = WriteNeg3(t);

                t.Batch();

                // Generation 0 and a NEG.bin other than neg3 show the merge was dropped.
                Assert.Equal(0, t.Jenr.BlackListGen);
                Assert.NotEqual(F.NegRecords(neg3), t.NegBin());
                t.ClearLog();

                Assert.Equal(0, t.Batch());

                // From generation 0 the whole list is asked for, bringing neg3 and generation 3.
                Assert.Contains("1501 1234567|0|0|0|1|2", t.Log());
                Assert.Equal(F.NegRecords(neg3), t.NegBin());
                Assert.Equal(3, t.Jenr.BlackListGen);
            }
        }

        [Fact]
        public void ReceivedFilesAndNegBinAreEncryptedAndReadBack()
        {
            using (F t = new F())
            {
                t.Install();

                string[] names = Enumerable.Range(1059, 8).Select(n => n + ".txt")
                    .Concat(new[] { "1002.txt", "1003.txt", "Config.txt", "CAKey.txt", "BinTable.txt", "NEG.bin" }).ToArray();
                foreach (string n in names)
                    Assert.True(File.ReadAllBytes(t.P(n)).Take(4).SequenceEqual(Marker), n + " is not encrypted");
                string text = "";
                Assert.True(Utils.Utils.FileRead(t.P("1003.txt"), ref text));
                Assert.Equal("2|5", text);
                Assert.True(Utils.Utils.FileRead(t.P("1059.txt"), ref text));
                Assert.Equal(File.ReadLines(Path.Combine(t.HostData, "tkefim.txt")).First(), text);
                Assert.True(Utils.Utils.FileRead(t.P("Config.txt"), ref text));
                using (SHA1 sha = SHA1.Create())
                    Assert.Equal(System.BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(Path.Combine(t.HostData, "Config.xml")))).Replace("-", ""), text);
                // Five records, as many cards as the host's generation-2 list holds.
                Assert.Equal(5 * TransModel.NegHashInfo.GetLength(), t.NegBin().Length);
            }
        }
    }
}
