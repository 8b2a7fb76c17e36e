/*
 * Runs an HTTP service that keeps in-memory lists of game servers and player presence records.
 * Servers post heartbeats that create or refresh entries keyed by the caller's own IP and port. An
 * entry appears in the public list only after a UDP probe to that address is answered with the
 * matching nonce, which ProbeLoop checks. A presence post binds a code to a hash of its secret on
 * first use, and later posts must present the same secret; SaveLoop writes those bindings to disk.
 * The same listener serves files from an updates folder, with per-IP and global caps on concurrent
 * non-JSON downloads.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Knautschzone.Server;

// Knautschzone-Master-Server (C#). Läuft als eigenständiger Dienst.
// Server melden sich per Heartbeat an (POST), Clients holen die Liste ab (GET).
internal static class MasterServer
{
    /// <summary>
    /// Byte limit for request bodies; ReadBody refuses a body whose declared or actual length is
    /// above it.
    /// </summary>
    const int MaxBody = 2048;
    const int MaxServers = 2000;
    const int MaxServersPerIp = 4;
    const int MaxCodes = 500_000;
    /// <summary>
    /// Keyed by "ip:port" of the heartbeat sender; a GET of the server list drops entries not
    /// refreshed for more than 95 seconds.
    /// </summary>
    private static readonly ConcurrentDictionary<string, MasterEntry> Servers = new();
    /// <summary>
    /// Keyed by the upper-cased code; a GET of presence drops records older than 90 seconds.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PresenceEntry> Presence = new();
    /// <summary>
    /// Maps each code to the hash of its secret; loaded in Run and written to disk by SaveLoop.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> PresenceKeys = new();
    private static string KeysFile = "";
    /// <summary>
    /// Set when a new code is bound or a save fails; SaveLoop clears it before writing, so a code
    /// added during a write sets it again and is saved in the next round.
    /// </summary>
    private static volatile bool KeysDirty;

    /// <summary>
    /// All limiters except ProbeRate are keyed by client IP; ProbeRate is keyed by the server's
    /// "ip:port".
    /// </summary>
    static readonly KeyedLimiter AnyRate = new(10, 30);
    static readonly KeyedLimiter HeartbeatRate = new(0.2, 4);
    static readonly KeyedLimiter PresencePostRate = new(0.5, 6);
    static readonly KeyedLimiter PresenceGetRate = new(0.5, 6);
    static readonly KeyedLimiter NewCodeRate = new(10.0 / 3600, 10);
    static readonly KeyedLimiter ProbeRate = new(1.0 / 30, 2);
    /// <summary>
    /// In-flight non-JSON downloads per IP; _totalDownloads counts them across all IPs.
    /// </summary>
    static readonly ConcurrentDictionary<string, int> Downloads = new();
    static int _totalDownloads;
    static UdpClient? _probe;
    /// <summary>
    /// Caps concurrently handled requests; Run answers 503 instead of waiting when every slot is
    /// taken.
    /// </summary>
    static readonly SemaphoreSlim Concurrency = new(256);

    /// <summary>
    /// Accepts 6 to 16 ASCII letters, digits or hyphens, e.g. "AB-1234" passes but "ab_12345" fails
    /// on the underscore.
    /// </summary>
    static bool ValidCode(string c) => c.Length is >= 6 and <= 16 && c.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '-');
    static bool ValidSecret(string s) => s.Length is >= 32 and <= 128 && s.All(char.IsAsciiLetterOrDigit);
    static string Clip(string s, int n) => Sec.Clean(s, n);
    /// <summary>
    /// Turns a client-reported "host:port" into an address others can use, or returns "" when the
    /// port or host is invalid; splitting at the last colon keeps IPv6 hosts, so "[::1]:27015"
    /// gives host "[::1]" and port 27015, while ":27015" is refused.
    /// </summary>
    static string PublicServerAddress(string server, IPAddress remote)
    {
        int colon = server.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(server[(colon + 1)..], out int port)
            || port <= 0 || port > 65535)
            return "";
        string host = server[..colon];
        if (host.Length > 64 || !host.All(c => char.IsAsciiLetterOrDigit(c)
            || c is '-' or '.' or ':' or '[' or ']'))
            return "";
        if (host is "127.0.0.1" or "localhost" or "::1" or "[::1]")
        {
            if (IPAddress.IsLoopback(remote))
                host = "127.0.0.1";
            else
                host = remote.AddressFamily == AddressFamily.InterNetworkV6
                    ? $"[{remote}]" : remote.ToString();
        }
        return $"{host}:{port}";
    }

    /// <summary>
    /// Loads stored code bindings, opens the probe socket, starts the background loops and then
    /// accepts requests without end; it leaves only through an exception.
    /// </summary>
    public static async Task<int> Run(int port)
    {
        string dataDir = Path.Combine(AppContext.BaseDirectory, "data");
        Directory.CreateDirectory(dataDir);
        KeysFile = Path.Combine(dataDir, "presence_keys.json");
        // An unreadable keys file is logged and startup goes on with whatever keys were read,
        // possibly none.
        try
        {
            if (File.Exists(KeysFile)
                && JsonSerializer.Deserialize(File.ReadAllText(KeysFile),
                    JsonCtx.Default.DictionaryStringString) is { } keys)
                foreach (var kv in keys)
                    PresenceKeys[kv.Key] = kv.Value;
        }
        catch (Exception e) { Log.Warn($"{KeysFile} nicht lesbar: {e.Message}"); }

        // The socket must exist before ProbeLoop starts because the loop dereferences it; it is
        // IPv4 only, which is why IPv6 heartbeats are refused.
        _probe = new UdpClient(AddressFamily.InterNetwork);
        _probe.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
        _ = Task.Run(ProbeLoop);
        _ = Task.Run(SaveLoop);

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://*:{port}/");
        // The wildcard prefix is tried first; if it fails the listener is rebuilt for localhost
        // only, and a failure there too propagates out of Run.
        try { listener.Start(); }
        catch (HttpListenerException)
        {
            listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            Log.Warn("Nur auf localhost gebunden (unter Windows: Programm als Administrator starten "
                + "oder netsh urlacl einrichten).");
        }
        if (OperatingSystem.IsWindows())
        {
            try
            {
                listener.TimeoutManager.EntityBody = TimeSpan.FromSeconds(10);
                listener.TimeoutManager.HeaderWait = TimeSpan.FromSeconds(10);
                listener.TimeoutManager.IdleConnection = TimeSpan.FromSeconds(30);
            }
            catch { /* not supported on every HttpListener.TimeoutManager implementation */ }
        }
        Log.Info($"Knautschzone Master-Server läuft auf Port {port}. Liste: http://<host>:{port}/api/servers");
        Log.Info("Hinweis: öffentlich am besten hinter einem HTTPS-Reverse-Proxy (z.B. Caddy oder nginx) betreiben.");
        while (true)
        {
            var ctx = await listener.GetContextAsync();
            // Wait(0) takes a slot without blocking; the finally in the request task returns it
            // even when Handle throws.
            if (!Concurrency.Wait(0))
            {
                Reply(ctx, 503, "busy");
                continue;
            }
            _ = Task.Run(async () =>
            {
                try { await Handle(ctx); }
                finally { Concurrency.Release(); }
            });
        }
    }

    /// <summary>
    /// Writes {"error":...} with the given status and closes the response; every caller passes a
    /// fixed literal as the text.
    /// </summary>
    static void Reply(HttpListenerContext ctx, int status, string error)
    {
        try
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            byte[] bytes = Encoding.UTF8.GetBytes($"{{\"error\":\"{error}\"}}");
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes);
            ctx.Response.Close();
        }
        catch
        {
            // Abort the connection instead of throwing a nested exception
            // out of the request task.
            try { ctx.Response.Abort(); } catch { }
        }
    }

    /// <summary>
    /// Returns null for a declared length above MaxBody, an empty body, an oversize body or JSON
    /// that does not parse; a read taking longer than 5 seconds throws, and Handle's catch then
    /// aborts the connection.
    /// </summary>
    static async Task<T?> ReadBody<T>(HttpListenerContext ctx, JsonTypeInfo<T> type) where T : class
    {
        if (ctx.Request.ContentLength64 > MaxBody)
            return null;
        // One byte larger than MaxBody so a body sent without or with a false Content-Length is
        // still caught: reading stops at MaxBody + 1 bytes and off > MaxBody returns null.
        var buf = new byte[MaxBody + 1];
        var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            int off = 0;
            while (off < buf.Length)
            {
                int n = await ctx.Request.InputStream.ReadAsync(
                    buf.AsMemory(off, buf.Length - off), cts.Token);
                if (n <= 0)
                    break;
                off += n;
            }
            if (off == 0 || off > MaxBody)
                return null;
            try
            {
                return JsonSerializer.Deserialize(buf.AsSpan(0, off), type);
            }
            catch
            {
                return null;
            }
        }
        finally
        {
            cts.Dispose();
        }
    }

    /// <summary>
    /// Routes by exact path and method after the global per-IP limit; any exception is logged by
    /// type only and aborts the connection.
    /// </summary>
    static async Task Handle(HttpListenerContext ctx)
    {
        try
        {
            string path = ctx.Request.Url?.AbsolutePath ?? "/";
            string method = ctx.Request.HttpMethod;
            string ip = Sec.Ip(ctx.Request.RemoteEndPoint.Address);
            ctx.Response.ContentType = "application/json";
            ctx.Response.AddHeader("X-Content-Type-Options", "nosniff");
            ctx.Response.AddHeader("Cache-Control", "no-store");

            if (!AnyRate.Take(ip))
            {
                Reply(ctx, 429, "too many requests");
                return;
            }
            if (path == "/api/heartbeat")
            {
                if (method != "POST") { Reply(ctx, 405, "method"); return; }
                if (!HeartbeatRate.Take(ip)) { Reply(ctx, 429, "too many requests"); return; }
                var req = await ReadBody(ctx, JsonCtx.Default.HeartbeatRequest);
                if (req == null || req.Port is <= 0 or > 65535)
                {
                    Reply(ctx, 400, "bad request");
                    return;
                }
                // The probe socket is IPv4, so a server reachable only over IPv6 could never be
                // verified.
                if (IPAddress.Parse(ip).AddressFamily != AddressFamily.InterNetwork)
                {
                    Reply(ctx, 400, "ipv4 required");
                    return;
                }
                // The key uses the sender's own IP, so a heartbeat can only register a server at
                // the caller's address.
                string key = $"{ip}:{req.Port}";
                if (!Servers.TryGetValue(key, out var entry))
                {
                    // Limits apply only when creating an entry: an IP with four entries gets 429
                    // for a fifth port but can keep refreshing the four it has.
                    if (Servers.Count >= MaxServers
                        || Servers.Values.Count(s => s.Ip == ip) >= MaxServersPerIp)
                    {
                        Reply(ctx, 429, "too many servers");
                        return;
                    }
                    entry = new MasterEntry { Address = key, Ip = ip };
                    Log.Info($"Neuer Server: {Clip(req.Name, 48)} ({key}) - wird geprüft");
                }
                entry.Name = Clip(req.Name, 48);
                entry.Map = Clip(req.Map, 24);
                entry.MaxPlayers = Math.Clamp(req.MaxPlayers, 1, 128);
                entry.Players = Math.Clamp(req.Players, 0, entry.MaxPlayers);
                entry.Password = req.Password;
                entry.LastSeen = DateTime.UtcNow;
                // Also puts the entry back if a concurrent list request pruned it between the
                // lookup and here.
                Servers[key] = entry;
                // Probes only unverified entries, and ProbeRate limits how often; a pruned server
                // starts over unverified on its next heartbeat.
                if (!entry.Verified && ProbeRate.Take(key))
                    await SendProbe(entry, req.Port);
                Reply(ctx, 200, "ok");
                return;
            }
            if (path == "/api/servers")
            {
                if (method != "GET") { Reply(ctx, 405, "method"); return; }
                // Drop dead servers (no heartbeat for > 95s).
                foreach (var kv in Servers.Where(kv => DateTime.UtcNow - kv.Value.LastSeen > TimeSpan.FromSeconds(95)).ToList())
                    Servers.TryRemove(kv.Key, out _);
                // Only verified servers are listed, sorted by name, at most 500.
                var list = Servers.Values.Where(s => s.Verified).OrderBy(s => s.Name).Take(500).ToList();
                byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(list, JsonCtx.Default.ListMasterEntry);
                ctx.Response.ContentLength64 = bytes.Length;
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
                return;
            }
            if (path == "/api/presence" && method == "POST")
            {
                if (!PresencePostRate.Take(ip)) { Reply(ctx, 429, "too many requests"); return; }
                var req = await ReadBody(ctx, JsonCtx.Default.PresenceRequest);
                if (req == null || !ValidCode(req.Code) || !ValidSecret(req.Secret))
                {
                    Reply(ctx, 400, "bad request");
                    return;
                }
                // Upper-casing makes "ab-1234" and "AB-1234" one code sharing one secret.
                string code = req.Code.ToUpperInvariant();
                string hash = Sec.Sha256Hex(req.Secret);
                // A known code requires the stored hash; an unknown code is claimed by the first
                // valid poster.
                if (PresenceKeys.TryGetValue(code, out var expected))
                {
                    if (!Sec.SameText(expected, hash))
                    {
                        Reply(ctx, 403, "forbidden");
                        return;
                    }
                }
                else
                {
                    if (PresenceKeys.Count >= MaxCodes || !NewCodeRate.Take(ip))
                    {
                        Reply(ctx, 429, "too many new codes");
                        return;
                    }
                    // TryAdd can lose to a concurrent request for the same code; the post still
                    // succeeds if that request stored the same hash, otherwise 403.
                    if (!PresenceKeys.TryAdd(code, hash) && !Sec.SameText(PresenceKeys[code], hash))
                    {
                        Reply(ctx, 403, "forbidden");
                        return;
                    }
                    KeysDirty = true;
                }
                // Unknown states become "menu"; an address is kept only for "server" and is ""
                // when PublicServerAddress rejects it.
                string state = req.State is "launcher" or "menu" or "solo" or "server"
                    ? req.State : "menu";
                string server = state == "server"
                    ? PublicServerAddress(req.Server, ctx.Request.RemoteEndPoint.Address) : "";
                // Each post replaces the whole record, so fields left out of the request are
                // cleared.
                Presence[code] = new PresenceEntry
                {
                    Code = code,
                    Name = Clip(req.Name, 24),
                    State = state,
                    Server = server,
                    ServerName = Clip(req.ServerName, 48),
                    Map = Clip(req.Map, 24),
                    LastSeen = DateTime.UtcNow,
                };
                Reply(ctx, 200, "ok");
                return;
            }
            if (path == "/api/presence")
            {
                if (method != "GET") { Reply(ctx, 405, "method"); return; }
                if (!PresenceGetRate.Take(ip)) { Reply(ctx, 429, "too many requests"); return; }
                foreach (var kv in Presence.Where(kv => DateTime.UtcNow - kv.Value.LastSeen > TimeSpan.FromSeconds(90)).ToList())
                    Presence.TryRemove(kv.Key, out _);
                string codesParam = ctx.Request.QueryString["codes"] ?? "";
                // Caps the raw query text at MaxServers characters, reusing that constant as a
                // length limit.
                if (codesParam.Length > MaxServers)
                {
                    Reply(ctx, 400, "bad request");
                    return;
                }
                // E.g. "abc123x, zz, ABC123X": the first and third normalise to one code, "ZZ"
                // fails ValidCode, so one lookup is made; at most 100 codes are looked up and
                // unknown ones are dropped.
                var result = codesParam.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(c => c.ToUpperInvariant()).Where(ValidCode).Take(100)
                    .ToHashSet().Select(c => Presence.TryGetValue(c, out var e) ? e : null)
                    .Where(e => e != null).Select(e => e!).ToList();
                // SecondsAgo is set on the stored records just before serializing them.
                foreach (var e in result)
                    e.SecondsAgo = (int)(DateTime.UtcNow - e.LastSeen).TotalSeconds;
                byte[] respBytes = JsonSerializer.SerializeToUtf8Bytes(result, JsonCtx.Default.ListPresenceEntry);
                ctx.Response.ContentLength64 = respBytes.Length;
                await ctx.Response.OutputStream.WriteAsync(respBytes);
                ctx.Response.Close();
                return;
            }
            if (path == "/api/update" || path.StartsWith("/updates/"))
            {
                if (method != "GET" && method != "HEAD") { Reply(ctx, 405, "method"); return; }
                string baseDir = Path.Combine(AppContext.BaseDirectory, "updates");
                // The name is unescaped before checking, so an encoded "%2F" becomes "/" and is
                // refused; the allowed characters leave no separator, so the name can only point
                // directly into the updates folder.
                string rel = path == "/api/update" ? "manifest.json"
                    : Uri.UnescapeDataString(path["/updates/".Length..]);
                if (rel.Length == 0 || rel.Length > 80 || !rel.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') || rel.StartsWith('.'))
                {
                    Reply(ctx, 404, "not found");
                    return;
                }
                string file = Path.Combine(baseDir, rel);
                if (!File.Exists(file))
                {
                    Reply(ctx, 404, "not found");
                    return;
                }
                // Only non-JSON files count toward the download limits.
                bool big = !rel.EndsWith(".json");
                if (big)
                {
                    // '|', not '||': both counters are always raised, so a refusal lowers both.
                    if (Downloads.AddOrUpdate(ip, 1, (_, v) => v + 1) > 2
                        | Interlocked.Increment(ref _totalDownloads) > 32)
                    {
                        Downloads.AddOrUpdate(ip, 0, (_, v) => Math.Max(0, v - 1));
                        Interlocked.Decrement(ref _totalDownloads);
                        Reply(ctx, 429, "too many downloads");
                        return;
                    }
                }
                try
                {
                    ctx.Response.ContentType = big ? "application/octet-stream" : "application/json";
                    ctx.Response.ContentLength64 = new FileInfo(file).Length;
                    if (method == "GET")
                    {
                        await using var fs = File.OpenRead(file);
                        await fs.CopyToAsync(ctx.Response.OutputStream);
                    }
                    ctx.Response.Close();
                }
                finally
                {
                    // Releases the counts even when the copy fails or the client disconnects.
                    if (big)
                    {
                        Downloads.AddOrUpdate(ip, 0, (_, v) => Math.Max(0, v - 1));
                        Interlocked.Decrement(ref _totalDownloads);
                    }
                }
                return;
            }
            if (path == "/")
            {
                ctx.Response.ContentType = "text/plain; charset=utf-8";
                byte[] banner = Encoding.UTF8.GetBytes("Knautschzone Master-Server\n");
                ctx.Response.ContentLength64 = banner.Length;
                await ctx.Response.OutputStream.WriteAsync(banner);
                ctx.Response.Close();
                return;
            }
            Reply(ctx, 404, "not found");
        }
        catch (Exception e)
        {
            Log.Warn("HTTP-Fehler: " + e.GetType().Name);
            try { ctx.Response.Abort(); } catch { }
        }
    }

    /// <summary>
    /// Each probe gets a fresh nonce and time that overwrite the previous ones, so only a reply to
    /// the latest probe can verify; the nonce sits in bytes 2 to 5 in machine byte order, and send
    /// errors are ignored until a later heartbeat probes again.
    /// </summary>
    static async Task SendProbe(MasterEntry e, int port)
    {
        e.ProbeNonce = BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4));
        e.LastProbe = DateTime.UtcNow;
        var probe = new byte[64];
        probe[0] = 75;
        probe[1] = 16;
        BitConverter.TryWriteBytes(probe.AsSpan(2, 4), e.ProbeNonce);
        try
        {
            await _probe!.SendAsync(probe, new IPEndPoint(IPAddress.Parse(e.Ip), port));
        }
        catch { }
    }

    /// <summary>
    /// A reply verifies only if it comes from the exact "ip:port" of an unverified entry, starts
    /// with bytes 75 and 17, carries the current nonce and arrives within 10 seconds of the probe.
    /// </summary>
    static async Task ProbeLoop()
    {
        while (true)
        {
            try
            {
                var result = await _probe!.ReceiveAsync();
                var b = result.Buffer;
                if (b.Length < 6 || b[0] != 75 || b[1] != 17)
                    continue;
                uint nonce = BitConverter.ToUInt32(b, 2);
                string key = $"{Sec.Ip(result.RemoteEndPoint.Address)}:{result.RemoteEndPoint.Port}";
                if (Servers.TryGetValue(key, out var e) && !e.Verified
                    && e.ProbeNonce == nonce && DateTime.UtcNow - e.LastProbe < TimeSpan.FromSeconds(10))
                {
                    e.Verified = true;
                    Log.Info($"Server bestätigt: {e.Name} ({key})");
                }
            }
            catch (ObjectDisposedException) { break; }
            catch { }
        }
    }

    /// <summary>
    /// Every 10 seconds prunes the limiters and, if codes changed, writes a snapshot to a temporary
    /// file and moves it over the keys file, so an interrupted write leaves the old file whole.
    /// </summary>
    static async Task SaveLoop()
    {
        while (true)
        {
            await Task.Delay(10_000);
            AnyRate.Cleanup();
            HeartbeatRate.Cleanup();
            PresencePostRate.Cleanup();
            PresenceGetRate.Cleanup();
            NewCodeRate.Cleanup();
            ProbeRate.Cleanup();
            if (!KeysDirty)
                continue;
            KeysDirty = false;
            try
            {
                string tmp = KeysFile + ".tmp";
                await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(
                    new Dictionary<string, string>(PresenceKeys),
                    JsonCtx.Default.DictionaryStringString));
                if (!OperatingSystem.IsWindows())
                {
                    try
                    {
                        // Restricts the file to owner read and write before it replaces the keys
                        // file; failures are ignored.
                        File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                    }
                    catch { }
                }
                File.Move(tmp, KeysFile, true);
            }
            catch (Exception e)
            {
                Log.Warn("Presence-Schlüssel nicht gespeichert: " + e.Message);
                // Marks the keys dirty again so the next round retries the save.
                KeysDirty = true;
            }
        }
    }
}
