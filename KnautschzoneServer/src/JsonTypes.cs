/*
 * Defines the JSON shapes exchanged between game servers, the master and the launcher: the UDP
 * info reply, the heartbeat body, listed servers, and presence posts and lookups. Each property
 * maps to a fixed lower-camel JSON name through JsonPropertyName, so a C# property can be renamed
 * safely, but changing a JSON name breaks the other side. Members marked JsonIgnore are never
 * written or read by System.Text.Json and hold state that exists only in memory.
 */
using System.Text.Json.Serialization;

namespace Knautschzone.Server;

/// <summary>Reply to a UDP info query (type 17).</summary>
internal sealed class InfoJson
{
    /// <summary>
    /// Strings start as "" rather than null, so a body that leaves out a field deserializes to an
    /// empty string instead of null.
    /// </summary>
    [JsonPropertyName("name")]       public string Name       { get; set; } = "";
    [JsonPropertyName("map")]        public string Map        { get; set; } = "";
    [JsonPropertyName("motd")]       public string Motd       { get; set; } = "";
    [JsonPropertyName("players")]    public int    Players    { get; set; }
    [JsonPropertyName("maxPlayers")] public int    MaxPlayers { get; set; }
    [JsonPropertyName("password")]   public bool   Password   { get; set; }
    [JsonPropertyName("port")]       public int    Port       { get; set; }
    [JsonPropertyName("id")]         public string Id         { get; set; } = "";
}

/// <summary>Body of POST /api/heartbeat, sent by a public game server.</summary>
internal sealed class HeartbeatRequest
{
    /// <summary>
    /// Port is a plain int with no range check here; the master test posts port 70000 and expects
    /// 400, so the range is checked by whoever handles the request.
    /// </summary>
    [JsonPropertyName("port")]       public int    Port       { get; set; }
    [JsonPropertyName("name")]       public string Name       { get; set; } = "";
    [JsonPropertyName("map")]        public string Map        { get; set; } = "";
    [JsonPropertyName("players")]    public int    Players    { get; set; }
    [JsonPropertyName("maxPlayers")] public int    MaxPlayers { get; set; }
    [JsonPropertyName("password")]   public bool   Password   { get; set; }
}

/// <summary>One server of GET /api/servers. The ignored members are the master's own bookkeeping.</summary>
internal sealed class MasterEntry
{
    [JsonPropertyName("address")]    public string Address    { get; set; } = "";
    [JsonPropertyName("name")]       public string Name       { get; set; } = "";
    [JsonPropertyName("map")]        public string Map        { get; set; } = "";
    [JsonPropertyName("players")]    public int    Players    { get; set; }
    [JsonPropertyName("maxPlayers")] public int    MaxPlayers { get; set; }
    [JsonPropertyName("password")]   public bool   Password   { get; set; }
    /// <summary>
    /// These five members never appear in GET /api/servers output, whatever values they hold.
    /// </summary>
    [JsonIgnore] public string   Ip         { get; set; } = "";
    [JsonIgnore] public DateTime LastSeen   { get; set; }
    [JsonIgnore] public bool     Verified   { get; set; }
    [JsonIgnore] public uint     ProbeNonce { get; set; }
    [JsonIgnore] public DateTime LastProbe  { get; set; }
}

/// <summary>Body of POST /api/presence, as the launcher posts its PresenceInfo.</summary>
internal sealed class PresenceRequest
{
    /// <summary>
    /// Secret exists only on the request side and PresenceEntry has no such member, so a lookup
    /// cannot echo it back.
    /// </summary>
    [JsonPropertyName("secret")]     public string Secret     { get; set; } = "";
    [JsonPropertyName("code")]       public string Code       { get; set; } = "";
    [JsonPropertyName("name")]       public string Name       { get; set; } = "";
    [JsonPropertyName("state")]      public string State      { get; set; } = "";
    [JsonPropertyName("server")]     public string Server     { get; set; } = "";
    [JsonPropertyName("serverName")] public string ServerName { get; set; } = "";
    [JsonPropertyName("map")]        public string Map        { get; set; } = "";
}

/// <summary>One friend of GET /api/presence, read by the launcher as PresenceInfo.</summary>
internal sealed class PresenceEntry
{
    [JsonPropertyName("code")]       public string Code       { get; set; } = "";
    [JsonPropertyName("name")]       public string Name       { get; set; } = "";
    [JsonPropertyName("state")]      public string State      { get; set; } = "";
    [JsonPropertyName("server")]     public string Server     { get; set; } = "";
    [JsonPropertyName("serverName")] public string ServerName { get; set; } = "";
    [JsonPropertyName("map")]        public string Map        { get; set; } = "";
    /// <summary>
    /// The reply carries an age in whole seconds, while the DateTime LastSeen beside it stays off
    /// the wire.
    /// </summary>
    [JsonPropertyName("secondsAgo")] public int    SecondsAgo { get; set; }
    [JsonIgnore] public DateTime LastSeen { get; set; }
}
