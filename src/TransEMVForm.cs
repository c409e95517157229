/*
 * Shows the progress of a transmission in a small window whose labels are updated from other
 * threads. Worker code calls SetDisplayProccessMsg, which picks a label by status number and posts
 * the change to the UI thread. When auto-close is on, a timer closes the form once no update has
 * arrived for m_DisplaySeconds. CloseForm and the FormClosed handler both lock on the form
 * instance, and isClosed stops further updates once the window is gone.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using TransStructures;

namespace TransEMV
{
    public partial class TransEMVForm : Form 
    {        
        /// <summary>
        /// Set true only at the end of the Load handler, after the label handles exist, so callers
        /// can wait on it before sending updates.
        /// </summary>
        public bool isLoad = false;
        public bool isClosed = false;
        /// <summary>
        /// Set when an update was actually posted to the UI thread; ends the retry loop in
        /// SetDisplayProccessMsg.
        /// </summary>
        bool bInvokeRequired = false;

        /// <summary>
        /// Idle time in seconds after which tim_Tick closes the form, measured from DisplayMsgDT.
        /// </summary>
        private int m_DisplaySeconds = 60;
        private bool bAutoClose = true;

        private System.Windows.Forms.Timer m_tim;
        /// <summary>
        /// Time of the last update or load; the idle countdown runs from here.
        /// </summary>
        private DateTime DisplayMsgDT;

        public TransEMVForm(bool AutoClose = true)
        {
            InitializeComponent();
            // Clears the designer's placeholder text so no final message shows until one is sent.
            DisplayFinalMsg.Text = "";
            bAutoClose = AutoClose;
        }

        private void TransEMVForm_Load(object sender, EventArgs e)
        {
            DateTime Now = DateTime.Now;
            DisplayTime.Text = "זמן התחלת שידור: " + Now.ToShortDateString() + " " + Now.ToShortTimeString();
            // Starts the idle countdown at load, so a form that never gets an update still closes
            // after 60 seconds.
            DisplayMsgDT = DateTime.Now;
            // Under Mono a hidden label has no handle, and InvokeRequired is false for a control
            // without one, so the updates from other threads would never be posted. Mono also
            // wraps an AutoSize label's text at its MinimumSize width.
            IntPtr h = DisplayProccessMsg.Handle;
            h = DisplayMsgCode.Handle;
            h = DisplayMsgBlock.Handle;
            DisplayMsgCode.MinimumSize = DisplayMsgBlock.MinimumSize = System.Drawing.Size.Empty;
            // The timer exists only when auto-close was asked for at construction; StartTimer
            // needs it.
            if (bAutoClose)
            {
                m_tim = new System.Windows.Forms.Timer();
                m_tim.Tick += new EventHandler(tim_Tick);
                // Checks every 2 seconds, so the form closes up to about 2 seconds after the
                // 60-second limit passes.
                m_tim.Interval = 2000;
                m_tim.Start();
            }
            isLoad = true;
        }

        private void tim_Tick(object sender, EventArgs e)
        {
            // Auto-close can be switched off after the timer starts; the timer keeps ticking but
            // does nothing.
            if (bAutoClose == false)
            {
                return;
            }

            TimeSpan Ts = DateTime.Now - DisplayMsgDT;
            // Example: last update at 10:00:00 and a tick at 10:01:02 gives 62 seconds, which is
            // more than 60, so the form closes.
            if (Ts.TotalSeconds > m_DisplaySeconds)
            {
                Close();
            }
        }

        /// <summary>
        /// LineNum chooses the label. An update is posted only when that label reports
        /// InvokeRequired, so calls must come from a non-UI thread. Exceptions are swallowed.
        /// </summary>
        public void SetDisplayProccessMsg(string Msg, int LineNum, bool bClear = true)
        {
            try
            {
                DateTime DT = DateTime.Now;
                bInvokeRequired = false;
                // Each call resets the idle countdown, even if nothing ends up being posted.
                DisplayMsgDT = DateTime.Now;                
                do
                {
                    if (isClosed)
                    {
                        return;
                    }
                    switch (LineNum)
                    {
                        case EnumTransStatus.ApplicationStart:    //DisplayTerminal
                            if (DisplayTerminal.InvokeRequired)
                            {
                                bInvokeRequired = true;
                                // Invoke blocks the caller until the UI thread has set the text,
                                // unlike the other cases, which post with BeginInvoke and return
                                // at once.
                                DisplayTerminal.Invoke(new MethodInvoker(delegate
                                {
                                    DisplayTerminal.Text = Msg;
                                    Refresh();
                                }));
                            }
                            break;
                        case EnumTransStatus.WaitingForConnection:       //DisplayMsg
                            // All three labels are cleared or shown together, so this runs only if
                            // every one of them needs marshalling.
                            if (DisplayProccessMsg.InvokeRequired && DisplayMsgCode.InvokeRequired && DisplayMsgBlock.InvokeRequired)
                            {
                                bInvokeRequired = true;
                                // With bClear false, nothing is posted, but the loop still ends
                                // because bInvokeRequired is already true.
                                if (bClear)
                                {
                                    DisplayMsgCode.BeginInvoke(new MethodInvoker(delegate
                                    {
                                        DisplayMsgCode.Visible = false;
                                        DisplayMsgCode.Text = "";
                                        Refresh();
                                    }));
                                    DisplayMsgBlock.BeginInvoke(new MethodInvoker(delegate
                                    {
                                        DisplayMsgBlock.Visible = false;
                                        DisplayMsgBlock.Text = "";
                                        Refresh();
                                    }));
                                    DisplayProccessMsg.BeginInvoke(new MethodInvoker(delegate
                                    {
                                        DisplayProccessMsg.Visible = true;
                                        DisplayProccessMsg.Text = Msg;
                                        Refresh();
                                    }));
                                }
                            }
                            break;
                        case EnumTransStatus.DataWaiting:       //DisplayMsgCode
                            if (DisplayMsgCode.InvokeRequired)
                            {
                                bInvokeRequired = true;
                                DisplayMsgCode.BeginInvoke(new MethodInvoker(delegate
                                {
                                    DisplayMsgCode.Visible = true;
                                    DisplayMsgCode.Text = Msg;
                                    Refresh();
                                }));
                            }
                            break;
                        case EnumTransStatus.BlockPassedSuccessfully:       //DisplayMsgBlock
                            if (DisplayMsgBlock.InvokeRequired)
                            {
                                bInvokeRequired = true;
                                DisplayMsgBlock.BeginInvoke(new MethodInvoker(delegate
                                {
                                    DisplayMsgBlock.Visible = true;
                                    DisplayMsgBlock.Text = Msg;
                                    Refresh();
                                }));
                            }
                            break;
                        case EnumTransStatus.ErrOccurInTrans:       //DisplayFinalMsg
                            if (DisplayFinalMsg.InvokeRequired)
                            {
                                bInvokeRequired = true;
                                DisplayFinalMsg.BeginInvoke(new MethodInvoker(delegate
                                {
                                    DisplayFinalMsg.Text = Msg;
                                    Refresh();
                                }));
                            }
                            break;
                    }
                    // Waits only while the form itself needs no marshalling, which gives the
                    // handles time to appear before the next pass.
                    if (!InvokeRequired)
                    {
                        Thread.Sleep(25);
                    }
                }
                while (!bInvokeRequired && DT.AddSeconds(1) > DateTime.Now);               
                bInvokeRequired = false;
            }
            catch
            {

            }
        }
        /// <summary>
        /// Throws if the form was built with AutoClose false, because m_tim is then never created.
        /// </summary>
        public void StartTimer()
        {
            m_tim.Start();
        }

        /// <summary>
        /// Stops auto-close and sets the countdown start to DT, so when AutoSetDT_StartTimer
        /// re-enables it, the 60 seconds count from DT.
        /// </summary>
        public void AutoSetDT_StopTimer(DateTime DT)
        {
            bAutoClose = false;
            DisplayMsgDT = DT;
        }

        /// <summary>
        /// If DT is already more than 60 seconds old, the next tick closes the form.
        /// </summary>
        public void AutoSetDT_StartTimer()
        {
            bAutoClose = true;
        }

        public void CloseForm()
        {
            // Shares this lock with TransEMVForm_FormClosed, so isClosed cannot change while the
            // check runs.
            lock (this)
            {
                try
                {
                    if (!isClosed)
                    {
                        // Close is posted only from a non-UI thread; a call on the UI thread does
                        // nothing here.
                        if (DisplayProccessMsg.InvokeRequired && DisplayFinalMsg.InvokeRequired &&
                            DisplayMsgBlock.InvokeRequired && DisplayMsgCode.InvokeRequired)
                        {
                            // Posted, not waited for: under Mono, Close() of a modal form raises
                            // FormClosed at once, which waits for the lock held here.
                            DisplayProccessMsg.BeginInvoke(new MethodInvoker(delegate
                            {
                                Close();
                            }));
                        }
                    }
                    return;
                }
                catch
                {
                    // If posting fails, for example because a handle is gone, the form is treated
                    // as closed so that later updates stop.
                    isClosed = true;
                    return;
                }
            }
        }

        private void DisplayProccessMsg_Click(object sender, EventArgs e)
        {

        }

        private void TransEMVForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            lock (this)
            {
                // Stops SetDisplayProccessMsg from posting to controls that are being disposed.
                isClosed = true;
                // m_tim is null when the form was built without auto-close.
                if (m_tim != null)
                    m_tim.Stop();
            }
        }

    }

}
