namespace MelbeRa.IPC
{
    using System;

    /// <summary>
    /// Thrown when Inter Process Communication data cannot be read as the expected message.
    /// </summary>
    public class IPCException : Exception
    {
        /// <summary>Initializes a new instance of the <see cref="IPCException"/> class.</summary>
        /// <param name="message">What went wrong.</param>
        public IPCException(string message)
            : base(message)
        {
        }
    }
}
