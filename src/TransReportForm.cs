/*
 * A read-only, scrollable window that shows a batch's transactions report in a monospaced font,
 * which keeps its columns aligned.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TransEMV
{
    /// <summary>
    /// Shows the transactions report of a batch.
    /// </summary>
    public class TransReportForm : Form
    {
        TextBox m_Report;

        public TransReportForm()
        {
            m_Report = new TextBox();
            m_Report.Multiline = true;
            m_Report.ReadOnly = true;
            m_Report.ScrollBars = ScrollBars.Both;
            m_Report.Dock = DockStyle.Fill;
            m_Report.Font = new Font("Courier New", 10F);
            Controls.Add(m_Report);
            ClientSize = new Size(500, 600);
            RightToLeft = RightToLeft.Yes;
            Text = "דו\"ח סיכום תנועות";
        }

        public string txtReport
        {
            get { return m_Report.Text; }
            // CRLF is first folded to LF so it isn't doubled, then every LF becomes CRLF, which
            // the multiline TextBox needs to break lines.
            set { m_Report.Text = value.Replace("\r\n", "\n").Replace("\n", "\r\n"); }
        }
    }
}
