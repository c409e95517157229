/*
 * Wraps an optional TransEMVForm progress window so callers can drive it without checking whether
 * a window is in use. Display is on only when the constructor gets 1. Any failure to set up or
 * show the form turns it off, after which ShowDialog still creates the form but the other methods
 * do nothing with it. ShowDialog blocks while the form is shown; DisplayMsg and StartTimer wait
 * for the form to exist or load before passing calls on.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace TransEMV
{
	public class DisplayProc
	{
		public bool m_isDisplayWin;
		
		TransEMVForm m_transEMVForm;
		Thread m_transThread;
		/// <summary>
		/// Static, so visual styles are set up only for the first DisplayProc that asks for a
		/// window; SetCompatibleTextRenderingDefault throws once any window exists, and the catch
		/// then turns display off.
		/// </summary>
		static bool bFirst = true;
		
		public DisplayProc(int display)
		{
			m_isDisplayWin = display == 1;
			if (m_isDisplayWin && bFirst)
			{
				try
				{
					Application.EnableVisualStyles();
					Application.SetCompatibleTextRenderingDefault(false);
				}
				catch 
				{
					m_isDisplayWin = false;
				}
				bFirst = false;
			}
		}
		
		public void SetThread(Thread t)
		{
			m_transThread = t;
		}
		public void ShowDialog(bool bAutoClose = true)
		{
			try
			{
				if (m_transEMVForm == null)
					m_transEMVForm = new TransEMVForm(bAutoClose);
				if (!m_isDisplayWin)
					return;
				m_transEMVForm.ShowDialog();
				DateTime t = DateTime.Now;
				while (!m_transEMVForm.isLoad && ((t.AddSeconds(2.0) > DateTime.Now)))
					Thread.Sleep(10);
			}
			catch
			{
				m_isDisplayWin = false;
			}
		}
		public void DisplayMsg(string s, int LineNum, bool bClear = true)
		{
			try
			{
				if (!m_isDisplayWin)
					return;
				// Waits up to 2 seconds for ShowDialog to create the form; after that the message
				// is dropped.
				DateTime t = DateTime.Now;
				while (m_transEMVForm == null && ((t.AddSeconds(2.0) > DateTime.Now)))
					Thread.Sleep(10);
				if (m_transEMVForm != null)
					m_transEMVForm.SetDisplayProccessMsg(s, LineNum, bClear);
			}
			catch {}
		}
		
		public void AutoSetDT_StopTimer(DateTime DT)
		{
			if (!m_isDisplayWin)
				return;
			m_transEMVForm.AutoSetDT_StopTimer(DT);
		}
		
		public void AutoSetDT_StartTimer()
		{
			if (!m_isDisplayWin)
				return;
			m_transEMVForm.AutoSetDT_StartTimer();
		}
		
		public void StartTimer()
		{
			if (!m_isDisplayWin)
				return;
			// No time limit here, unlike the 2-second waits above: this blocks until the form
			// is created and loads, or showing it fails.
			while (m_isDisplayWin && (m_transEMVForm == null || !m_transEMVForm.isLoad))
				Thread.Sleep(100);
			if (m_isDisplayWin)
				m_transEMVForm.StartTimer();
		}
		
		public IWin32Window GetWindow()
		{
			if (!m_isDisplayWin)
				return null;
			return m_transEMVForm;
		}
		
		public void CloseDialog()
		{
			if (!m_isDisplayWin)
				return;
			m_transEMVForm.CloseForm();
		}
		
		public bool isClosedByUser()
		{
			if (!m_isDisplayWin)
				return false;
			return m_transEMVForm.isClosed;
		}
	}
}
