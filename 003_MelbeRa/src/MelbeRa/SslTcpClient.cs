/*
 * Sends one email over a raw SMTP conversation, optionally inside TLS. SendMail drives the whole
 * session: OpenConnection connects and wraps the socket in either an SslStream or the plain
 * network stream, then each command goes out through Write and each reply is checked by
 * ReadResponse against an expected code. The socket, stream, reader and writer fields are shared
 * by every step and are created only by OpenConnection, so SendMail is the entry point. Failures
 * are reported through the EmailResult argument, and each path out of SendMail ends in
 * CloseConnection.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Net.Security;
using System.Net.Sockets;
using System.IO;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace MelbeRa
{
    /// <summary>
    /// One instance holds one connection's state; two SendMail calls running at once on the same
    /// instance would share the same reader, writer and socket.
    /// </summary>
    public class SslTcpClient
    {
        /// <summary>
        /// Used as the read timeout in milliseconds on the stream, so a silent server makes
        /// ReadLine fail after 5 seconds and ReadResponse report an error with code 0.
        /// </summary>
        const Int32 CONNECT_RETRY_TIMEOUT = 5000;
        /// <summary>
        /// Chosen in SendMail from the capability text of the greeting reply; None means no
        /// credentials are sent.
        /// </summary>
        private enum AuthMethod { None, Login, Plain, CramMd5 };
        const string CRLF = "\r\n";
        const string CONTENT_BOUNDARY = "12D2093A-B1F0-4347-B8C6-CAE9F7FB4930";
        /// <summary>
        /// Width of each base64 line written for an attachment; for example a 200-character
        /// encoding goes out as lines of 76, 76 and 48.
        /// </summary>
        const Int32 LINE_LIMIT = 76;

        /// <summary>
        /// Host name the TCP connection is made to; error texts and the TLS host name check use
        /// cfg.SMTPServer instead.
        /// </summary>
        string m_ServerName = string.Empty;
        StreamReader m_SmtpReader = null;
        StreamWriter m_SmtpWriter = null;
        EmailPackage m_Package = null;
        /// <summary>
        /// Destination settings from the package: port, security type, credentials, sender and the
        /// To, Cc and Bcc lists.
        /// </summary>
        NotifyParamSet cfg = null;
        TcpClient m_SmtpClient = null;
        System.Net.Security.SslStream m_SslStream = null;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="srvName">SMTP Server address string</param>
        /// <param name="ePkg">Email Package</param>
        public SslTcpClient(string srvName, EmailPackage ePkg)
        {
            m_ServerName = srvName;
            m_Package = ePkg;

            // Dereferences the package at once, so a null ePkg fails in the constructor rather
            // than in SendMail.
            cfg = m_Package.DestinationCfg;
        }

        static System.Collections.Hashtable certificateErrors = new System.Collections.Hashtable();

        /// <summary>
        /// Releases the socket and streams if CloseConnection was never called explicitly.
        /// </summary>
        ~SslTcpClient()
        {
            CloseConnection();
        }

        /// <summary>
        /// Each field is nulled after closing, so a second call, or the finalizer after an explicit
        /// call, does nothing.
        /// </summary>
        public void CloseConnection()
        {
            if (m_SmtpClient != null)
            {
                m_SmtpClient.Close();
                m_SmtpClient = null;
            }

            if (m_SslStream != null)
            {
                m_SslStream.Close();
                m_SslStream.Dispose();
                m_SslStream = null;
            }

            if (m_SmtpReader != null)
            {
                m_SmtpReader.Close();
                m_SmtpReader.Dispose();
                m_SmtpReader = null;
            }

            if (m_SmtpWriter != null)
            {
                m_SmtpWriter.Close();
                m_SmtpWriter.Dispose();
                m_SmtpWriter = null;
            }
        }

        /// <summary>
        /// Open TCP connection to SMTP server instance
        /// </summary>
        /// <param name="theResult">Email result details</param>
        public bool OpenConnection(ref EmailResult theResult)
        {
            bool bOK = false;
            string strErrMsg   = string.Empty;

            // Create TCP connection
            try
            {
                // The TcpClient constructor resolves the name and connects synchronously; any
                // failure lands in the catch blocks with bOK still false.
                m_SmtpClient = new TcpClient(m_ServerName,
                                             cfg.PortID);
                bOK = true;
            }
            catch (SocketException sktexc)
            {
                ErrorLog.Log(sktexc);
                strErrMsg = sktexc.Message;
            }
            catch (Exception exc)
            {
                ErrorLog.Log(exc);
                strErrMsg = exc.Message;
            }

            if (bOK)
            {
                // Only the SSL setting selects TLS; any other SecureType uses the plain network
                // stream. Either helper creates the reader and writer that all later steps depend
                // on.
                bOK = (cfg.SecureType == NotifySecureTypes.SSL) ? StartSSLConnection(ref theResult)
                                                                : StartStandardConnection(ref theResult);
            }
            else
            {
                // -1 marks a connection-level failure, distinct from the three-digit SMTP codes
                // stored on other paths.
                theResult.Error   = -1;
                theResult.Details = string.Format(Lookups.I.A(3446),
                                                  cfg.SMTPServer,
                                                  strErrMsg);
            }

            // Releases whatever was created, such as a connected socket whose TLS handshake then
            // failed.
            if (!bOK) { CloseConnection(); }
            
            return bOK;
        }

        /// <summary>
        /// The following method is invoked by the RemoteCertificateValidationDelegate.
        /// </summary>
        public static bool ValidateServerCertificate(
              object sender,
              X509Certificate certificate,
              X509Chain chain,
              SslPolicyErrors sslPolicyErrors)
        {
            // Accepts the certificate only when the platform reported no policy errors; otherwise
            // the error is logged and false makes AuthenticateAsClient throw an
            // AuthenticationException, which StartSSLConnection catches.
            bool Result = false;

            if (sslPolicyErrors == SslPolicyErrors.None)
                Result = true;
            else
            {
                // The logged text carries the certificate subject, issuer and the combined policy
                // error flags.
                string ErrMsg = string.Format(Lookups.I.A(3507),
                                              certificate.Subject,
                                              certificate.Issuer,
                                              sslPolicyErrors);

                ErrorLog.LogError(ErrMsg);
            }
            return Result;
        }

        /// <summary>
        /// Send email via SMTP
        /// </summary>
        /// <param name="eResults">email send results</param>
        public void SendMail(out EmailResult eResults)
        {
            // Replaces any caller value; the method returns nothing, so every outcome is read from
            // this object.
            eResults = new EmailResult();
            string strCmd = string.Empty;
            string strResponse = string.Empty;
            bool nResult;
            Int32 nStatusHundred = 0;

            // Open TCP connection to remote SMTP instance
            if (!OpenConnection(ref eResults)) { return; }

            // Welcome banner
            nResult = ReadResponse(220, out nStatusHundred, out strResponse);
            // A reply other than 220, or an unreadable one, ends the session with that code
            // recorded.
            if (!nResult)
            {
                LogResultAndCloseConnection(ref eResults, true, nStatusHundred, strResponse);
                return;
            }

            // Submit HELO request
            Write(Lookups.I.A(3639) + Environment.MachineName + Lookups.I.A(3650));
            // The greeting reply, including every continuation line, stays in strResponse for the
            // capability check below.
            nResult = ReadResponse(250, out nStatusHundred, out strResponse);
            if (!nResult)
            {
                LogResultAndCloseConnection(ref eResults, true, nStatusHundred, strResponse);
                return;
            }

            // Figure out of sever supports login authentication or not.
            AuthMethod authType = AuthMethod.None;
            bool supportsLogin = false;
            // A plain substring search over the whole greeting reply. Once the first marker is
            // found, the second marker wins over the third, so a server listing both gets Plain
            // and one listing neither gets Login.
            if (strResponse.IndexOf(Lookups.I.A(3655)) >= 0)
            {
                supportsLogin = true;
                authType = AuthMethod.Login;
                if (strResponse.IndexOf(Lookups.I.A(3664)) >= 0)
                {
                    authType = AuthMethod.Plain;
                }
                else if (strResponse.IndexOf(Lookups.I.A(3675)) >= 0)
                {
                    authType = AuthMethod.CramMd5;
                }
            }

            // Check authentication
            if (supportsLogin)
            {
                // Credentials are sent only when the server advertised the capability and the
                // configuration requires it; otherwise the session continues without
                // authentication.
                if (cfg.RequiresAuth)
                {
                    bool authOK = false;
                    switch (authType)
                    {
                        case AuthMethod.Login:
                            authOK = DoAuthLogin(cfg.UserID, cfg.PWord, out nStatusHundred, out strResponse);
                            break;
                        case AuthMethod.CramMd5:
                            authOK = DoAuthCramMd5(cfg.UserID, cfg.PWord, out nStatusHundred, out strResponse);
                            break;
                        case AuthMethod.Plain:
                        default:
                            // The plain helper writes its command without reading any reply, so
                            // the 235 check below is its only test, and the status and reply
                            // reported on failure come from that check.
                            authOK = DoAuthPlain(cfg.UserID, cfg.PWord);
                            break;
                    }

                    if (authOK)
                    {
                        // Every method must end with the 235 reply; Login and CramMd5 have already
                        // consumed their intermediate 334 prompts.
                        if (!ReadResponse(235, out nStatusHundred, out strResponse))
                        {
                            authOK = false;
                        }
                    }
                    
                    if (!authOK)
                    {
                        LogResultAndCloseConnection(ref eResults, true, nStatusHundred, strResponse);
                        return;
                    }
                }
            }

            // Submit "MAIL FROM:" request
            strCmd = string.Format(Lookups.I.A(3692), cfg.From, Lookups.I.A(3650));
            Write(strCmd);
            nResult = ReadResponse(250, out nStatusHundred, out strResponse);
            if (!nResult)
            {
                LogResultAndCloseConnection(ref eResults, true, nStatusHundred, strResponse);
                return;
            }

            // Build To, Cc and Bcc lists
            List<string> toList = ParseMails(ref eResults, cfg.To);
            List<string> ccList = ParseMails(ref eResults, cfg.Cc);
            List<string> bccList = ParseMails(ref eResults, cfg.Bcc);

            // Ensure there is at least 1 valid recepient in the to and cc lists
            if ((toList.Count + ccList.Count) <= 0)
            {
                // No valied addresses
                eResults.Error = 554;
                // Reached even when Bcc addresses were accepted, since only To and Cc are counted;
                // the helper sends the closing command and its result is ignored.
                ReadResponse(ref eResults);
                CloseConnection();
                return;
            }

            // Notification attemted...not neccessarily sucessful
            eResults.MessageSent = true;

            // Submit message data
            if (!DoRecepientsAndData(ref eResults, toList, ccList))
            {
                // Sent failed, adjust result
                eResults.MessageSent = false;
            }
            else
            {
                // Check transaction status prior to exiting...
                if (!ReadResponse(250, out nStatusHundred, out strResponse))
                {
                    // A 250 here confirms the server accepted everything DoRecepientsAndData
                    // wrote; anything else records the code and clears MessageSent.
                    LogResultAndCloseConnection(ref eResults, true, nStatusHundred, strResponse);
                    eResults.MessageSent = false;
                    return;
                }

                // Get final status
                bool bOK = ReadResponse(ref eResults);
                // The closing exchange's result does not change MessageSent; only the 250 check
                // above decides it.
                eResults.MessageSent = true;
            }

            CloseConnection();
        }

        /// <summary>
        /// Splits on commas and asks the server about each trimmed address with its own command.
        /// Replies from 250 to 299, such as 251, keep the address; a code below 250 or from 300 up,
        /// including 0 for an unreadable reply, records a failed destination. An empty entry from
        /// input like "a,,b" is still sent as its own command; null or empty input returns an empty
        /// list without contacting the server.
        /// </summary>
        private List<string> ParseMails(ref EmailResult eResults, 
                                        string theStrlist)
        {
            List<string> validDests = new List<string>();

            if (!string.IsNullOrEmpty(theStrlist))
            {
                // break up comma delimited entries
                try
                {
                    foreach (string address in theStrlist.Split(new char[] { ',' }))
                    {
                        string entryToBTested = address.Trim();

                        bool bAdd = true;
                        int nStatHundreds = 0;
                        string cmd = string.Format(Lookups.I.A(3729), entryToBTested, Lookups.I.A(3650));
                        Write(cmd);

                        string response = string.Empty; 
                        
                        bool bOK = ReadResponse(250, out nStatHundreds, out response);
                        if (!bOK)
                        {
                            // 4xx and 1xx errors ( Typically Email does not exist )
                            if (nStatHundreds >= 300 ||
                                nStatHundreds < 250)
                            {
                                bAdd = false;
                                eResults.AddFailedDest(entryToBTested, nStatHundreds);

                                bool bKnownStatus;
                                ErrorLog.LogError(string.Format(Lookups.I.A(3762),
                                                                entryToBTested,
                                                                Emailer.DetailsOfStatusCode(nStatHundreds, out bKnownStatus)));

                                // Overwrites the shared details each time, so only one message
                                // remains when several addresses fail.
                                eResults.Details = Lookups.I.A(539);
                            }
                        }
                        
                        if (bAdd)
                        {
                            validDests.Add(entryToBTested);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure partway returns the addresses accepted so far, with 554 set on the
                    // result.
                    ErrorLog.Log(ex);
                    eResults.Error = 554;
                    eResults.Details = Lookups.I.A(3825);

                    return validDests;
                }
            }

            return validDests;
        }

        /// <summary>
        /// Writes a command first and then reads the reply; returns true only when the reply text
        /// begins with the looked-up prefix, whatever the numeric comparison gave. SendMail uses it
        /// to end the session.
        /// </summary>
        private bool ReadResponse(ref EmailResult eResults)
        {
            bool bOK = false;
            int nStatusHundred;
            string strResponse = string.Empty;

            // Quit from SMTP server
            try
            {
                Write(Lookups.I.A(3892));

                bool bRead = ReadResponse(250, out nStatusHundred, out strResponse);
                if (!string.IsNullOrEmpty(strResponse))
                {
                    if (strResponse.StartsWith(Lookups.I.A(3905)))
                    {
                        bOK = true;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Log(ex);
                eResults.Error = 554;
                eResults.Details = Lookups.I.A(3908);
            }

            return bOK;
        }

        /// <summary>
        /// Nothing is written before a writer exists, and write errors are logged and swallowed, so
        /// callers learn of a broken link only from the next ReadResponse. AutoFlush on the writer
        /// sends each string immediately.
        /// </summary>
        private void Write(string cmd)
        {
            if (m_SmtpWriter != null)
            {
                try
                {
                    m_SmtpWriter.Write(cmd);
                }
                catch (Exception ex)
                {
                    string msg = string.Format(Lookups.I.A(3977), cmd, ex.Message);
                    ErrorLog.LogError(msg);
                }
            }
        }

        /// <summary>
        /// Connect via SSL
        /// </summary>
        /// <param name="eResults">Emailing result</param>
        /// <returns>Status</returns>
        private bool StartSSLConnection(ref EmailResult eResults)
        {
            bool bOK = false;
            // False means disposing the SslStream also closes the underlying network stream.
            Boolean leave = false;

            // Create ssl (tls) stream object
            m_SslStream = new SslStream(m_SmtpClient.GetStream(),
                                        leave,
                                        new RemoteCertificateValidationCallback(ValidateServerCertificate),
                                        null);

            // Pause to let server complete SSL handshake
            Thread.Sleep(2000);

            // Attempt authentication
            try
            {                
                // NOTE: Certificate X.500 distinguished name of server will be checked against
                // the server name provided, per RFC2818 Section 3.1 Server Identity.

                m_SslStream.AuthenticateAsClient(cfg.SMTPServer);
                // Set only after the handshake, so it does not bound the handshake itself.
                m_SslStream.ReadTimeout = CONNECT_RETRY_TIMEOUT;
                // Reader and writer wrap the same SslStream, so all SMTP traffic after this point
                // goes through TLS.
                m_SmtpReader = new StreamReader(m_SslStream);
                m_SmtpWriter = new StreamWriter(m_SslStream);
                m_SmtpWriter.AutoFlush = true;

                bOK = true;
            }
            catch (AuthenticationException aex)
            {
                // Covers a certificate rejected by ValidateServerCertificate as well as protocol
                // failures; other errors during the handshake go to the next block.
                ErrorLog.Log(aex);
                eResults.MessageSent = false;
                eResults.Error = -1;
                eResults.Details = string.Format(Lookups.I.A(4038),
                                                 cfg.SMTPServer);
            }
            catch (Exception exc)
            {
                ErrorLog.Log(exc);
                eResults.MessageSent = false;
                eResults.Error = -1;
                eResults.Details = string.Format(Lookups.I.A(4111),
                                                 cfg.SMTPServer);
            }

            return bOK;
        }

        /// <summary>
        /// Connect via Standard (no) Security
        /// </summary>
        /// <param name="eResults">Emailing result</param>
        /// <returns>Status</returns>
        private bool StartStandardConnection(ref EmailResult eResults)
        {
            bool bOK = false;

            try
            {
                // OpenConnection only calls this after the TcpClient was created, so the else
                // branch only logs.
                if (m_SmtpClient != null)
                {
                    // No ssl stream, no authentication

                    // Setup streams for reading and writing
                    m_SmtpClient.GetStream().ReadTimeout = CONNECT_RETRY_TIMEOUT;
                    // Reader and writer share one NetworkStream, so commands and replies
                    // interleave on the same socket without encryption.
                    m_SmtpReader = new StreamReader(m_SmtpClient.GetStream());
                    m_SmtpWriter = new StreamWriter(m_SmtpClient.GetStream());
                    m_SmtpWriter.AutoFlush = true;

                    bOK = true;
                }
                else
                {
                    ErrorLog.LogError(Lookups.I.A(4170));
                }
            }
            catch (Exception ex)
            {
                // This path leaves the result without details; OpenConnection then closes the
                // connection and returns false.
                ErrorLog.Log(ex);
            }

            return bOK;
        }

        /// <summary>
        /// Sends the data command, then header lines, the dot-stuffed body, each attachment as
        /// base64 and the closing strings, without reading replies between them; only the 354 is
        /// checked here and SendMail reads the final reply. Returns false on a bad 354, with the
        /// connection already closed, or on any exception.
        /// </summary>
        private bool DoRecepientsAndData(ref EmailResult eResults, List<string>theToList, List<string> theCcList)
        {
            bool bOK = false;
            string cmd = string.Empty;
            int nStatusHundred;
            string response = string.Empty;

            try
            {
                // Build recepients strings
                string recepients = BuildRecepients(theToList);
                // Each list becomes one header value; an empty list gives an empty string and its
                // header line is skipped below.
                string carbonCopies = BuildRecepients(theCcList);

                // Data (or message)
                cmd = Lookups.I.A(4277);
                Write(cmd);

                // 354 invites the message content; any other code records the reply, closes the
                // connection and returns false.
                if (!ReadResponse(354, out nStatusHundred, out response))
                {
                    LogResultAndCloseConnection(ref eResults, true, nStatusHundred, response);
                    return bOK;
                }

                cmd = string.Format(Lookups.I.A(4290), cfg.From) + Lookups.I.A(3650);
                Write(cmd);

                bool bCc = false;

                if (!string.IsNullOrEmpty(recepients))
                {
                    cmd = Lookups.I.A(4313) + recepients + Lookups.I.A(3650);
                    Write(cmd);

                    bCc = true;
                }

                if (!string.IsNullOrEmpty(carbonCopies))
                {
                    // The second label is used only when a To line was written; with Cc addresses
                    // alone they go out under the same label as To.
                    string strLabel = (bCc) ? Lookups.I.A(4322) : Lookups.I.A(4313);

                    cmd = strLabel + carbonCopies + Lookups.I.A(3650);
                    Write(cmd);
                }

                // Formats the current local time into the looked-up template.
                cmd = string.Format(Lookups.I.A(4331), DateTime.Now) + Lookups.I.A(3650);
                Write(cmd);

                cmd = Lookups.I.A(4412) + m_Package.MessageSubject + Lookups.I.A(3650);
                Write(cmd);

                Write(Lookups.I.A(4431));
                Write(Lookups.I.A(4470));
                Write(Lookups.I.A(3650));

                Write(Lookups.I.A(4632));
                Write(Lookups.I.A(4713));
                Write(Lookups.I.A(4766));
                Write(Lookups.I.A(3650));

                // The body goes out in a single Write with its own line breaks kept; only leading
                // periods are changed.
                Write(DotStuff(m_Package.MessageBody) + Lookups.I.A(3650));

                if (m_Package.Attachments != null)
                {
                    // Key supplies the attachment name placed in a header line; Value is the
                    // content stream.
                    foreach (KeyValuePair<string, Stream> attachment in m_Package.Attachments)
                    {
                        Write(Lookups.I.A(4632));
                        Write(Lookups.I.A(4833));
                        Write(Lookups.I.A(4914));
                        Write(Lookups.I.A(4985) + attachment.Key + Lookups.I.A(5072));
                        Write(Lookups.I.A(3650));

                        /* Write the base64 encoded file content */
                        byte[] byData = new byte[attachment.Value.Length];
                        // One Read call into a buffer sized by Length; the stream is read from its
                        // current position and is neither rewound nor disposed here.
                        attachment.Value.Read(byData, 0, (int)attachment.Value.Length);

                        string entire = Convert.ToBase64String(byData);

                        for (int i = 0; i < entire.Length; i += LINE_LIMIT)
                        {
                            // Shortens only the final chunk: for 200 characters, i takes 0, 76 and
                            // 152, and the last length is min(76, 48) = 48.
                            int length = Math.Min(LINE_LIMIT, entire.Length - i);
                            Write(entire.Substring(i, length) + Lookups.I.A(3650));
                        }
                    }
                }

                // Written after the last attachment, or right after the body when there are none;
                // the server's verdict is read by SendMail.
                Write(Lookups.I.A(5079));

                Write(Lookups.I.A(5164));

                bOK = true;
            }
            catch (Exception exc)
            {
                ErrorLog.Log(exc);
                eResults.Error = 554;
                eResults.Details = Lookups.I.A(5171);
            }

            return bOK;
        }

        /// <summary>
        /// Reads the response from the SMTP server instance.
        /// </summary>
        /// <param name="nExpectedStatus">Expected status (value)</param>
        /// <param name="nStatusHundred">Status mod 100</param>
        /// <param name="strResponse">Server reply</param>
        /// <returns>Status</returns>
        private bool ReadResponse(Int32 nExpectedStatus, out Int32 nStatusHundred, out string strResponse)
        {
            // Reads one complete reply. A line whose fourth character is '-' continues it, so
            // "250-first" then "250 last" takes two passes and leaves 250 from the last line, with
            // the looked-up suffix appended after each continuation line. An empty, short or
            // non-numeric line, or a read failure such as the timeout, stops the loop and returns
            // false with code 0; otherwise returns whether the last line's code equals
            // nExpectedStatus.
            nStatusHundred = 0;
            strResponse = string.Empty;

            var Result = new StringBuilder();

            bool bProcessed = false;

            string strLine = string.Empty;
            String strStatus = string.Empty;
            bool bErr = true;

            while (!bProcessed)
            {
                // Process lines sent back from the SMTP server until this server indicates that no more
                // lines are to be read...
                try
                {
                    strLine = m_SmtpReader.ReadLine();
                    // Reset per line so that a malformed later line of a multi-line reply fails
                    // the whole reply.
                    bErr = true;

                    bProcessed = true;
                    if (!string.IsNullOrEmpty(strLine))
                    {
                        int nLength = strLine.Length;
                        if (nLength >= 3)
                        {
                            strStatus = strLine.Substring(0, 3);
                            // nStatusHundred receives the full three-digit value, for example 354
                            // from "354 Start".
                            if (Int32.TryParse(strStatus.Trim(), out nStatusHundred))
                            {
                                bErr = false;

                                if (nLength >= 4)
                                {
                                    bProcessed = !strLine[3].Equals('-');
                                }

                                var ignore = Result.Append(bProcessed ? strLine
                                                                      : strLine + Lookups.I.A(3650));
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    ErrorLog.Log(exc);
                    bErr = true;
                    bProcessed = true;
                }
            }

            strResponse = Result.ToString();

            if (bErr)
            {
                nStatusHundred = 0;
                return (!bErr);
            }

            return (nStatusHundred == nExpectedStatus);
        }

        /// <summary>
        /// Formats each address with the looked-up template and adds the separator only between
        /// entries: for three addresses entryCount drops to 2 and 1 after the first two, adding a
        /// separator, and to 0 after the last, adding none. An empty list returns an empty string.
        /// </summary>
        private string BuildRecepients(List<string> addresses)
        {
            string result = string.Empty;

            var sb = new StringBuilder();
            int entryCount = addresses.Count;
            if (entryCount > 0)
            {
                // Iterate email address entries
                foreach (var address in addresses)
                {
                    var ignore = sb.Append(string.Format(Lookups.I.A(5232), address));

                    // NextEntry  
                    if ((entryCount = entryCount - 1) > 0)
                    {
                        // more addresses to process
                        sb.Append(Lookups.I.A(263));
                    }
                }
            }

            result = sb.ToString();
            return result;
        }

        /// <summary>
        /// Uses the known text for nStatus when DetailsOfStatusCode has one and falls back to the
        /// raw server reply; nStatus becomes the result's Error, so an unreadable reply records 0.
        /// </summary>
        private void LogResultAndCloseConnection(ref EmailResult theResult, bool bClose, int nStatus, String strResponse)
        {
            bool bDetailsOfStatusCode;
            String strDetails = Emailer.DetailsOfStatusCode(nStatus,
                                                            out bDetailsOfStatusCode);
            if (!bDetailsOfStatusCode)
            {
                strDetails = strResponse;
            }
            theResult.Error = nStatus;
            theResult.Details = String.Format(Lookups.I.A(580), theResult.Error, strDetails);

            ErrorLog.LogError(string.Format(Lookups.I.A(5243), theResult.Details));
            if (bClose)
            {
                CloseConnection();
            }
        }

        /// <summary>
        /// For "a\n.b" the second line becomes "..b"; a '\r' before each '\n' stays on the previous
        /// line, so a period after it is still detected, and lines are rejoined with the same '\n'.
        /// </summary>
        private static string DotStuff(string text)
        {
            // Doubles a leading period on each line so the server keeps it as content.
            if (string.IsNullOrEmpty(text)) { return text; }
            string[] lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Length > 0 && lines[i][0] == '.')
                {
                    lines[i] = "." + lines[i];
                }
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// UTF-8 bytes to base64; empty input or an encoding failure yields an empty string, which
        /// callers send as it is.
        /// </summary>
        private string Base64Encode(string strData)
        {
            /* Encode in Base64 */
            string strOut = string.Empty;
            if (!string.IsNullOrEmpty(strData))
            {
                System.Text.Encoding enc = new System.Text.UTF8Encoding();
                try
                {
                    strOut = Convert.ToBase64String(enc.GetBytes(strData));
                }
                catch (Exception exc)
                {
                    ErrorLog.Log(exc);
                }
            }
            return strOut;
        }

        /// <summary>
        /// Inverse of Base64Encode; malformed base64 is logged and yields an empty string.
        /// </summary>
        private string Base64Decode(string strData)
        {
            /* Decode a Base64 encoded string */
            string strOut = string.Empty;
            if (!string.IsNullOrEmpty(strData))
            {
                System.Text.Encoding enc = new System.Text.UTF8Encoding();
                try
                {
                    strOut = enc.GetString(Convert.FromBase64String(strData));
                }
                catch (Exception exc)
                {
                    ErrorLog.Log(exc);
                }
            }
            return strOut;
        }

        /// <summary>
        /// Joins userName, separator, userName, separator and password, base64-encodes them into
        /// one command and always returns true; the server's reply is left for SendMail's 235
        /// check.
        /// </summary>
        private bool DoAuthPlain(string userName, string password)
        {
            bool bOK = true;

            string plainText = userName + Lookups.I.A(5286) + userName + Lookups.I.A(5286) + password;
            string authCmd = Lookups.I.A(5289) + Base64Encode(plainText) + Lookups.I.A(3650);
            Write(authCmd);

            return bOK;
        }

        /// <summary>
        /// Expects two 334 prompts, one before the user name and one before the password; the reply
        /// after the password is left for SendMail's 235 check. A failed prompt returns false with
        /// that reply's code and text.
        /// </summary>
        private bool DoAuthLogin(string userName, string password, out Int32 nStatusHundred, out string strResponse)
        {
            bool bOK = false;

            nStatusHundred = 0;
            strResponse = string.Empty;

            Write(Lookups.I.A(5312));
            if (ReadResponse(334, out nStatusHundred, out strResponse))
            {
                Write(Base64Encode(userName) + Lookups.I.A(3650));
                if (ReadResponse(334, out nStatusHundred, out strResponse))
                {
                    Write(Base64Encode(password) + Lookups.I.A(3650));
                    bOK = true;
                }
            }

            return bOK;
        }

        private bool DoAuthCramMd5(string userName, string password, out Int32 nStatusHundred, out string strResponse)
        {
            bool bOK = false;

            nStatusHundred = 0;
            strResponse = string.Empty;

            Write(Lookups.I.A(5337));

            if (ReadResponse(334, out nStatusHundred, out strResponse))
            {
                // Skips the three-digit code and the character after it, then decodes the rest of
                // the 334 reply as the challenge.
                string challenge = Base64Decode(strResponse.Substring(4));
                // The password and decoded challenge go to HMAC_MD5.CreateDigest; the user name, a
                // separator and that digest are then base64-encoded into a single line.
                string digest = HMAC_MD5.CreateDigest(password, challenge);
                string digestLine = userName + Lookups.I.A(252) + digest;

                Write(Base64Encode(digestLine) + Lookups.I.A(3650));

                bOK = true;
            }

            return bOK;
        }
    }
}
