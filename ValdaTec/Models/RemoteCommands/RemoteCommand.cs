/*
 * Maps a remote command JSON document onto properties, renaming _id, commandType, commandState,
 * created and modified to Id, Kind, Status and the two timestamps.
 */
using Newtonsoft.Json;
using System;

namespace ValdaTec.Models.RemoteCommands
{
    public class RemoteCommand
    {
        [JsonProperty("_id")]
        public string Id { get; set; }

        [JsonProperty("commandType")]
        public RemoteCommandKind Kind { get; set; }

        [JsonProperty("commandState")]
        public RemoteCommandState Status { get; set; }

        [JsonProperty("created")]
        public DateTime CreatedTimestamp { get; set; }

        [JsonProperty("modified")]
        public DateTime ModifiedTimestamp { get; set; }
    }
}
