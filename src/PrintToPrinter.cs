/*
 * Prints a text file page by page through PrintDocument. Print reads and splits the file, opens
 * the font and runs the print job. PrintDocument then calls PrintPage once per page, and
 * m_NextLine carries the position from one page to the next. Any failure, from reading the file
 * through printing, ends up as a message in err.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;

namespace Utils
{
    /// <summary>
    /// Prints a text file, line by line, on the named printer (the default printer when none
    /// is named) in the given font.
    /// </summary>
    public class PrintToPrinter
    {
        string m_FileName;
        string m_PrinterName;
        string m_FontName;
        float m_FontSize;
        string[] m_Lines;
        int m_NextLine;
        Font m_Font;

        public PrintToPrinter(string fileName, string printerName, string fontName, float fontSize)
        {
            m_FileName = fileName;
            m_PrinterName = printerName;
            m_FontName = fontName;
            m_FontSize = fontSize;
        }

        public void Print(ref string err)
        {
            try
            {
                string text = "";
                if (!Utils.FileRead(m_FileName, ref text))
                    throw new Exception("Read '" + m_FileName + "' failed");
                // CRLF is normalized and trailing newlines are trimmed so no empty lines print at
                // the end; an empty file still gives one empty line.
                m_Lines = text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
                m_NextLine = 0;
                // m_Font is disposed when this block ends, so PrintPage may only run inside
                // doc.Print.
                using (m_Font = new Font(m_FontName, m_FontSize))
                using (PrintDocument doc = new PrintDocument())
                {
                    if (!string.IsNullOrEmpty(m_PrinterName))
                        doc.PrinterSettings.PrinterName = m_PrinterName;
                    doc.DocumentName = m_FileName;
                    doc.PrintPage += PrintPage;
                    doc.Print();
                }
            }
            catch (Exception ex)
            {
                err = ex.Message;
            }
        }

        void PrintPage(object sender, PrintPageEventArgs e)
        {
            float lineHeight = m_Font.GetHeight(e.Graphics);
            float y = e.MarginBounds.Top;
            // A line is drawn only if it fits whole above the bottom margin, and the first one
            // that doesn't starts the next page. Long lines are not wrapped.
            while (m_NextLine < m_Lines.Length && y + lineHeight <= e.MarginBounds.Bottom)
            {
                e.Graphics.DrawString(m_Lines[m_NextLine++], m_Font, Brushes.Black, e.MarginBounds.Left, y);
                y += lineHeight;
            }
            e.HasMorePages = m_NextLine < m_Lines.Length;
        }
    }
}
