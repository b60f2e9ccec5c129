// Stand-in for Microsoft.Web.Administration's Binding (IIS's management library is not to be had):
// one <binding> of a site in applicationHost.config.
using System;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class Binding
    {
        internal Binding(XElement binding)
        {
            Protocol = (string)binding.Attribute("protocol");
            BindingInformation = (string)binding.Attribute("bindingInformation");
            CertificateStoreName = (string)binding.Attribute("certificateStoreName");

            // The certificate thumbprint is stored as hex text.
            string hash = (string)binding.Attribute("certificateHash") ?? string.Empty;
            CertificateHash = new byte[hash.Length / 2];
            for (int i = 0; i < CertificateHash.Length; i++)
            {
                CertificateHash[i] = Convert.ToByte(hash.Substring(i * 2, 2), 16);
            }
        }

        public string Protocol { get; private set; }

        /// <summary>address:port:host name</summary>
        public string BindingInformation { get; private set; }

        public string CertificateStoreName { get; private set; }

        public byte[] CertificateHash { get; private set; }
    }
}
