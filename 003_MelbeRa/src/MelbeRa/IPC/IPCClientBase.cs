namespace MelbeRa.IPC
{
    using System;
    using System.IO.Pipes;

    /// <summary>
    /// Client end of a named pipe. It connects when it is made; when no server answers in time
    /// the stream stays unconnected, which callers test with Stream.IsConnected.
    /// </summary>
    public class IPCClientBase : IDisposable
    {
        /// <summary>Time in milliseconds to wait for the pipe server.</summary>
        private const int ConnectTimeout = 1000;

        /// <summary>The pipe.</summary>
        private readonly NamedPipeClientStream stream;

        /// <summary>Initializes a new instance of the <see cref="IPCClientBase"/> class.</summary>
        /// <param name="serverName">The machine of the pipe server; empty means this machine.</param>
        /// <param name="pipeName">The pipe name.</param>
        /// <param name="direction">The pipe direction.</param>
        /// <param name="options">The pipe options.</param>
        public IPCClientBase(string serverName, string pipeName, PipeDirection direction, PipeOptions options)
        {
            // NamedPipeClientStream refuses an empty server name; "." is this machine.
            this.stream = new NamedPipeClientStream(string.IsNullOrEmpty(serverName) ? "." : serverName, pipeName, direction, options);
            try
            {
                this.stream.Connect(ConnectTimeout);
            }
            catch (Exception e)
            {
                ErrorLog.Log(e);
            }
        }

        /// <summary>Gets the pipe.</summary>
        public NamedPipeClientStream Stream
        {
            get
            {
                return this.stream;
            }
        }

        /// <summary>Closes the pipe.</summary>
        public void Dispose()
        {
            this.stream.Dispose();
        }

        /// <summary>Writes one message to the pipe.</summary>
        /// <param name="data">The message bytes.</param>
        /// <returns>True when all bytes were written.</returns>
        protected virtual bool Write(byte[] data)
        {
            try
            {
                this.stream.Write(data, 0, data.Length);
                this.stream.Flush();
                return true;
            }
            catch (Exception e)
            {
                ErrorLog.Log(e);
                return false;
            }
        }
    }
}
