/*
 * Tests the master server, started as its own process per test through ServerProcess.Master and
 * driven over HTTP. It covers routing, heartbeats that are listed only after a UDP probe is
 * answered, presence codes claimed by a secret and kept across restarts, and update downloads with
 * per-address and total limits. Send returns status and body together so one tuple compare checks
 * both. Presence posts a full presence body and lets a test vary code, secret, state and server.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Knautschzone.Tests;

public class MasterServerTests
{
    private static readonly HttpClient Http = new();
    /// <summary>
    /// 32 hex characters; tests get a different secret by replacing 0 with 1.
    /// </summary>
    private const string Secret = "0123456789abcdef0123456789abcdef";

    private static async Task<(HttpStatusCode Status, string Body)> Send(HttpMethod method, string url, string? json = null)
    {
        using var req = new HttpRequestMessage(method, url);
        // Content is set only when JSON is given, so GET requests carry no body.
        if (json != null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var resp = await Http.SendAsync(req);
        return (resp.StatusCode, await resp.Content.ReadAsStringAsync());
    }

    private static Task<(HttpStatusCode Status, string Body)> Post(string url, object body) =>
        Send(HttpMethod.Post, url, JsonSerializer.Serialize(body));

    private static Task<(HttpStatusCode, string)> Presence(ServerProcess m, string code, string secret = Secret,
        string state = "launcher", string server = "") =>
        Post(m.Url + "/api/presence", new { code, secret, name = "Max", state, server, serverName = "Testserver", map = "CrashTest" });

    [Fact]
    public async Task Root_answers_the_banner_unknown_paths_404_wrong_methods_405()
    {
        using var m = await ServerProcess.Master();
        Assert.Equal((HttpStatusCode.OK, "Knautschzone Master-Server\n"), await Send(HttpMethod.Get, m.Url + "/"));
        Assert.Equal(HttpStatusCode.NotFound, (await Send(HttpMethod.Get, m.Url + "/nix")).Status);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await Send(HttpMethod.Get, m.Url + "/api/heartbeat")).Status);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await Send(HttpMethod.Post, m.Url + "/api/servers", "{}")).Status);
    }

    [Fact]
    public async Task Heartbeat_lists_only_servers_that_answer_the_udp_probe()
    {
        using var m = await ServerProcess.Master();
        using var answering = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The answering socket returns the first six bytes of the master's probe with the second
        // byte set to 17, echoing the probe's id. The silent socket never replies.
        var responder = Task.Run(async () =>
        {
            var probe = await answering.ReceiveAsync();
            var reply = probe.Buffer[..6];
            reply[1] = 17;
            await answering.SendAsync(reply, probe.RemoteEndPoint);
        });
        int Port(UdpClient u) => ((IPEndPoint)u.Client.LocalEndPoint!).Port;

        // Both heartbeats get 200 at once; whether a server is listed depends on the probe.
        Assert.Equal(HttpStatusCode.OK, (await Post(m.Url + "/api/heartbeat", new { port = Port(silent), name = "Stumm" })).Status);
        Assert.Equal(HttpStatusCode.OK, (await Post(m.Url + "/api/heartbeat", new { port = Port(answering), name = "Echt", map = "Stadt", players = 3, maxPlayers = 8 })).Status);
        // A body that is not JSON, and port 70000, which is beyond the 65535 limit for ports, both
        // get 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, m.Url + "/api/heartbeat", "kaputt")).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(m.Url + "/api/heartbeat", new { port = 70000 })).Status);
        // Waiting for the responder ensures the probe was answered before polling starts.
        await responder.WaitAsync(TimeSpan.FromSeconds(10));

        // The first non-empty list must contain only the answering server.
        for (var until = DateTime.UtcNow.AddSeconds(10); ; await Task.Delay(200))
        {
            var list = JsonDocument.Parse(await Http.GetStringAsync(m.Url + "/api/servers")).RootElement;
            if (list.GetArrayLength() > 0)
            {
                var e = Assert.Single(list.EnumerateArray());
                Assert.Equal($"127.0.0.1:{Port(answering)}", e.GetProperty("address").GetString());
                Assert.Equal(("Echt", "Stadt", 3, 8), (e.GetProperty("name").GetString(), e.GetProperty("map").GetString(),
                    e.GetProperty("players").GetInt32(), e.GetProperty("maxPlayers").GetInt32()));
                break;
            }
            Assert.True(DateTime.UtcNow < until, m.Output);
        }
    }

    [Fact]
    public async Task Presence_claims_codes_guards_them_and_answers_lookups()
    {
        using var m = await ServerProcess.Master();
        // The code is posted in lower case but looked up later in upper case, so codes are stored
        // normalized.
        Assert.Equal(HttpStatusCode.OK, (await Presence(m, "kz-aaaaaa", state: "server", server: "localhost:47010")).Item1);
        Assert.Equal(HttpStatusCode.OK, (await Presence(m, "KZ-BBBBBB", server: "beispiel:47010")).Item1);
        // A claimed code refuses a different secret with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await Presence(m, "KZ-AAAAAA", secret: Secret.Replace('0', '1'))).Item1);
        // A slash in the code and a four-character secret are both refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Presence(m, "KZ/AAAAAA")).Item1);
        Assert.Equal(HttpStatusCode.BadRequest, (await Presence(m, "KZ-CCCCCC", secret: "kurz")).Item1);

        // Lookup codes are matched regardless of case, and KZ-CCCCCC was never accepted, so two
        // entries come back.
        var (status, body) = await Send(HttpMethod.Get, m.Url + "/api/presence?codes=KZ-AAAAAA,kz-bbbbbb,KZ-CCCCCC");
        Assert.Equal(HttpStatusCode.OK, status);
        var found = JsonDocument.Parse(body).RootElement.EnumerateArray()
            .ToDictionary(e => e.GetProperty("code").GetString()!, e => (e.GetProperty("state").GetString(), e.GetProperty("name").GetString(), e.GetProperty("server").GetString()));
        Assert.Equal(2, found.Count);
        Assert.Equal(("server", "Max", "127.0.0.1:47010"), found["KZ-AAAAAA"]);
        // In state launcher the server field comes back empty even though one was posted.
        Assert.Equal(("launcher", "Max", ""), found["KZ-BBBBBB"]);
    }

    [Fact]
    public async Task Claimed_presence_codes_survive_a_restart()
    {
        using var m = await ServerProcess.Master();
        Assert.Equal(HttpStatusCode.OK, (await Presence(m, "KZ-AAAAAA")).Item1);
        var file = Path.Combine(m.Dir, "data", "presence_keys.json");
        // The keys file is written some time after the post, so the test polls for up to 20 s.
        for (var until = DateTime.UtcNow.AddSeconds(20); !File.Exists(file); await Task.Delay(200))
            Assert.True(DateTime.UtcNow < until, "presence_keys.json wurde nicht geschrieben");
        Assert.Contains("KZ-AAAAAA", File.ReadAllText(file));

        // Stop kills the process, and StartMaster reuses the same port and folder, so the
        // restarted master reads the same data.
        m.Stop();
        await m.StartMaster();
        Assert.Equal(HttpStatusCode.Forbidden, (await Presence(m, "KZ-AAAAAA", secret: Secret.Replace('0', '1'))).Item1);
        Assert.Equal(HttpStatusCode.OK, (await Presence(m, "KZ-AAAAAA")).Item1);
    }

    [Fact]
    public async Task Updates_serve_the_manifest_and_files_but_no_paths()
    {
        using var m = await ServerProcess.Master();
        var dir = Directory.CreateDirectory(Path.Combine(m.Dir, "updates")).FullName;
        File.WriteAllText(Path.Combine(dir, "manifest.json"), "{\"version\":\"2.0.0\"}");
        File.WriteAllBytes(Path.Combine(dir, "setup-2.0.0.exe"), new byte[1234]);
        File.WriteAllText(Path.Combine(dir, ".geheim"), "x");
        File.WriteAllText(Path.Combine(m.Dir, "data", "nachbar.json"), "{}");

        Assert.Equal((HttpStatusCode.OK, "{\"version\":\"2.0.0\"}"), await Send(HttpMethod.Get, m.Url + "/api/update"));
        Assert.Equal(1234, (await Http.GetByteArrayAsync(m.Url + "/updates/setup-2.0.0.exe")).Length);
        // HEAD reports the file's length without sending a body.
        using (var head = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Head, m.Url + "/updates/setup-2.0.0.exe")))
            Assert.Equal(1234, head.Content.Headers.ContentLength);
        // A dot file, a path escaping into data/ through an encoded ../, and a missing file all
        // get 404.
        foreach (var bad in new[] { "/updates/.geheim", "/updates/..%2Fdata%2Fnachbar.json", "/updates/fehlt.exe" })
            Assert.Equal(HttpStatusCode.NotFound, (await Send(HttpMethod.Get, m.Url + bad)).Status);

        // Downloads that are not read on hold their slots: 2 per address and 32 in all. A refused
        // third download of one address must not free a slot of the total.
        File.WriteAllBytes(Path.Combine(dir, "gross.bin"), new byte[16 << 20]);
        // Responses are held with ResponseHeadersRead, so their bodies stay unread and their slots
        // stay taken.
        var held = new List<HttpResponseMessage>();
        try
        {
            // Addresses .1 to .16 take two slots each, 32 in all. The single request from .17 must
            // then get 429 because the total is reached. For .1, a refused third request comes in
            // between and must not free a slot of the total.
            for (int i = 1; i <= 17; i++)
            {
                var from = From("127.0.0." + i);
                for (int n = 0; n < (i == 17 ? 1 : 2); n++)
                    held.Add(await from.GetAsync(m.Url + "/updates/gross.bin", HttpCompletionOption.ResponseHeadersRead));
                if (i == 1)
                    Assert.Equal(HttpStatusCode.TooManyRequests, (await from.GetAsync(m.Url + "/updates/gross.bin")).StatusCode);
            }
            // Exactly 32 held responses succeed, and the last held one is the 429 for .17.
            Assert.Equal(32, held.Count(r => r.IsSuccessStatusCode));
            Assert.Equal(HttpStatusCode.TooManyRequests, held[^1].StatusCode);
        }
        finally { held.ForEach(r => r.Dispose()); }
    }

    /// <summary>An HTTP client whose connections come from the given loopback address.</summary>
    private static HttpClient From(string ip) => new(new SocketsHttpHandler
    {
        ConnectCallback = async (ctx, ct) =>
        {
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Binding to ip before connecting sets the source address the master sees.
            s.Bind(new IPEndPoint(IPAddress.Parse(ip), 0));
            await s.ConnectAsync(ctx.DnsEndPoint, ct);
            // true makes the stream own the socket and close it on dispose.
            return new NetworkStream(s, true);
        }
    });
}
