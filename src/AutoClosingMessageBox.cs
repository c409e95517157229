/*
 * Builds by hand a modal dialog that mimics MessageBox.Show: right-to-left, an optional system
 * icon, wrapping text and one button per DialogResult of the chosen MessageBoxButtons. It closes
 * itself when a timer fires. The private constructor lays out the controls and wires the timer.
 * Show creates, shows and disposes one box, maps a timeout to DialogResult.None and otherwise
 * returns the clicked button's result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Utils
{
    /// <summary>
    /// A message box that closes by itself after a timeout, answering 0 (DialogResult.None).
    /// </summary>
    public class AutoClosingMessageBox : Form
    {
        /// <summary>
        /// Ticks once, Interval milliseconds after the form is first shown; the Tick handler stops
        /// it so Close runs only once.
        /// </summary>
        Timer m_Timer = new Timer();
        /// <summary>
        /// Set only by the timer, so Show can tell a timeout apart from a user close.
        /// </summary>
        bool m_TimedOut;

        AutoClosingMessageBox(string text, string caption, int timeout, MessageBoxButtons buttons, MessageBoxIcon icon,
                              MessageBoxDefaultButton defaultButton)
        {
            Text = caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = MaximizeBox = false;
            RightToLeft = RightToLeft.Yes;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            FlowLayoutPanel panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(10) };
            Icon sysIcon = icon == MessageBoxIcon.Hand ? SystemIcons.Hand : icon == MessageBoxIcon.Question ? SystemIcons.Question
                         : icon == MessageBoxIcon.Exclamation ? SystemIcons.Exclamation : icon == MessageBoxIcon.Asterisk ? SystemIcons.Asterisk : null;
            if (sysIcon != null)
                panel.Controls.Add(new PictureBox { Image = sysIcon.ToBitmap(), SizeMode = PictureBoxSizeMode.AutoSize });
            // A width of 500 with height 0 makes the label wrap at 500 pixels and grow downward
            // without limit.
            panel.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(500, 0) });

            FlowLayoutPanel buttonPanel = new FlowLayoutPanel { AutoSize = true };
            DialogResult[] results = GetResults(buttons);
            for (int i = 0; i < results.Length; i++)
            {
                // MessageBoxDefaultButton values are Button1 0, Button2 0x100 and Button3 0x200,
                // so dividing by 0x100 gives button index 0, 1 or 2. An index past the last button
                // leaves no AcceptButton.
                bool bDefault = i == (int)defaultButton / 0x100;
                // The default button gets TabIndex 0 so it takes the first focus; the others
                // follow in order.
                Button b = new Button { Text = results[i].ToString(), DialogResult = results[i], TabIndex = bDefault ? 0 : i + 1 };
                buttonPanel.Controls.Add(b);
                if (bDefault)
                    AcceptButton = b;
            }
            panel.Controls.Add(buttonPanel);
            Controls.Add(panel);

            // Timer.Interval must be positive, so a timeout of 0 or less becomes 1 ms and the box
            // closes almost at once.
            m_Timer.Interval = Math.Max(timeout, 1);
            m_Timer.Tick += delegate
            {
                m_Timer.Stop();
                m_TimedOut = true;
                Close();
            };
            // Starting the timer on Shown rather than in the constructor keeps layout time out of
            // the timeout.
            Shown += delegate { m_Timer.Start(); };
        }

        static DialogResult[] GetResults(MessageBoxButtons buttons)
        {
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel: return new[] { DialogResult.OK, DialogResult.Cancel };
                case MessageBoxButtons.AbortRetryIgnore: return new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };
                case MessageBoxButtons.YesNoCancel: return new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
                case MessageBoxButtons.YesNo: return new[] { DialogResult.Yes, DialogResult.No };
                case MessageBoxButtons.RetryCancel: return new[] { DialogResult.Retry, DialogResult.Cancel };
                // OK and any value not listed give a single OK button.
                default: return new[] { DialogResult.OK };
            }
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption, int timeout, MessageBoxButtons buttons,
                                        MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            using (AutoClosingMessageBox box = new AutoClosingMessageBox(text, caption, timeout, buttons, icon, defaultButton))
            {
                DialogResult r = box.ShowDialog(owner);
                // A timeout yields None, although closing a modal form with Close would otherwise
                // report Cancel.
                return box.m_TimedOut ? DialogResult.None : r;
            }
        }
    }
}
