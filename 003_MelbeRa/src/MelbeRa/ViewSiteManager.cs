using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Microsoft.Web.Administration;

namespace MelbeRa
{
    /// <summary>
    /// Deals with IIS configuration for VIEW.
    /// </summary>
    public sealed class ViewSiteManager
    {
        const String VIEW_APPPOOL = "FensatixViewAppPool";
        const String FENSATIX_VIEW = "FensatixView";
        const String VIEW_SITE =    "FensatixViewSite";
        String m_ApplicationName;
        String m_SiteName;
        ServerManager m_ServerManager;
        Socket m_SrvSocket;

        public ViewSiteManager(Socket srvSocket, 
                               string siteName = null, 
                               string applicationName = null)
        {
            // A null site or application name falls back to a looked-up default. srvSocket may be
            // null; then a wildcard binding gives no URL.
            m_ServerManager = new ServerManager();
            m_SiteName = siteName != null ? siteName 
                                          : Lookups.I.A(5709);
            m_ApplicationName = applicationName != null ? applicationName 
                                                        : Lookups.I.A(5740);

            m_SrvSocket = srvSocket;
        }

        /// <summary>
        /// Get URL where the application resides
        /// </summary>
        public Uri ApplicationUrl
        {
            get
            {
                // Recomputed from the configuration on every read; null when no URL can be
                // derived.
                return GetApplicationUrl();
            }
        }

        /// <summary>
        /// Get URL where the view site resides
        /// </summary>
        public Uri ViewSiteUrl
        {
            get
            {
                return GetViewSiteURL();
            }
        }

        /// <summary>
        /// Gets URL of were the application is located
        /// </summary>
        private Uri GetApplicationUrl()
        {
            var viewSiteUrl = GetViewSiteURL();
            if (viewSiteUrl != null)
            {
                var builder = new UriBuilder(viewSiteUrl);
                if (builder != null)
                {
                    builder.Path = m_ApplicationName;
                    return builder.Uri;
                }
            }
            return null;
        }

        #region SSL Certificate Notes
        /* Per RFC2818, Section 3.1, certificates may contain one or more subjectAltName (
         * Alternative Name) elements for the servers.  Addtionally, there may be one or more
         * peer names specified as well.  These may be DNS names, IP addresses, peer names, and some
         * other elements.
         * 
         * RFC2818 defines two steps in matching up a hostname with a chosen certificate. The first
         * assuming that RFC3280 has been implemented, and the second being the fallback for certificates
         * that don't implement the SubjectAltNames.
         */
        #endregion

