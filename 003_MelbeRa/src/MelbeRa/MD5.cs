/*
 * Computes MD5 digests in two ways. The three-array Checksum runs a managed MD5: MD5_New sets up a
 * context and per-thread work buffers, and MD5_Add feeds each array through a 64-byte carry
 * buffer, transforming every full block. MD5_Final then pads and appends the bit length, and
 * MD5_Sum16 writes the four state words out as 16 bytes. The one-array Checksum and ChecksumString
 * use the framework MD5 provider instead. The managed path shares the per-thread M_Buffer and
 * M_Byte between the transform and the byte-swap helper, so MD5_New must run on the calling thread
 * before any Add.
 */
using System;

namespace MelbeRa
{
    /// <summary>
    /// What this class is:
    /// Pure MD5 manged code implementation. No access to unsafe code needed
    /// </summary>
    public class MD5
    {
        /// <summary>
        /// This is the block size in bytes; MD5_Add and MD5_Final fill and transform
        /// RemainingBuffer in units of this size.
        /// </summary>
        public const Int32 MD5_BLOCK_BYTE_COUNT = 64;
        private const Int32 Md5BlockByteCount = 64;
        // Work buffer to store intermediate data
        [ThreadStatic]
        private static UInt32[] M_Buffer = new UInt32[16];
        // Used to reverse byte order inside word
        [ThreadStatic]
        private static byte[] M_Byte = null;
        // Least significant 32 bits of T[i] for 0 < i < 65
        // See http://www.w3.org/TR/1998/REC-DSig-label/#sig-algMD5 for calculation details
        private static UInt32[] M_T =   { 0x00000000,0xd76aa478,0xe8c7b756,0x242070db,0xc1bdceee,
                                          0xf57c0faf,0x4787c62a,0xa8304613,0xfd469501,0x698098d8,
                                          0x8b44f7af,0xffff5bb1,0x895cd7be,0x6b901122,0xfd987193,
                                          0xa679438e,0x49b40821,0xf61e2562,0xc040b340,0x265e5a51,
                                          0xe9b6c7aa,0xd62f105d,0x02441453,0xd8a1e681,0xe7d3fbc8,
                                          0x21e1cde6,0xc33707d6,0xf4d50d87,0x455a14ed,0xa9e3e905,
                                          0xfcefa3f8,0x676f02d9,0x8d2a4c8a,0xfffa3942,0x8771f681,
                                          0x6d9d6122,0xfde5380c,0xa4beea44,0x4bdecfa9,0xf6bb4b60,
                                          0xbebfbc70,0x289b7ec6,0xeaa127fa,0xd4ef3085,0x04881d05,
                                          0xd9d4d039,0xe6db99e5,0x1fa27cf8,0xc4ac5665,0xf4292244,
                                          0x432aff97,0xab9423a7,0xfc93a039,0x655b59c3,0x8f0ccc92,
                                          0xffeff47d,0x85845dd1,0x6fa87e4f,0xfe2ce6e0,0xa3014314,
                                          0x4e0811a1,0xf7537e82,0xbd3af235,0x2ad7d2bb,0xeb86d391 };
        //Standard work buffer for init
        private static byte[] M_Padding = { 0x80,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
                                            0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
                                            0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
                                            0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
                                            0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
                                            0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
                                            0x00,0x00,0x00,0x00 };

        //Structure to store the md5 information for transformation passes
        private class Md5ctx
        {
            /// <summary>
            /// True on big-endian machines. There, message words read in and the length and state
            /// written out have to be byte-reversed to keep the little-endian order MD5 uses.
            /// </summary>
            public Boolean NeedSwap;
            /// <summary>
            /// Counts the bytes waiting in RemainingBuffer; between MD5_Add calls it stays in the
            /// range 0 to 63.
            /// </summary>
            public Int32 RemainingBufferSize;
            /// <summary>
            /// Running total of the input length in bits, which MD5_Final appends.
            /// </summary>
            public Int64 MessageLengthBits;
            /// <summary>
            /// The four-word hash state A, B, C, D, which each transform adds into.
            /// </summary>
            public UInt32[] ShiftBuffer;
            public byte[] RemainingBuffer;

