using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace Knautschzone.Server;

/// <summary>
/// One TCP connection of the game server, from accept to removal, and the player it becomes
/// once welcomed.
/// </summary>
internal sealed class Player
{
    public required TcpClient Tcp { get; init; }
    public required NetworkStream Stream { get; init; }
    public required IPAddress Address { get; init; }
    public required string Ip { get; init; }
    /// <summary>Sent raw in Challenge; the password proof is bound to it.</summary>
    public byte[] Nonce { get; } = RandomNumberGenerator.GetBytes(16);

    public ushort Id { get; set; }
    public string Name { get; set; } = "";
    public string Vehicle { get; set; } = "";
    public uint Color { get; set; }
    /// <summary>Identifies the player's UDP state packets.</summary>
    public uint Token { get; set; }
    public bool Welcomed { get; set; }
    public bool Closing { get; set; }
    /// <summary>Where the last valid UDP state came from; null until then.</summary>
    public IPEndPoint? Udp { get; set; }
    public DateTime LastActivity { get; set; } = DateTime.UtcNow;
    public long BytesIn { get; set; }
    public long BytesOut { get; set; }
    public int Violations { get; set; }
    public DateTime LastWarn { get; set; }
    public string LastChat { get; set; } = "";
    public int ChatRepeats { get; set; }

    /// <summary>Beam -> rest value. Locking it guards DamageBroken too.</summary>
    public Dictionary<ushort, float> DamageRest { get; } = new();
    public HashSet<ushort> DamageBroken { get; } = new();

    /// <summary>Frames waiting for the writer loop. TryWrite fails once a client stopped reading.</summary>
    public Channel<byte[]> Outbox { get; } = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(512) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });

    // A normal client sends 60 state packets a second and far fewer TCP messages; these rates
    // stop a flood long before they touch normal play.
    public TokenBucket MsgRate { get; } = new(100, burst: 200);
    public TokenBucket PingRate { get; } = new(10, burst: 20);
    public TokenBucket ChatRate { get; } = new(1, burst: 5);
    public TokenBucket DamageRate { get; } = new(20, burst: 40);
    /// <summary>Counted in bytes; the burst holds two full 256 KB messages.</summary>
    public TokenBucket DamageBytes { get; } = new(256 * 1024, burst: 512 * 1024);
    public TokenBucket ResetRate { get; } = new(2, burst: 5);
    public TokenBucket UdpRate { get; } = new(120, burst: 240);
}
