/*
 * Implements the RC4 stream cipher, in which encryption and decryption are the same XOR with a
 * key-derived byte stream, so each Encrypt and Decrypt pair here runs the same transform. kpGet
 * turns the key into a 256-byte permutation, and kpTransform steps that permutation once per input
 * byte to produce the output. String overloads encode the key and text as UTF-16 and wrap the
 * ciphertext in Base64. Byte overloads return arrays, and stream overloads process the input in 1
 * MiB chunks, writing each chunk before reading further.
 */
namespace IxlaVan.Backup.Encryption {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    public static class RC4 {
        #region Decryption

        /// <summary>
        /// RC4 encryption takes the same function for encrypting and decrypting so we
        /// make one encryption function the ecrypting and decrypting can use.
        /// </summary>
        /// <param name="key">key used for encrypt/decrypt</param>
        /// <param name="data">data to be encrypt/decrypt</param>
        public static string Decrypt(string key, string data) {
            Encoding enc = Encoding.Unicode;
            return enc.GetString(Encrypt(enc.GetBytes(key), Convert.FromBase64String(data)));
        }

        /// <summary>
        /// RC4 encryption takes the same function for encrypting and decrypting so we
        /// make one encryption function the ecrypting and decrypting can use.
        /// This version just takes a byte array in and returns a byte array (you need
        /// to use the single string one that we overrided for normal strings).
        /// </summary>
        /// <param name="key">key used for encrypt/decrypt</param>
        /// <param name="data">data to be encrypt/decrypt</param>
        public static byte[] Decrypt(byte[] key, byte[] data) {
            return transform(key, data).ToArray();
        }

        /// <summary>
        /// RC4 encryption takes the same function for encrypting and decrypting so we
        /// make one encryption function the ecrypting and decrypting can use.
        /// </summary>
        /// <param name="key">key used for encrypt/decrypt</param>
        /// <param name="inStream">data to be encrypt/decrypt</param>
        public static void Encrypt(byte[] key, Stream inStream, Stream outStream) {
            // A new permutation is built for each call, so every stream starts from the key's
            // initial state. The same array is then passed to every chunk and changed in place.
            var kp = kpGet(key);

            int inVal;
            var inBuffer = new List<byte>();
            // Bytes are read one at a time into a list and transformed once 1,048,576 bytes (1
            // MiB) have been collected, which bounds memory use for large streams.
            while ((inVal = inStream.ReadByte()) != -1) {
                inBuffer.Add(Convert.ToByte(inVal));

                // Flush processed bytes....
                if (inBuffer.Count == 1048576) {
                    // kpTransform is lazy, so the XOR happens here as each byte is enumerated and
                    // written. The buffer must not be cleared until this loop ends.
                    foreach (var outByte in kpTransform(kp, inBuffer)) {
                        outStream.WriteByte(outByte);
                    }

                    inBuffer.Clear();
                }
            }

            // Flush leftover bytes...
            if (inBuffer.Count > 0) {
                // Transforms the final partial chunk; an empty input stream writes nothing.
                foreach (var outByte in kpTransform(kp, inBuffer)) {
                    outStream.WriteByte(outByte);
                }

                inBuffer.Clear();
            }
        }

        /// <summary>
        /// RC4 encryption takes the same function for encrypting and decrypting so we
        /// make one encryption function the ecrypting and decrypting can use.
        /// This version just takes a byte array in and returns a byte array (you need
        /// to use the single string one that we overrided for normal strings).
        /// </summary>
        /// <param name="key">key used for encrypt/decrypt</param>
        /// <param name="inStream">data to be encrypt/decrypt</param>
        public static void Decrypt(byte[] key, Stream inStream, Stream outStream) {
            // Follows the same steps as the Encrypt stream overload, since RC4 decryption is the
            // identical transform.
            var kp = kpGet(key);

            int inVal;
            var inBuffer = new List<byte>();
            while ((inVal = inStream.ReadByte()) != -1) {
                inBuffer.Add(Convert.ToByte(inVal));

                // Flush processed bytes....
                if (inBuffer.Count == 1048576) {
                    foreach (var outByte in kpTransform(kp, inBuffer)) {
                        outStream.WriteByte(outByte);
                    }

                    inBuffer.Clear();
                }
            }

            // Flush leftover bytes...
            if (inBuffer.Count > 0) {
                foreach (var outByte in kpTransform(kp, inBuffer)) {
                    outStream.WriteByte(outByte);
                }

                inBuffer.Clear();
            }
        }

        #endregion

        #region Encryption

        /// <summary>
        /// RC4 encryption takes the same function for encrypting and decrypting so we
        /// make one encryption function the ecrypting and decrypting can use.
        /// </summary>
        /// <param name="key">key used for encrypt/decrypt</param>
        /// <param name="data">data to be encrypt/decrypt</param>
        public static string Encrypt(string key, string data) {
            Encoding enc = Encoding.Unicode;
            // Key and data are encoded as UTF-16, mostly two bytes per character, so "ab" becomes
            // a 4-byte key. The ciphertext is as long as the encoded data before Base64.
            return Convert.ToBase64String(Encrypt(enc.GetBytes(key), enc.GetBytes(data)));
        }

        /// <summary>
        /// RC4 encryption takes the same function for encrypting and decrypting so we
        /// make one encryption function the ecrypting and decrypting can use.
        /// This version just takes a byte array in and returns a byte array (you need
        /// to use the single string one that we overrided for normal strings).
        /// </summary>
        /// <param name="key">key used for encrypt/decrypt</param>
        /// <param name="data">data to be encrypt/decrypt</param>
        public static byte[] Encrypt(byte[] key, byte[] data) {
            // ToArray forces the lazy transform to run to the end over a permutation built just
            // for this call.
            return transform(key, data).ToArray();
        }
        #endregion

        #region Common Code
        static byte[] kpGet(byte[] key) {
            // Starts from the identity permutation 0 to 255.
            byte[] s = Enumerable.Range(0, 256)
                .Select(ToByte)
                .ToArray();
            int j = 0;
            for (int i = 0; i < 256; i++) {
                // Key bytes are mixed in cyclically, so a 5-byte key reuses key[0] at i = 5. An
                // empty key throws DivideByZeroException from i % 0, and & 255 keeps j within 0 to
                // 255.
                j = (j + key[i % key.Length] + s[i]) & 255;
                Swap(s, i, j);
            }

            return s;
        }

        static IEnumerable<byte> transform(byte[] key, IEnumerable<byte> data) {
            var s = kpGet(key);
            return kpTransform(s, data);
        }

        static IEnumerable<byte> kpTransform(byte[] kp, IEnumerable<byte> data) {
            int i = 0;
            int j = 0;

            // i and j are captured by the lambda, so each enumerated byte advances them and swaps
            // entries in the caller's kp array. The output therefore depends on visiting bytes in
            // order.
            return data.Select((b) => {
                i = (i + 1) & 255;
                j = (j + kp[i]) & 255;

                Swap(kp, i, j);
                // Each output byte is the input byte XOR the permutation entry at (kp[i] + kp[j])
                // mod 256.
                return (byte)(((int)b) ^ kp[(kp[i] + kp[j]) & 255]);
            });
        }

        static void Swap(byte[] s, int i, int j) {
            byte c = s[i];
            s[i] = s[j];
            s[j] = c;
        }

        /// <summary>
        /// Used as a method group in kpGet's Select to turn 0 to 255 into bytes.
        /// </summary>
        static byte ToByte(int i) {
            return (byte)i;
        }
        #endregion
    }
}
