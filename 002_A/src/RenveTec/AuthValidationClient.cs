/*
 * Sends a user id to another process over a named pipe. The constructor sets up a two-way pipe
 * client through the base class. SendUserId wraps the id in an AuthValidationUserId message, turns
 * it into bytes, and writes it only while the pipe reports a connection.
 */
namespace RenveTec
{
  using System;
  using System.IO.Pipes;
  using MelbeRa.IPC;

  public sealed class AuthValidationClient : MelbeRa.IPC.IPCClientBase, System.IDisposable
  {
    #region Constructors (1) 

    public AuthValidationClient()
        : base(string.Empty, "Vl____B".A(), System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.None)
    {
    }
    #endregion Constructors 

    #region Methods (3) 
    // Public methods (3) 

    public void Dispose()
    {
      base.Dispose();
    }

    public void SendUserId(long userId)
    {
      // When the pipe is not connected, the id is dropped without an error; nothing is queued or
      // retried.
      if (base.Stream.IsConnected)
      {
        MelbeRa.IPC.Messages.AuthValidationUserId message = new MelbeRa.IPC.Messages.AuthValidationUserId(userId);
        bool written = this.Write(message.ToByteArray());
      }
    }

    protected override bool Write(byte[] data)
    {
      return base.Write(data);
    }
    #endregion Methods 
  }
}
