/*
 * Keeps a process-wide debug log in a file, written either as plain text or AES-encrypted. The
 * static constructor reads a hex code from app settings. Only two exact values turn logging on,
 * and one of them selects plain text. It then creates a new file, named from a registry value, the
 * current UTC time, a plain-text marker and a configured tag, and writes a header line. Every
 * Write shares the one static stream under syncRoot, and Shutdown disposes it.
 */
namespace RenveTec
{
  using MelbeRa;
  using Microsoft.Win32;
  using Newtonsoft.Json;
  using System;
  using System.Diagnostics;
  using System.IO;
  using System.Net.NetworkInformation;
  using System.Security.Cryptography;
  using System.ServiceProcess;
  using System.Text;
  using System.Threading;

  internal sealed class DebugLog
  {
    private const string EnableSettingName = "Vl____A";
    private const ulong PlainLogCode = 13802727753454054927;
    private const ulong EncryptedLogCode = 717262897265365139;
    private const string TagSettingName = "Vl____E";
    private static readonly string logFileTag = string.Empty;
    private static readonly byte[] EncryptionIv = new byte[16]; // placeholder IV
    private static readonly byte[] EncryptionKey = new byte[32]; // placeholder key
    private static readonly object syncRoot = new object();
    private static AesManaged aes = null;
    private static CryptoStream cryptoStream = null;
    private static bool plainText = false;
    private static bool enabled = false;
    private static DebugLog instance = null;
    private static Stream stream = null;
    private readonly object instanceLock;
    static DebugLog()
    {
      string setting = System.Configuration.ConfigurationManager.AppSettings["Vl____A".A()];
      // A missing setting gives 0, and an unparseable one leaves ulong.MaxValue. Neither matches
      // either enabling code, so both cases leave logging disabled.
      ulong code = ulong.MaxValue;
      try
      {
        code = setting == null ? 0 : Convert.ToUInt64(setting, 16);
      }
      catch (Exception)
      {
      }
      logFileTag = System.Configuration.ConfigurationManager.AppSettings["Vl____E".A()];
      // Anything but an exact match disables logging; for example, "A3" parses to 163 and leaves
      // enabled false.
      enabled = code == 717262897265365139 || code == 13802727753454054927;
      plainText = code == 13802727753454054927;
      if (enabled)
      {
        syncRoot = syncRoot == null ? new object() : syncRoot;
        if (stream == null)
        {
          try
          {
            string pathFormat = "Vl____G".A();
            // FileMode.CreateNew throws if a file with the same name already exists. The catch
            // below then leaves stream null, so every Write returns without output even though
            // Enabled reports true.
            FileStream file = new FileStream(
              string.Format(pathFormat, Registry.GetValue("Vl____H".A(), "Vl____I".A(), "Vl____J".A()), DateTime.UtcNow, plainText ? "Vl____K".A() : "", logFileTag),
              FileMode.CreateNew,
              FileAccess.Write,
              FileShare.Read);
            if (!plainText)
            {
              aes = new AesManaged();
              // CryptoStream writes its last padded block only when it is disposed. Text after the
              // last complete 16-byte block reaches the file only when Shutdown disposes the
              // stream.
              cryptoStream = new CryptoStream(file, aes.CreateEncryptor(EncryptionKey, EncryptionIv), CryptoStreamMode.Write);
              stream = cryptoStream;
            }
            else
            {
              stream = file;
            }
            WriteLine(stream, "Vl____L".A());
            stream.Flush();
          }
          catch (Exception)
          {
            // Any failure while opening the file or writing the header leaves stream null, which
            // makes later writes no-ops.
            stream = null;
          }
        }
      }
    }
    private DebugLog()
    {
      instanceLock = instanceLock == null ? new object() : instanceLock;
    }
    #region P

    public static bool Enabled
    {
      get
      {
        return enabled;
      }
    }

    private static DebugLog Instance
    {
      get
      {
        // The instance is created lazily under the same lock that guards the stream. Shutdown
        // resets it to null.
        lock (syncRoot)
        {
          return instance = instance == null ? new DebugLog() : instance;
        }
      }
    }

    #endregion P

    #region U

    /// <summary>
    /// The static constructor runs only once, so after Shutdown sets enabled to false, logging
    /// stays off for the rest of the process.
    /// </summary>
    public static void Shutdown()
    {
      lock (syncRoot)
      {
        instance = null;
        enabled = false;
        if (stream != null)
        {
          stream.Dispose();
          stream = null;
        }
        if (cryptoStream != null)
        {
          cryptoStream.Dispose();
          cryptoStream = null;
        }
        if (aes != null)
        {
          aes.Dispose();
          aes = null;
        }
        plainText = false;
      }
    }

    #endregion U

    #region X

    public static void Write(string category, string format, params object[] args)
    {
      if (DebugLog.Instance.instanceLock != null && DebugLog.enabled)
      {
        lock (DebugLog.syncRoot)
        {
          // With no arguments, braces are doubled so that string.Format in WriteLine treats them
          // as literal text. For example, "a{b}" becomes "a{{b}}" and is written as "a{b}".
          if (args.Length == 0)
          {
            format = format.Replace("{", "{{").Replace("}", "}}");
          }

          if (DebugLog.stream == null)
          {
            return;
          }

          // A normal category gets a prefix with the UTC time, process id and managed thread id. A
          // continuation category's prefix is formatted with the category alone.
          if (!DebugLog.IsContinuation(category))
          {
            DebugLog.WriteRaw(DebugLog.stream, "Vl____F".A(), DateTime.UtcNow, category, Process.GetCurrentProcess().Id, Thread.CurrentThread.ManagedThreadId);
          }
          else
          {
            DebugLog.WriteRaw(DebugLog.stream, "Vl___Y".A(), category);
          }
          DebugLog.WriteLine(DebugLog.stream, format, args);

          // Flushing after every entry lets a plain-text file be read while the process runs.
          DebugLog.stream.Flush();
        }
      }
    }

    #endregion X

    #region Y

    public static void Write(string category, Func<string> message)
    {
      // The delegate runs only when logging is enabled, so building the message costs nothing
      // otherwise. The call goes to the params overload with no arguments, so braces in the text
      // are escaped.
      if (DebugLog.Enabled)
      {
        try
        {
          DebugLog.Write(category, message.Invoke());
        }
        catch (Exception ex)
        {
          DebugLog.Write(category, "Vl___M".A(), ex.Message);
          DebugLog.Write(category, "Vl____C".A(), ex.StackTrace);
        }
      }
    }

    private static bool IsContinuation(string category)
    {
      return category.StartsWith("Vl___Z".A()) || category.StartsWith("Vl___a".A());
    }

    private static void WriteRaw(Stream target, string format, params object[] args)
    {
      // ASCIIEncoding replaces each non-ASCII character with '?'.
      byte[] bytes = new ASCIIEncoding().GetBytes(string.Format(format, args));
      target.Write(bytes, 0, bytes.Length);
    }

    private static void WriteLine(Stream target, string format, params object[] args)
    {
      // The formatted message and Environment.NewLine are joined through a second format string,
      // so each entry ends its own line.
      byte[] bytes = new ASCIIEncoding().GetBytes(string.Format("Vl___b".A(), string.Format(format, args), Environment.NewLine));
      target.Write(bytes, 0, bytes.Length);
    }

    #endregion Y
  }
}
