/*
 * Turns a stream with a four-byte header into bytes. The complement of the first header byte gives
 * flags: bit 2 means the body is DES-decrypted with an IV and key read from the stream, and bit 8
 * means the body, or the decrypted result, is inflated. Both steps write into static MemoryStreams
 * that all calls share, which is why Decode serializes work on syncRoot. When no flag is set, the
 * rest of the input is returned unchanged.
 */
using System;
using System.Linq;
using System.Text;
using BrasaDex;
using System.Linq.Expressions;
using System.Reflection;
using System.Data;
using BrasaDex.DataAccess;
using MelbeRa;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using System.Threading;

namespace A
{
    internal sealed class ResourceDecoder
    {
        // Fields
        private static object syncRoot = new object();
        /// <summary>
        /// A value of int.MaxValue tells DecodeCore to size the decrypt buffer from the input
        /// length, and int.MinValue for inflateCapacity means twice the stream length.
        /// </summary>
        private static int decryptCapacity = 0x7fffffff;
        private static int inflateCapacity = -2147483648;
        /// <summary>
        /// These buffers are reused between calls by resetting Position to 0.
        /// </summary>
        private static MemoryStream decryptBuffer = null;
        private static MemoryStream inflateBuffer = null;

        // Methods
        static ResourceDecoder()
        {
            decryptCapacity = 0x7fffffff;
            inflateCapacity = -2147483648;
            decryptBuffer = new MemoryStream(0);
            inflateBuffer = new MemoryStream(0);
            syncRoot = new object();
        }

        public ResourceDecoder()
        {
        }

        private static string GetAssemblyName(Assembly assembly)
        {
            string text = assembly.FullName;
            int index = text.IndexOf(',');
            if (index >= 0)
            {
                text = text.Substring(0, index);
            }
            return text;
        }

        /// <summary>
        /// Reads the 16 hex digits after "PublicKeyToken=" and returns them as 8 bytes in text
        /// order, so "0123456789abcdef" gives 01 23 … ef. The reverse is needed because
        /// BitConverter writes little-endian on common platforms. A token of "null" or any parse
        /// failure yields null.
        /// </summary>
        private static byte[] GetPublicKeyToken(Assembly assembly)
        {
            try
            {
                string fullName = assembly.FullName;
                int startIndex = fullName.IndexOf("PublicKeyToken=");
                if (startIndex < 0)
                {
                    startIndex = fullName.IndexOf("publickeytoken=");
                }
                if (startIndex < 0)
                {
                    return null;
                }
                // Skips the 15 characters of the "PublicKeyToken=" prefix.
                startIndex += 15;
                switch (fullName[startIndex])
                {
                    case 'n':
                    case 'N':
                        return null;
                }
                string s = fullName.Substring(startIndex, 16);
                long token = long.Parse(s, System.Globalization.NumberStyles.HexNumber);
                byte[] bytes = BitConverter.GetBytes(token);
                Array.Reverse(bytes);
                return bytes;
            }
            catch
            {
            }
            return null;
        }

        internal static byte[] Decode(Stream input)
        {
            byte[] buffer;
            // The lock keeps concurrent callers from writing into the shared static buffers at
            // once.
            Monitor.Enter(syncRoot);
            try
            {
                buffer = DecodeCore(0x61L, input);
            }
            finally
            {
                Monitor.Exit(syncRoot);
            }
            return buffer;
        }

        /// <summary>
        /// The version argument is not used. On HostProtectionException the core decode runs
        /// without the lock.
        /// </summary>
        internal static byte[] Decode(long version, Stream input)
        {
            try
            {
                return Decode(input);
            }
            catch (HostProtectionException)
            {
                return DecodeCore(0x61L, input);
            }
        }

