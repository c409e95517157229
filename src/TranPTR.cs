/*
 * Reads a list of terminal directories from the TranPtr file and walks them by index. Trimmed,
 * non-blank lines are kept, each ending in a backslash; ind starts at the first entry, NextPath
 * moves it, and UpdateError records the current directory as failed. When the file is missing,
 * DirectoriesList stays null and the list members throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TransEMV
{
	public class TranPTR
	{
		public const string TransPTRFileName = @"TranPtr";
		
		IList<string> DirectoriesList;
		string TransPTRFullPath;
		
		public bool IsExist;
		public int ind ;
		
		long m_RavSapakRetailer;
		public long RavSapakRetailer
		{
			get { return m_RavSapakRetailer; }
			set { m_RavSapakRetailer = value; }
		}
		
		IList<string> errDirectoriesList;
		
		public long Length
		{
			get { return DirectoriesList.Count; }
		}
		
		public TranPTR(string WD = "")
		{
			// WD is joined without a separator, so it must be empty or end in a backslash.
			TransPTRFullPath = WD + TransPTRFileName;
			IsExist = File.Exists(TransPTRFullPath);
			string s = "";
			StreamReader r = null;
			if (IsExist)
			{
				DirectoriesList = new List<string>();
				ind = 0;
				try
				{
					r = new StreamReader(TransPTRFullPath);
					while(!r.EndOfStream)
					{
						s = r.ReadLine();
						s = s.Trim();
						if (s != "")
						{
							if (s.Substring(s.Length - 1, 1) != "\\")
								s += "\\";
							DirectoriesList.Add(s);
						}
					}
				}
				catch {}
				try
				{
					if (r != null)
						r.Close();
				}
				catch {}
			}
		}
		
		public int NextPath()
		{
			// With 3 entries and ind at 0, calls return 1, 2, then -1, leaving ind at 2.
			if (ind + 1 < DirectoriesList.Count)
				ind++;
			else
				return -1;
			return ind;
		}
		
		public string GetCurrentTerminalPath()
		{
			if (ind < 0 || ind >= DirectoriesList.Count())
				return "";
			return DirectoriesList[ind];
		}
		
		public void UpdateError()
		{
			if (ind < 0 || ind >= DirectoriesList.Count())
				return;
			if (errDirectoriesList == null)
				errDirectoriesList = new List<string>();
			errDirectoriesList.Add(DirectoriesList[ind]);
		}
		
		public bool ErrorOccur()
		{
			return errDirectoriesList != null;
		}
	}
}