            /// <summary>
            /// Allocates the 64-byte carry buffer and the four-word state; MD5_New sets their
            /// starting values.
            /// </summary>
            public Md5ctx()
            {
                RemainingBuffer = new byte[MD5_BLOCK_BYTE_COUNT];
                ShiftBuffer = new UInt32[4];
            }
        }
        /// <summary>
        /// Method: Checksum - Compute a 16-byte (128-bit) checksum
        /// </summary>
        /// <param name="privateKey">A byte array of a private key</param>
        /// <param name="macAddr"> A byte array of a mac address</param>
        /// <param name="featureKey"> A byte array of a feature key</param>
        /// <returns>A byte array of a 16-byte checksum</returns>
        public static byte[] Checksum(byte[] privateKey, byte[] macAddr, byte[] featureKey)
        {
            // The order New, Add, Final, Sum16 is required. The three arrays are hashed as if laid
            // end to end, so Checksum(a, b, c) equals the digest of their concatenation. A null
            // argument throws in MD5_Add.
            Md5ctx ctx = null;
            byte[] bytesum = new byte[16];

            // Initialize
            MD5_New(out ctx);

            // Add data
            MD5_Add(ref ctx, privateKey);

            // Add data
            MD5_Add(ref ctx, macAddr);

            // Add data
            MD5_Add(ref ctx, featureKey);


            // Finalize, and get bytesum
            MD5_Final(ref ctx);
            // bytesum is a fresh 16-byte array, exactly the size MD5_Sum16 fills.
            MD5_Sum16(ctx, ref bytesum);
            return bytesum;
        }

        public static string ChecksumString(string input)
        {
            // Non-ASCII characters become '?' before hashing. The result is 32 lowercase hex
            // digits, with BitConverter's dashes removed.
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            inputBytes = Checksum(inputBytes);
            string rv = BitConverter.ToString(inputBytes);
            return (rv.Replace("-", "").ToLower());
        }
        public static byte[] Checksum(byte[] input)
        {
            // The name is fully qualified so it refers to the framework class rather than
            // MelbeRa.MD5. This overload never touches the managed code below.
            System.Security.Cryptography.MD5 c = new System.Security.Cryptography.MD5CryptoServiceProvider();
            return c.ComputeHash(input);
        }

        /// <summary>
        /// Method: MD5_New - Method to initialize the Md5ctx data structure for usage
        /// </summary>
        /// <param name="context">The structure that will be populated</param>
        private static void MD5_New(out Md5ctx context)
        {
            context = new Md5ctx();

            // Check endianess
            context.NeedSwap = !BitConverter.IsLittleEndian;

            // Prepare states
            context.RemainingBufferSize = 0;
            context.MessageLengthBits = 0;
            // These are the standard MD5 starting state words that each digest begins from.
            context.ShiftBuffer[0] = 0x67452301;
            context.ShiftBuffer[1] = 0xefcdab89;
            context.ShiftBuffer[2] = 0x98badcfe;
            context.ShiftBuffer[3] = 0x10325476;

            //Prompt this method to allocate the M_Byte and M_Buffer
            M_Byte = new byte[4];
            M_Buffer = new UInt32[16];
        }

        /// <summary>
        /// Method: MD5_Add - Adds more bytes to the context. Call MD5_New before using
        /// </summary>
        /// <param name="context">The data structure to add the bytes to</param>
        /// <param name="input">The actual data to add in</param>
        private static void MD5_Add(ref Md5ctx context, byte[] input)
        {
            int available;
            int index;
            // A null input throws here.
            int input_length = input.Length;

            // Compute number of bytes mod 64
            context.MessageLengthBits += input_length << 3;

            // Get parts
            available = MD5_BLOCK_BYTE_COUNT - context.RemainingBufferSize;

            // Got enough data to transform buffer
            if (input_length >= available)
            {
                // Add bytes to buffer first
                Array.Copy(input, 0, context.RemainingBuffer,
                    context.RemainingBufferSize, available);
                // Transform
                MD5_Transformation(ref context, context.RemainingBuffer, 0);
                // Example: with 10 bytes buffered and 100 added, available is 54. Those 54 bytes
                // complete the buffer, which is then transformed, and index starts at 54. No
                // further full block fits because 118 exceeds 100, so the last 46 bytes are saved
                // at the start of the buffer.
                index = available;
                // Transform chunks of 64 bytes
                for (; index + MD5_BLOCK_BYTE_COUNT <= input_length; index += MD5_BLOCK_BYTE_COUNT)
                    MD5_Transformation(ref context, input, index);
                // Update left
                context.RemainingBufferSize = input_length - index;
                // Save remains if left
                if (context.RemainingBufferSize > 0)
                    Array.Copy(input, index, context.RemainingBuffer,
                        0, context.RemainingBufferSize);
            }
            else // Not enough data to do something
            {
                // Add data to backlog :)
                Array.Copy(input, 0, context.RemainingBuffer,
                    context.RemainingBufferSize, input_length);
                // Short input only accumulates, and no transform runs until 64 bytes are held.
                // Empty input adds nothing and leaves the buffer as it was.
                context.RemainingBufferSize += input_length;
            }
        }

