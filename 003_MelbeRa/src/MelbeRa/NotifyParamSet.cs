/*
 * Holds one notification configuration: an ID, the kind of event it covers, and the SMTP relay
 * details and mail headers used to send it. Every property passes straight through to its field
 * with no validation, so nulls and any port number are accepted. The copy constructor duplicates
 * all twelve values, and IsDifferent compares them one by one and reports whether any of them
 * differ.
 */
using System;

namespace MelbeRa
{
    /// <summary>
    /// Notification data management
    /// </summary>
    /// <remarks>
    /// Two entities can utilize notification.  A possibility to notify on a certain
    /// type of event.  An SMTP server that can send mail.
    /// </remarks>
    public class NotifyParamSet
    {
        /// <summary>
        /// The default SMTP port
        /// </summary>
        public const Int32 DFLT_SMTP_PORT = 25;

        /// <summary>
        /// The ID associated with this notification set
        /// </summary>
        private String m_ID;

        /// <summary>
        /// The kind of notifications to send under this notification set
        /// </summary>
        private NotifyOnTypes m_nType;

        /// <summary>
        /// The relaying server for notification
        /// </summary>
        private String m_strServer;

        /// <summary>
        /// The port to use on the server
        /// </summary>
        private Int32 m_nPortID;

        /// <summary>
        /// The server does or does not require authentication
        /// </summary>
        private Boolean m_bRequiresAuth;

        /// <summary>
        /// The user ID to log into the server
        /// </summary>
        private String m_strUserID;

        /// <summary>
        /// The password to log into the server
        /// </summary>
        private String m_strPWord;

        /// <summary>
        /// The security connection to this server
        /// </summary>
        private NotifySecureTypes m_nSecureType;

        /// <summary>
        /// The e:\mail header 'From'
        /// </summary>
        private String m_strFrom;

        /// <summary>
        /// The e:\mail header 'To'
        /// </summary>
        private String m_strTo;

        /// <summary>
        /// The e:\mail header 'Cc' - Carbon copy recipients
        /// </summary>
        private String m_strCc;

        /// <summary>
        /// The e:\mail header 'Bcc' - Blind Carbon copy recipients
        /// </summary>
        private String m_strBcc;

        /// <summary>
        /// Initializes a new instance of the <see cref="NotifyParamSet" /> class.
        /// </summary>
        public NotifyParamSet()
        {
            // Only the port gets a starting value, 25. The strings stay null, and the enum fields
            // and RequiresAuth keep their default values.
            PortID = DFLT_SMTP_PORT;
        }

        /// <summary>
        /// Copy constructor, makes copies of formatting
        /// </summary>
        /// <param name="orig">The Original to replicate</param>
        public NotifyParamSet(NotifyParamSet orig)
        {
            //Null safety
            if (orig != null)
            {
                // With a null orig nothing is copied, and because this() is not chained, PortID
                // stays at 0 rather than 25. Strings are immutable, so sharing the references
                // still lets either set change a value through its setters without affecting the
                // other.
                ID = orig.ID;
                NotifyType = orig.NotifyType;

                // All twelve values are copied, including the credentials, which IsDifferent also
                // compares.
                SMTPServer = orig.SMTPServer;
                PortID = orig.PortID;
                RequiresAuth = orig.RequiresAuth;
                UserID = orig.UserID;
                PWord = orig.PWord;
                SecureType = orig.SecureType;
                From = orig.From;
                To = orig.To;
                Cc = orig.Cc;
                Bcc = orig.Bcc;
            }
        }

        /// <summary>
        /// Gets or sets the ID associated with the notification
        /// </summary>
        public String ID
        {
            get
            {
                return m_ID;
            }
            // IsDifferent compares ID first with String.Equals, which is ordinal and
            // case-sensitive and treats two nulls as equal.
            set
            {
                m_ID = value;
            }
        }

        /// <summary>
        /// Gets or sets the notification target
        /// </summary>
        public NotifyOnTypes NotifyType
        {
            // NotifyType is compared together with SMTPServer in a single test inside IsDifferent,
            // and a mismatch in either returns true.
            get
            {
                return m_nType;
            }
            set
            {
                m_nType = value;
            }
        }

        /// <summary>
        /// Gets or sets the server
        /// </summary>
        public String SMTPServer
        {
            get
            {
                return m_strServer;
            }
            // The server name is stored as given, with no trimming or lookup. IsDifferent compares
            // it exactly, so "Host" and "host" count as different servers.
            set
            {
                m_strServer = value;
            }
        }

