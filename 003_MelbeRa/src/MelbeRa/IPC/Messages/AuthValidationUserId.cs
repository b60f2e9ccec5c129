/*
 * Defines an IPC message that carries one 64-bit user id under a fixed name. ToByteArray writes
 * the name bytes followed by the id bytes, and the byte-array constructor reads them back in the
 * same order using the base class helpers, rejecting data whose leading name does not match.
 */
namespace MelbeRa.IPC.Messages
{
    using System;
    using System.Text;

    /// <summary>
    /// AuthValidationUserId Inter Process Communication.
    /// </summary>
    public sealed class AuthValidationUserId : IPCMessageBase
    {
        /// <summary>IPC Name tag. This tag is used to uniqlly identify this message.</summary>
#pragma warning disable SA1310
        public const string IPCName = @"__View_AVC_UserId__";
#pragma warning restore SA1310

        /// <summary>UID tag.</summary>
#pragma warning disable SA1310
        private const string UIDTag = @"UID";
#pragma warning restore SA1310

        /// <summary>The UID.</summary>
        private long uid;

        /// <summary>Initializes a new instance of the <see cref="AuthValidationUserId"/> class.</summary>
        /// <param name="value">The value.</param>
        public AuthValidationUserId(long value)
            : base(AuthValidationUserId.IPCName)
        {
            this.Value = value;
        }

        /// <summary>Initializes a new instance of the <see cref="AuthValidationUserId"/> class.</summary>
        /// <param name="data">The data.</param>
        public AuthValidationUserId(byte[] data)
            : base(AuthValidationUserId.IPCName)
        {
            // Parsing starts at offset 0; GetString moves position past the name so that GetInt64
            // reads the id that follows it.
            int position = 0;
            string name = this.GetString(data, ref position);

            if (name == this.Name)
            {
                this.Value = this.GetInt64(data, ref position);
            }
            else
            {
                // Any other leading name means the bytes belong to another message type, so an
                // IPCException naming it is thrown.
                throw new IPCException((string.Format("Unable to convert {0} into a {1}.", name, "AuthValidationUserId")));
            }
        }

        /// <summary>Gets or sets UID.</summary>
        public long Value
        {
            get
            {
                return this.uid;
            }

            set
            {
                this.uid = value;
            }
        }

        /// <summary>Returns a byte array representation of this class.</summary>
        /// <returns>
        /// Array of bytes that represent this class.
        /// </returns>
        public override byte[] ToByteArray()
        {
            // Must match the order in the byte-array constructor: the name first, then the id,
            // with no extra separator added here.
            byte[] nameArray = this.GetBytes(this.Name);
            byte[] uidArray = this.GetBytes(this.Value);
            byte[] data = new byte[nameArray.Length + uidArray.Length];
            int positionData = 0;

            // IPCName
            System.Array.Copy(nameArray, 0, data, positionData, nameArray.Length);
            // positionData now marks where the id starts; the buffer is exactly the two arrays'
            // combined length, so nothing follows the id.
            positionData += nameArray.Length;

            // UID
            System.Array.Copy(uidArray, 0, data, positionData, uidArray.Length);

            return data;
        }
    }
}
