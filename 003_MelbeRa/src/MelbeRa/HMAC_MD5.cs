/*
 * Computes an HMAC-MD5 over a UTF-8 string with a UTF-8 key and returns it as 32 lowercase hex
 * characters. CreateDigest builds the inner and outer padded keys by hand and hashes twice through
 * GetMD5Hash. GetMD5Hash uses the framework MD5 and hands back both the raw bytes and their hex
 * form.
 */
using System.Text;
using System.Security.Cryptography;

namespace MelbeRa
{
    public class HMAC_MD5
    {
        /// <summary>
        /// Creates the digest.
        /// </summary>
        /// <param name="secretKey">The secret key.</param>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public static string CreateDigest(string secretKey, string data)
        {
            string resultRes = string.Empty;
            int i, j;

            byte[] keyOpad = new byte[64];
            byte[] keyIpad = new byte[64];

            // start out by storing key in pads
            for (i = 0; i < 64; i++)
            {
                // 0x5c and 0x36 are the HMAC outer and inner pad bytes. The key is later XORed
                // over them, and pad bytes past the key's end stay unchanged, which matches
                // padding the key with zeros to 64 bytes.
                keyOpad[i] = (0x5c);
                keyIpad[i] = (0x36);
            }

            // authentication, converts to pure byte arrays
            byte[] dataBytes = System.Text.Encoding.UTF8.GetBytes(data);
            byte[] keyBytes = System.Text.Encoding.UTF8.GetBytes(secretKey);

            // foreach byte in secret key
            // if it was small, we would need to pad it
            // since it is too big, we will change it according to the spec:
            // the 16 bytes of its MD5 hash become the key.
            byte[] keyBytesValid = keyBytes;
            // Only keys longer than 64 bytes are hashed down to 16 bytes. A 64-byte key is used as
            // is, so the XOR loop below never writes past index 63.
            if (keyBytes.Length > 64)
            {
                GetMD5Hash(keyBytes, out keyBytesValid);
            }
            for (i = 0; i < keyBytesValid.Length; i++)
            {
                keyOpad[i] = (byte)((int)keyOpad[i] ^ (int)keyBytesValid[i]);
                keyIpad[i] = (byte)((int)keyIpad[i] ^ (int)keyBytesValid[i]);
            }

            // inner = keyIpad + data, storing it all in one array
            // this can be changed, but it is easier to follow the spec this way.
            byte[] inner = new byte[keyIpad.Length + dataBytes.Length];
            // foreach byte in inner, set it to the keyIpad bytes
            j = 0;
            for (i = 0; i < keyIpad.Length; i++)
            {
                inner[j] = keyIpad[i];
                j++;
            }
            // foreach byte in inner, set it to the data bytes
            for (i = 0; i < dataBytes.Length; i++)
            {
                inner[j] = dataBytes[i];
                j++;
            }

            // call the MD5 hash and obtain the inner result
            byte[] innerHashedBytes;
            // Example: 10 data bytes give a 74-byte inner buffer, 64 pad bytes followed by the
            // data. Its 16 raw hash bytes feed the outer buffer.
            string innerResult = HMAC_MD5.GetMD5Hash(inner, out innerHashedBytes);

            // outer = keyOpad + innerResults
            byte[] outer = new byte[keyOpad.Length + innerHashedBytes.Length];
            // foreach byte in outer, set it to keyOpad bytes
            j = 0;
            for (i = 0; i < keyOpad.Length; i++)
            {
                outer[j] = keyOpad[i];
                j++;
            }
            // foreach byte in outer, set it to innerHashedBytes bytes
            for (i = 0; i < innerHashedBytes.Length; i++)
            {
                outer[j] = innerHashedBytes[i];
                j++;
            }

            // get the outer result
            byte[] outerHash;
            // The outer buffer is always 80 bytes, 64 pad bytes plus the 16-byte inner hash, and
            // its hex form is the result.
            resultRes = GetMD5Hash(outer, out outerHash);

            // return value
            return resultRes;
        }

        /// <summary>
        /// Gets the MD5 hash.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="hashedBytes">The hashed bytes.</param>
        /// <returns></returns>
        public static string GetMD5Hash(byte[] data, out byte[] hashedBytes)
        {
            //Save to local space
            StringBuilder hash = new StringBuilder();
            // The name is fully qualified because inside namespace MelbeRa the bare name MD5 would
            // bind to MelbeRa.MD5. Each byte becomes two lowercase hex digits, so a digest yields
            // 32 characters.
            hashedBytes = System.Security.Cryptography.MD5.Create().ComputeHash(data);

            foreach (byte bytes in hashedBytes)
                hash.Append(bytes.ToString("x2"));

            return hash.ToString();
        }
    }
}
