/*
 * Holds a user's login details together with a target host, and produces a transport form of the
 * password. SecurePassword puts a 32-byte salt in front of the password's ASCII bytes, hashes the
 * result with MD5 and returns the digest as 32 uppercase hex characters.
 */
using System;
using System.Text;
using System.Security.Cryptography;

using MelbeRa;

namespace Fensatix.Interact.Data
{
    /// <summary>Encapsulates all login information - server-specific</summary>
    // Inherits from MelbeRa.LoginInfo
    public sealed class ServerLoginInfo : LoginInfo
    {
        /// <summary>Backing field for Host property.</summary>
        private string m_Host;

        /// <summary>Salt prefixed to the password before hashing.</summary>
        private byte[] m_Salt = new byte[32];

        /// <summary>Default constructor.</summary>
        public ServerLoginInfo()
        {
            // Host starts as an empty string rather than null.
            Host = string.Empty;
        }

        /// <summary>Copy-constructor, duplicates information.</summary>
        /// <param name="copyLogin">The login information to duplicate</param>
        public ServerLoginInfo(ServerLoginInfo copyLogin)
        {
            // copyLogin must not be null. The copy gets its own salt array from the field
            // initializer instead of sharing the one in copyLogin.
            this.User = copyLogin.User;
            this.Password = copyLogin.Password;
            this.Host = copyLogin.Host;
        }

        /// <summary>Gets or sets the connection target</summary>
        public string Host
        {
            get
            {
                return m_Host;
            }
            set
            {
                m_Host = value;
            }
        }

        /// <summary>Hashes the password in a format suitable for transport.</summary>
        public string SecurePassword()
        {
            // ASCII turns non-ASCII characters into '?'. Example: an 8-character password makes a
            // 40-byte buffer, with the salt at 0-31 and the password at 32-39. The 16-byte digest
            // then prints as 32 hex characters once the dashes are removed.
            byte[] PWBytes = System.Text.Encoding.ASCII.GetBytes(Password);
            byte[] pwBytes = new byte[PWBytes.Length + m_Salt.Length];
            //Prefix the salt
            Array.Copy(m_Salt, pwBytes, m_Salt.Length);

            //Combine the salt and the actual password
            Array.Copy(PWBytes, 0, pwBytes, m_Salt.Length, PWBytes.Length);

            //Hash it.
            String rv = BitConverter.ToString(MelbeRa.MD5.Checksum(pwBytes));

            //Return without dashes
            return (rv.Replace("-", ""));
        }//end SecurePassword
    }
}