        /// <summary>
        /// Method: MD5_Transformation - Transforms the data using shifts and addition cycles to obtain
        /// the transformation of data into an MD5 format
        /// </summary>
        /// <param name="context">The data to adjust</param>
        /// <param name="block">The raw block data to adjust</param>
        /// <param name="startIdx">The starting index of the block data</param>
        private static void MD5_Transformation(ref Md5ctx context, byte[] block, Int32 startIdx)
        {
            // The steps work on local copies of the state, which are added back into ShiftBuffer
            // only after all 64 steps; this chains each block to the ones before it.
            UInt32 A = context.ShiftBuffer[0];
            UInt32 B = context.ShiftBuffer[1];
            UInt32 C = context.ShiftBuffer[2];
            // On little-endian machines BlockCopy already lays the 64 bytes out as the sixteen
            // little-endian words MD5 expects. Big-endian machines assemble each word through
            // _swap_block4.
            UInt32 D = context.ShiftBuffer[3];


            // Set work buffer size to block length bytes
            if (!context.NeedSwap)
                Buffer.BlockCopy(block, startIdx, M_Buffer, 0, MD5_BLOCK_BYTE_COUNT);
            else
                // Reverse order each 4 bytes
                for (int i = 0; i < M_Buffer.Length; i++)
                    _swap_block4(block, startIdx + i * 4, ref M_Buffer[ i ]);

            /* Round 1. // Let [abcd k s i] denote the operation
                 a = b + ((a + F(b,c,d) + X[k] + T[i]) <<< s). */
            twistFF(ref A, B, C, D, 0, 7, 1);
            // Each step updates one register, cycling through A, D, C, B, while the other three
            // take the B, C, D slots. Round 1 reads words 0 to 15 in order with shifts 7, 12, 17
            // and 22. The last argument indexes M_T; entry 0 is never read, so passes 1 to 64 line
            // up with the table.
            twistFF(ref D, A, B, C, 1, 12, 2);
            twistFF(ref C, D, A, B, 2, 17, 3);
            twistFF(ref B, C, D, A, 3, 22, 4);

            twistFF(ref A, B, C, D, 4, 7, 5);
            twistFF(ref D, A, B, C, 5, 12, 6);
            twistFF(ref C, D, A, B, 6, 17, 7);
            twistFF(ref B, C, D, A, 7, 22, 8);

            twistFF(ref A, B, C, D, 8, 7, 9);
            twistFF(ref D, A, B, C, 9, 12, 10);
            twistFF(ref C, D, A, B, 10, 17, 11);
            twistFF(ref B, C, D, A, 11, 22, 12);

            twistFF(ref A, B, C, D, 12, 7, 13);
            twistFF(ref D, A, B, C, 13, 12, 14);
            twistFF(ref C, D, A, B, 14, 17, 15);
            twistFF(ref B, C, D, A, 15, 22, 16);


            /* Round 2. // Let [abcd k s i] denote the operation
                 a = b + ((a + G(b,c,d) + X[k] + T[i]) <<< s). */
            twistGG(ref A, B, C, D, 1, 5, 17);
            // Round 2 reads word (1 + 5i) mod 16 at step i, with shifts 5, 9, 14 and 20. For
            // example, step 3 gives 16 mod 16 = 0.
            twistGG(ref D, A, B, C, 6, 9, 18);
            twistGG(ref C, D, A, B, 11, 14, 19);
            twistGG(ref B, C, D, A, 0, 20, 20);

            twistGG(ref A, B, C, D, 5, 5, 21);
            twistGG(ref D, A, B, C, 10, 9, 22);
            twistGG(ref C, D, A, B, 15, 14, 23);
            twistGG(ref B, C, D, A, 4, 20, 24);

            twistGG(ref A, B, C, D, 9, 5, 25);
            twistGG(ref D, A, B, C, 14, 9, 26);
            twistGG(ref C, D, A, B, 3, 14, 27);
            twistGG(ref B, C, D, A, 8, 20, 28);

            twistGG(ref A, B, C, D, 13, 5, 29);
            twistGG(ref D, A, B, C, 2, 9, 30);
            twistGG(ref C, D, A, B, 7, 14, 31);
            twistGG(ref B, C, D, A, 12, 20, 32);


            /* Round 3. // Let [abcd k s t] denote the operation
            a = b + ((a + H(b,c,d) + X[k] + T[i]) <<< s). */
            twistHH(ref A, B, C, D, 5, 4, 33);
            // Round 3 reads word (5 + 3i) mod 16, so step 4 wraps 17 to 1. Its shifts are 4, 11,
            // 16 and 23.
            twistHH(ref D, A, B, C, 8, 11, 34);
            twistHH(ref C, D, A, B, 11, 16, 35);
            twistHH(ref B, C, D, A, 14, 23, 36);

            twistHH(ref A, B, C, D, 1, 4, 37);
            twistHH(ref D, A, B, C, 4, 11, 38);
            twistHH(ref C, D, A, B, 7, 16, 39);
            twistHH(ref B, C, D, A, 10, 23, 40);

            twistHH(ref A, B, C, D, 13, 4, 41);
            twistHH(ref D, A, B, C, 0, 11, 42);
            twistHH(ref C, D, A, B, 3, 16, 43);
            twistHH(ref B, C, D, A, 6, 23, 44);

            twistHH(ref A, B, C, D, 9, 4, 45);
            twistHH(ref D, A, B, C, 12, 11, 46);
            twistHH(ref C, D, A, B, 15, 16, 47);
            twistHH(ref B, C, D, A, 2, 23, 48);


            /* Round 4. // Let [abcd k s t] denote the operation
                 a = b + ((a + I(b,c,d) +  X[k] + T[i]) <<< s). */
            twistII(ref A, B, C, D, 0, 6, 49);
            // Round 4 reads word 7i mod 16, so step 3 gives 21 mod 16 = 5. Its shifts are 6, 10,
            // 15 and 21.
            twistII(ref D, A, B, C, 7, 10, 50);
            twistII(ref C, D, A, B, 14, 15, 51);
            twistII(ref B, C, D, A, 5, 21, 52);

            twistII(ref A, B, C, D, 12, 6, 53);
            twistII(ref D, A, B, C, 3, 10, 54);
            twistII(ref C, D, A, B, 10, 15, 55);
            twistII(ref B, C, D, A, 1, 21, 56);

            twistII(ref A, B, C, D, 8, 6, 57);
            twistII(ref D, A, B, C, 15, 10, 58);
            twistII(ref C, D, A, B, 6, 15, 59);
            twistII(ref B, C, D, A, 13, 21, 60);

            twistII(ref A, B, C, D, 4, 6, 61);
            twistII(ref D, A, B, C, 11, 10, 62);
            twistII(ref C, D, A, B, 2, 15, 63);
            twistII(ref B, C, D, A, 9, 21, 64);

            // Update states
            context.ShiftBuffer[0] += A;
            // These additions rely on UInt32 arithmetic wrapping modulo 2^32, the default
            // unchecked behaviour.
            context.ShiftBuffer[1] += B;
            context.ShiftBuffer[2] += C;
            context.ShiftBuffer[3] += D;
        }

