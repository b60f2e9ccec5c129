using System;

namespace MelbeRa
{
    /// <summary>
    /// User name and password for logging in to a server.
    /// </summary>
    public class LoginInfo
    {
        /// <summary>
        /// Gets or sets the user name
        /// </summary>
        public String User { get; set; }

        /// <summary>
        /// Gets or sets the password
        /// </summary>
        public String Password { get; set; }
    }
}
