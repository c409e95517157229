/*
 * Tests the file download step against the fixture's host. The host serves its download folder,
 * where list.txt names a file, its version and two more fields. A batch run fetches a newer
 * version, installs it in the terminal folder and records it in download.xml with Version, Length
 * and FVV (an MD5 of the bytes). The tests check that a good download lands and a later run leaves
 * it alone. They also check that a download failing through the proxy, or one that cannot replace
 * the installed file, keeps the old file and its record.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using Xunit;
using F = TransEMV.Tests.TerminalFixture;

namespace TransEMV.Tests
{
    public class DownloadTests
    {
        // A new version of the listed file: 10000 bytes of every value, three blocks.
        static byte[] NewVersion(F t)
        {
            byte[] bytes = new byte[10000];
            // A fixed seed gives the same bytes on every run, so the MD5 and Length checks are
            // repeatable.
            new Random(7).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(t.HostData, "download", "terminal.cfg"), bytes);
            // Version 1.0.2 is newer than the 1.0.1 that Install records, which is what makes the
            // next batch download the file.
            File.WriteAllText(Path.Combine(t.HostData, "download", "list.txt"), "terminal.cfg|1.0.2|01|100\n");
            return bytes;
        }

        static XElement Recorded(F t)
        {
            // Single throws if download.xml has no terminal.cfg entry or has more than one, so a
            // duplicate record fails the test here.
            return XDocument.Load(t.P("download.xml")).Root.Elements("File").Single(e => (string)e.Attribute("Name") == "terminal.cfg");
        }

        static string Md5(byte[] bytes)
        {
            // BitConverter gives dash-separated uppercase hex pairs; dropping the dashes leaves
            // the 32-character form the FVV attribute is compared against.
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(bytes)).Replace("-", "");
        }

        [Fact]
        public void NewVersionLandsAndIsRecordedAndTheNextRunGetsSame()
        {
            using (F t = new F())
            {
                t.Install();
                // Before any new version exists, Install copies the host's current file and
                // records it as 1.0.1.
                Assert.Equal(File.ReadAllBytes(Path.Combine(t.HostData, "download", "terminal.cfg")), File.ReadAllBytes(t.P("terminal.cfg")));
                Assert.Equal("1.0.1", (string)Recorded(t).Attribute("Version"));
                byte[] bytes = NewVersion(t);

                Assert.Equal(0, t.Batch());

                Assert.Equal(bytes, File.ReadAllBytes(t.P("terminal.cfg")));
                XElement e = Recorded(t);
                Assert.Equal("1.0.2", (string)e.Attribute("Version"));
                Assert.Equal("10000", (string)e.Attribute("Length"));
                Assert.Equal(Md5(bytes), (string)e.Attribute("FVV"));
                DateTime written = new DateTime(2020, 1, 1);
                // A fixed past write time lets the check after the second batch prove that the
                // file was not rewritten.
                File.SetLastWriteTime(t.P("terminal.cfg"), written);
                // Clearing the log means the Contains check below only sees the second run.
                t.ClearLog();

                Assert.Equal(0, t.Batch());

                // The second run logs the already installed version with its list fields, length
                // and MD5.
                Assert.Contains("1803 1234567|terminal.cfg|01|100|1.0.2|10000|" + Md5(bytes) + "|1", t.Log());
                Assert.Equal(written, File.GetLastWriteTime(t.P("terminal.cfg")));
            }
        }

        [Fact]
        public void FileFailingItsFvvIsNotInstalledAndIsFetchedAgain()
        {
            using (F t = new F())
            using (SpoilingProxy proxy = new SpoilingProxy(t.Host.Port, "1804", false))
            {
                t.Install();
                byte[] old = File.ReadAllBytes(t.P("terminal.cfg"));
                byte[] bytes = NewVersion(t);
                t.EditStart(s => s.TcpipPort = proxy.Port);

                // Through the proxy the batch must fail, and both the file and the record stay at
                // the old version.
                Assert.NotEqual(0, t.Batch());

                Assert.Equal(old, File.ReadAllBytes(t.P("terminal.cfg")));
                Assert.Equal("1.0.1", (string)Recorded(t).Attribute("Version"));
                // Pointing back at the host directly lets the retry fetch the same new version.
                t.EditStart(s => s.TcpipPort = t.Host.Port);

                Assert.Equal(0, t.Batch());

                Assert.Equal(bytes, File.ReadAllBytes(t.P("terminal.cfg")));
                Assert.Equal("1.0.2", (string)Recorded(t).Attribute("Version"));
            }
        }

        [Fact]
        public void NewVersionThatCannotReplaceTheInstalledFileIsNotRecorded()
        {
            using (F t = new F())
            {
                t.Install();
                NewVersion(t);
                // In the installed file's place, a folder: the old file can't be deleted.
                File.Delete(t.P("terminal.cfg"));
                Directory.CreateDirectory(t.P("terminal.cfg"));

                // The folder blocks the replacement, so the batch fails.
                Assert.NotEqual(0, t.Batch());

                // The record stays at 1.0.1, so a later run still treats 1.0.2 as pending.
                Assert.Equal("1.0.1", (string)Recorded(t).Attribute("Version"));
            }
        }
    }
}
