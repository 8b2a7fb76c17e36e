/*
 * Picks the mode from the arguments: --master runs the master server on a port, and anything else
 * loads or creates server.json, sets up file logging, then runs the game server until Ctrl+C
 * cancels it.
 */
using System.Text.Json;

namespace Knautschzone.Server;

/// <summary>
/// Start: no arguments runs the game server on server.json beside the program, --local ends the
/// session after the last player left, --master [port] runs the master server instead.
/// </summary>
internal static class Program
{
    private const int DefaultMasterPort = 47080;

    public static async Task<int> Main(string[] args)
    {
        int m = Array.IndexOf(args, "--master");
        if (m >= 0)
        {
            // A missing or non-numeric value after --master falls back to the default, so
            // "--master abc" listens on 47080.
            int port = m + 1 < args.Length && int.TryParse(args[m + 1], out var p) ? p : DefaultMasterPort;
            return await MasterServer.Run(port);
        }

        var file = Path.Combine(AppContext.BaseDirectory, "server.json");
        ServerConfig cfg;
        if (File.Exists(file))
        {
            // A file holding JSON null yields a default config.
            cfg = JsonSerializer.Deserialize(File.ReadAllText(file), JsonCtx.Default.ServerConfig) ?? new ServerConfig();
        }
        else
        {
            cfg = new ServerConfig();
            File.WriteAllText(file, JsonSerializer.Serialize(cfg, JsonCtx.Default.ServerConfig));
            Log.Info("Neue Konfiguration angelegt: " + file);
        }
        if (cfg.LogToFile) Log.FilePath = Path.Combine(AppContext.BaseDirectory, "server.log");

        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Stops the runtime from killing the process, so RunAsync ends through the token and
            // the shutdown is logged.
            e.Cancel = true;
            cts.Cancel();
        };
        try
        {
            await new GameServer(cfg, local: args.Contains("--local")).RunAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            Log.Info("Server beendet.");
        }
        return 0;
    }
}
