/*
 * Runs a batch and checks the transactions report on the screen and on the printer. xUnit builds a
 * new instance for each test, so the constructor installs a fresh terminal and records two
 * transactions: 125.50 on one card and 25.00, flagged true, on another. Dispose removes that
 * fixture afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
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
        readonly TerminalFixture t = new TerminalFixture();

        public ReportOutputTests()
        {
            t.Install();
            t.Tran(TerminalFixture.Record(TerminalFixture.Card("458011112222333"), 12550),
                   TerminalFixture.Record(TerminalFixture.Card("458099998888777"), 2500, true));
        }

        public void Dispose()
        {
            t.Dispose();
        }

        [Fact]
        public void ReportWindowHoldsTheReport()
        {
            t.EditStart(s => s.PrintOnScreen = true);

            Assert.Equal((int)TransReturnCode.Success, t.Batch());

            TransReportForm form = null;
            // The form appears apart from the batch returning, so the test polls up to 100 times,
            // 100 ms apart: about 10 seconds.
            for (int i = 0; i < 100 && form == null; i++, Thread.Sleep(100))
                form = Application.OpenForms.OfType<TransReportForm>().FirstOrDefault();
            Assert.NotNull(form);
            string text = form.txtReport;
            // Close has to run on the form's own UI thread, so it goes through Invoke.
            form.Invoke(new MethodInvoker(form.Close));
            // The card number shows only its first six and last four digits.
            Assert.Contains("458011******3337", text);
            Assert.Contains("זיכויים: 1 סכום: 25.00", text);
        }

        [Fact]
        public void PrinterGetsTheReport()
        {
            string pdfDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
            Directory.CreateDirectory(pdfDir);
            // A snapshot of the files already there makes only a PDF from this run count.
            string[] before = Directory.GetFiles(pdfDir);
            t.EditStart(s =>
            {
                s.PrintOnPrinter = true;
                s.PrinterName = "PDF";
                s.PrintFontName = "DejaVu Sans";
            });

            Assert.Equal((int)TransReturnCode.Success, t.Batch());

            string pdf = null;
            // Polls up to 300 times, 100 ms apart, for about 30 seconds.
            for (int i = 0; i < 300 && pdf == null; i++, Thread.Sleep(100))
                pdf = Directory.GetFiles(pdfDir, "*.pdf").Except(before).FirstOrDefault();
            Assert.NotNull(pdf);
            // The short pause gives the new PDF time to be written out before it is read.
            Thread.Sleep(500);
            // With "-" as output, pdftotext writes the text to standard output, which Run returns.
            string text = TerminalFixture.Run("pdftotext", "\"" + pdf + "\" -");
            File.Delete(pdf);
            Assert.Contains("125.50", text);
            Assert.Contains("25.00", text);
        }
    }
}
