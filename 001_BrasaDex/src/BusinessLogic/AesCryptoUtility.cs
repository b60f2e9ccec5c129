/*
 * Encrypts strings with AES into byte arrays or Base64 text, in two shapes: one where the caller
 * supplies and keeps the IV, and one where the provider's random IV is stored as the first block
 * of the output. Encryption writes the text as UTF-8 through a CryptoStream into memory, and
 * decryption reads it back through a decrypting CryptoStream and a StreamReader. EncryptToString
 * and DecryptFromString add Base64 on top of the IV-prefixed pair, so text from one can only be
 * read by the other with the same key. Every method is static and builds its own provider, so
 * calls share no state.
 */
namespace BrasaDex.BusinessLogic {
    using System;
    using System.Data.Entity;
    using System.Linq;
    using System.Security.Cryptography;
    using System.IO;
    using System.Web.Security;
    using System.Security.Policy;

    /// <summary>
    /// The instance constructor does nothing; every member is static.
    /// </summary>
    public class AesCryptoUtility {

        public AesCryptoUtility() {

        }

        /// <summary>
        /// The caller supplies both key and IV and must pass the same pair to Decrypt(byte[],
        /// byte[], byte[]), because the output holds only ciphertext. The key length (16, 24 or 32
        /// bytes) selects the AES key size, and the IV must be one 16-byte block or setting the
        /// property throws.
        /// </summary>
        public static byte[] Encrypt(string plainText, byte[] key, byte[] iv) {
            // An empty string is rejected with ArgumentNullException just like null, so an empty
            // message can never be encrypted.
            if (plainText == null || plainText.Length <= 0) throw new ArgumentNullException("plainText");
            if (key == null || key.Length <= 0) throw new ArgumentNullException("key");
            if (iv == null || iv.Length <= 0) throw new ArgumentNullException("iv");

            byte[] encrypted;

            using (var aes = new AesCryptoServiceProvider()) {
                aes.Key = key;
                aes.IV = iv;

                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using (var memoryStream = new MemoryStream()) {
                    using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write)) {
                        using (var streamWriter = new StreamWriter(cryptoStream)) {
                            streamWriter.Write(plainText);
                        }

                        // ToArray runs only after the writer's using block ends, because disposing
                        // the writer flushes it and disposes the CryptoStream, which writes the
                        // final padded block. With the default PKCS7 padding, 5 bytes of text give
                        // 16 bytes of output and 16 bytes give 32.
                        encrypted = memoryStream.ToArray();
                    }
                }
            }

            return encrypted;
        }

        /// <summary>
        /// AES128 Decrypt
        /// </summary>
        /// <param name="cipherText"></param>
        /// <param name="key"></param>
        /// <param name="iv"></param>
        public static string Decrypt(byte[] cipherText, byte[] key, byte[] iv) {
            // Empty arrays are rejected the same way as null.
            if (cipherText == null || cipherText.Length <= 0) throw new ArgumentNullException("cipherText");
            if (key == null || key.Length <= 0) throw new ArgumentNullException("key");
            if (iv == null || iv.Length <= 0) throw new ArgumentNullException("iv");

            string result = null;
            using (var aes = new AesCryptoServiceProvider()) {
                aes.Key = key;
                aes.IV = iv;
                // The key and IV must match the ones given to Encrypt. A mismatch usually ends in
                // a CryptographicException from the padding check, or in garbled text.
                ICryptoTransform dec = aes.CreateDecryptor(aes.Key, aes.IV);

                using (var mStream = new MemoryStream(cipherText)) {
                    using (var csDecryptor = new CryptoStream(mStream, dec, CryptoStreamMode.Read)) {
                        // The reader decodes as UTF-8 by default, which matches the writer in
                        // Encrypt, and ReadToEnd pulls every block through the decryptor.
                        using (var sReader =  new StreamReader(csDecryptor)) {
                            result = sReader.ReadToEnd();
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// AES128 Encrypt
        /// 
        /// The generated IV is prepended to the encrypted payload.
        /// </summary>
        /// <param name="plainText"></param>
        /// <param name="key"></param>
        public static byte[] Encrypt(string plainText, byte[] key) {
            if (plainText == null || plainText.Length <= 0) throw new ArgumentNullException("plainText");
            if (key == null || key.Length <= 0) throw new ArgumentNullException("key");

            byte[] encrypted;
            using (var aes = new AesCryptoServiceProvider()) {
                // Only the key is set, so the provider supplies a random IV. aes.IV is read both
                // for the encryptor and when prepending, and both reads return the same value.
                aes.Key = key;

                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using (var memoryStream = new MemoryStream()) {
                    using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write)) {
                        using (var streamWriter = new StreamWriter(cryptoStream)) {
                            streamWriter.Write(plainText);
                        }

                        // The output layout is the IV followed by the ciphertext, for example 16 +
                        // 16 = 32 bytes for up to 15 bytes of UTF-8 text. Decrypt(byte[], byte[])
                        // depends on this order.
                        encrypted = aes.IV.Concat(memoryStream.ToArray()).ToArray();
                    }
                }
            }

            return encrypted;
        }

        /// <summary>
        /// AES128 Decrypt
        /// </summary>
        /// <param name="cipherText"></param>
        /// <param name="key"></param>
        public static string Decrypt(byte[] cipherText, byte[] key) {
            if (cipherText == null || cipherText.Length <= 0) throw new ArgumentNullException("cipherText");
            if (key == null || key.Length <= 0) throw new ArgumentNullException("key");

            string result = null;
            using (var aes = new AesCryptoServiceProvider()) {
                aes.Key = key;

                // BlockSize is 128 bits, so the first 128 / 8 = 16 bytes are taken as the IV and
                // the rest is the ciphertext. Input shorter than 16 bytes gives a short IV, which
                // the provider rejects when it is assigned.
                aes.IV = cipherText.Take(aes.BlockSize / 8).ToArray();
                byte[] payload = cipherText.Skip(aes.BlockSize / 8).ToArray();
                
                ICryptoTransform dec = aes.CreateDecryptor(aes.Key, aes.IV);

                using (var mStream = new MemoryStream(payload)) {
                    using (var csDecryptor = new CryptoStream(mStream, dec, CryptoStreamMode.Read)) {
                        using (var sReader = new StreamReader(csDecryptor)) {
                            result = sReader.ReadToEnd();
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns Base64 of the IV-prefixed output, so 5 ASCII characters give 32 bytes and a
        /// 44-character string.
        /// </summary>
        public static string EncryptToString(string plainText, byte[] key) {
            // do aes encrypt
            byte[] encInfo = Encrypt(plainText, key);
            
            // turn into bs64
            string clean = Convert.ToBase64String(encInfo);

            return clean;
        }

        /// <summary>
        /// Reverses EncryptToString by decoding Base64 and then splitting off the IV. Text that is
        /// not valid Base64 throws FormatException before any decryption happens.
        /// </summary>
        public static string DecryptFromString(string cipherText, byte[] key) {
            // turn into byte array
            byte[] fromClean = Convert.FromBase64String(cipherText);

            // decrypt it into string
            string decrpytedFromKey = Decrypt(fromClean, key);
            return decrpytedFromKey;
        }
    }
}