        /// <summary>
        /// Gets or sets the port to use on the relay server
        /// </summary>
        public Int32 PortID
        {
            get
            {
                return m_nPortID;
            }
            // Any Int32 is accepted, including zero or negative values, since nothing here checks
            // the range.
            set
            {
                m_nPortID = value;
            }
        }

        /// <summary>
        /// Gets or sets whether credentialized notification is required
        /// </summary>
        public Boolean RequiresAuth
        {
            // RequiresAuth does not gate UserID or PWord; those are stored, copied and compared
            // whether it is true or false.
            get
            {
                return m_bRequiresAuth;
            }
            set
            {
                m_bRequiresAuth = value;
            }
        }

        /// <summary>
        /// Gets or sets the userceName to use on the relay server
        /// </summary>
        public String UserID
        {
            get
            {
                return m_strUserID;
            }
            set
            {
                m_strUserID = value;
            }
        }

        /// <summary>
        /// Gets or sets the passweord to use on the relay server
        /// </summary>
        public String PWord
        {
            // The password is held as a plain string, copied by the copy constructor and compared
            // by ordinal equality.
            get
            {
                return m_strPWord;
            }
            set
            {
                m_strPWord = value;
            }
        }

        /// <summary>
        /// Gets or sets whether a security layer is needed to the relay server
        /// </summary>
        public NotifySecureTypes SecureType
        {
            get
            {
                return m_nSecureType;
            }
            // SecureType is compared by enum value in IsDifferent, and PortID is not adjusted when
            // the security type changes.
            set
            {
                m_nSecureType = value;
            }
        }

        /// <summary>
        /// Gets or sets the &from; header for the notification
        /// </summary>
        public String From
        {
            get
            {
                return m_strFrom;
            }
            set
            {
                m_strFrom = value;
            }
        }

        /// <summary>
        /// Gets or sets the &to; header for the notification
        /// </summary>
        public String To
        {
            get
            {
                return m_strTo;
            }
            // Each header is one string as given, and nothing here splits or checks a recipient
            // list. The same recipients in a different order therefore count as different in
            // IsDifferent.
            set
            {
                m_strTo = value;
            }
        }

        /// <summary>
        /// Gets or sets the &cc; header for the notifications
        /// </summary>
        public String Cc
        {
            get
            {
                return m_strCc;
            }
            set
            {
                m_strCc = value;
            }
        }

        /// <summary>
        /// Gets or sets the &bcc; header for the notification
        /// </summary>
        public String Bcc
        {
            get
            {
                return m_strBcc;
            }
            set
            {
                m_strBcc = value;
            }
        }// End of Bcc property

        /// <summary>
        /// Determines whether the information between two instances is different
        /// </summary>
        /// <param name="orig">The other instance to compare</param>
        /// <returns>True if different data, False if same data</returns>
        public bool IsDifferent(NotifyParamSet orig)
        {
            //This has to be the same ID.
            if (String.Equals(ID, orig.ID))
            {
                //Same notifier type and server
                if (this.NotifyType == orig.NotifyType &&
                    String.Equals(this.SMTPServer, orig.SMTPServer))
                {
                    //Same port
                    if (this.PortID == orig.PortID)
                    {
                        //Same requirements
                        if (this.RequiresAuth == orig.RequiresAuth)
                        {
                            //Same user information
                            if (String.Equals(this.UserID, orig.UserID))
                            {
                                //Same password
                                if (String.Equals(this.PWord, orig.PWord))
                                {
                                    //Same security
                                    if (this.SecureType == orig.SecureType)
                                    {
                                        //Same addressWho
                                        if (String.Equals(this.From, orig.From))
                                        {
                                            //Same addressees
                                            if (String.Equals(this.To, orig.To))
                                            {
                                                //Same ccs
                                                if (String.Equals(this.Cc, orig.Cc))
                                                {
                                                    //Same bccs
                                                    return !String.Equals(this.Bcc, orig.Bcc);
                                                }//end if cc properties are the same
                                            }//end if not the same To headers
                                        }//end if From headers are the same
                                    }//end if same security type
                                }//end if PWords are the same
                            }//end if UserID properties are the same
                        }//end if different RequiresAuth property
                    }//end if same SMTP port number
                }//end if same NotifierType and SMTP Server
            }//end if this ID is the same

            // Reached whenever any comparison fails; only a match on the first eleven values
            // reaches the Bcc test, whose result is negated. orig must not be null, since orig.ID
            // is read before anything else. Example: two sets that are equal except for Cc "a"
            // versus "A" fail at the Cc test and return true here.
            return true;
        }//end IsDifferent
    }//end class NotifyParamSet
}
