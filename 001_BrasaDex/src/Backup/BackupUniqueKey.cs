/*
 * Turns a backup Guid into the byte key passed to the RC4 calls in Backup.
 */
using System;
using System.Linq;

namespace BrasaDex.Backup {
    class BackupUniqueKey {
        static readonly byte[] saltOne = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        static readonly byte[] saltTwo = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        static readonly byte[] saltThree = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        readonly Guid key;

        public BackupUniqueKey(Guid key) {
            this.key = key;
        }

        public byte[] Key {
            get {
                // Splits the Guid's 16 bytes into two halves and interleaves them with three
                // constant salts: 14 + 8 + 11 + 8 + 13 = 54 bytes.
                byte[] sk = key.ToByteArray().ToList().GetRange(0, 8).ToArray();
                byte[] rk = key.ToByteArray().ToList().GetRange(8, 8).ToArray();

                return saltOne.Concat(sk).Concat(saltTwo).Concat(rk).Concat(saltThree).ToArray();
            }
        }
    }
}
