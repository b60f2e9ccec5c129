using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace A
{
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses")]
    internal sealed class EncodedStrings
    {
        /// <summary>
        /// Filled once by the static constructor and read by Get; all string offsets point into
        /// this array.
        /// </summary>
        internal static readonly byte[] data;

        static EncodedStrings()
        {
            if (data == null)
            {
                /* the encoded bytes of the strings */
                String encodedString = "QWxsd29yeExvZ2dlclNlcnZpY2Uk";

                /* Decode the string using C# .NET code */
                var encodedBytes = System.Convert.FromBase64String(encodedString);
                encodedString = System.Text.Encoding.UTF8.GetString(encodedBytes, 0, encodedBytes.Length);

                /* Open the arrays package in the assembly */
                using (var encodedArraysPackage = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(encodedString))
                {
                    /* Decode the Arrays Package */
                    data = ResourceDecoder.Decode(97, encodedArraysPackage);
                }
            }
        }

        /// <summary>
        /// Reads a length prefix at offset, then that many bytes of UTF-16 text.
        /// </summary>
        internal static String Get(int offset)
        {
            int num = 0;
            /* [0, 0x7f] - one 7-bit byte for 8-bit string. */
            if ((data[offset] & 128) == 0)
            {
                num = data[offset];
                /* 7-bits for the length of the string. */
                offset += 1;
            }
            else if ((data[offset] & 64) == 0)
            {
                /* [0x80, 0x3f7f] - two bytes for 8-bit string. */
                num = ((data[offset] & 0x7f) << 8);
                // For example, bytes 0x81 0x02 give (0x01 << 8) | 0x02 = 258 bytes, which is 129
                // UTF-16 characters.
                num |= data[offset + 1];
                /* 7+8-bits for the length of the string. */
                offset += 2;
            }
            else
            {
                /* [0x4000, 0x1fffffff] four bytes. */
                num = ((data[offset] & 0x3f) << 24);
                // The top two bits are dropped by the 0x3f mask, leaving a 30-bit length.
                num |= (data[offset + 1] << 16);
                num |= (data[offset + 2] << 8);
                num |= (data[offset + 3]);
                /* 6+8+8+8-bits for the length of the string. */
                offset += 4;
            }

            // A zero length returns String.Empty without reading any text bytes.
            if (num < 1)
            {
                return String.Empty;
            }
            else
            {
                // num counts bytes, not characters; an odd length cuts the last UTF-16 character
                // in half.
                String _decodedString = Encoding.Unicode.GetString(data, offset, num);
                // Interning makes repeated lookups of the same offset return one shared instance.
                return (String.Intern(_decodedString));
            }
        }
    }
}
