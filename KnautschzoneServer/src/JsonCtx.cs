using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Knautschzone.Server
{
    [JsonSerializable(typeof(ServerConfig))]
    [JsonSerializable(typeof(Dictionary<string, object>))]
    [JsonSerializable(typeof(Dictionary<string, string>))]
    [JsonSerializable(typeof(List<MasterEntry>))]
    [JsonSerializable(typeof(MasterEntry))]
    [JsonSerializable(typeof(HeartbeatRequest))]
    [JsonSerializable(typeof(InfoJson))]
    [JsonSerializable(typeof(PresenceRequest))]
    [JsonSerializable(typeof(List<PresenceEntry>))]
    [JsonSourceGenerationOptions(WriteIndented = true)]
    internal partial class JsonCtx : JsonSerializerContext
    {
    }
}
