namespace Knautschzone.Server;

/// <summary>
/// One timestamped line per entry on the console and, once FilePath is set, in that file too.
/// </summary>
internal static class Log
{
    private static readonly object Gate = new();

    /// <summary>Set by Program when the game server's config has logToFile.</summary>
    public static string? FilePath { get; set; }

    public static void Info(string text) => Write("", text);

    public static void Warn(string text) => Write("WARNUNG: ", text);

    public static void Chat(string text) => Write("[Chat] ", text);

    private static void Write(string kind, string text)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {kind}{text}";
        lock (Gate)
        {
            if (FilePath is not null)
            {
                try { File.AppendAllText(FilePath, line + Environment.NewLine); }
                catch { } // a locked file or a full disk must not stop the server
            }
            Console.WriteLine(line);
        }
    }
}