        /// <summary>
        /// Method: _swap_block4 - Helper method to determine ordering of bytes
        /// </summary>
        /// <param name="src">Source byte data</param>
        /// <param name="srcOffset">Start offset to stream the integer value</param>
        /// <param name="dst">The unsigned 32-bit integer value to convert the byte[]</param>
        private static void _swap_block4(byte[] src, Int32 srcOffset, ref UInt32 dst)
        {
            //Reverse order
            M_Byte[0] = src[srcOffset + 3];
            M_Byte[1] = src[srcOffset + 2];
            M_Byte[2] = src[srcOffset + 1];
            M_Byte[3] = src[srcOffset];
            // Because the bytes were reversed into M_Byte, ToUInt32 on a big-endian machine yields
            // the little-endian reading of src. For example, bytes 01 02 03 04 give 0x04030201.
            dst = BitConverter.ToUInt32(M_Byte, 0);
        }

        /// <summary>
        /// Method: twistFF - Shifting and Adding of that tranforms data to MD5 format
        /// </summary>
        /// <param name="A">Accumulates the value for some arithmetic</param>
        /// <param name="B">Left-shift value</param>
        /// <param name="C">Right-shift value as half of a left-value complement</param>
        /// <param name="D">Last right-shift value as the other half of the left-value complement</param>
        /// <param name="bufferIndex">The index in the md5 work buffer</param>
        /// <param name="shift">The amount of digits to shift</param>
        /// <param name="pass">The pass number (1 - 64)</param>
        private static void twistFF(ref UInt32 A, UInt32 B, UInt32 C, UInt32 D, Int32 bufferIndex, Int32 shift, Int32 pass)
        {
            //Inner function means: (B and C) or ((not B) and D)
            A = A + ((B & C) | ((~B) & D)) + M_Buffer[bufferIndex] + M_T[pass];
            // Rotates A left by shift. Every call passes a shift between 4 and 23, so 32 - shift
            // stays in range; with shift 7, bit 31 moves to bit 6.
            A = (A << shift) | (A >> (32 - shift));
            // Only the ref register changes; B, C and D are passed by value.
            A = B + A;
        }

