/*
 * Queues outgoing email for a ConsumerJob whose handler is doSendEmail, using settings read from
 * configuration parameters and reloaded when the email notification group changes. SendMessage
 * checks the cached settings and the message, writes the recipients into the settings, builds an
 * EmailPackage and enqueues it. doSendEmail retries delivery and logs each outcome. Start and
 * Shutdown switch the job on and off. Every path locks on the instance, so queueing, sending and
 * reloading run one at a time. Messages given while notifications are disabled or settings are
 * incomplete are dropped without error.
 */
namespace BrasaDex.BusinessLogic {
    using MelbeRa;
    using System;
    using System.Linq;
    using BrasaDex.DataAccess;
    using System.Threading.Tasks;
    using System.Text;
    using System.Collections.Generic;
    using System.IO;

    public class EmailNotifier {
        /// <summary>
        /// This is the number of delivery tries per package. It is also used to compute the 5 ×
        /// 1000 = 5000 ms pause after an unsent try.
        /// </summary>
        private const int DefaultSendAttempts = 5;

        #region Member Variables...
        /// <summary>
        /// Cached value of EmailNotificationsEnabled; when it is false, every SendMessage call is
        /// dropped.
        /// </summary>
        private bool m_isEnabled;
        /// <summary>
        /// configGetSettings replaces this whole object on each reload, and SendMessage writes To
        /// into it before building each package.
        /// </summary>
        private NotifyParamSet m_notifyCfg;

        /// <summary>
        /// Starts true so the first Start call starts the job. Start and Shutdown flip it under the
        /// lock, so repeated calls do nothing.
        /// </summary>
        private bool m_shutdown = true;
        private ConsumerJob<EmailPackage> m_theJob = null;
        #endregion

        #region Constructor...
        /// <summary>
        /// Builds the job before loading settings, then subscribes to config changes and reads the
        /// current values. SendMessage does not check m_shutdown, so packages can be enqueued
        /// before Start is called.
        /// </summary>
        public EmailNotifier() {
            // We'll use this to send messages so it's setup at construction...
            m_theJob = new ConsumerJob<EmailPackage>(this.doSendEmail);

            // We want to know when the configuration gertics are changed...
            RedisAccess.ConfigParamEvent += this.configChanged;

            // Update changes immediately...
            this.configGetSettings();
        }
        #endregion


        #region public void Start();
        public void Start() {
            lock (this) {
                if (m_shutdown) {
                    m_shutdown = false;
                    m_theJob.Start();
                }
            }
        }
        #endregion

        #region public void Shutdown();
        public void Shutdown() {
            lock (this) {
                if (!m_shutdown) {
                    m_shutdown = true;
                    m_theJob.HardStop();
                }
            }
        }
        #endregion

        #region public void SendMessage(string message, string subject, IEnumerable<string> recipients);
        public void SendMessage(string message, string subject, IEnumerable<string> recipients) {
            // Passes null attachments, so the package carries none.
            this.SendMessage(message, subject, recipients, null);
        }
        #endregion

        #region public void SendMessage(string message, string subject, IEnumerable<string> recipients, IDictionary<string, Stream> attachments);
        public void SendMessage(string message, string subject, IEnumerable<string> recipients, IDictionary<string, Stream> attachments) {
            lock (this) {
                // Every check must pass or the message is silently dropped: notifications enabled,
                // a server, sender and nonzero port, credentials when auth is required, a
                // non-empty body and subject, and at least one recipient. Because of
                // short-circuiting, a null recipients throws ArgumentNullException from Any only
                // when all earlier checks pass.
                if (m_isEnabled
                    && m_notifyCfg.SMTPServer != null
                    && m_notifyCfg.From != null
                    && m_notifyCfg.PortID != default(int)
                    && (!m_notifyCfg.RequiresAuth || (m_notifyCfg.UserID != null && m_notifyCfg.PWord != null))
                    && !String.IsNullOrEmpty(message)
                    && !String.IsNullOrEmpty(subject)
                    && recipients.Any()
                    ) {


                    var sb = new StringBuilder();
                    // Recipients are joined with commas and no spaces, so r1 and r2 become
                    // "r1,r2".
                    foreach (var recipient in recipients) {
                        if (sb.Length != 0) sb.Append(",");
                        sb.Append(recipient);
                    }
                    // To is set on the shared settings object before the package is built from it,
                    // which is one reason this runs inside the lock.
                    m_notifyCfg.To = sb.ToString();

                    var package = new EmailPackage(m_notifyCfg);
                    package.MessageBody = message;
                    package.MessageSubject = subject;
                    // The dictionary is copied, so later changes to the caller's dictionary do not
                    // reach the queued package. The Stream objects inside it are the same
                    // instances.
                    if (attachments != null) {
                        package.Attachments = new Dictionary<string, Stream>(attachments);
                    }
                    m_theJob.Enqueue(package);
                }
            }
        }
        #endregion

