/*
 * Reads base64 transaction records from a text file line by line, checks each decoded record field
 * by field, and turns it into a clsISO along with the raw bytes; it also builds such a record back
 * from a clsISO. openR must succeed before readAndConvert, which keeps one StreamReader open
 * across calls until closeR. status and sException hold the last open result and the last error
 * text.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace EmvTran
{
    /// <summary>
    /// Reads transaction records, one base64 string a line of the transaction file (or given
    /// one by one), and gives the bytes to send, the decoded record
    /// UID|MTI|PAN|processing code|amount|track 2|currency|solek|retailer[|manufacturer id],
    /// with its clsISO. Codes: 0 done (at the end of the file the buffer is null), -1 not base64,
    /// -2 wrong number of fields, -3 a bad field, -4 another retailer's record, -5 read error;
    /// status -6: no such file.
    /// </summary>
    public class clsTran
    {
        public string fileName = "tran.txt";
        public string folderName = "";
        public string retailerNum = "";
        public int status;
        public string sException = "";

        StreamReader m_Reader;

        /// <summary>
        /// There is one pattern per field position. The tenth, the manufacturer id, is used only
        /// for ten-field records, and the UID must be exactly 23 characters of any kind.
        /// </summary>
        static readonly string[] FieldRules =
        {
            "^.{23}$", "^[0-9]{4}$", "^[0-9]{12,19}$", "^[0-9]{6}$", "^[0-9]{1,12}$", "^[0-9=]{0,37}$",
            "^[0-9]{3}$", "^[0-9]{1,3}$", "^[0-9]{1,10}$", "^[0-9]{0,4}$"
        };

        public void openR()
        {
            try
            {
                sException = "";
                m_Reader = new StreamReader(folderName + fileName);
                status = 0;
            }
            catch (Exception ex)
            {
                sException = ex.Message;
                // A missing file or folder gives -6, and any other failure gives -5; either way
                // the reader is left as it was.
                status = ex is FileNotFoundException || ex is DirectoryNotFoundException ? -6 : -5;
            }
        }

        public void closeR()
        {
            if (m_Reader != null)
                m_Reader.Close();
            m_Reader = null;
        }

        public int readAndConvert(ref string tranStr, ref byte[] buf, ref clsISO iso)
        {
            buf = null;
            try
            {
                // Blank lines are skipped, so trailing blank lines read as end of file. Called
                // without an open reader, the null reference is caught and returned as -5.
                do
                    tranStr = m_Reader.ReadLine();
                while (tranStr != null && tranStr.Trim() == "");
            }
            catch (Exception ex)
            {
                sException = ex.Message;
                return -5;
            }
            // End of file returns 0 like a good record; the caller tells the two apart by buf
            // being null.
            if (tranStr == null)
            {
                tranStr = "";
                return 0;
            }
            return convertTranRecord(tranStr.Trim(), ref buf, ref iso);
        }

        public int convertTranRecord(string record, ref byte[] buf, ref clsISO iso)
        {
            buf = null;
            byte[] b;
            try
            {
                b = Convert.FromBase64String(record);
            }
            catch (Exception ex)
            {
                sException = ex.Message;
                return -1;
            }
            string[] f = Encoding.ASCII.GetString(b).Split('|');
            if (f.Length != 9 && f.Length != 10)
            {
                sException = f.Length + " fields";
                return -2;
            }
            // The first failing field is reported 1-based, so an 11-digit PAN gives 'bad field 3'.
            for (int i = 0; i < f.Length; i++)
            {
                if (!Regex.IsMatch(f[i], FieldRules[i]))
                {
                    sException = "bad field " + (i + 1);
                    return -3;
                }
            }
            // Leading zeros are ignored, so '00123' matches retailerNum '123'. retailerNum must
            // hold digits, because otherwise long.Parse throws out of this method.
            if (long.Parse(f[8]) != long.Parse(retailerNum))
            {
                sException = "retailer " + f[8];
                return -4;
            }
            iso = new clsISO();
            iso.refNumber_37 = new clsISO.clsField(f[0]);
            iso.mti_00 = new clsISO.clsField(f[1]);
            // iso gets the PAN and track 2 masked, while buf keeps the decoded record unmasked.
            iso.pan_02 = new clsISO.clsField(Utils.MsgUtils.MaskCardNumber(f[2]));
            iso.tranType_03 = new clsISO.clsField(f[3]);
            iso.transAmount_04 = new clsISO.clsField(f[4]);
            iso.track2Data_35 = new clsISO.clsField(Utils.MsgUtils.MaskCardNumber(f[5]));
            iso.currency_49 = new clsISO.clsField(f[6]);
            iso.messageSpecs_59.solek = new clsISO.clsField(f[7]);
            iso.cardAcceptor_42 = new clsISO.clsField(f[8]);
            if (f.Length == 10)
                iso.softwareDetails_115.manufId = new clsISO.clsField(f[9]);
            buf = b;
            return 0;
        }

        /// <summary>
        /// The record of iso's fields, as base64; every field but the UID must be digits.
        /// </summary>
        public int convertFromIso(clsISO iso, ref string record)
        {
            string[] f =
            {
                iso.mti_00.value, iso.pan_02.value, iso.tranType_03.value, iso.transAmount_04.value, iso.track2Data_35.value,
                iso.currency_49.value, iso.messageSpecs_59.solek.value, iso.cardAcceptor_42.value,
                iso.softwareDetails_115.manufId != null ? iso.softwareDetails_115.manufId.value : null
            };
            for (int i = 0; i < f.Length; i++)
            {
                // Only digits are checked, not widths, and null or empty fields pass, so a record
                // built here can still fail convertTranRecord.
                if (f[i] != null && !Regex.IsMatch(f[i], "^[0-9]*$"))
                {
                    sException = "field " + (i + 2) + " is not digits";
                    return -3;
                }
            }
            // With no manufId, f[8] is null and Join takes the first eight fields, giving a
            // nine-field record.
            string s = iso.refNumber_37.value + "|" + string.Join("|", f, 0, f[8] != null ? 9 : 8);
            record = Convert.ToBase64String(Encoding.ASCII.GetBytes(s));
            return 0;
        }
    }
}