        /// <summary>
        /// Method: twistGG - Shifting and Adding of that tranforms data to MD5 format
        /// </summary>
        /// <param name="A">Accumulates the value for some arithmetic</param>
        /// <param name="B">Left-shift value</param>
        /// <param name="C">Right-shift value as half of a left-value complement</param>
        /// <param name="D">Last right-shift value as the other half of the left-value complement</param>
        /// <param name="bufferIndex">The index in the md5 work buffer</param>
        /// <param name="shift">The amount of digits to shift</param>
        /// <param name="pass">The pass number (1 - 64)</param>
        private static void twistGG(ref UInt32 A, UInt32 B, UInt32 C, UInt32 D, Int32 bufferIndex, Int32 shift, Int32 pass)
        {
            //Inner function means: (B and D) or (C and (not D))
            A = A + ((B & D) | (C & (~D))) + M_Buffer[bufferIndex] + M_T[pass];
            // This is the same rotate-and-add as twistFF; only the inner function differs.
            A = (A << shift) | (A >> (32 - shift));
            A = B + A;
        }

        /// <summary>
        /// Method: twistHH - Shifting and Adding of that tranforms data to MD5 format
        /// </summary>
        /// <param name="A">Accumulates the value for some arithmetic</param>
        /// <param name="B">Left-shift value</param>
        /// <param name="C">Right-shift value as half of a left-value complement</param>
        /// <param name="D">Last right-shift value as the other half of the left-value complement</param>
        /// <param name="bufferIndex">The index in the md5 work buffer</param>
        /// <param name="shift">The amount of digits to shift</param>
        /// <param name="pass">The pass number (1 - 64)</param>
        private static void twistHH(ref UInt32 A, UInt32 B, UInt32 C, UInt32 D, Int32 bufferIndex, Int32 shift, Int32 pass)
        {
            //Inner function means: B xor C xor D
            A = A + (B ^ C ^ D) + M_Buffer[bufferIndex] + M_T[pass];
            A = (A << shift) | (A >> (32 - shift));
            A = B + A;
        }

        /// <summary>
        /// Method: twistII - Shifting and Adding of that tranforms data to MD5 format
        /// </summary>
        /// <param name="A">Accumulates the value for some arithmetic</param>
        /// <param name="B">Left-shift value</param>
        /// <param name="C">Right-shift value as half of a left-value complement</param>
        /// <param name="D">Last right-shift value as the other half of the left-value complement</param>
        /// <param name="bufferIndex">The index in the md5 work buffer</param>
        /// <param name="shift">The amount of digits to shift</param>
        /// <param name="pass">The pass number (1 - 64)</param>
        private static void twistII(ref UInt32 A, UInt32 B, UInt32 C, UInt32 D, Int32 bufferIndex, Int32 shift, Int32 pass)
        {
            //Inner function means: C xor (B or (not D))
            A = A + (C ^ (B | (~D))) + M_Buffer[bufferIndex] + M_T[pass];
            A = (A << shift) | (A >> (32 - shift));
            A = B + A;
        }

