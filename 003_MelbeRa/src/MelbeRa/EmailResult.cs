using System;
using System.Collections.Generic;

namespace MelbeRa
{
    /// <summary>
    /// The outcome of one SMTP session.
    /// </summary>
    public class EmailResult
    {
        /// <summary>
        /// The refused recipients with the reply code the server gave for each
        /// </summary>
        private Dictionary<string, Int32> m_FailedDests = new Dictionary<string, Int32>();

        /// <summary>
        /// Gets or sets the SMTP reply code of the failure, or -1 when no reply existed
        /// </summary>
        public Int32 Error { get; set; }

        /// <summary>
        /// Gets or sets the description of the failure
        /// </summary>
        public String Details { get; set; }

        /// <summary>
        /// Gets or sets whether the server accepted the message
        /// </summary>
        public Boolean MessageSent { get; set; }

        /// <summary>
        /// Records a recipient the server refused
        /// </summary>
        /// <param name="address">The refused address</param>
        /// <param name="statusCode">The server's reply code</param>
        public void AddFailedDest(string address, Int32 statusCode)
        {
            m_FailedDests[address] = statusCode;
        }
    }
}
