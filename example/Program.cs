/*
 * Console driver for TransEMVDLL. The first argument picks auth, batch or ws, the second is the
 * working folder, and an optional third is the command's input. Each branch builds its own
 * TransEMVDLL over the folder and makes one call. It then prints the numeric return code with its
 * TransReturnCode name, followed by the library's InfoText or, for ws, the StartBatchOut fields
 * and contentData.
 */
using System;
using System.Text;
using TransEMV;
using TransStructures;

namespace Example
{
    /// <summary>
    /// Calls TransEMVDLL as a point-of-sale program would. Arguments of the form name=value
    /// (session=N, date=yyyyMMdd) are left to the library's ApplicationArgs, which reads the
    /// command line itself.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Runs on a single-threaded apartment, which Windows Forms windows and dialogs require.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // The command and the folder are both required; anything shorter prints the usage line
            // and exits with 1.
            if (args.Length < 2)
            {
                Console.WriteLine("Example auth <folder> <record> | batch <folder> [tran file] | ws <folder> <records joined by ;>");
                return 1;
            }
            string folder = args[1];
            // null when no third argument was given.
            string arg = args.Length > 2 ? args[2] : null;
            int ret;
            switch (args[0])
            {
                case "auth":
                    TransEMVDLL auth = new TransEMVDLL(folder);
                    byte[] outData;
                    int reasonCode, fieldInErr;
                    // The record arrives base64-encoded on the command line and is decoded to raw
                    // bytes before AuthReq.
                    ret = auth.AuthReq(Convert.FromBase64String(arg), out outData, out reasonCode, out fieldInErr);
                    // Casting the int to the enum prints its name when the value is defined and
                    // the bare number otherwise, e.g. 1 prints "ConnectionFailed (1)".
                    Console.WriteLine("Return code: " + (TransReturnCode)ret + " (" + ret + ")");
                    Console.WriteLine("OutData: " + (outData != null ? Encoding.ASCII.GetString(outData) : ""));
                    Console.WriteLine("ReasonCode: " + reasonCode + ", FieldInErr: " + fieldInErr);
                    Console.WriteLine("InfoText: " + auth.InfoText);
                    break;
                case "batch":
                    TransEMVDLL batch = new TransEMVDLL(folder);
                    // A third argument containing '=' is a name=value setting for ApplicationArgs,
                    // not a transaction file, so the parameterless StartBatch runs instead.
                    ret = arg != null && !arg.Contains("=") ? batch.StartBatch(arg) : batch.StartBatch();
                    Console.WriteLine("Return code: " + (TransReturnCode)ret + " (" + ret + ")");
                    Console.WriteLine("InfoText: " + batch.InfoText);
                    break;
                case "ws":
                    TransEMVDLL ws = new TransEMVDLL(folder, true);
                    StartBatchOut result;
                    ret = ws.StartBatch(arg, out result);
                    Console.WriteLine("Return code: " + (TransReturnCode)ret + " (" + ret + ")");
                    if (result != null)
                    {
                        Console.WriteLine("ReceiptNo: " + result.ReceiptNo);
                        Console.WriteLine("NumberOfRec: " + result.NumberOfRec);
                        Console.WriteLine("TotalCreditTransSum: " + result.TotalCreditTransSum);
                        Console.WriteLine("TotalDebitTransSum: " + result.TotalDebitTransSum);
                        Console.WriteLine("TotalXml: " + result.TotalXml);
                        Console.WriteLine("TransactionsReport:\n" + result.TransactionsReport);
                    }
                    Console.WriteLine("contentData: " + ws.contentData);
                    break;
                default:
                    Console.WriteLine("Unknown command " + args[0]);
                    return 1;
            }
            // Exit code 0 means the command was recognised and run, whatever ret the library
            // returned.
            return 0;
        }
    }
}
