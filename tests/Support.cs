/*
 * Provides test helpers: free ports, an in-process game server, a scripted game client, and the
 * built server program run as a child process. GameClient frames each message as a 4-byte length
 * from BitConverter followed by the type byte and body, and reads the same framing back. Connect
 * must come before Join or Rejected because the server sends a Challenge first. ServerProcess
 * collects stdout and stderr into one locked buffer that WaitFor polls, and Stop followed by Start
 * keeps the same folder and port.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Knautschzone.Server;

namespace Knautschzone.Tests;

internal static class Ports
{
    /// <summary>A port that is free on this machine for both TCP and UDP.</summary>
    public static int Free()
    {
        // Takes a TCP port chosen by the OS, releases it, then binds UDP to the same number on all
        // addresses. If UDP is taken, it loops for another port. Both sockets are closed before
        // returning, so the port is only known to be free at the time of the check.
        while (true)
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            try
            {
                using var u = new UdpClient(new IPEndPoint(IPAddress.Any, port));
                return port;
            }
            catch (SocketException) { }
        }
    }
}

/// <summary>The game server in this process, started as Program starts it, on a free port.</summary>
internal sealed class RunningServer : IAsyncDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _run;

    public RunningServer(ServerConfig? cfg = null)
    {
        Cfg = cfg ?? new ServerConfig();
        // The port is written back into the caller's config, so Cfg.Port and Port always agree.
        Cfg.Port = Ports.Free();
        // RunAsync binds its sockets before its first await.
        _run = new GameServer(Cfg, local: false).RunAsync(_cts.Token);
    }

    public ServerConfig Cfg { get; }
    public int Port => Cfg.Port;

    public async ValueTask DisposeAsync()
    {
        // Cancelling ends the server with OperationCanceledException, which is swallowed; any
        // other failure of the server task is rethrown into the test.
        _cts.Cancel();
        try { await _run; } catch (OperationCanceledException) { }
    }
}

internal sealed record Welcome(ushort Id, uint Token, string Server, string Map, string Motd, Dictionary<ushort, string> Players);

/// <summary>Plays the game client's part of the TCP protocol.</summary>
internal sealed class GameClient : IDisposable
{
    private readonly TcpClient _tcp = new();
    /// <summary>
    /// Set by Open; it must not be used before then.
    /// </summary>
    private NetworkStream _s = null!;

    /// <summary>
    /// Connect fills this from the Challenge; after Open alone it stays empty.
    /// </summary>
    public byte[] Nonce { get; private set; } = [];

    /// <summary>Connects and reads the Challenge.</summary>
    public static async Task<GameClient> Connect(int port)
    {
        var c = await Open(port);
        // The whole Challenge body after the type byte is the nonce.
        c.Nonce = (await c.Expect(Msg.Challenge)).Rest();
        return c;
    }

    public static async Task<GameClient> Open(int port)
    {
        var c = new GameClient();
        await c._tcp.ConnectAsync(IPAddress.Loopback, port);
        c._s = c._tcp.GetStream();
        return c;
    }

    public async Task Send(Msg type, Action<Writer> body)
    {
        var w = new Writer();
        w.U8((byte)type);
        body(w);
        var bytes = w.ToArray();
        // BitConverter writes the length in the machine's byte order. The length counts the type
        // byte and body but not the 4-byte prefix itself.
        await _s.WriteAsync(BitConverter.GetBytes((uint)bytes.Length));
        await _s.WriteAsync(bytes);
    }

    public async Task<(Msg Type, Reader Body)> Read()
    {
        // One 10-second limit covers both header and body, so a silent server cancels the read
        // instead of hanging the test.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var header = new byte[4];
        await _s.ReadExactlyAsync(header, cts.Token);
        var buf = new byte[BitConverter.ToUInt32(header)];
        await _s.ReadExactlyAsync(buf, cts.Token);
        // The Reader starts at offset 1, past the type byte.
        return ((Msg)buf[0], new Reader(buf, 1));
    }

    public async Task<Reader> Expect(Msg type)
    {
        var (t, r) = await Read();
        Assert.Equal(type, t);
        return r;
    }

    /// <summary>True when the server closes the connection without sending anything.</summary>
    public async Task<bool> ClosedByServer()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // A read of 0 bytes means the peer closed the connection, and an IOException such as a
        // reset counts too. Receiving any byte returns false.
        try { return await _s.ReadAsync(new byte[1], cts.Token) == 0; }
        catch (IOException) { return true; }
    }

    /// <summary>
    /// The Hello body is version (2 by default), name, proof, then a fixed string and a fixed u32.
    /// </summary>
    public Task SendHello(string name, string proof = "", ushort version = 2) => Send(Msg.Hello, w =>
    {
        w.U16(version);
        w.Str(name);
        w.Str(proof);
        w.Str("Vortice");
        w.U32(0xFF0000FF);
    });

    /// <summary>Sends Hello and returns the reason of the Reject that must follow.</summary>
    public async Task<string> Rejected(string name, string proof = "", ushort version = 2)
    {
        await SendHello(name, proof, version);
        return (await Expect(Msg.Reject)).Str(1000);
    }

    public async Task<Welcome> Join(string name, string proof = "")
    {
        await SendHello(name, proof);
        var r = await Expect(Msg.Welcome);
        // Welcome holds id, token, server name, map and motd. Then comes a u8 player count, and
        // each player entry is an id, a name, another string and a u32; the last two are skipped.
        var w = new Welcome(r.U16(), r.U32(), r.Str(1000), r.Str(1000), r.Str(1000), new());
        for (int n = r.U8(); n > 0; n--)
        {
            var id = r.U16();
            w.Players[id] = r.Str(1000);
            r.Str(1000);
            r.U32();
        }
        Assert.True(r.Ok);
        return w;
    }

    public void Dispose() => _tcp.Dispose();
}

internal static class ReaderExtensions
{
    /// <summary>
    /// Calls U8 Remaining times and returns every byte that was left.
    /// </summary>
    public static byte[] Rest(this Reader r)
    {
        var b = new byte[r.Remaining];
        for (int i = 0; i < b.Length; i++) b[i] = r.U8();
        return b;
    }
}

/// <summary>
/// The built server program, copied into a folder of its own so that server.json, server.log,
/// data/ and updates/ beside it belong to this test alone.
/// </summary>
internal sealed class ServerProcess : IDisposable
{
    private readonly StringBuilder _out = new();
    private Process? _proc;

    public ServerProcess()
    {
        Dir = Directory.CreateTempSubdirectory("kz-server-").FullName;
        foreach (var f in new[] { ".dll", ".runtimeconfig.json", ".deps.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, "KnautschzoneServer" + f), Path.Combine(Dir, "KnautschzoneServer" + f));
    }

    public string Dir { get; }
    public int Port { get; private set; }
    public string Url => $"http://127.0.0.1:{Port}";
    public Process Proc => _proc!;

    public static async Task<ServerProcess> Master()
    {
        var m = new ServerProcess();
        await m.StartMaster();
        return m;
    }

    public async Task StartMaster()
    {
        // The port is chosen only once, so a restart after Stop serves the same URL.
        if (Port == 0) Port = Ports.Free();
        Start($"--master {Port}");
        await WaitFor("Master-Server läuft");
    }

    /// <summary>Starts the program; with terminal, inside a pseudo-terminal so that its console commands are read.</summary>
    public void Start(string args, bool terminal = false)
    {
        // Clearing the output on each start keeps WaitFor from matching text from the previous
        // run.
        lock (_out) _out.Clear();
        var dll = Path.Combine(Dir, "KnautschzoneServer.dll");
        // script runs the command in a pseudo-terminal and writes its typescript to /dev/null. -e
        // passes on the child's exit code, which the console test checks.
        var psi = terminal
            ? new ProcessStartInfo("script", ["-qfec", $"dotnet \"{dll}\" {args}", "/dev/null"])
            : new ProcessStartInfo("dotnet", $"\"{dll}\" {args}");
        // Stdin is redirected so Type can write commands, and both output streams go into the
        // shared buffer.
        psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        _proc = Process.Start(psi)!;
        // The handlers run on other threads, so every access to the buffer takes the same lock.
        _proc.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
        _proc.ErrorDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
        _proc.BeginOutputReadLine();
        _proc.BeginErrorReadLine();
    }

    public string Output { get { lock (_out) return _out.ToString(); } }

    public async Task WaitFor(string text)
    {
        // Polls every 50 ms for up to 20 s, and on failure reports the full output.
        for (var until = DateTime.UtcNow.AddSeconds(20); !Output.Contains(text); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < until, $"'{text}' fehlt in der Ausgabe:\n{Output}");
    }

    /// <summary>
    /// Writing "\n" explicitly instead of WriteLine ends every command with a line feed on any
    /// platform.
    /// </summary>
    public void Type(string line) => Proc.StandardInput.Write(line + "\n");

    public void Stop()
    {
        // Kills the whole tree, which under script also includes the dotnet child.
        if (_proc is { HasExited: false }) _proc.Kill(entireProcessTree: true);
        _proc?.WaitForExit();
    }

    public void Dispose()
    {
        Stop();
        // Failures to delete the folder are ignored.
        try { Directory.Delete(Dir, true); } catch { }
    }
}
