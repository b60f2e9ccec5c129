using System;
using System.Net.Mail;

namespace MelbeRa
{
    /// <summary>
    /// Sends one e-mail package through the SMTP server its settings name.
    /// </summary>
    public class Emailer
    {
        /// <summary>
        /// The message to send
        /// </summary>
        private EmailPackage m_Package;

        /// <summary>
        /// Initializes a new instance of the <see cref="Emailer" /> class.
        /// </summary>
        /// <param name="package">The message and its destination settings</param>
        public Emailer(EmailPackage package)
        {
            m_Package = package;
        }

        /// <summary>
        /// Sends the package in one SMTP session
        /// </summary>
        /// <returns>The outcome of the session</returns>
        public EmailResult Send()
        {
            EmailResult result;
            SslTcpClient client = new SslTcpClient(m_Package.DestinationCfg.SMTPServer, m_Package);
            client.SendMail(out result);
            return result;
        }

        /// <summary>
        /// Names an SMTP reply code
        /// </summary>
        /// <param name="statusCode">The reply code</param>
        /// <param name="known">False when the code has no name; the caller then uses the server's text</param>
        /// <returns>The name of the code, or an empty string</returns>
        public static string DetailsOfStatusCode(Int32 statusCode, out bool known)
        {
            known = true;
            if (Enum.IsDefined(typeof(SmtpStatusCodeEx), statusCode))
                return ((SmtpStatusCodeEx)statusCode).ToString();

            if (Enum.IsDefined(typeof(SmtpStatusCode), statusCode))
                return ((SmtpStatusCode)statusCode).ToString();

            known = false;
            return string.Empty;
        }
    }
}
