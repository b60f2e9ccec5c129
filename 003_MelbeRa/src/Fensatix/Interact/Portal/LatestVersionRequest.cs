using System;
using System.Configuration;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

using Fensatix.Interact.Data;
using Fensatix.Interact.Server;
using MelbeRa;

namespace Fensatix.Interact.Portal
{
    /// <summary>
    /// Asks the portal for the latest version of a product: an HTTP GET of
    /// &lt;PortalAddress&gt;/latestversion?product=…&amp;version=…, answered with a JSON object.
    /// The portal address is the PortalAddress application setting.
    /// </summary>
    public class LatestVersionRequest : ServerRequest
    {
        /// <summary>Application setting holding the portal address (http://host:port[/path])</summary>
        private const string c_sAddressSetting = "PortalAddress";

        /// <summary>Path of the latest-version query below the portal address</summary>
        private const string c_sQueryPath = "/latestversion";

        /// <summary>Path part of the portal address</summary>
        private string m_sBasePath = string.Empty;

        /// <summary>The answer of the last successful Invoke</summary>
        private JSONResult m_Results;

        /// <summary>Default constructor</summary>
        public LatestVersionRequest()
        {}

        /// <summary>Gets or sets the product the portal is asked about</summary>
        public string UpgradeProduct { get; set; }

        /// <summary>Gets or sets the version running now</summary>
        public string Version { get; set; }

        /// <summary>Gets the answer of the last successful Invoke, or null</summary>
        public JSONResult Results
        {
            get
            {
                return m_Results;
            }
        }

        /// <summary>Sends the request and reads the answer</summary>
        /// <returns>true when the portal answered with a version record</returns>
        public bool Invoke()
        {
            m_Results = null;
            string address = ConfigurationManager.AppSettings[c_sAddressSetting];
            if (string.IsNullOrEmpty(address))
            {
                ErrorLog.LogWarning("LatestVersionRequest: no {0} setting", c_sAddressSetting);
                return false;
            }

            Uri portal = new Uri(address);
            m_sBasePath = portal.AbsolutePath.TrimEnd('/');
            if (!CreateRequest(new ServerLoginInfo { Host = portal.Host }, portal.Port) || !validResponse)
            {
                if (httpResponse != null)
                    httpResponse.Close();
                return false;
            }

            byte[] data = getResponseData();
            if (data == null || data.Length == 0)
            {
                return false;
            }

            using (MemoryStream stream = new MemoryStream(data))
            {
                m_Results = (JSONResult)new DataContractJsonSerializer(typeof(JSONResult)).ReadObject(stream);
            }
            return m_Results != null;
        }

        /// <summary>Builds the query part: product and running version</summary>
        protected override string requestDetails(string user, string pwd)
        {
            return string.Format("{0}{1}?product={2}&version={3}", m_sBasePath, c_sQueryPath,
                Uri.EscapeDataString(UpgradeProduct ?? string.Empty), Uri.EscapeDataString(Version ?? string.Empty));
        }

        /// <summary>The portal's answer</summary>
        [DataContract]
        public class JSONResult
        {
            /// <summary>Gets whether a newer version than the one sent exists</summary>
            [DataMember]
            public bool UpgradeAvailable { get; private set; }

            /// <summary>Gets the newer version</summary>
            [DataMember]
            public string UpgradeVersion { get; private set; }

            /// <summary>Gets the description of the newer version</summary>
            [DataMember]
            public string Description { get; private set; }

            /// <summary>Gets further information on the newer version</summary>
            [DataMember]
            public string AdditionalInfo { get; private set; }
        }
    }
}