        internal static byte[] DecodeCore(long version, Stream input)
        {
            Stream stream = input;
            MemoryStream result = null;
            // Example: a first byte of 0xF5 gives flags 0xFF0A, so bits 2 and 8 are both set and
            // the body is decrypted and then inflated. On an empty stream, ReadByte returns -1,
            // the flags come out as 0, and an empty array is returned.
            int flags = (int) (~((ushort) input.ReadByte()) & 0xffff);
            for (int i = 1; i < 4; i++)
            {
                input.ReadByte();
            }
            if ((((ushort) flags) & 2) != 0)
            {
                DESCryptoServiceProvider provider = new DESCryptoServiceProvider();
                byte[] iv = new byte[8];
                // The IV and then the key each take 8 bytes, matching DES's block and key sizes.
                input.Read(iv, 0, 8);
                provider.IV = iv;
                byte[] rgbKey = new byte[8];
                input.Read(rgbKey, 0, 8);
                bool keyEmpty = true;
                foreach (byte keyByte in rgbKey)
                {
                    if (keyByte != 0)
                    {
                        keyEmpty = false;
                        break;
                    }
                }
                // Only when all 8 stored key bytes are zero is the executing assembly's public key
                // token used as the key.
                if (keyEmpty)
                {
                    rgbKey = GetPublicKeyToken(Assembly.GetExecutingAssembly());
                }
                provider.Key = rgbKey;
                if (decryptBuffer == null)
                {
                    if (decryptCapacity == 0x7fffffff)
                    {
                        decryptBuffer.Capacity = (int) input.Length;
                    }
                    else
                    {
                        decryptBuffer.Capacity = decryptCapacity;
                    }
                }
                decryptBuffer.Position = 0L;
                ICryptoTransform inTransform = provider.CreateDecryptor();
                int inputBlockSize = inTransform.InputBlockSize;
                byte[] outputBuffer = new byte[inTransform.OutputBlockSize];
                byte[] inputBuffer = new byte[inTransform.InputBlockSize];
                int position = (int) input.Position;
                // Whole blocks are transformed while more than one block's worth remains. The
                // final 1 to 8 bytes go to TransformFinalBlock, which also removes the padding.
                for (; position < (input.Length - inputBlockSize); position += inputBlockSize)
                {
                    input.Read(inputBuffer, 0, inputBlockSize);
                    int count = inTransform.TransformBlock(inputBuffer, 0, inputBlockSize, outputBuffer, 0);
                    decryptBuffer.Write(outputBuffer, 0, count);
                }
                input.Read(inputBuffer, 0, (int) (input.Length - position));
                byte[] finalBlock = inTransform.TransformFinalBlock(inputBuffer, 0, (int) (input.Length - position));
                decryptBuffer.Write(finalBlock, 0, finalBlock.Length);
                // The decrypted bytes become the source for inflation when bit 8 is also set.
                stream = decryptBuffer;
                stream.Position = 0L;
                result = decryptBuffer;
            }
            if ((((ushort) flags) & 8) != 0)
            {
                if (inflateBuffer == null)
                {
                    if (inflateCapacity == -2147483648)
                    {
                        inflateBuffer.Capacity = ((int) stream.Length) * 2;
                    }
                    else
                    {
                        inflateBuffer.Capacity = inflateCapacity;
                    }
                }
                inflateBuffer.Position = 0L;
                DeflateStream inflater = new DeflateStream(stream, CompressionMode.Decompress);
                int count = 0x3e8;
                byte[] chunk = new byte[count];
                int read;
                // Reads 1000-byte chunks and stops after the first read that returns fewer than
                // 1000 bytes.
                do
                {
                    read = inflater.Read(chunk, 0, count);
                    if (read > 0)
                    {
                        inflateBuffer.Write(chunk, 0, read);
                    }
                }
                while (read >= count);
                result = inflateBuffer;
            }
            // Result is set whenever either flag was set. Otherwise the bytes after the header are
            // copied out as they are.
            if (result != null)
            {
                return result.ToArray();
            }
            byte[] remaining = new byte[input.Length - input.Position];
            input.Read(remaining, 0, remaining.Length);
            return remaining;
        }
    }
}