        private static string FindCertificateSubjectName(Binding theBinding)
        {
            // Having found an HTTPS binding, find the server certificate, which we expect
            // to be stored in the Local Computer/Personal node in the Certificate MMC.
            var store = new X509Store(theBinding.CertificateStoreName, StoreLocation.LocalMachine);
            // OpenExistingOnly makes a missing store throw instead of being created.
            store.Open(OpenFlags.OpenExistingOnly);
            var certs = store.Certificates;

            var sCertHash = BitConverter.ToString(theBinding.CertificateHash).Replace(Lookups.I.A(3251), "");
            // With validOnly true, an expired or untrusted certificate is not found.
            var cert = certs.Find(X509FindType.FindByThumbprint, sCertHash, true);

            // Only a single match is used; none or several give null.
            if (cert.Count == 1)
            {
                string subjectName = cert[0].SubjectName.Name;
                var subjectParts = subjectName.Split(new char[] { '/', ',' }, StringSplitOptions.None).Select(s => s.Trim());
                var cn = subjectParts.Where(s => s.StartsWith(Lookups.I.A(5654)))
                                     .Select(s => s.Substring(s.IndexOf(Lookups.I.A(5654)) + Lookups.I.A(5654).Length)).FirstOrDefault();

                string issuerName = cert[0].IssuerName.Name;
                var issuerParts = issuerName.Split(new char[] { '/', ',' }, StringSplitOptions.None).Select(s => s.Trim());
                var issuerCN = issuerParts.Where(s => s.StartsWith(Lookups.I.A(5654)))
                                     .Select(s => s.Substring(s.IndexOf(Lookups.I.A(5654)) + Lookups.I.A(5654).Length)).FirstOrDefault();

                if (cn != issuerCN) // If it's signed by itself, don't use it!
                {
                    if (cn == null || !cn.Contains(Lookups.I.A(1583)))
                    {
                        return null;
                    }

                    return cn;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets URL where the VIEW site resides
        /// </summary>
        private Uri GetViewSiteURL()
        {           
            UriBuilder builder = null;
            var bindings = m_ServerManager.Sites[m_SiteName].Bindings.Where(binding => binding.Protocol == Lookups.I.A(5661));
            var binding = bindings.FirstOrDefault();
            if (binding != null)
            {
                // Binding information has the form address:port:host name. Part 0 is the address
                // and part 1 the port, and the host name part is not used.
                var bindingParts = binding.BindingInformation.Split(new char[] { ':' });

                var port = 0;

                // The binding tells us which IP address they expect to be used, but
                // our machine might have more than one NIC through IP aliasing. We can only
                // initiate connections from the exact address of the NIC card, and not the
                // alias (e.g. wildcards). Therefore, we pull the actual SmtpService
                // local end point, which tells us which address it used to initiate the link.
                if (int.TryParse(bindingParts[1], out port))
                {
                    // We only support non-secure email server connections for VIEW (ie NO secure socket support between sender and recipient).
                    if (port > 0 && port != 443)
                    {
                        // Get the site application path we're hosting
                        var application = m_ServerManager.Sites[m_SiteName].Applications.Where(app => app.ApplicationPoolName == Lookups.I.A(5672)).FirstOrDefault();
                        if (application != null)
                        {
                            // Strip parents down to only meaningful base/child level
                            var appPath = application.Path.Substring(application.Path.LastIndexOf('/') + 1);

                            // Determine the IP address we would like to be reported
                            // as the site host: if the binding host is a wildcard, we
                            // query the local address in use on the actual socket
                            // connection to the SmtpService; otherwise the binding's
                            // address is used.

                            string host = null;

                            if (string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(bindingParts[0]))
                            {
                                if (bindingParts[0] == Lookups.I.A(5651))
                                {
                                    // Wildcard host
                                    if (m_SrvSocket != null)
                                    {
                                        // A loopback address or an unconnected socket leaves host
                                        // empty, and then no URL is returned.
                                        if (m_SrvSocket.IsBound && m_SrvSocket.Connected)
                                        {
                                            // What address did we use?
                                            IPAddress ipAddr = null;
                                            if (IPAddress.TryParse(((IPEndPoint)m_SrvSocket.LocalEndPoint).Address.ToString(),
                                                                    out ipAddr))
                                            {
                                                if (ipAddr != null)
                                                {
                                                    if (!(IPAddress.IsLoopback(ipAddr)))
                                                    {
                                                        host = ipAddr.ToString();
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Get specified host ip address
                                    IPAddress ipAddr = null;
                                    if (IPAddress.TryParse(bindingParts[0], out ipAddr))
                                    {
                                        // An address that does not parse, such as a host name,
                                        // also leaves host empty.
                                        if (ipAddr != null && !(IPAddress.IsLoopback(ipAddr)))
                                        {
                                            host = ipAddr.ToString();
                                        }
                                    }
                                }
                            }

                            if (!string.IsNullOrEmpty(host))
                            {
                                builder = new UriBuilder(binding.Protocol,
                                                        host,
                                                        port,
                                                        appPath);
                            }
                        }
                    }
                }
            }

            if (builder != null)
            {
                return builder.Uri;
            }

            return null;
        }
    }
}