        /// <summary>
        /// Method: MD5_Final - Called after all the transformations are needed.  Fills in the last
        /// bytes of the buffer for byte-shifting and such
        /// </summary>
        /// <param name="context">The md5ctx data structure to compute the final iteration on</param>
        private static void MD5_Final(ref Md5ctx context)
        {
            // available is the free space in the carry buffer. If more than 8 bytes are free,
            // padding fills up to byte 56 and the length takes bytes 56 to 63 of the same block.
            // Example: with 10 bytes held, 54 are free, so 46 padding bytes go to positions 10 to
            // 55.
            Int32 available;

            // Pad out to 56 mod 64.
            if ((available = MD5_BLOCK_BYTE_COUNT - context.RemainingBufferSize) > 8)
                Array.Copy(M_Padding, 0, context.RemainingBuffer, context.RemainingBufferSize, available - 8);
            else
            {
                // With 56 to 63 bytes held there is no room for the length. The block is filled to
                // 64 with padding and transformed, then a second block gets 56 more padding bytes
                // taken from offset available, past those already used. Example: with 60 held and
                // 4 free, padding 0 to 3 ends block one and padding 4 to 59 fills block two.
                Array.Copy(M_Padding, 0, context.RemainingBuffer, context.RemainingBufferSize, available);
                MD5_Transformation(ref context, context.RemainingBuffer, 0);
                Array.Copy(M_Padding, available, context.RemainingBuffer, 0, 56);
            }

            // Append length in bits and transform
            byte[] messageLengthBits = (BitConverter.GetBytes(context.MessageLengthBits));
            // GetBytes returns the 64-bit count in machine order, but MD5 needs it little-endian,
            // so big-endian machines write it byte-reversed. Example: 10 input bytes give a count
            // of 80.
            if (!context.NeedSwap)
                Array.Copy(messageLengthBits, 0, context.RemainingBuffer, 56, messageLengthBits.Length);
            else
            {
                context.RemainingBuffer[56] = messageLengthBits[7];
                context.RemainingBuffer[57] = messageLengthBits[6];
                context.RemainingBuffer[58] = messageLengthBits[5];
                context.RemainingBuffer[59] = messageLengthBits[4];
                context.RemainingBuffer[60] = messageLengthBits[3];
                context.RemainingBuffer[61] = messageLengthBits[2];
                context.RemainingBuffer[62] = messageLengthBits[1];
                context.RemainingBuffer[63] = messageLengthBits[0];
            }

            // This last transform leaves the digest in ShiftBuffer, and MD5_Sum16 must run next to
            // read it out.
            MD5_Transformation(ref context, context.RemainingBuffer, 0);
        }

        /// <summary>
        /// Method: MD5_Sum16 - Produces a 128-bit (16 byte) representative value to the MD5 encrypted bytes
        /// </summary>
        /// <param name="context"></param>
        /// <param name="checksum"></param>
        private static void MD5_Sum16(Md5ctx context, ref byte[] checksum)
        {
            // Each state word goes out least significant byte first, A into bytes 0 to 3 through D
            // into bytes 12 to 15. The big-endian branch reverses GetBytes to get the same layout.
            // checksum must hold at least 16 bytes.
            if (!context.NeedSwap)
            {
                Array.Copy(BitConverter.GetBytes(context.ShiftBuffer[0]), 0, checksum, 0, 4);
                Array.Copy(BitConverter.GetBytes(context.ShiftBuffer[1]), 0, checksum, 4, 4);
                Array.Copy(BitConverter.GetBytes(context.ShiftBuffer[2]), 0, checksum, 8, 4);
                Array.Copy(BitConverter.GetBytes(context.ShiftBuffer[3]), 0, checksum, 12, 4);
            }
            else
            {
                byte[] tmp = BitConverter.GetBytes(context.ShiftBuffer[0]);
                checksum[0] = tmp[3];
                checksum[1] = tmp[2];
                checksum[2] = tmp[1];
                checksum[3] = tmp[0];
                tmp = BitConverter.GetBytes(context.ShiftBuffer[1]);
                checksum[4] = tmp[3];
                checksum[5] = tmp[2];
                checksum[6] = tmp[1];
                checksum[7] = tmp[0];
                tmp = BitConverter.GetBytes(context.ShiftBuffer[2]);
                checksum[8] = tmp[3];
                checksum[9] = tmp[2];
                checksum[10] = tmp[1];
                checksum[11] = tmp[0];
                tmp = BitConverter.GetBytes(context.ShiftBuffer[3]);
                checksum[12] = tmp[3];
                checksum[13] = tmp[2];
                checksum[14] = tmp[1];
                checksum[15] = tmp[0];
            }
        }
    }
}
