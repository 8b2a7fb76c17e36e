/*
 * End-to-end tests of the game server. Most tests run it in-process through RunningServer on a
 * free port, then drive it with GameClient over the length-prefixed TCP protocol or send raw UDP
 * datagrams. The console and log tests instead start the built program through ServerProcess, with
 * a server.json written beside it. Every TCP client must read the Challenge (Connect) before
 * sending Hello. Replies are read strictly in arrival order, so a test must consume broadcasts
 * such as PlayerJoined and PlayerLeft before it expects a later message, and each read gives up
 * after 10 seconds.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Knautschzone.Server;

namespace Knautschzone.Tests;

public class GameServerTests
{
    [Fact]
    public async Task Join_welcomes_lists_players_renames_and_announces_leaving()
    {
        await using var server = new RunningServer();
        using var a = await GameClient.Connect(server.Port);
        // Connect has already read the Challenge; its whole body is the nonce, which must be 16
        // bytes.
        Assert.Equal(16, a.Nonce.Length);
        var wa = await a.Join("Max");
        Assert.Equal((server.Cfg.Name, server.Cfg.Map, server.Cfg.Motd), (wa.Server, wa.Map, wa.Motd));
        Assert.NotEqual(0u, wa.Token);
        // Welcome lists the joining player too, so the first player sees exactly one entry.
        Assert.Equal("Max", Assert.Single(wa.Players).Value);

        using var b = await GameClient.Connect(server.Port);
        // Names clash regardless of case: "max" meets "Max" and gets " #" plus its own id
        // appended, for example "max #2" if its id is 2.
        var wb = await b.Join("max");
        Assert.Equal(new[] { "Max", $"max #{wb.Id}" }, wb.Players.OrderBy(p => p.Key).Select(p => p.Value));
        // The earlier client learns of the newcomer's id and its final, suffixed name, not the
        // name that was sent.
        var joined = await a.Expect(Msg.PlayerJoined);
        Assert.Equal((wb.Id, $"max #{wb.Id}"), (joined.U16(), joined.Str(100)));

        using (var c = await GameClient.Connect(server.Port))
        {
            // A name imitating an admin tag is replaced by the fallback name; the bracketed prefix
            // at the end of this test gets the same treatment.
            var wc = await c.Join("A.d.m.i.n");
            Assert.Equal("Fahrer", wc.Players[wc.Id]);
        }
        // Client a must first consume c's PlayerJoined before c's PlayerLeft; c's id is one above
        // b's, so ids are handed out in sequence.
        Assert.Equal(Msg.PlayerJoined, (await a.Read()).Type);
        var left = await a.Expect(Msg.PlayerLeft);
        Assert.Equal(wb.Id + 1, left.U16());

        using var d = await GameClient.Connect(server.Port);
        var wd = await d.Join("[Server] Hallo");
        Assert.Equal("Fahrer", wd.Players[wd.Id]);
    }

    [Fact]
    public async Task Refusals_wrong_version_bad_hello_message_before_hello_and_full_server()
    {
        // MaxPlayers 1 means a single join fills the server for the last case.
        await using var server = new RunningServer(new ServerConfig { MaxPlayers = 1 });
        using (var c = await GameClient.Connect(server.Port))
            Assert.StartsWith("Falsche Spielversion", await c.Rejected("Max", version: 1));
        using (var c = await GameClient.Connect(server.Port))
            Assert.Equal("Ungültige Anmeldung.", await c.Rejected(new string('x', 300)));
        using (var c = await GameClient.Connect(server.Port))
        {
            // Any message other than Hello right after the Challenge gets a Reject.
            await c.Send(Msg.Chat, w => w.Str("hallo"));
            Assert.Equal("Anmeldung erwartet.", (await c.Expect(Msg.Reject)).Str(100));
        }
        using var first = await GameClient.Connect(server.Port);
        await first.Join("Max");
        using var second = await GameClient.Connect(server.Port);
        Assert.Equal("Server ist voll.", await second.Rejected("Moritz"));
    }

    /// <summary>The proof as a client computes it from the Challenge.</summary>
    private static string Proof(string password, byte[] nonce) =>
        Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(password), nonce)).ToLowerInvariant();

    [Fact]
    public async Task Password_proof_joins_and_the_fifth_wrong_one_locks_the_address()
    {
        await using var server = new RunningServer(new ServerConfig { Password = "geheim" });
        using (var c = await GameClient.Connect(server.Port))
            await c.Join("Max", Proof("geheim", c.Nonce));
        // Five wrong proofs come from the same address. The first four get the plain reason and
        // the fifth adds the lockout text. After that the address is closed without even a
        // Challenge, which is why Open is used instead of Connect.
        for (int i = 1; i <= 5; i++)
        {
            using var c = await GameClient.Connect(server.Port);
            var reason = await c.Rejected("Max", Proof("falsch", c.Nonce));
            Assert.Equal(i < 5 ? "Falsches Passwort." : "Falsches Passwort. Zu viele Versuche - 10 Minuten gesperrt.", reason);
        }
        using var locked = await GameClient.Open(server.Port);
        Assert.True(await locked.ClosedByServer());
    }

    [Fact]
    public async Task Banned_ip_is_dropped_before_the_challenge()
    {
        await using var server = new RunningServer(new ServerConfig { BannedIps = ["127.0.0.1"] });
        // Open, not Connect: a banned address receives no Challenge, only a closed connection.
        using var c = await GameClient.Open(server.Port);
        Assert.True(await c.ClosedByServer());
    }

    [Fact]
    public async Task Chat_is_relayed_with_sender_id_and_the_third_repeat_is_held_back()
    {
        await using var server = new RunningServer();
        using var a = await GameClient.Connect(server.Port);
        var wa = await a.Join("Max");
        using var b = await GameClient.Connect(server.Port);
        await b.Join("Moritz");
        // Client a consumes b's PlayerJoined so that its next Expect sees the chat echoes.
        await a.Expect(Msg.PlayerJoined);

        // Client a sends "hi" three times and then "ok". Client b receives hi, hi, ok, so the
        // third identical message in a row is dropped while a different one still goes through.
        foreach (var text in new[] { "hi", "hi", "hi", "ok" }) await a.Send(Msg.Chat, w => w.Str(text));
        foreach (var text in new[] { "hi", "hi", "ok" })
        {
            var chat = await b.Expect(Msg.Chat);
            Assert.Equal((wa.Id, text), (chat.U16(), chat.Str(100)));
        }
        // The sender gets its own messages relayed too: two echoes of "hi", then a server message
        // in place of the third.
        await a.Expect(Msg.Chat);
        await a.Expect(Msg.Chat);
        Assert.Equal("Bitte nicht dieselbe Nachricht wiederholen.", (await a.Expect(Msg.ServerMessage)).Str(200));
    }

    /// <summary>
    /// Builds a damage body of u16 1, u16 5, a float, u16 1, u16 7. The optional extra byte makes
    /// the body one byte too long.
    /// </summary>
    private static Action<Writer> Damage(float value, bool trailing = false) => w =>
    {
        w.U16(1); w.U16(5); w.F32(value);
        w.U16(1); w.U16(7);
        if (trailing) w.U8(0);
    };

    private static void AssertDamage(Reader r, ushort id)
    {
        // The relayed message is the sender's id followed by the body unchanged, with nothing
        // after it.
        Assert.Equal((id, 1, 5, 12.5f, 1, 7), (r.U16(), r.U16(), r.U16(), r.F32(), r.U16(), r.U16()));
        Assert.Equal(0, r.Remaining);
    }

    [Fact]
    public async Task Damage_is_validated_relayed_kept_for_newcomers_and_cleared_by_reset()
    {
        await using var server = new RunningServer();
        using var a = await GameClient.Connect(server.Port);
        var wa = await a.Join("Max");
        using var b = await GameClient.Connect(server.Port);
        await b.Join("Moritz");

        // The body with 60 and the body with a trailing byte are both dropped, so b's first Damage
        // must be the 12.5 one. This shows the accepted value lies somewhere below 60.
        await a.Send(Msg.Damage, Damage(60));
        await a.Send(Msg.Damage, Damage(12.5f, trailing: true));
        await a.Send(Msg.Damage, Damage(12.5f));
        AssertDamage(await b.Expect(Msg.Damage), wa.Id);

        // A newcomer gets the stored damage right after Welcome, before anything else.
        using (var c = await GameClient.Connect(server.Port))
        {
            await c.Join("Lempel");
            AssertDamage(await c.Expect(Msg.Damage), wa.Id);
        }

        // Client b consumes c's join and leave before it expects the reset.
        await b.Expect(Msg.PlayerJoined);
        await b.Expect(Msg.PlayerLeft);
        // Reset carries one byte and is relayed with the sender's id in front.
        await a.Send(Msg.Reset, w => w.U8(1));
        var reset = await b.Expect(Msg.Reset);
        Assert.Equal((wa.Id, (byte)1), (reset.U16(), reset.U8()));

        // After the reset a newcomer gets no damage state: the Pong follows the Welcome directly.
        using var d = await GameClient.Connect(server.Port);
        await d.Join("Bolte");
        await d.Send(Msg.Ping, w => w.U32(1));
        Assert.Equal(Msg.Pong, (await d.Read()).Type);
    }

    [Fact]
    public async Task Ping_gets_pong_with_the_same_number()
    {
        await using var server = new RunningServer();
        using var a = await GameClient.Connect(server.Port);
        await a.Join("Max");
        await a.Send(Msg.Ping, w => w.U32(123456789));
        Assert.Equal(123456789u, (await a.Expect(Msg.Pong)).U32());
    }

    /// <summary>
    /// Builds a UDP state datagram. It holds bytes 75 and 2, the id and token from Welcome, a
    /// sequence number, four floats (the second one is x), four zero u16 values and three more
    /// floats. tokenDelta shifts the token so that a wrong one can be sent.
    /// </summary>
    private static byte[] State(Welcome p, uint seq, float x = 10, int length = 55, uint tokenDelta = 0)
    {
        var w = new Writer();
        w.U8(75); w.U8(2); w.U16(p.Id); w.U32(p.Token + tokenDelta); w.U32(seq);
        w.F32(1); w.F32(x); w.F32(20); w.F32(30);
        for (int i = 0; i < 4; i++) w.U16(0);
        w.F32(1); w.F32(2); w.F32(3);
        var bytes = w.ToArray();
        // The written fields take 1+1+2+4+4+16+8+12 = 48 bytes. Array.Resize pads with zeros or
        // cuts, so the default 55 adds seven zero bytes and 54 is one byte short.
        Array.Resize(ref bytes, length);
        return bytes;
    }

    [Fact]
    public async Task Udp_state_is_forwarded_unchanged_only_when_valid()
    {
        await using var server = new RunningServer();
        var ep = new IPEndPoint(IPAddress.Loopback, server.Port);
        using var a = await GameClient.Connect(server.Port);
        var wa = await a.Join("Max");
        using var b = await GameClient.Connect(server.Port);
        var wb = await b.Join("Moritz");
        using var ua = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var ub = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        await ub.SendAsync(State(wb, 1), ep); // makes b's endpoint known
        // Three bad datagrams follow: a wrong token, a 54-byte length and an x of 200 000. All
        // must be dropped, so the first datagram b receives is byte for byte the good one with
        // sequence 5.
        await ua.SendAsync(State(wa, 2, tokenDelta: 1), ep);
        await ua.SendAsync(State(wa, 3, length: 54), ep);
        await ua.SendAsync(State(wa, 4, x: 200_000), ep);
        var good = State(wa, 5);
        await ua.SendAsync(good, ep);

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        Assert.Equal(good, (await ub.ReceiveAsync(cts.Token)).Buffer);
    }

    [Fact]
    public async Task Udp_info_query_of_64_bytes_is_answered_with_its_id_and_the_info()
    {
        await using var server = new RunningServer(new ServerConfig { Name = "Testserver", Password = "x" });
        var ep = new IPEndPoint(IPAddress.Loopback, server.Port);
        using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The query is 64 bytes starting with 75 and 16, with four id bytes at offset 2. The
        // 63-byte prefix sent first gets no reply, so the single reply read belongs to the full
        // query.
        var query = new byte[64];
        query[0] = 75; query[1] = 16;
        await u.SendAsync(query.AsMemory(0, 63), ep); // too short: no reply
        query[2] = 0x78; query[3] = 0x56; query[4] = 0x34; query[5] = 0x12;
        await u.SendAsync(query, ep);

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var reply = (await u.ReceiveAsync(cts.Token)).Buffer;
        // The reply starts with 75, 17 and the echoed id bytes, followed by a string read by
        // Reader.Str that holds the InfoJson fields.
        Assert.Equal(new byte[] { 75, 17, 0x78, 0x56, 0x34, 0x12 }, reply[..6]);
        var r = new Reader(reply, 6);
        var info = JsonDocument.Parse(r.Str(4000)).RootElement;
        Assert.Equal("Testserver", info.GetProperty("name").GetString());
        // CrashTest and 8 come from ServerConfig's defaults, since this config sets only Name and
        // Password.
        Assert.Equal("CrashTest", info.GetProperty("map").GetString());
        Assert.Equal(0, info.GetProperty("players").GetInt32());
        Assert.Equal(8, info.GetProperty("maxPlayers").GetInt32());
        // The info reports only that a password is set, never its value.
        Assert.True(info.GetProperty("password").GetBoolean());
        Assert.Equal(server.Port, info.GetProperty("port").GetInt32());
        Assert.NotEmpty(info.GetProperty("id").GetString()!);
    }

    [Fact]
    public async Task Public_server_heartbeat_gets_it_verified_and_listed_by_the_master()
    {
        // A master that takes connections but never answers: the heartbeat times out after 10 s.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        // The 12-second delay starts before the unanswered server does, so awaiting it later
        // ensures that server's 10-second heartbeat timeout has passed.
        var timeoutPassed = Task.Delay(TimeSpan.FromSeconds(12));
        await using var unanswered = new RunningServer(new ServerConfig { Public = true, MasterUrl = "http://" + silent.LocalEndpoint });

        using var master = await ServerProcess.Master();
        await using var server = new RunningServer(new ServerConfig { Public = true, MasterUrl = master.Url + "/", Name = "Testserver" });
        using var http = new HttpClient();
        // Polls every 300 ms for up to 15 s until the master lists exactly one server. The
        // unanswered server never gets listed because its heartbeat never arrives, and on failure
        // the master's output is shown.
        for (var until = DateTime.UtcNow.AddSeconds(15); ; await Task.Delay(300))
        {
            var list = JsonDocument.Parse(await http.GetStringAsync(master.Url + "/api/servers")).RootElement;
            if (list.GetArrayLength() == 1)
            {
                // The address carries the source IP of the heartbeat with the server's port.
                Assert.Equal($"127.0.0.1:{server.Port}", list[0].GetProperty("address").GetString());
                Assert.Equal("Testserver", list[0].GetProperty("name").GetString());
                break;
            }
            Assert.True(DateTime.UtcNow < until, master.Output);
        }

        await timeoutPassed;
        // The server whose master never answered must still accept players after the heartbeat
        // timed out.
        using var c = await GameClient.Connect(unanswered.Port);
        await c.Join("Max");
    }

    /// <summary>
    /// Writes server.json with a fresh port into the process folder, where the program reads it
    /// beside the dll. The port is set on the caller's cfg, so the test can connect to cfg.Port.
    /// </summary>
    private static ServerProcess WithConfig(ServerConfig cfg)
    {
        var p = new ServerProcess();
        cfg.Port = Ports.Free();
        File.WriteAllText(Path.Combine(p.Dir, "server.json"), JsonSerializer.Serialize(cfg, JsonCtx.Default.ServerConfig));
        return p;
    }

    [Fact]
    public async Task Console_commands_typed_at_the_terminal()
    {
        var cfg = new ServerConfig();
        using var server = WithConfig(cfg);
        // terminal: true runs the program under script, so typed lines reach its console loop.
        server.Start("", terminal: true);
        // Waiting for the prompt ensures the console loop runs before the first command is typed.
        await server.WaitFor("Tippe 'help'");
        server.Type("help");
        await server.WaitFor("Befehle: status, list");

        using var a = await GameClient.Connect(cfg.Port);
        var wa = await a.Join("Max");
        server.Type("status");
        await server.WaitFor("1/8 Spieler");
        server.Type("list");
        await server.WaitFor($"#{wa.Id}    Max");
        server.Type("say Hallo zusammen");
        var chat = await a.Expect(Msg.Chat);
        // say arrives as a Chat whose sender id is ushort.MaxValue rather than a player id.
        Assert.Equal((ushort.MaxValue, "Hallo zusammen"), (chat.U16(), chat.Str(100)));
        // kick takes an id and a reason, and the reason reaches the client in the Kick message.
        server.Type($"kick {wa.Id} zu wild gefahren");
        Assert.Equal("zu wild gefahren", (await a.Expect(Msg.Kick)).Str(200));
        // As the first player on this fresh server, Max has id 1, which the expected log line
        // relies on.
        await server.WaitFor("Max (#1) hat den Server verlassen");

        using (var b = await GameClient.Connect(cfg.Port))
        {
            var wb = await b.Join("Moritz");
            // ban without a reason sends the default reason and then blocks the address, so the
            // following Open is closed without a Challenge.
            server.Type($"ban {wb.Id}");
            Assert.Equal("vom Admin entfernt", (await b.Expect(Msg.Kick)).Str(200));
        }
        using (var c = await GameClient.Open(cfg.Port))
            Assert.True(await c.ClosedByServer());

        // quit must end the process within 10 s with exit code 0.
        server.Type("quit");
        Assert.True(server.Proc.WaitForExit(10_000), server.Output);
        Assert.Equal(0, server.Proc.ExitCode);
    }

    [Fact]
    public async Task Log_lines_also_land_in_the_log_file_when_configured()
    {
        // LogToFile writes server.log beside the dll. The file is read right after the prompt
        // shows on the console, so both lines must already be written by then.
        using var server = WithConfig(new ServerConfig { LogToFile = true });
        server.Start("");
        await server.WaitFor("Tippe 'help'");
        var log = File.ReadAllText(Path.Combine(server.Dir, "server.log"), Encoding.UTF8);
        Assert.Contains("läuft auf Port", log);
        Assert.Contains("Tippe 'help'", log);
    }
}