        #region private void doSendEmail(EmailPackage package);
        /// <summary>
        /// Send a queued email, retrying a few times before giving up.
        /// </summary>
        /// <param name="package">the email to send and its destination settings</param>
        private void doSendEmail(EmailPackage package) {
            // The lock is held for all attempts and pauses, so SendMessage, Start, Shutdown and
            // reloads wait until this package is finished.
            lock (this) {
                // Allows up to five tries; the loop exits early only on a successful send.
                for (int attempt = 0; attempt < DefaultSendAttempts; attempt++) {
                    try {
                        var mailer = new Emailer(package);
                        var result = mailer.Send();
                        // On success it logs the subject, the body with line breaks flattened to
                        // ", ", and the recipients, then returns, skipping the final failure log.
                        if (result.MessageSent) {
                            ErrorLog.LogError(
                                    @"[{0}] Message Sent: {1}, To: {2}",
                                    package.MessageSubject,
                                    package.MessageBody.Replace(Environment.NewLine, @", ").Replace("\n", @", "),
                                    package.DestinationCfg.To
                                );
                            return;
                        } else {
                            ErrorLog.LogError(
                                    @"[{0}] Message Not Sent: {1}, To: {2}",
                                    package.MessageSubject,
                                    package.MessageBody.Replace(Environment.NewLine, @", ").Replace("\n", @", "),
                                    package.DestinationCfg.To
                                );

                            // After an unsent result it waits 5000 ms before the next try. An
                            // exception skips this pause, and the next try starts at once.
                            Task.Delay(EmailNotifier.DefaultSendAttempts * 1000).Wait();
                        }
                    } catch (Exception e) {
                        // An exception from building or sending is logged and counts as a used
                        // attempt.
                        ErrorLog.Log(e);
                    }
                }

                    // Reached only after all five tries fail; logs the message once more as not
                    // sent.
                    ErrorLog.LogError(
                        @"[{0}] Message Not Sent: {1}, To: {2}",
                        package.MessageSubject,
                        package.MessageBody.Replace(Environment.NewLine, @", ").Replace("\n", @", "),
                        package.DestinationCfg.To
                    );
            }
        }
        #endregion

        #region private void configGetSettings();
        /// <summary>
        /// Load the email notification settings from the configuration variables.
        /// </summary>
        private void configGetSettings() {

            // A fresh object replaces the old one, so any value missing from configuration reverts
            // to its default instead of keeping the earlier value.
            m_notifyCfg = new NotifyParamSet();
            m_notifyCfg.NotifyType = NotifyOnTypes.Error | NotifyOnTypes.Warning;

            using (var ee = new ExclusiveEntities()) {
                this.m_isEnabled = ConfigParameters.GetParamBool(ee, "EmailNotificationsEnabled");
                m_notifyCfg.UserID = ConfigParameters.DecryptParamString(ee, "EmailNotificationsUserID");
                m_notifyCfg.PWord = ConfigParameters.DecryptParamString(ee, "EmailNotificationsPWord");
                m_notifyCfg.SMTPServer = ConfigParameters.GetParamString(ee, "EmailNotificationsSMTP");

                // Only NONE, AUTO and TLS are recognised, mapping to None, Implicit and Explicit.
                // Any other value, or a missing one, leaves SecureType at its default.
                var sec = ConfigParameters.GetParamString(ee, "EmailNotificationsSecureType");
                if (sec != null) {
                    switch (sec) {
                        case "NONE":
                            m_notifyCfg.SecureType = NotifySecureTypes.None;
                            break;
                        case "AUTO":
                            m_notifyCfg.SecureType = NotifySecureTypes.Implicit;
                            break;
                        case "TLS":
                            m_notifyCfg.SecureType = NotifySecureTypes.Explicit;
                            break;
                    }
                }

                long tlng;
                // If the port is missing or not numeric, PortID stays 0 and SendMessage drops
                // every message.
                if (ConfigParameters.TryGetParamNumeric(ee, "EmailNotificationsPort", out tlng)) {
                    m_notifyCfg.PortID = (int)tlng;
                }

                m_notifyCfg.RequiresAuth = ConfigParameters.GetParamBool(ee, "EmailNotificationsRequiresAuth");

                m_notifyCfg.From = ConfigParameters.GetParamString(ee, "EmailNotificationsFrom");
            }
        }
        #endregion

        #region private void configChanged(ConfigParamGroup group);
        /// <summary>
        /// Callback to react to config changes which updates our local cached values.
        /// </summary>
        /// <param name="group"></param>
        private void configChanged(RedisAccess.ConfigParamGroup group, string key) {
            // Runs under the lock so a reload cannot swap the settings while SendMessage or
            // doSendEmail is using them. Only the EmailNotifications group triggers a reload, and
            // key is not used.
            lock (this) {
                switch (group) {
                    case RedisAccess.ConfigParamGroup.EmailNotifications:
                        this.configGetSettings();
                        break;
                }
            }
        }
        #endregion

        /// <summary>
        /// Holds the four SendMessage arguments as settable properties.
        /// </summary>
        private class PendingMessage {
            string message;
            string subject;
            IEnumerable<string> recipients;
            IDictionary<string, Stream> attachments;

            public string Message { get { return message; } set { message = value; } }
            public string Subject { get { return subject; } set { subject = value; } }
            public IEnumerable<string> Recipients { get { return recipients; } set { recipients = value; } }
            public IDictionary<string, Stream> Attachments { get { return attachments; } set { attachments = value; } }
        }
    }
}
