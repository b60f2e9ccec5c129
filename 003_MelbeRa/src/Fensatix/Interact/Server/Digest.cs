using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Fensatix.Interact.Server
{
    /// <summary>
    /// HTTP digest authentication (RFC 2617) data: who logs in where, and the fields of the
    /// server's challenge.
    /// </summary>
    internal class Digest
    {
        /// <summary>Scheme name that starts a digest challenge</summary>
        private const string c_sScheme = "Digest";

        /// <summary>One name=value or name="value" field of a challenge</summary>
        private static readonly Regex s_Field = new Regex("(\\w+)\\s*=\\s*(?:\"([^\"]*)\"|([^\\s,]+))");

        /// <summary>The challenge fields (realm, nonce, qop, opaque, algorithm ...) by lower-case name</summary>
        private readonly Dictionary<string, string> m_Fields = new Dictionary<string, string>();

        /// <summary>Gets or sets the URL the digest is made for</summary>
        public string URL { get; set; }

        /// <summary>Gets or sets the user name</summary>
        public string UserName { get; set; }

        /// <summary>Gets or sets the password</summary>
        public string Password { get; set; }

        /// <summary>Reads the fields of a WWW-Authenticate digest challenge</summary>
        /// <param name="data">the WWW-Authenticate header value</param>
        /// <returns>true when it is a digest challenge with a realm and a nonce</returns>
        public bool ParseData(string data)
        {
            m_Fields.Clear();
            if (string.IsNullOrEmpty(data) ||
                !data.TrimStart().StartsWith(c_sScheme + " ", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            foreach (Match field in s_Field.Matches(data.TrimStart().Substring(c_sScheme.Length)))
            {
                m_Fields[field.Groups[1].Value.ToLowerInvariant()] = field.Groups[2].Success ? field.Groups[2].Value
                                                                                             : field.Groups[3].Value;
            }

            return m_Fields.ContainsKey("realm") && m_Fields.ContainsKey("nonce");
        }
    }
}
