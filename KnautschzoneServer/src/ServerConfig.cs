/*
 * Holds server settings for System.Text.Json, mapping each property to the camelCase key in its
 * JsonPropertyName attribute; a key missing from the JSON leaves that property at its initializer
 * value.
 */
using System.Text.Json.Serialization;

namespace Knautschzone.Server;

public sealed class ServerConfig
{
    /// <summary>
    /// With no initializer, this stays false unless the JSON sets it.
    /// </summary>
    [JsonPropertyName("public")]  public bool    Public     { get; set; }
    [JsonPropertyName("name")]    public string  Name       { get; set; } = "Knautschzone Server";
    [JsonPropertyName("motd")]    public string  Motd       { get; set; } = "Willkommen! Fahr vorsichtig - oder auch nicht.";
    [JsonPropertyName("port")]    public int     Port       { get; set; } = 47010;
    [JsonPropertyName("maxPlayers")] public int  MaxPlayers { get; set; } = 8;
    [JsonPropertyName("password")]   public string Password { get; set; } = "";
    [JsonPropertyName("map")]     public string  Map        { get; set; } = "CrashTest";
    [JsonPropertyName("masterUrl")] public string MasterUrl { get; set; } = "";
    /// <summary>
    /// Starts as an empty list when the key is absent.
    /// </summary>
    [JsonPropertyName("bannedIps")] public List<string> BannedIps { get; set; } = new();
    [JsonPropertyName("logToFile")] public bool  LogToFile  { get; set; } = true;
}
