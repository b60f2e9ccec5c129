namespace MelbeRa.IPC
{
    using System;
    using System.Text;

    /// <summary>
    /// Base of the Inter Process Communication messages: a name tag followed by the message's
    /// values. A string is written as its UTF-8 length (Int32) and bytes, a number as its bytes.
    /// </summary>
    public abstract class IPCMessageBase
    {
        /// <summary>The name tag.</summary>
        private readonly string name;

        /// <summary>Initializes a new instance of the <see cref="IPCMessageBase"/> class.</summary>
        /// <param name="name">The name tag that identifies the message.</param>
        protected IPCMessageBase(string name)
        {
            this.name = name;
        }

        /// <summary>Gets the name tag.</summary>
        public string Name
        {
            get
            {
                return this.name;
            }
        }

        /// <summary>Returns a byte array representation of the message.</summary>
        /// <returns>Array of bytes that represent the message.</returns>
        public abstract byte[] ToByteArray();

        /// <summary>Gets the bytes of a string: UTF-8 length, then the UTF-8 bytes.</summary>
        protected byte[] GetBytes(string value)
        {
            byte[] textBytes = Encoding.UTF8.GetBytes(value);
            byte[] data = new byte[sizeof(int) + textBytes.Length];
            Array.Copy(BitConverter.GetBytes(textBytes.Length), 0, data, 0, sizeof(int));
            Array.Copy(textBytes, 0, data, sizeof(int), textBytes.Length);
            return data;
        }

        /// <summary>Gets the bytes of a number.</summary>
        protected byte[] GetBytes(long value)
        {
            return BitConverter.GetBytes(value);
        }

        /// <summary>Reads a string written by <see cref="GetBytes(string)"/> and moves past it.</summary>
        protected string GetString(byte[] data, ref int position)
        {
            int length = BitConverter.ToInt32(data, position);
            position += sizeof(int);
            string value = Encoding.UTF8.GetString(data, position, length);
            position += length;
            return value;
        }

        /// <summary>Reads a number written by <see cref="GetBytes(long)"/> and moves past it.</summary>
        protected long GetInt64(byte[] data, ref int position)
        {
            long value = BitConverter.ToInt64(data, position);
            position += sizeof(long);
            return value;
        }
    }
}
