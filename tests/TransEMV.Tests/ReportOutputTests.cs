using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using TransEMV;
using TransStructures;
using Xunit;

namespace TransEMV.Tests
{
    /// <summary>
    /// The transactions report on the screen (PrintOnScreen) and on the printer (PrintOnPrinter:
    /// the cups-pdf queue "PDF" that .ci/run adds, which writes ~/PDF).
    /// </summary>
    public class ReportOutputTests : IDisposable
    {
        readonly string wd = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly HostStub.Host host;

        static string RepoPath(params string[] parts)
        {
            return Path.GetFullPath(Path.Combine(new[] { AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".." }.Concat(parts).ToArray()));
        }

        public ReportOutputTests()
        {
            host = new HostStub.Host(RepoPath("stubs", "HostStub", "data"), 0);
            host.Start();
            Directory.CreateDirectory(wd);
            WriteStart("");
            Assert.Equal((int)TransReturnCode.Success, new TransEMVDLL(wd).StartBatch());
            File.Copy(RepoPath("example", "tran.txt"), Path.Combine(wd, "tran.txt"));
        }

        public void Dispose()
        {
            host.Stop();
            Directory.Delete(wd, true);
        }

        void WriteStart(string print)
        {
            File.WriteAllText(Path.Combine(wd, "START.txt"), "<StartInfo><RetailerNumber>1234567</RetailerNumber><Address>127.0.0.1</Address>"
                + "<TcpipPort>" + host.Port + "</TcpipPort>" + print + "</StartInfo>");
        }

        [Fact]
        public void ReportWindowHoldsTheReport()
        {
            WriteStart("<PrintOnScreen>true</PrintOnScreen>");

            Assert.Equal((int)TransReturnCode.Success, new TransEMVDLL(wd).StartBatch());

            TransReportForm form = null;
            for (int i = 0; i < 100 && form == null; i++, Thread.Sleep(100))
                form = Application.OpenForms.OfType<TransReportForm>().FirstOrDefault();
            Assert.NotNull(form);
            string text = form.txtReport;
            form.Invoke(new MethodInvoker(form.Close));
            Assert.Contains("165.50", text);
            Assert.Contains("זיכויים: 1 סכום: 25.00", text);
        }

        [Fact]
        public void PrinterGetsTheReport()
        {
            string pdfDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
            Directory.CreateDirectory(pdfDir);
            string[] before = Directory.GetFiles(pdfDir);
            WriteStart("<PrintOnPrinter>true</PrintOnPrinter><PrinterName>PDF</PrinterName><PrintFontName>DejaVu Sans</PrintFontName><PrintFontSize>10</PrintFontSize>");

            Assert.Equal((int)TransReturnCode.Success, new TransEMVDLL(wd).StartBatch());

            string pdf = null;
            for (int i = 0; i < 300 && pdf == null; i++, Thread.Sleep(100))
                pdf = Directory.GetFiles(pdfDir, "*.pdf").Except(before).FirstOrDefault();
            Assert.NotNull(pdf);
            Thread.Sleep(500);
            ProcessStartInfo psi = new ProcessStartInfo("pdftotext", "\"" + pdf + "\" -") { UseShellExecute = false, RedirectStandardOutput = true };
            string text;
            using (Process p = Process.Start(psi))
            {
                text = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
            File.Delete(pdf);
            Assert.Contains("165.50", text);
            Assert.Contains("25.00", text);
        }
    }
}
