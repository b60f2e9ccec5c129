/*
 * Holds one active call's data as a protobuf-net contract. It has 26 properties, each backed by a
 * private field and tagged with a ProtoMember number from 1 to 26. The constructor sets all 19
 * string properties to empty, so a new instance has no null strings, while the four DateTime and
 * three long properties keep their defaults. ToString writes the string properties one per line
 * for display and leaves out the dates and numbers.
 */
using ProtoBuf;
using System;

namespace BrasaDex.Objects
{
    /// <summary>
    /// ProtoContract makes protobuf-net serialise the members marked with ProtoMember. The tag
    /// numbers, not property names or declaration order, identify each value in the encoded data,
    /// so changing or reusing a tag breaks reading of data written with the old numbering.
    /// </summary>
    [ProtoContract]
    public class ActiveCall
    {
        /// <summary>
        /// Backing fields, declared in the same order as their properties' tag numbers, 1 through
        /// 26.
        /// </summary>
        private string _call_id_string;

        private DateTime _start_time;

        private DateTime _start_time_local;

        private long _local_time_id;

        private string _local_timezone_name;

        private string _scope;

        private string _src_device;

        private string _src_description;

        private string _calling_name;

        private string _calling_number;

        private string _calling_user_name;

        private string _pin;

        private string _dnis_name;

        private string _dnis_number;

        private long _fensatix_server_id;

        private DateTime _state_start_time;

        private string _state;

        private long _queue_id;

        private string _queue_description;

        private string _dst_device;

        private string _dst_description;

        private string _called_name;

        private string _called_number;

        private string _called_user_name;

        private string _dtmf;

        private DateTime _wait_start_time;

        /// <summary>
        /// Only string properties are assigned here; DateTime properties stay at DateTime.MinValue
        /// and long properties stay at 0 until set.
        /// </summary>
        public ActiveCall()
        {
            this.CALL_ID_STRING = string.Empty;
            this.LOCAL_TIME_ZONE_NAME = string.Empty;
            this.SCOPE = string.Empty;
            this.SRC_DESCRIPTION = string.Empty;
            this.SRC_DEVICE = string.Empty;
            this.CALLING_NAME = string.Empty;
            this.CALLING_NUMBER = string.Empty;
            this.CALLING_USER_NAME = string.Empty;
            this.PIN = string.Empty;
            this.DNIS_NAME = string.Empty;
            this.DNIS_NUMBER = string.Empty;
            this.STATE = string.Empty;
            this.QUEUE_DESCRIPTION = string.Empty;
            this.DST_DESCRIPTION = string.Empty;
            this.DST_DEVICE = string.Empty;
            this.CALLED_NAME = string.Empty;
            this.CALLED_NUMBER = string.Empty;
            this.CALLED_USER_NAME = string.Empty;
            this.DTMF = string.Empty;
        }

        /// <summary>
        /// Properties are declared in an order that differs from their tags, which follow the field
        /// list above; a new member needs the next unused tag, 27.
        /// </summary>
        [ProtoMember(1)]
        public string CALL_ID_STRING
        {
            get
            {
                return this._call_id_string;
            }
            set
            {
                this._call_id_string = value;
            }
        }

        [ProtoMember(22)]
        public string CALLED_NAME
        {
            get
            {
                return this._called_name;
            }
            set
            {
                this._called_name = value;
            }
        }

        [ProtoMember(23)]
        public string CALLED_NUMBER
        {
            get
            {
                return this._called_number;
            }
            set
            {
                this._called_number = value;
            }
        }

        [ProtoMember(24)]
        public string CALLED_USER_NAME
        {
            get
            {
                return this._called_user_name;
            }
            set
            {
                this._called_user_name = value;
            }
        }

        [ProtoMember(9)]
        public string CALLING_NAME
        {
            get
            {
                return this._calling_name;
            }
            set
            {
                this._calling_name = value;
            }
        }

        [ProtoMember(10)]
        public string CALLING_NUMBER
        {
            get
            {
                return this._calling_number;
            }
            set
            {
                this._calling_number = value;
            }
        }

        [ProtoMember(11)]
        public string CALLING_USER_NAME
        {
            get
            {
                return this._calling_user_name;
            }
            set
            {
                this._calling_user_name = value;
            }
        }

        [ProtoMember(21)]
        public string DST_DESCRIPTION
        {
            get
            {
                return this._dst_description;
            }
            set
            {
                this._dst_description = value;
            }
        }

        [ProtoMember(20)]
        public string DST_DEVICE
        {
            get
            {
                return this._dst_device;
            }
            set
            {
                this._dst_device = value;
            }
        }

        [ProtoMember(25)]
        public string DTMF
        {
            get
            {
                return this._dtmf;
            }
            set
            {
                this._dtmf = value;
            }
        }

        /// <summary>
        /// Tag 5, next to LOCAL_TIME_ID at tag 4; its backing field is spelled
        /// _local_timezone_name, without an underscore between time and zone.
        /// </summary>
        [ProtoMember(5)]
        public string LOCAL_TIME_ZONE_NAME
        {
            get
            {
                return this._local_timezone_name;
            }
            set
            {
                this._local_timezone_name = value;
            }
        }

