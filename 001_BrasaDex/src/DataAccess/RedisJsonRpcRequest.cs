/*
 * Protobuf envelope for one JSON-RPC call: reply Guid, handler channel number and compact request
 * JSON.
 */
using MelbeRa;
using Newtonsoft.Json.Linq;
using ProtoBuf;
using System;

namespace BrasaDex.DataAccess
{
    [ProtoContract]
    public class RedisJsonRpcRequest
    {
        [ProtoMember(1)]
        public Guid ID { get; set; }

        [ProtoMember(2)]
        public long Channel { get; set; }

        [ProtoMember(3)]
        public string Request { get; set; }

    }
}
