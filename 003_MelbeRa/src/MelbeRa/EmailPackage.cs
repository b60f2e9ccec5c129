using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeRa
{
    /// <summary>
    /// One e-mail waiting to be sent: its text, attachments and the settings of its destination.
    /// </summary>
    public class EmailPackage
    {
        /// <summary>
        /// The destination settings, a copy taken when the package is made
        /// </summary>
        private NotifyParamSet m_DestinationCfg;

        /// <summary>
        /// Initializes a new instance of the <see cref="EmailPackage" /> class.
        /// </summary>
        /// <param name="destinationCfg">The server and addresses to use; copied, so later changes
        /// of the caller's settings do not reach a package already queued</param>
        public EmailPackage(NotifyParamSet destinationCfg)
        {
            m_DestinationCfg = new NotifyParamSet(destinationCfg);
        }

        /// <summary>
        /// Gets the server and addresses the message goes to
        /// </summary>
        public NotifyParamSet DestinationCfg
        {
            get
            {
                return m_DestinationCfg;
            }
        }

        /// <summary>
        /// Gets or sets the subject line
        /// </summary>
        public String MessageSubject { get; set; }

        /// <summary>
        /// Gets or sets the message text
        /// </summary>
        public String MessageBody { get; set; }

        /// <summary>
        /// Gets or sets the attachments by file name, or null for none
        /// </summary>
        public Dictionary<string, Stream> Attachments { get; set; }
    }
}
