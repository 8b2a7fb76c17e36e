/*
 * Runs a multiplayer game server with TCP and UDP on one port. Each TCP client gets its own task
 * that reads length-prefixed messages, paired with a writer task that drains the player's outbox
 * channel. The UDP socket relays vehicle-state packets between welcomed players and answers info
 * queries. Shared state is the concurrent player dictionary keyed by a ushort id, plus per-IP
 * connection counts, rate limiters, password-failure records and temporary bans, which
 * HousekeepingLoop prunes every five seconds. A client must send Hello before anything except
 * pings, and on welcome it gets a token that its UDP packets must carry.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Knautschzone.Server;

/// <summary>
/// The dedicated Knautschzone server: authoritative player list, chat and damage relay over TCP,
/// position relay and info queries over UDP.
/// </summary>
internal sealed class GameServer
{
    /// <summary>
    /// Upper bound on a TCP message body's declared length. A length of 0 or above this ends the
    /// connection as invalid data, and before welcome the bound drops to 1024.
    /// </summary>
    private const int MaxTcpMessage = 262144; // 256 KB
    /// <summary>
    /// The per-IP count is compared after it is incremented, so a fifth simultaneous connection
    /// from one IP is rejected.
    /// </summary>
    private const int MaxConnPerIp = 4;
    /// <summary>
    /// Caps handshakes in progress across all IPs, compared against the already incremented
    /// _pending.
    /// </summary>
    private const int MaxPending = 32;
    /// <summary>
    /// UdpLoop accepts only packets of exactly this length and reads the first 48 bytes. The whole
    /// packet is relayed, including any bytes after the fields the server reads.
    /// </summary>
    private const int StatePacketLength = 55;

    private readonly ServerConfig _cfg;
    /// <summary>
    /// When true, HousekeepingLoop ends the process after three minutes with no players.
    /// </summary>
    private readonly bool _local;
    private UdpClient? _udp;
    private TcpListener? _tcp;
    /// <summary>
    /// Counts individual UDP sends to other players, shown by the console status command.
    /// </summary>
    private long _udpRelayed;
    private long _dropped;          // packets dropped by rate limits
    /// <summary>
    /// Incremented on admission and decremented exactly once, either on welcome or in
    /// HandleClient's finally.
    /// </summary>
    private int _pending;           // connections admitted but not yet welcomed

    /// <summary>
    /// Only welcomed players are inserted, under the id assigned in Hello.
    /// </summary>
    private readonly ConcurrentDictionary<ushort, Player> _players = new();
    /// <summary>
    /// Next candidate id. Hello skips 0, which Broadcast uses as "exclude nobody", and
    /// ushort.MaxValue, the sender id of console chat messages.
    /// </summary>
    private ushort _nextId = 1;
    /// <summary>
    /// Guards id assignment and the capacity check plus insert in Hello.
    /// </summary>
    private readonly object _idLock = new();
    private readonly DateTime _start = DateTime.UtcNow;
    /// <summary>
    /// Refreshed whenever players are present, and drives the local-mode auto exit.
    /// </summary>
    private DateTime _lastPlayerSeen = DateTime.UtcNow;

    // DoS protection state
    private readonly ConcurrentDictionary<string, int> _connPerIp = new();
    private readonly KeyedLimiter _connectRate = new(10.0 / 60.0, burst: 10);     // new connections per IP
    private readonly KeyedLimiter _infoRate = new(4, burst: 10);                  // info queries per IP
    private readonly TokenBucket _infoGlobal = new(300, burst: 600);              // info queries overall
    /// <summary>
    /// Count is the number of failures in a window that began at First. Until is the lockout end
    /// and stays MinValue until the fifth failure.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int Count, DateTime First, DateTime Until)> _pwFails = new();
    private readonly ConcurrentDictionary<string, DateTime> _tempBans = new();    // IP -> ban until (spam/bruteforce)
    // Random per-process instance id, reported in info replies.
    private readonly string _instanceId = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();

    /// <summary>
    /// Compared against the name reduced to lowercase letters and digits, so "Ad_min" becomes
    /// "admin" in that step and is replaced.
    /// </summary>
    private static readonly string[] ReservedNames =
        ["server", "admin", "administrator", "system", "moderator", "mod", "knautschzone", "owner", "support"];

    public GameServer(ServerConfig cfg, bool local)
    {
        _cfg = cfg;
        _local = local;
    }

    /// <summary>
    /// Task.WhenAny returns as soon as any loop ends or faults, without rethrowing that loop's
    /// exception. Shutdown then runs in finally, and only cancellation is reported to the caller by
    /// the last line.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        _ = JsonSerializer.Serialize(new InfoJson { Name = _cfg.Name }, JsonCtx.Default.InfoJson);

        _tcp = new TcpListener(IPAddress.Any, _cfg.Port);
        _tcp.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _tcp.Start(64);

        _udp = new UdpClient(AddressFamily.InterNetwork);
        _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _udp.EnableBroadcast = true; // accept VPN/LAN broadcast discovery
        if (OperatingSystem.IsWindows())
        {
            try { _udp.Client.IOControl(unchecked((int)0x9800_000C), new byte[] { 0 }, null); } catch { } // ignore ICMP port-unreachable noise
        }
        // ReuseAddress is set before Bind because socket options like this only take effect on an
        // unbound socket.
        _udp.Client.Bind(new IPEndPoint(IPAddress.Any, _cfg.Port));

        Log.Info($"Server \"{_cfg.Name}\" läuft auf Port {_cfg.Port} (TCP+UDP), Karte {_cfg.Map}, max. {_cfg.MaxPlayers} Spieler" +
                 (string.IsNullOrEmpty(_cfg.Password) ? "" : ", mit Passwort") + ".");
        foreach (var ip in LocalAddresses())
        {
            Log.Info($"  erreichbar im LAN unter {ip}:{_cfg.Port}");
        }
        if (_cfg.Public && !string.IsNullOrEmpty(_cfg.MasterUrl)) Log.Info("Öffentlich gelistet über " + _cfg.MasterUrl);
        Log.Info("Tippe 'help' für Befehle.");

        // The console loop runs only with interactive stdin, and the heartbeat only for public
        // servers with a master URL.
        var tasks = new List<Task> { AcceptLoop(ct), UdpLoop(ct), HousekeepingLoop(ct) };
        if (!Console.IsInputRedirected) tasks.Add(ConsoleLoop(ct));
        if (_cfg.Public && !string.IsNullOrEmpty(_cfg.MasterUrl)) tasks.Add(HeartbeatLoop(ct));

        try
        {
            await Task.WhenAny(tasks);
        }
        finally
        {
            // Disconnect queues a Kick and completes each outbox, and the short delay lets writer
            // loops flush it before the sockets close.
            foreach (var p in _players.Values) Disconnect(p, Msg.Kick, "Server wird heruntergefahren");
            await Task.Delay(300);
            _tcp.Stop();
            _udp.Close();
        }
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Collects the distinct non-loopback IPv4 addresses of this host for the startup log,
    /// returning an empty list if resolution fails.
    /// </summary>
    private static IEnumerable<string> LocalAddresses()
    {
        try
        {
            return Dns.GetHostAddresses(Dns.GetHostName())
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                .Select(a => a.ToString())
                .Distinct()
                .ToList();
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// There are three ban sources: the configured list (which the console ban command extends),
    /// spam temp bans, and password lockouts. Expired entries just fail the time comparison until
    /// housekeeping removes them.
    /// </summary>
    private bool IsBanned(string ip)
    {
        if (_cfg.BannedIps.Contains(ip)) return true;
        if (_tempBans.TryGetValue(ip, out var until) && until > DateTime.UtcNow) return true;
        if (_pwFails.TryGetValue(ip, out var f) && f.Until > DateTime.UtcNow) return true;
        return false;
    }

    private async Task AcceptLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // On cancellation this throws OperationCanceledException, which ends the loop and,
            // through WhenAny, RunAsync.
            var client = await _tcp!.AcceptTcpClientAsync(ct);
            // Handshake per client on its own task: a slow client must not stall accepts.
            _ = Task.Run(() => HandleClient(client, ct), ct);
        }
    }

    /// <summary>
    /// Owns one connection from admission to cleanup: it checks bans and limits, starts the writer,
    /// reads frames until close, then releases counters and removes the player.
    /// </summary>
    private async Task HandleClient(TcpClient client, CancellationToken ct)
    {
        client.NoDelay = true;
        var ep = (IPEndPoint)client.Client.RemoteEndPoint!;
        var ip = Sec.Ip(ep.Address);
        // Rejected here before counting, so banned or rate-limited attempts never touch _connPerIp
        // or _pending.
        if (IsBanned(ip) || !_connectRate.Take(ip))
        {
            client.Close();
            return;
        }
        // Both counters are incremented before the limit checks so the finally block can decrement
        // them unconditionally.
        var concurrent = _connPerIp.AddOrUpdate(ip, 1, (_, v) => v + 1);
        var pending = Interlocked.Increment(ref _pending);
        bool stillPending = true;

        var player = new Player { Tcp = client, Stream = client.GetStream(), Address = ep.Address, Ip = ip };
        // The writer starts before anything is queued, so the challenge and any reject reason
        // actually reach the client.
        var writer = Task.Run(() => WriterLoop(player, ct), ct);
        try
        {
            if (concurrent > MaxConnPerIp || pending > MaxPending)
            {
                Log.Warn($"Verbindung von {ip} abgelehnt (zu viele gleichzeitige Verbindungen).");
                Disconnect(player, Msg.Reject, "Zu viele Verbindungen von deiner Adresse.");
                return;
            }
            // Auth nonce: the password proof is bound to it, so a captured reply can't be replayed later.
            Enqueue(player, Msg.Challenge, w => w.Bytes(player.Nonce));

            // A frame is a 4-byte length in BitConverter byte order, then that many body bytes,
            // the first of which is the message type.
            var header = new byte[4];
            using var helloTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            helloTimeout.CancelAfter(TimeSpan.FromSeconds(10));
            while (!ct.IsCancellationRequested && !player.Closing)
            {
                // Until welcome, every read uses one 10-second token created at connection start,
                // so the whole handshake must finish within 10 seconds. After welcome, reads end
                // only on server cancellation or socket close.
                var tok = player.Welcomed ? ct : helloTimeout.Token;
                await player.Stream.ReadExactlyAsync(header.AsMemory(0, 4), tok);
                uint len = BitConverter.ToUInt32(header, 0);
                if (len == 0 || len > MaxTcpMessage) throw new InvalidDataException("Ungültige Paketlänge");
                if (!player.Welcomed && len > 1024) throw new InvalidDataException("Anmeldepaket zu groß");
                var buf = new byte[len];
                await player.Stream.ReadExactlyAsync(buf, tok);
                // The +4 counts the length prefix, and LastActivity here keeps HousekeepingLoop's
                // 30-second idle check from firing.
                player.BytesIn += len + 4;
                player.LastActivity = DateTime.UtcNow;

                // Over-rate messages are read but discarded unprocessed, and each counts as a
                // violation.
                if (!player.MsgRate.Take())
                {
                    Interlocked.Increment(ref _dropped);
                    if (Violation(player, "zu viele Pakete")) break;
                    continue;
                }

                // The type byte is cast without checking, so unknown values land in
                // HandleMessage's default branch.
                await HandleMessage(player, (Msg)buf[0], new Reader(buf, 1));
                // Releases the pending slot once, on the first message after which the player is
                // welcomed.
                if (player.Welcomed && stillPending)
                {
                    stillPending = false;
                    Interlocked.Decrement(ref _pending);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or SocketException or InvalidDataException or ObjectDisposedException)
        {
            // Only unexpected ends of welcomed players are logged. Timeouts, end of stream and
            // server-initiated closes stay silent.
            if (player.Welcomed && !player.Closing && ex is not (OperationCanceledException or EndOfStreamException)) Log.Info($"{player.Name} (#{player.Id}) Verbindung beendet: {ex.Message}");
        }
        finally
        {
            if (stillPending) Interlocked.Decrement(ref _pending);
            // The decrement is clamped at zero. The entry is removed only if it still holds 0, so
            // a count just raised by another connection from the same IP survives.
            if (_connPerIp.AddOrUpdate(ip, 0, (_, v) => Math.Max(0, v - 1)) == 0) _connPerIp.TryRemove(new KeyValuePair<string, int>(ip, 0));

            // Completing the outbox lets the writer drain queued frames and finish, and the wait
            // is capped at 3 seconds.
            player.Outbox.Writer.TryComplete();
            try { await writer.WaitAsync(TimeSpan.FromSeconds(3)); } catch { }
            client.Close();

            // TryRemove guarantees PlayerLeft is broadcast once. Players that never got welcomed
            // were never inserted.
            if (player.Welcomed && _players.TryRemove(player.Id, out _))
            {
                Log.Info($"{player.Name} (#{player.Id}) hat den Server verlassen. Spieler: {_players.Count}/{_cfg.MaxPlayers}");
                Broadcast(Msg.PlayerLeft, w => w.U16(player.Id));
            }
        }
    }

    /// <summary>Counts a spam violation; warns once, disconnects + temp-bans at the limit. Returns true if disconnected.</summary>
    private bool Violation(Player p, string what)
    {
        // HousekeepingLoop halves this every five seconds, so only bursts trigger the limit. A
        // steady 40 violations per interval levels off near 80, while 150 within one interval
        // disconnects.
        p.Violations++;
        // Logged when the count passes exactly 20, so a climb is reported once.
        if (p.Violations == 20) Log.Warn((p.Welcomed ? $"{p.Name} (#{p.Id})" : p.Ip) + ": " + what + " (Spam-Schutz greift).");
        if (p.Violations < 150) return false;

        Log.Warn((p.Welcomed ? $"{p.Name} (#{p.Id})" : p.Ip) + " wegen Spam getrennt (" + what + "); 5 Minuten gesperrt.");
        // IsBanned rejects this IP's connections until the time passes.
        _tempBans[p.Ip] = DateTime.UtcNow.AddMinutes(5);
        Disconnect(p, Msg.Kick, "Zu viele Nachrichten (Spam-Schutz). 5 Minuten gesperrt.");
        return true;
    }

    /// <summary>Server hint to one player (shown in the chat box, not sent to others).</summary>
    private void Warn(Player p, string text)
    {
        if (DateTime.UtcNow - p.LastWarn < TimeSpan.FromSeconds(4)) return; // don't let warnings become a chat flood
        p.LastWarn = DateTime.UtcNow;
        Enqueue(p, Msg.ServerMessage, w => w.Str(text));
    }

    /// <summary>Cleans a player name; names that look like server messages or reserved names become "Fahrer".</summary>
    private static string CleanName(string raw)
    {
        // A leading '[' is refused so no player name can resemble the "[Server]" prefix used by
        // the console say command.
        var name = Sec.Clean(raw, 24);
        var plain = new string(name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        if (name.StartsWith('[') || ReservedNames.Contains(plain)) return "Fahrer";
        return name;
    }

    /// <summary>Vehicle id shape: 1-24 ASCII letters, digits, '-' or '_'.</summary>
    private static bool ValidVehicle(string v) =>
        v.Length is > 0 and <= 24 && v.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');

    /// <summary>
    /// Before welcome, Ping and Hello are the only accepted types, and any other type rejects the
    /// connection.
    /// </summary>
    private async Task HandleMessage(Player p, Msg type, Reader r)
    {
        if (!p.Welcomed && type == Msg.Ping)
        {
            if (!p.PingRate.Take()) Violation(p, "Ping-Spam");
            return; // speed-test payload before the handshake
        }
        if (!p.Welcomed && type != Msg.Hello) { Disconnect(p, Msg.Reject, "Anmeldung erwartet."); return; }

        switch (type)
        {
            case Msg.Hello:
            {
                if (p.Welcomed) { Violation(p, "doppelte Anmeldung"); return; }
                ushort version = r.U16();
                var name = CleanName(r.Str(256));
                var proof = r.Str(128);
                var vehicle = Sec.Clean(r.Str(256), 24);
                uint color = r.U32();
                // The Reader's state is checked once after all fields, so a short or malformed
                // Hello fails here as a whole.
                if (!r.Ok) { Disconnect(p, Msg.Reject, "Ungültige Anmeldung."); return; }

                if (version != 2)
                {
                    Disconnect(p, Msg.Reject, $"Falsche Spielversion (Server-Protokoll 2, Client {version}). Bitte das Spiel aktualisieren.");
                    return;
                }
                // The proof must match one computed from the configured password and this
                // connection's nonce. With no password set, any proof passes.
                if (!string.IsNullOrEmpty(_cfg.Password) && !Sec.SameText(proof, Sec.PasswordProof(_cfg.Password, p.Nonce)))
                {
                    var now = DateTime.UtcNow;
                    // A failure more than 10 minutes after First restarts the count at 1. Example:
                    // failures at minutes 0, 2, 4, 6 and 8 reach a count of 5 and lock the IP out.
                    var f = _pwFails.AddOrUpdate(p.Ip, (1, now, DateTime.MinValue),
                        (_, o) => now - o.First > TimeSpan.FromMinutes(10) ? (1, now, DateTime.MinValue) : (o.Count + 1, o.First, o.Until));
                    if (f.Count >= 5)
                    {
                        // Setting Until is what IsBanned checks, and the tuple is kept so
                        // housekeeping can expire it later.
                        _pwFails[p.Ip] = (f.Count, f.First, DateTime.UtcNow.AddMinutes(10));
                        Log.Warn(p.Ip + ": 5 falsche Passwörter - 10 Minuten gesperrt.");
                        Disconnect(p, Msg.Reject, "Falsches Passwort. Zu viele Versuche - 10 Minuten gesperrt.");
                    }
                    else Disconnect(p, Msg.Reject, "Falsches Passwort.");
                    return;
                }
                // A correct password clears this IP's failure history.
                _pwFails.TryRemove(p.Ip, out _);

                if (string.IsNullOrWhiteSpace(name)) name = "Fahrer";

                // The id is taken before the capacity check. If the server is full, the id is
                // simply never inserted.
                lock (_idLock)
                {
                    while (_players.ContainsKey(_nextId) || _nextId == 0 || _nextId == ushort.MaxValue) _nextId++;
                    p.Id = _nextId++;
                }
                // Case-insensitive duplicate names get the id appended, so a second "Max" given id
                // 7 becomes "Max #7".
                if (_players.Values.Any(o => o.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) name = $"{name} #{p.Id}";

                p.Name = name;
                p.Vehicle = ValidVehicle(vehicle) ? vehicle : "Vortice";
                p.Color = color;
                // nonzero token identifies the player's UDP packets
                do p.Token = BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4));
                while (p.Token == 0);
                // The capacity check and the insert share the lock, so two handshakes at once
                // cannot both take the last slot.
                lock (_idLock)
                {
                    // Rejected here under the lock; the player stays unwelcomed, so HandleClient's
                    // cleanup skips the removal broadcast.
                    if (_players.Count >= _cfg.MaxPlayers) { Disconnect(p, Msg.Reject, "Server ist voll."); return; }
                    p.Welcomed = true;
                    _players[p.Id] = p;
                }
                _lastPlayerSeen = DateTime.UtcNow;

                // The snapshot includes the newcomer, so the Welcome list contains its own entry.
                var all = _players.Values.OrderBy(o => o.Id).ToList();
                Enqueue(p, Msg.Welcome, w =>
                {
                    w.U16(p.Id);
                    w.U32(p.Token);
                    w.Str(_cfg.Name);
                    w.Str(_cfg.Map);
                    w.Str(_cfg.Motd);
                    // The count byte is capped at 255 and the list is truncated to match, so count
                    // and entries always agree.
                    w.U8((byte)Math.Min(all.Count, byte.MaxValue));
                    foreach (var o in all.Take(byte.MaxValue))
                    {
                        w.U16(o.Id);
                        w.Str(o.Name);
                        w.Str(o.Vehicle);
                        w.U32(o.Color);
                    }
                });

                // damage state of the others goes to the newcomer
                foreach (var o in all.Where(o => o.Id != p.Id && (o.DamageRest.Count > 0 || o.DamageBroken.Count > 0)))
                {
                    KeyValuePair<ushort, float>[] rest;
                    ushort[] broken;
                    // DamageRest serves as the lock for both damage collections, here and in the
                    // Damage and Reset handlers.
                    lock (o.DamageRest)
                    {
                        rest = o.DamageRest.ToArray();
                        broken = o.DamageBroken.ToArray();
                    }
                    Enqueue(p, Msg.Damage, w =>
                    {
                        w.U16(o.Id);
                        w.U16((ushort)Math.Min(rest.Length, ushort.MaxValue));
                        foreach (var (beam, val) in rest.Take(ushort.MaxValue)) { w.U16(beam); w.F32(val); }
                        w.U16((ushort)Math.Min(broken.Length, ushort.MaxValue));
                        foreach (var b in broken.Take(ushort.MaxValue)) w.U16(b);
                    });
                }

                // The newcomer is excluded because the Welcome message already describes it.
                Broadcast(Msg.PlayerJoined, w => { w.U16(p.Id); w.Str(p.Name); w.Str(p.Vehicle); w.U32(p.Color); }, exceptId: p.Id);
                Log.Info($"{p.Name} (#{p.Id}) ist beigetreten von {p.Ip}. Spieler: {_players.Count}/{_cfg.MaxPlayers}");
                break;
            }

            case Msg.Chat:
                // Up to 1024 characters are read, then cleaned down to at most 200.
                var text = Sec.Clean(r.Str(1024), 200);
                if (!r.Ok || string.IsNullOrWhiteSpace(text)) { Violation(p, "ungültige Chatnachricht"); break; }
                if (!p.ChatRate.Take())
                {
                    Warn(p, "Du schreibst zu schnell - Nachricht wurde nicht gesendet.");
                    Violation(p, "Chat-Spam");
                    break;
                }
                // The first repeat of the previous text is still sent; the second consecutive
                // repeat and later ones are blocked. Example: "hi", "hi" sends both, and a third
                // "hi" makes ChatRepeats 2 and blocks it.
                if (text.Equals(p.LastChat, StringComparison.OrdinalIgnoreCase))
                {
                    if (++p.ChatRepeats >= 2) { Warn(p, "Bitte nicht dieselbe Nachricht wiederholen."); Violation(p, "Chat-Wiederholung"); break; }
                }
                else { p.LastChat = text; p.ChatRepeats = 0; }
                Log.Chat(p.Name + ": " + text);
                Broadcast(Msg.Chat, w => { w.U16(p.Id); w.Str(text); });
                break;

            case Msg.Damage: // vehicle damage / repair, relayed
            {
                // Both message count and payload bytes are limited before any parsing.
                if (!p.DamageRate.Take() || !p.DamageBytes.Take(r.Remaining))
                {
                    Interlocked.Increment(ref _dropped);
                    Violation(p, "zu viele Schadensdaten");
                    break;
                }
                ushort nRest = r.U16();
                if (nRest > 8000) { Violation(p, "Schadenspaket zu groß"); break; }
                var rest = new (ushort, float)[nRest];
                bool bad = false;
                for (int i = 0; i < nRest; i++)
                {
                    rest[i] = (r.U16(), r.F32());
                    // Every value must be finite and in the range (0, 50], otherwise the whole
                    // packet is rejected.
                    if (!float.IsFinite(rest[i].Item2) || rest[i].Item2 <= 0 || rest[i].Item2 > 50) bad = true;
                }
                ushort nBroken = r.U16();
                if (nBroken > 20000) bad = true;
                // Once the packet is known to be bad, the broken list is not read, since it goes
                // to the violation below anyway.
                var broken = new ushort[bad ? 0 : nBroken];
                for (int i = 0; i < broken.Length; i++) broken[i] = r.U16();
                // The packet must be consumed exactly, with no trailing bytes.
                if (bad || !r.Ok || r.Remaining != 0) { Violation(p, "ungültige Schadensdaten"); break; }
                lock (p.DamageRest)
                {
                    foreach (var (beam, val) in rest)
                        if (p.DamageRest.Count < 30000 || p.DamageRest.ContainsKey(beam)) p.DamageRest[beam] = val;
                    foreach (var b in broken)
                        if (p.DamageBroken.Count < 30000) p.DamageBroken.Add(b);
                }
                // The validated arrays are relayed, not the original bytes, so other clients only
                // ever see checked data.
                Broadcast(Msg.Damage, w => { w.U16(p.Id); w.U16(nRest); foreach (var (beam, val) in rest) { w.U16(beam); w.F32(val); } w.U16((ushort)broken.Length); foreach (var b in broken) w.U16(b); }, exceptId: p.Id);
                break;
            }

            case Msg.Reset: // the vehicle was reset / recovered / repaired
                byte repair = r.U8();
                if (!r.Ok) { Violation(p, "ungültiges Reset"); break; }
                if (!p.ResetRate.Take()) { Violation(p, "Reset-Spam"); break; }
                // A repair clears stored damage so later joiners don't receive stale state, and
                // the flag is normalised to 0 or 1 for relay.
                if (repair != 0) lock (p.DamageRest) { p.DamageRest.Clear(); p.DamageBroken.Clear(); }
                Broadcast(Msg.Reset, w => { w.U16(p.Id); w.U8(repair != 0 ? (byte)1 : (byte)0); }, exceptId: p.Id);
                break;

            case Msg.Ping: // speed-test echo
                uint t = r.U32();
                if (!r.Ok || !p.PingRate.Take()) { Violation(p, "Ping-Spam"); break; }
                Enqueue(p, Msg.Pong, w => w.U32(t));
                break;

            default:
                Violation(p, $"unerlaubter Pakettyp {(byte)type}");
                break;
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Reserves a 4-byte slot, writes type and body, then back-fills the length of everything after
    /// the slot, matching how HandleClient reads len and then len bytes.
    /// </summary>
    private static byte[] Build(Msg type, Action<Writer> build)
    {
        var w = new Writer();
        w.U32(0);
        w.U8((byte)type);
        build(w);
        var bytes = w.ToArray();
        BitConverter.TryWriteBytes(bytes.AsSpan(0, 4), (uint)(bytes.Length - 4));
        return bytes;
    }

    private void Enqueue(Player p, Msg type, Action<Writer> build)
    {
        if (p.Closing) return;
        if (!p.Outbox.Writer.TryWrite(Build(type, build)))
        {
            // Client stopped reading -> its buffer hit the cap; drop it so it doesn't clog the server.
            // Shutting down the receive side ends its read loop.
            Log.Warn((p.Welcomed ? $"{p.Name} (#{p.Id})" : p.Ip) + " liest keine Daten mehr - getrennt.");
            p.Closing = true;
            p.Outbox.Writer.TryComplete();
            try { p.Tcp.Client.Shutdown(SocketShutdown.Receive); } catch { }
        }
    }

    /// <summary>
    /// The reason is queued before Closing is set because Enqueue drops everything once Closing is
    /// true. Repeat calls do nothing.
    /// </summary>
    private void Disconnect(Player p, Msg type, string reason)
    {
        if (p.Closing) return;
        if (type == Msg.Reject) Log.Info("Verbindung von " + p.Ip + " abgelehnt: " + reason);
        Enqueue(p, type, w => w.Str(reason));
        p.Closing = true;
        p.Outbox.Writer.TryComplete();
    }

    /// <summary>
    /// The only task writing to the stream, so frames never interleave. Any write failure or
    /// 5-second stall ends the loop silently, and the socket is closed here only for deliberate
    /// closes; otherwise HandleClient's finally closes it.
    /// </summary>
    private async Task WriterLoop(Player p, CancellationToken ct)
    {
        try
        {
            await foreach (var msg in p.Outbox.Reader.ReadAllAsync(ct))
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(5)); // don't stall on a non-reading client
                await p.Stream.WriteAsync(msg, timeout.Token);
                p.BytesOut += msg.Length;
            }
        }
        catch { }
        finally
        {
            if (p.Closing) { try { p.Tcp.Client.Shutdown(SocketShutdown.Both); } catch { } try { p.Tcp.Close(); } catch { } }
        }
    }

    /// <summary>
    /// The frame is built once and the same array is queued to every recipient. The default
    /// exceptId of 0 excludes nobody, because no player is given id 0.
    /// </summary>
    private void Broadcast(Msg type, Action<Writer> build, ushort exceptId = 0)
    {
        var bytes = Build(type, build);
        foreach (var o in _players.Values)
            if (o.Id != exceptId && o.Welcomed && !o.Closing && !o.Outbox.Writer.TryWrite(bytes))
            {
                Log.Warn($"{o.Name} (#{o.Id}) liest keine Daten mehr - getrennt.");
                o.Closing = true;
                o.Outbox.Writer.TryComplete();
                try { o.Tcp.Client.Shutdown(SocketShutdown.Receive); } catch { }
            }
    }

    /// <summary>
    /// Packets are handled one at a time, and relays to every other player are awaited inline
    /// before the next receive.
    /// </summary>
    private async Task UdpLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult got;
            try { got = await _udp!.ReceiveAsync(ct); }
            catch (SocketException) { continue; } // ICMP port-unreachable etc. on Windows
            var d = got.Buffer;
            // Anything shorter than 2 bytes or not starting with 75 is ignored without reply.
            if (d.Length < 2 || d[0] != 75) continue;
            switch (d[1])
            {
                case 2: // vehicle state
                    if (d.Length == StatePacketLength)
                    {
                        var r = new Reader(d, 2);
                        ushort id = r.U16();
                        uint tok = r.U32();
                        // The id, token and source IP must all match a live player, otherwise the
                        // packet is dropped silently.
                        if (!_players.TryGetValue(id, out var p) || p.Token != tok || p.Closing) break;
                        if (Sec.Ip(got.RemoteEndPoint.Address) != p.Ip) break; // don't hijack a player's identity
                        if (!p.UdpRate.Take()) { Interlocked.Increment(ref _dropped); break; }

                        // The sequence number and rotation are skipped only to reach the velocity
                        // fields.
                        r.U32();               // stream sequence number
                        float time = r.F32(), x = r.F32(), y = r.F32(), z = r.F32();
                        for (int i = 0; i < 4; i++) r.U16(); // quaternion
                        float vx = r.F32(), vy = r.F32(), vz = r.F32();

                        // Limits are |x| and |y| up to 100000, |z| up to 20000, and speed up to
                        // 400, since the squared magnitude is compared with 160000.
                        if (!float.IsFinite(time) || !float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z) ||
                            !float.IsFinite(vx) || !float.IsFinite(vy) || !float.IsFinite(vz) ||
                            Math.Abs(x) > 100_000 || Math.Abs(y) > 100_000 || Math.Abs(z) > 20_000 ||
                            vx * vx + vy * vy + vz * vz > 160_000)
                        {
                            Violation(p, "ungültige Fahrzeugdaten");
                            break;
                        }

                        // The player's UDP endpoint is learned from its last valid packet, so it
                        // receives relays only after sending one itself.
                        p.Udp = got.RemoteEndPoint;
                        p.LastActivity = DateTime.UtcNow;
                        foreach (var o in _players.Values)
                        {
                            if (o.Id == id || o.Udp is null || o.Closing) continue;
                            // Forwarded byte for byte to each other player with a known endpoint,
                            // and send errors are ignored.
                            try { await _udp.SendAsync(d, o.Udp, ct); _udpRelayed++; }
                            catch (SocketException) { }
                        }
                    }
                    break;

                case 16: // info query
                    // Queries need at least 64 bytes and must pass both the per-IP and the global
                    // limiter.
                    if (d.Length < 64 || !_infoRate.Take(Sec.Ip(got.RemoteEndPoint.Address)) || !_infoGlobal.Take()) break;
                    // The query id at offset 2 is echoed in the reply so the requester can match
                    // it.
                    uint queryId = BitConverter.ToUInt32(d, 2);
                    var info = new InfoJson
                    {
                        Name = _cfg.Name, Map = _cfg.Map, Motd = _cfg.Motd, Players = _players.Count, MaxPlayers = _cfg.MaxPlayers,
                        Password = !string.IsNullOrEmpty(_cfg.Password), Port = _cfg.Port, Id = _instanceId
                    };
                    var w = new Writer();
                    w.U8(75); w.U8(17); w.U32(queryId);
                    w.Str(JsonSerializer.Serialize(info, JsonCtx.Default.InfoJson));
                    try { await _udp.SendAsync(w.ToArray(), got.RemoteEndPoint, ct); }
                    catch (SocketException) { }
                    break;
            }
        }
    }

    /// <summary>
    /// Every five seconds, it decays violations, drops idle players, expires bans, failure records
    /// and limiter entries, and handles the local-mode exit.
    /// </summary>
    private async Task HousekeepingLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(5000, ct);
            foreach (var p in _players.Values)
            {
                p.Violations /= 2;
                // Only TCP messages and valid UDP state update LastActivity. Closing the TCP
                // client makes HandleClient's read fail, and its finally then removes the player
                // and broadcasts PlayerLeft.
                if (DateTime.UtcNow - p.LastActivity > TimeSpan.FromSeconds(30))
                {
                    Log.Info($"{p.Name} (#{p.Id}) Zeitüberschreitung.");
                    p.Closing = true;
                    p.Outbox.Writer.TryComplete();
                    try { p.Tcp.Close(); } catch { }
                }
            }
            foreach (var kv in _tempBans.Where(kv => kv.Value < DateTime.UtcNow).ToList()) _tempBans.TryRemove(kv.Key, out _);
            // Failure records are removed only once the lockout has passed and the 10-minute
            // counting window has expired.
            foreach (var kv in _pwFails.Where(kv => kv.Value.Until < DateTime.UtcNow && DateTime.UtcNow - kv.Value.First > TimeSpan.FromMinutes(10)).ToList())
                _pwFails.TryRemove(kv.Key, out _);
            _connectRate.Cleanup();
            _infoRate.Cleanup();

            if (_players.Count > 0) _lastPlayerSeen = DateTime.UtcNow;
            // Local mode exits after three minutes with no players, counted from startup if nobody
            // ever joins.
            if (_local && DateTime.UtcNow - _lastPlayerSeen > TimeSpan.FromMinutes(3))
            {
                Log.Info("Lokale Sitzung ohne Spieler - Server beendet sich.");
                Environment.Exit(0);
            }
        }
    }

    private async Task HeartbeatLoop(CancellationToken ct)
    {
        // The connect callback resolves and connects over IPv4 addresses only.
        using var http = new HttpClient(new SocketsHttpHandler { ConnectCallback = async (ctx, token) =>
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.NoDelay = true;
            try
            {
                var addrs = await Dns.GetHostAddressesAsync(ctx.DnsEndPoint.Host, AddressFamily.InterNetwork, token);
                await socket.ConnectAsync(addrs, ctx.DnsEndPoint.Port, token);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch { socket.Dispose(); throw; }
        } })
        { Timeout = TimeSpan.FromSeconds(10) };
        var url = _cfg.MasterUrl.TrimEnd('/') + "/api/heartbeat";
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Current player count and settings are posted every 30 seconds, and failures are
                // only logged.
                var hb = new HeartbeatRequest { Port = _cfg.Port, Name = _cfg.Name, Map = _cfg.Map, Players = _players.Count, MaxPlayers = _cfg.MaxPlayers, Password = !string.IsNullOrEmpty(_cfg.Password) };
                var resp = await http.PostAsJsonAsync(url, hb, JsonCtx.Default.HeartbeatRequest, ct);
                if (!resp.IsSuccessStatusCode) Log.Warn($"Master-Server antwortet {(int)resp.StatusCode}");
            }
            // HttpClient's timeout is an OperationCanceledException too; only ct ends the loop.
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested) { Log.Warn("Master-Server nicht erreichbar: " + ex.Message); }
            // On cancellation this throws, which ends the heartbeat loop.
            await Task.Delay(TimeSpan.FromSeconds(30), ct);
        }
    }

    private async Task ConsoleLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var line = await Task.Run(Console.ReadLine, ct);
            if (line is null) { await Task.Delay(-1, ct); break; } // stdin closed (detached) - keep serving
            // Splitting into at most three parts keeps spaces inside a kick reason, and say
            // rejoins everything after the command.
            var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            switch (parts[0].ToLowerInvariant())
            {
                case "help":
                    Console.WriteLine("Befehle: status, list, say <text>, kick <id> [grund], ban <id>, quit");
                    break;
                case "status":
                    Log.Info($"\"{_cfg.Name}\" Port {_cfg.Port}, {_players.Count}/{_cfg.MaxPlayers} Spieler, Laufzeit {DateTime.UtcNow - _start:d\\.hh\\:mm\\:ss}, UDP weitergeleitet {_udpRelayed}, verworfen (Spam-Schutz) {_dropped}");
                    break;
                case "list":
                    if (_players.IsEmpty) Console.WriteLine("Keine Spieler verbunden.");
                    foreach (var p in _players.Values.OrderBy(p => p.Id))
                        Console.WriteLine($"  #{p.Id,-4} {p.Name,-24} {p.Ip,-16} rein {p.BytesIn / 1024} KB, raus {p.BytesOut / 1024} KB");
                    break;
                // ushort.MaxValue is used as the sender id because it is never assigned to a
                // player.
                case "say" when parts.Length > 1:
                    var msg = Sec.Clean(string.Join(' ', parts.Skip(1)), 200);
                    Log.Chat("[Server] " + msg);
                    Broadcast(Msg.Chat, w => { w.U16(ushort.MaxValue); w.Str(msg); });
                    break;
                // Ban adds the player's current IP to the configured list, which IsBanned checks
                // on every later connection, then kicks like kick does.
                case "kick" or "ban" when parts.Length > 1 && ushort.TryParse(parts[1], out var id):
                    if (!_players.TryGetValue(id, out var target)) { Console.WriteLine("Unbekannte Spieler-ID."); break; }
                    var reason = parts.Length > 2 ? Sec.Clean(parts[2], 120) : "vom Admin entfernt";
                    if (parts[0].Equals("ban", StringComparison.OrdinalIgnoreCase)) _cfg.BannedIps.Add(target.Ip);
                    Disconnect(target, Msg.Kick, reason);
                    Log.Info(target.Name + " wurde entfernt (" + reason + ").");
                    break;
                // Exits the process immediately, without RunAsync's kick-and-close shutdown.
                case "quit" or "exit" or "stop":
                    Environment.Exit(0);
                    break;
                default:
                    Console.WriteLine("Unbekannter Befehl. 'help' zeigt alle Befehle.");
                    break;
            }
        }
    }
}