        [ProtoMember(12)]
        public string PIN
        {
            get
            {
                return this._pin;
            }
            set
            {
                this._pin = value;
            }
        }

        [ProtoMember(19)]
        public string QUEUE_DESCRIPTION
        {
            get
            {
                return this._queue_description;
            }
            set
            {
                this._queue_description = value;
            }
        }

        [ProtoMember(6)]
        public string SCOPE
        {
            get
            {
                return this._scope;
            }
            set
            {
                this._scope = value;
            }
        }

        /// <summary>
        /// START_TIME and START_TIME_LOCAL are separate members with their own tags; nothing in
        /// this class derives one from the other.
        /// </summary>
        [ProtoMember(2)]
        public DateTime START_TIME
        {
            get
            {
                return this._start_time;
            }
            set
            {
                this._start_time = value;
            }
        }

        [ProtoMember(3)]
        public DateTime START_TIME_LOCAL
        {
            get
            {
                return this._start_time_local;
            }
            set
            {
                this._start_time_local = value;
            }
        }

        [ProtoMember(8)]
        public string SRC_DESCRIPTION
        {
            get
            {
                return this._src_description;
            }
            set
            {
                this._src_description = value;
            }
        }

        [ProtoMember(7)]
        public string SRC_DEVICE
        {
            get
            {
                return this._src_device;
            }
            set
            {
                this._src_device = value;
            }
        }

        [ProtoMember(17)]
        public string STATE
        {
            get
            {
                return this._state;
            }
            set
            {
                this._state = value;
            }
        }

        /// <summary>
        /// STATE_START_TIME (tag 16) and STATE (tag 17) are independent; setting STATE does not
        /// update STATE_START_TIME.
        /// </summary>
        [ProtoMember(16)]
        public DateTime STATE_START_TIME
        {
            get
            {
                return this._state_start_time;
            }
            set
            {
                this._state_start_time = value;
            }
        }

        /// <summary>
        /// Tag 26 is the highest in use.
        /// </summary>
        [ProtoMember(26)]
        public DateTime WAIT_START_TIME
        {
            get
            {
                return this._wait_start_time;
            }
            set
            {
                this._wait_start_time = value;
            }
        }

        /// <summary>
        /// FENSATIX_SERVER_ID, like the other long members LOCAL_TIME_ID and QUEUE_ID, is not set
        /// by the constructor and is not printed by ToString.
        /// </summary>
        [ProtoMember(15)]
        public long FENSATIX_SERVER_ID
        {
            get
            {
                return this._fensatix_server_id;
            }
            set
            {
                this._fensatix_server_id = value;
            }
        }

        [ProtoMember(13)]
        public string DNIS_NAME
        {
            get
            {
                return this._dnis_name;
            }
            set
            {
                this._dnis_name = value;
            }
        }

        [ProtoMember(14)]
        public string DNIS_NUMBER
        {
            get
            {
                return this._dnis_number;
            }
            set
            {
                this._dnis_number = value;
            }
        }

        [ProtoMember(4)]
        public long LOCAL_TIME_ID
        {
            get
            {
                return this._local_time_id;
            }
            set
            {
                this._local_time_id = value;
            }
        }

        [ProtoMember(18)]
        public long QUEUE_ID
        {
            get
            {
                return this._queue_id;
            }
            set
            {
                this._queue_id = value;
            }
        }

        /// <summary>
        /// The arguments put SRC_DESCRIPTION at index 3 and SRC_DEVICE at index 4, the reverse of
        /// their label order, so the format uses {4} and then {3} to print each value under its own
        /// label. The array holds 19 values for placeholders 0 through 18. A new string property
        /// needs both a label and an argument with matching indices, because string.Format throws
        /// FormatException if a placeholder index exceeds the array.
        /// </summary>
        public override string ToString()
        {
            // A null property prints as nothing after its label, and every line, the last one
            // included, ends with \n.
            return string.Format("CALL_ID_STRING: {0}\nLOCAL_TIME_ZONE_NAME: {1}\nSCOPE: {2}\nSRC_DEVICE: {4}\nSRC_DESCRIPTION: {3}\nCALLING_NAME: {5}\nCALLING_NUMBER: {6}\nCALLING_USER_NAME: {7}\nPIN: {8}\nDNIS_NAME: {9}\nDNIS_NUMBER: {10}\nSTATE: {11}\nQUEUE_DESCRIPTION: {12}\nDST_DESCRIPTION: {13}\nDST_DEVICE: {14}\nCALLED_NAME: {15}\nCALLED_NUMBER: {16}\nCALLED_USER_NAME: {17}\nDTMF: {18}\n", new object[] { this.CALL_ID_STRING, this.LOCAL_TIME_ZONE_NAME, this.SCOPE, this.SRC_DESCRIPTION, this.SRC_DEVICE, this.CALLING_NAME, this.CALLING_NUMBER, this.CALLING_USER_NAME, this.PIN, this.DNIS_NAME, this.DNIS_NUMBER, this.STATE, this.QUEUE_DESCRIPTION, this.DST_DESCRIPTION, this.DST_DEVICE, this.CALLED_NAME, this.CALLED_NUMBER, this.CALLED_USER_NAME, this.DTMF });
        }
    }
}
