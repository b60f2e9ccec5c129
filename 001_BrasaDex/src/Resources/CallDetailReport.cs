/*
 * Provides column titles and one date pattern as const members of an instantiable class. Consts
 * are implicitly static, so they are reached through the type name and an instance carries
 * nothing.
 */
namespace Resources
{
    /// <summary>
    /// Column titles and the date format of the multi-call lifecycle report.
    /// </summary>
    public class CallDetailReport
    {
        public const string AcknowledgedStartColumnTitle = "Acknowledged Start";
        public const string AlertDurationColumnTitle = "Alert Duration";
        public const string BridgeStartColumnTitle = "Bridge Start";
        public const string CallDurationColumnTitle = "Call Duration";
        public const string CallIDColumnTitle = "Call ID";
        public const string CallerIdColumnTitle = "Caller ID";
        public const string CallerNameColumnTitle = "Caller Name";
        public const string ClearedStartColumnTitle = "Cleared Start";
        public const string ControllingGroupColumnTitle = "Controlling Group";
        public const string ControllingPartyColumnTitle = "Controlling Party";
        public const string ControllingRecipientColumnTitle = "Controlling Recipient";
        public const string DNISColumnTitle = "DNIS";
        /// <summary>
        /// This is a bare custom pattern for DateTime.ToString, not a {0:...} composite format.
        /// After the date part, 14:05:09 renders as "02:05:09 PM", and "/", ":" and "tt" follow the
        /// current culture. XSL_TransformUtilities.DATE_TIME_FORMAT holds the same text separately,
        /// so changing one leaves the other as it was.
        /// </summary>
        public const string DateTimeFormat = "MM/dd/yyyy hh:mm:ss tt";
        public const string DirectionColumnTitle = "Direction";
        /// <summary>
        /// These three names end in Title rather than ColumnTitle, unlike the rest, so code must
        /// use the names exactly as declared.
        /// </summary>
        public const string DisconnectReasonTitle = "Disconnect Reason";
        public const string DisconnectStartTitle = "Disconnect Start";
        public const string ForwardedFromColumnTitle = "Forwarded From";
        public const string ImrStartColumnTitle = "IMR Start";
        /// <summary>
        /// IsDisconnectTitle holds the header text "Disconnected", not a flag.
        /// </summary>
        public const string IsDisconnectTitle = "Disconnected";
        public const string LastOnHoldOriginColumnTitle = "Last On Hold Origin";
        public const string LastOnHoldRecipientColumnTitle = "Last On Hold Recipient";
        public const string LineStateColumnTitle = "Line State";
        public const string OfferedOriginColumnTitle = "Offered Origin";
        public const string OfferedRecipientColumnTitle = "Offered Recipient";
        public const string OfferedStartColumnTitle = "Offered Start";
        public const string OrganizationColumnTitle = "Organization";
        public const string OriginalStateColumnTitle = "Original State";
        /// <summary>
        /// The member name and its title differ here: PSColumnTitle supplies "Parking Slot".
        /// </summary>
        public const string PSColumnTitle = "Parking Slot";
        public const string PeerChainColumnTitle = "Peer Chain";
        public const string PortsColumnTitle = "Ports";
        public const string QueueGroupColumnTitle = "Queue Group";
        public const string SpannedStartColumnTitle = "Spanned Start";
        public const string UnparkStartColumnTitle = "Unpark Start";
        public const string UnparkedColumnTitle = "Unparked";
        public const string WrapupExpiresColumnTitle = "Wrap-up Expires";
    }
}
