/*
 * Wraps a TcpClient to exchange request and reply messages with a host, optionally over TLS with a
 * client certificate, and reports failures as CHostException with a ConnectError code. Callers
 * construct it, call Connect, then call SendRequest per message and Disconnect at the end. Connect
 * opens the socket within the configured timeout and, for SSL, finds the client certificate and
 * authenticates. SendRequest writes the request and, except for quit codes 101 and 102, reads a
 * fixed-length header and then the body length it announces. Timeouts and the reply encoding come
 * from one shared ConfigApp.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Text;

using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Utils;
using TransStructures;
using System.Threading;



namespace TransEMV
{
    public class CHostException : ApplicationException
    {
        public ConnectError m_ErrorCode;
        public CHostException(ConnectError Error, string Message)
            : base(Message)
        {
            this.m_ErrorCode = Error;
        }

        /// <summary>
        /// Returns a short tag for four codes and an empty string for any other code, such as
        /// ConnectFailed or ReceiveFailed.
        /// </summary>
        public string GetErrorMsg()
        {
            switch (this.m_ErrorCode)
            {
                case ConnectError.SessionClosed: return "(Session Closed)";
                case ConnectError.ReceiveTimeout: return "(Receive Timeout)";
                case ConnectError.SendFailed: return "(Send Failed)";
                case ConnectError.CertificateError: return "(SSL)";
            }
            return "";
        }
    }


    public class TCPConnection : TcpClient
    {
        /// <summary>
        /// Because this is static, appSettings are read once per process and every connection
        /// shares the same timeouts and reply encoding.
        /// </summary>
        private static ConfigApp Cnf = new ConfigApp();

        LogInfo LogObj;
        private string m_IPAddress = "";
        private int m_Port = 0;
        private int m_ConnectTimeOut = 0;
        /// <summary>
        /// Set when a Disconnect completes and cleared by Connect. While it is set, Disconnect
        /// returns at once, so repeated calls do not resend the quit message.
        /// </summary>
        private bool DoDisconnect = false;

        private string m_Thumb = "";
        private string m_issuedTo = "";
        private DisplayProc m_DisplayForm;

        private Stream m_SendStream;
        private bool m_isSSL;
        /// <summary>
        /// True only after the TLS handshake in GetCertificate succeeds. Disconnect checks it so
        /// that a quit message is not written to an SslStream that was never authenticated.
        /// </summary>
        private bool m_bCertOK;

        /// <summary>
        /// Set by the ReadComplete callback and polled by the receive loop in SendRequest.
        /// </summary>
        private bool m_readComplete;
        private bool bSendOK;


        public TCPConnection(LogInfo logFile, string IPAddress, int PortNum, bool isSSL, string sThumb, DisplayProc displayForm,
                              string sIssuedTo = "")
        {
            this.m_IPAddress = IPAddress;
            this.m_Port = PortNum;
            this.m_isSSL = isSSL;
            this.m_Thumb = sThumb;
            this.m_ConnectTimeOut = Cnf.ConnectTimeOut;
            LogObj = logFile;
            this.m_DisplayForm = displayForm;
            this.m_issuedTo = sIssuedTo;
        }

        public bool isSendOK
        {
            get { return bSendOK; }
        }
        
        public bool isAddressName
        {
            get
            {                
                return System.Text.RegularExpressions.Regex.Matches(this.m_IPAddress, @"[a-zA-Z]").Count > 0;
            }
        }

        public bool ExistsThumb
        {
            get { return (!string.IsNullOrEmpty(m_Thumb)); }
        }
        

        /// <summary>
        /// When the socket is already connected, this skips connecting but still rebuilds the send
        /// stream and, for SSL, repeats the certificate handshake.
        /// </summary>
        public void Connect(string connectHeaderTxt = "")
        {
            try
            {
                DoDisconnect = false;
                if (!this.Connected)
                {
                    Utils.Utils.FileWriteToLog(LogObj, "Connecting ..." + connectHeaderTxt, false);
                    Utils.Utils.FileWriteToLog(LogObj, "Waiting ..." + m_ConnectTimeOut.ToString(), false);
                    System.Threading.Tasks.Task res = this.ConnectAsync(m_IPAddress, m_Port);
                    // Wait returns after the timeout without cancelling the connect. A connect
                    // that faults within the time makes Wait throw, and that exception ends in the
                    // generic catch as ConnectFailed.
                    res.Wait(m_ConnectTimeOut);
                    if (res.IsCompleted)
                    {
                        Utils.Utils.FileWriteToLog(LogObj,
                            "Connected " + m_IPAddress + " " + m_Port.ToString() + " " + Cnf.ReceiveTimeOut.ToString(), false);
                    }
                    else
                    {
                        throw new CHostException(ConnectError.ConnectFailed, "NOT Connected : " + m_IPAddress + " " + m_Port.ToString());
                    }

                    if (!this.Connected)
                    {
                        throw new CHostException(ConnectError.ConnectFailed, "NOT Connected : " + m_IPAddress + " " + m_Port.ToString());
                    }
                }

                if (m_isSSL)
                {
                    // leaveInnerStreamOpen is false, so closing the SslStream also closes the
                    // network stream. The handshake itself happens in GetCertificate.
                    m_SendStream = new SslStream(GetStream(), false,
                        new RemoteCertificateValidationCallback(ValidateServerCertificate), null);

                    GetCertificate();
                }
                else
                {
                    m_SendStream = GetStream();
                }
            }
            catch (CHostException ce)
            {
                // Rethrown as it is, so a CertificateError from GetCertificate keeps its code
                // instead of becoming ConnectFailed.
                throw ce;
            }
            catch (Exception e)
            {
                throw new CHostException(ConnectError.ConnectFailed, "Not Connected " + m_IPAddress + " " + m_Port.ToString()
                    + ", With Exception :" + e.Message);
            }
        }
        private void ConnectComplete(IAsyncResult res)
        {
            try
            {
                if (!DoDisconnect && this.Connected)
                {
                    Utils.Utils.FileWriteToLog(LogObj, "Connected " + m_IPAddress + " " + m_Port.ToString() + " " + Cnf.ReceiveTimeOut.ToString(), false);

                    this.EndConnect(res);
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs when a BeginRead issued by SendRequest completes. It only raises the flag; the
        /// polling loop calls EndRead.
        /// </summary>
        private void ReadComplete(IAsyncResult res)
        {
            m_readComplete = true;
        }
        
        /// <summary>
        /// When asked to, this first sends a quit message: code 101 when isEnd is true, 102
        /// otherwise, and SendRequest returns right after writing either code. Any exception,
        /// including a failed quit send, lands in the catch, which logs and leaves DoDisconnect
        /// false so that a later call tries again.
        /// </summary>
        public void Disconnect(bool bSendDisconnectMsg = false, bool isEnd = true, TransEMVMsg baseMsg = null)
        {
            if (DoDisconnect)
                return;

            try
            {
                if (this.Connected)
                {
                    if (bSendDisconnectMsg)
                    {
                        if (!m_isSSL || m_bCertOK)
                        {
                            TransEMVMsg QuitRequest = new TransEMVMsg(isEnd ? 101 : 102, 0);
                            SendRequest(QuitRequest);
                        }
                    }
                }
                Close();

                if (this.m_SendStream != null)
                {
                    this.m_SendStream.Close();
                }
                Utils.Utils.FileWriteToLog(LogObj, "Disconnect", false);
                DoDisconnect = true;
            }
            catch
            {
                Utils.Utils.FileWriteToLog(LogObj, "Disconnect error", true);
            }
        }


        /// <summary>
        /// Returns the parsed reply, or null in several cases: the user closed the display, the
        /// request is null or a quit code, a non-I/O error was logged, the reply ID does not match,
        /// or the header is invalid. Send and receive I/O failures and the receive timeout are
        /// thrown as CHostException.
        /// </summary>
        public TransEMVMsg SendRequest(TransEMVMsg RequestMsg)
        {
            if (!Connected)
            {
                if (m_DisplayForm.isClosedByUser()) return null;
                throw new CHostException(ConnectError.ConnectFailed, "Not Connected " + m_IPAddress + " " + m_Port.ToString());
            }



            if (RequestMsg == null)
                return null;

            string sMsg = RequestMsg.ToString(); //Header + Body inc. Encoding
            Utils.Utils.FileWriteToLog(LogObj, "<SEND>" + sMsg, false);

            string sMsgBuff = RequestMsg.ToLogString();
            if (sMsgBuff != "")
                Utils.Utils.FileWriteToLog(LogObj, sMsgBuff, true);

            // The request text is sent as UTF-8 while replies are decoded with
            // Cnf.ReceiveEncoding. Any BufData bytes follow the text unchanged, before the single
            // Flush.
            byte[] sendBytes = Encoding.UTF8.GetBytes(sMsg);
            
            try
            {
                m_SendStream.Write(sendBytes, 0, sendBytes.Length);
               
                if (RequestMsg.BufData != null)
                {
                    sMsg = MsgUtils.BufferToLog(RequestMsg, true);
                    if (sMsg != "")
                        Utils.Utils.FileWriteToLog(LogObj, "<SEND>" + sMsg, false);

                    m_SendStream.Write(RequestMsg.BufData, 0, RequestMsg.BufData.Length);
                }

                m_SendStream.Flush();
            }
            catch (System.IO.IOException e)
            {
                throw new CHostException(ConnectError.SendFailed,
                    "Send Failed - " + e.Message);
            }
            catch (ObjectDisposedException e) //stream is already closed
            {
                throw new CHostException(ConnectError.SendFailed,
                   "Send Failed - " + e.Message);
            }
            catch (Exception e)
            {
                Utils.Utils.FileWriteToLog(LogObj, "Send Failed - " + e.Message, true);
                return null;
                
            }
            
            // Quit messages get no reply, so the method returns before bSendOK is set and before
            // any read.
            if (RequestMsg.Header.MessageCode == 101 || RequestMsg.Header.MessageCode == 102)
                return null; // Never receive Disconnect Request
            
            // This class only ever sets the flag to true, so isSendOK reports whether any non-quit
            // request has been written on this instance.
            bSendOK = true;

            m_SendStream.ReadTimeout = Cnf.ReceiveTimeOut;

            // iHeaderLen starts as the fixed header size. Once the header is parsed it becomes
            // header plus body, the total number of bytes the loop must collect.
            int iHeaderLen = TransHdr.GetLength();
            bool bFirst = true;

            byte[] recBuf = new byte[iHeaderLen];

            string sData = "";

            TransHdr rHdr = null;
            TransEMVMsg rMsg = null;

            int cRead = -1;
            int total_bytes_read = 0;

            bool bDisconnect = false;
            bool bReset = false;

            DateTime StartTimePoint;
            try
            {
                            

                // The deadline is taken once, so the header and body together must arrive within
                // ReceiveTimeOut.
                StartTimePoint = DateTime.Now;

                // The loop repeats while bytes are missing and the user has not closed the
                // display, and either time remains or a header was just accepted; | binds tighter
                // than &&.
                do
                {
                    bReset = false;
                    try
                    {
                        cRead = -1;
                        m_readComplete = false;
                        
                        // Each read asks only for the bytes still missing, at the offset already
                        // filled, so partial reads add up. For example, with 12 of a 20-byte
                        // header read, the next call requests 8 bytes at offset 12.
                        IAsyncResult readResult = m_SendStream.BeginRead(recBuf, total_bytes_read, iHeaderLen - total_bytes_read, new AsyncCallback(ReadComplete), null);
                                                
                        // Polls every millisecond until the callback fires, the deadline passes or
                        // the user closes the display.
                        while (!m_readComplete && StartTimePoint.AddMilliseconds(Cnf.ReceiveTimeOut) > DateTime.Now 
                            && !m_DisplayForm.isClosedByUser())
                        {
                            System.Threading.Thread.Sleep(1);
                        }

                        if (m_readComplete)
                        {
                            if (m_SendStream != null && m_SendStream.CanRead)
                                cRead = m_SendStream.EndRead(readResult);

                            // A read that returns 0 at end of stream adds nothing, so the loop
                            // keeps issuing reads until the deadline and then reports a
                            // ReceiveTimeout.
                            if (cRead != -1)
                                total_bytes_read += cRead;
                        }

                    }
                    catch (IOException io)
                    {
                        SocketException socketEx = io.InnerException as SocketException;
                        // A socket timeout is ignored and the loop retries while time remains; any
                        // other I/O error becomes ReceiveFailed.
                        if( socketEx == null || socketEx.ErrorCode != (int)SocketError.TimedOut)
                            throw new CHostException(ConnectError.ReceiveFailed,
                                "Error on read data :" + io.Message);
                    }
                    catch (ObjectDisposedException e)
                    {
                        throw new CHostException(ConnectError.ReceiveFailed,
                               "Error on read data :" + e.Message);
                    }
                    catch (Exception e)
                    {
                        Utils.Utils.FileWriteToLog(LogObj, "Error on read data :" + e.Message, true);
                        return null;
                    }


                    if (total_bytes_read == iHeaderLen)
                    {
                        if (bFirst)
                        {
                            sData = Encoding.GetEncoding(Cnf.ReceiveEncoding).GetString(recBuf, 0, total_bytes_read);
                            Utils.Utils.FileWriteToLog(LogObj, "<GET>" + sData, false);

                            if (TransHdr.IsMatch(sData))
                            {
                                rHdr = new TransHdr(sData);

                                // An error code other than 000000 is only noted here. The body is
                                // still read so that its reason code can be logged before
                                // disconnecting.
                                if(rHdr.Error != "000000")
                                    bDisconnect = true;

                                // This raises the target to header plus body. For example, a
                                // 20-byte header with BodyLength 100 gives 120, and the 20 header
                                // bytes are kept in the larger buffer. With BodyLength 0 the loop
                                // condition fails at once and the method returns null without
                                // building a message.
                                iHeaderLen += rHdr.BodyLength;
                                bFirst = false;

                                cRead = total_bytes_read;
                                byte[] tmpb = new byte[iHeaderLen];
                                Array.Copy(recBuf, tmpb, recBuf.Length);
                                recBuf = new byte[iHeaderLen];
                                Array.Copy(tmpb, recBuf, tmpb.Length);

                                // bReset lets the loop make one more pass even if the deadline has
                                // already passed.
                                bReset = true;
                            }
                            else
                            {
                                Utils.Utils.FileWriteToLog(LogObj, "Received Header is NOT VALID", true);
                                // Sends quit code 102 and closes. With bFirst still true and the
                                // byte count equal to the target, the loop then ends and null is
                                // returned.
                                Disconnect(true, false, RequestMsg);
                            }
                        }
                        else
                        {
                            sData = Encoding.GetEncoding(Cnf.ReceiveEncoding).GetString(recBuf, TransHdr.GetLength(), rHdr.BodyLength);
                            


                            try
                            {
                                // If the body cannot be parsed, rMsg stays null and the raw text
                                // is logged instead; the checks below then return that null.
                                rMsg = new TransEMVMsg(rHdr, sData, recBuf, TransHdr.GetLength());                                
                                Utils.Utils.FileWriteToLog(LogObj, "<GET>" + rMsg.ReceiveMessageToLogString(sData), false);

                            }
                            catch (Exception)
                            {
                                Utils.Utils.FileWriteToLog(LogObj, "<GET>" + sData, false);
                            }

                            // A 102 from the host is accepted whatever its reply ID. Any other
                            // mismatch sends 102 and closes the connection.
                            if (rHdr.ReplyID != RequestMsg.Header.MessageID && rHdr.MessageCode != 102)
                            {
                                Utils.Utils.FileWriteToLog(LogObj, "Wrong reply message id, Request ID:" + RequestMsg.Header.MessageID.ToString()
                                    + ", Response ID:" + rHdr.ReplyID.ToString(), true);
                                Disconnect(true, false, RequestMsg);
                                return null;
                            }

                            if (rHdr.MessageCode == 102 || rHdr.MessageCode == 101)
                            {
                                // The host is closing, so no quit is sent back. The bDisconnect
                                // branch below then finds DoDisconnect set and its Disconnect call
                                // does nothing.
                                Disconnect(false, false, null);
                            }

                            if (bDisconnect)
                            {
                                string sReasonCode = "";

                                if (rMsg != null)
                                    sReasonCode = ", Reason Code: " + rMsg.HeaderBody.Reason;

                                Utils.Utils.FileWriteToLog(LogObj, "Receive Error: " + rHdr.Error + sReasonCode, true);
                                Disconnect(true, false, RequestMsg);
                            }

                            return rMsg;
                        }
                    }
                } while (total_bytes_read < iHeaderLen && 
                      (StartTimePoint.AddMilliseconds(Cnf.ReceiveTimeOut) > DateTime.Now | bReset && !m_DisplayForm.isClosedByUser()));

                if (m_DisplayForm.isClosedByUser())
                {
                    Disconnect(false, false, null);
                    return null;
                }

                if (total_bytes_read < iHeaderLen)
                {
                    // Reached when the header or body is still incomplete after the deadline.
                    throw new CHostException(ConnectError.ReceiveTimeout, "Receive TimeOut");
                }
            }
            catch (CHostException ce)
            {
                throw ce;
            }
            catch (Exception e)
            {
                Utils.Utils.FileWriteToLog(LogObj, "Send/Receive failed - ERROR: " + e.Message, true);
            }

            return null;
        }

        /// <summary>
        /// Looks for the client certificate by thumbprint, ignoring case, in the current user's
        /// personal store. The local machine's store is searched only if no thumbprint match was
        /// found there. A certificate whose simple name equals m_issuedTo is kept as a fallback,
        /// and later matches replace earlier ones. The chosen certificate authenticates the
        /// SslStream with TLS 1.2, no revocation check and m_IPAddress as the target host. Every
        /// failure, including finding no certificate, is rethrown as CertificateError with any
        /// inner exception message appended.
        /// </summary>
        private void GetCertificate()
        {
            try
            {
                X509CertificateCollection certificates = null;
                X509Certificate foundCertificate = null;
                X509Certificate issuedToCertificate = null;

                X509Store currUserStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                currUserStore.Open(OpenFlags.OpenExistingOnly);
                for (int j = 0; j < currUserStore.Certificates.Count; j++)
                {
                    // m_Thumb is upper-cased before ExistsThumb is tested, so a null thumbprint
                    // throws here and surfaces as a CertificateError.
                    if (currUserStore.Certificates[j].Thumbprint.ToUpper().Equals(m_Thumb.ToUpper()) && ExistsThumb)
                        foundCertificate = currUserStore.Certificates[j];
                    else if (currUserStore.Certificates[j].GetNameInfo(X509NameType.SimpleName, false) == m_issuedTo
                        && !string.IsNullOrEmpty(m_issuedTo))
                        issuedToCertificate = currUserStore.Certificates[j];
                }
                currUserStore.Close();

                if (foundCertificate == null)
                {
                    X509Store localMachineStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    localMachineStore.Open(OpenFlags.OpenExistingOnly);
                    for (int i = 0; i < localMachineStore.Certificates.Count; i++)
                    {
                        if (localMachineStore.Certificates[i].Thumbprint.ToUpper().Equals(m_Thumb.ToUpper()) && ExistsThumb)
                            foundCertificate = localMachineStore.Certificates[i];
                        else if (localMachineStore.Certificates[i].GetNameInfo(X509NameType.SimpleName, false) == m_issuedTo
                            && !string.IsNullOrEmpty(m_issuedTo))
                            issuedToCertificate = localMachineStore.Certificates[i];
                    }
                    localMachineStore.Close();
                }

                if (foundCertificate == null && issuedToCertificate != null)
                    foundCertificate = issuedToCertificate;

                if (foundCertificate != null)
                {
                    Utils.Utils.FileWriteToLog(LogObj, "Certificate Found", false);
                    certificates = new X509CertificateCollection();
                    certificates.Add(foundCertificate);
                    ((SslStream)m_SendStream).AuthenticateAsClient(this.m_IPAddress, certificates, System.Security.Authentication.SslProtocols.Tls12, false);
                    Utils.Utils.FileWriteToLog(LogObj, "Certificate Authentication successful ", false);
                    this.m_bCertOK = true;
                }
                else
                {
                    throw new CHostException(ConnectError.CertificateError, "Certificate not found,  ThumbPrint: " + m_Thumb 
                        + " Length = " + m_Thumb.Length);
                }
            }
            catch (Exception e)
            {
                string sInnerEx = "";
                if (e.InnerException != null && !string.IsNullOrEmpty(e.InnerException.Message)) sInnerEx = " *inner exception:" + e.InnerException.Message + "*";

                throw new CHostException(ConnectError.CertificateError, "Certificate Authentication Failed, " + e.Message + sInnerEx);
            }
        }

        /// <summary>
        /// Accepts the server only when the platform reports no policy errors. A chain problem or a
        /// name mismatch against m_IPAddress makes AuthenticateAsClient throw, and GetCertificate
        /// turns that into a CertificateError.
        /// </summary>
        private bool ValidateServerCertificate(
             object sender,
             X509Certificate certificate,
             X509Chain chain,
             SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }
            return false;
        }
    }
}
