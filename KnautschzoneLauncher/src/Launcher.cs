using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Knautschzone.Launcher;

/// <summary>
/// Alles, was der Launcher ausserhalb der Oberflaeche braucht: Profil, Freunde,
/// Einstellungen, Spielstart, Presence, Online-Update. Absichtlich keine WPF-Abhaengigkeit.
/// </summary>
public static class Paths
{
    public static string InstallDir => AppContext.BaseDirectory;
    public static string GameExe
    {
        get
        {
            var argv = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(argv, "--game");
            // A relative --game path is resolved against the current directory, not InstallDir.
            if (i >= 0 && i + 1 < argv.Length) return Path.GetFullPath(argv[i + 1]);
            return Path.Combine(InstallDir, "Knautschzone.exe");
        }
    }
    public static string? Arg(string name)
    {
        var a = Environment.GetCommandLineArgs();
        int i = Array.IndexOf(a, name);
        // Returns null when the flag is missing or is the last argument.
        return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
    }

    // --data ueberschreibt das Datenverzeichnis, sonst AppData\Local\Knautschzone.
    public static string DataDir => Arg("--data") is { } d ? Path.GetFullPath(d)
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Knautschzone");
    public static string ProfileFile => Path.Combine(DataDir, "profile.json");
    public static string LauncherConfig => Path.Combine(DataDir, "launcher.json");
    public static string GameIni => Path.Combine(DataDir, "Saved", "Config", "Windows", "GameUserSettings.ini");
    /// <summary>Version des installierten Spiels. --version hat Vorrang vor version.txt.</summary>
    public static string InstalledVersion
    {
        get
        {
            var v = Arg("--version");
            if (v != null) return v;
            var f = Path.Combine(InstallDir, "version.txt");
            try { return File.Exists(f) ? File.ReadAllText(f).Trim() : ""; } catch { return ""; }
        }
    }
}

public sealed class FriendEntry
{
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
}

/// <summary>
/// profile.json: eigener Freundescode, zufaelliger Secret und Freundesliste.
/// </summary>
public sealed class ProfileData
{
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("secret")] public string Secret { get; set; } = "";
    [JsonPropertyName("friends")] public List<FriendEntry> Friends { get; set; } = new();
}

public sealed class LauncherSettings
{
    [JsonPropertyName("closeOnPlay")] public bool CloseOnPlay { get; set; }
    [JsonPropertyName("manifestUrl")] public string ManifestUrl { get; set; } = "";
}

/// <summary>
/// JSON-Dateien des Launchers laden und speichern.
/// </summary>
public static class Store
{
    static readonly JsonSerializerOptions Opt = new() { WriteIndented = true };

    public static T Load<T>(string file) where T : new()
    {
        try
        {
            // A missing file, a read error, invalid JSON or the literal "null" all give a fresh T.
            // For the profile this means a new code and secret are generated and saved; an
            // existing file is first kept as profile.json.bak.
            if (File.Exists(file))
                return JsonSerializer.Deserialize<T>(File.ReadAllText(file)) ?? new T();
        }
        catch { }
        return new T();
    }

    public static void Save<T>(string file, T data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Atomar ueber eine .tmp-Datei: kein halb geschriebenes profile.json.
        var tmp = file + ".tmp";
        // UTF-8 without BOM.
        File.WriteAllText(tmp, JsonSerializer.Serialize(data, Opt), new UTF8Encoding(false));
        // Overwrites the target in one move, so readers see either the old or the new file.
        File.Move(tmp, file, true);
    }

    public static ProfileData LoadProfile()
    {
        var p = Load<ProfileData>(Paths.ProfileFile);
        bool changed = false;
        if (p.Code.Length < 6)
        {
            var chars = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
            var sb = new StringBuilder("KZ-");
            for (int i = 0; i < 6; i++) sb.Append(chars[RandomNumberGenerator.GetInt32(chars.Length)]);
            p.Code = sb.ToString();
            changed = true;
        }
        // The generated secret is 64 lowercase hex characters.
        if (p.Secret.Length < 32 || !p.Secret.All(char.IsAsciiLetterOrDigit))
        {
            // 32 Byte Zufall als Hex.
            p.Secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            changed = true;
        }
        // Writes only when something was generated, so the first start persists the new identity.
        // A file that gave no usable code or secret, such as a damaged one, is copied aside first.
        if (changed && File.Exists(Paths.ProfileFile)) File.Copy(Paths.ProfileFile, Paths.ProfileFile + ".bak", true);
        if (changed) Save(Paths.ProfileFile, p);
        return p;
    }

    public static string NormalizeCode(string code)
    {
        // Keeps only ASCII letters, digits and '-', uppercased. " kz 7hmq2x" becomes "KZ7HMQ2X".
        var s = new string(code.Trim().ToUpperInvariant().Where(ch => char.IsAsciiLetterOrDigit(ch) || ch == '-').ToArray());
        if (s.Length == 6 && !s.StartsWith("KZ")) s = "KZ-" + s;  // nackten Code gelten lassen
        if (s.StartsWith("KZ") && !s.StartsWith("KZ-") && s.Length == 8)
            s = "KZ-" + s[2..];                                    // KZ123456 -> KZ-123456
        return s;
    }
}

/// <summary>
/// GameUserSettings.ini selbst lesen/setzen (Unreal-INI). Die Kodierung der Datei
/// (UTF-16 oder UTF-8 mit BOM) bleibt beim Schreiben erhalten.
/// </summary>
public static class GameIni
{
    const string Section = "[/Script/Knautschzone.KZUserSettings]";
    public static string Get(string key)
    {
        try
        {
            if (!File.Exists(Paths.GameIni)) return "";
            bool inSection = false;
            foreach (var raw in File.ReadAllLines(Paths.GameIni))
            {
                var line = raw.Trim();
                // Bewusst NUR der KZ-Block: gleichnamige Schluessel in anderen Sektionen zaehlen nicht.
                if (line.StartsWith('[')) { inSection = line.Equals(Section, StringComparison.OrdinalIgnoreCase); continue; }
                if (!inSection) continue;
                // The match is case-insensitive and needs "Key=" with nothing before the '='. The
                // first match in the section wins.
                if (line.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                    return line[(key.Length + 1)..].Trim();
            }
        }
        catch { }
        // Returns "" for a missing file, a missing section or key, and read errors.
        return "";
    }

    public static void Set(string key, string value)
    {
        // Unreal-Konfig ist zeilenweise: Zeilenumbrueche im Wert entfernen.
        value = value.Replace("\r", "").Replace("\n", "");
        var lines = File.Exists(Paths.GameIni) ? File.ReadAllLines(Paths.GameIni).ToList() : new List<string>();
        // The encoding is read from the existing file before it is overwritten. A new file is
        // written as UTF-8 without BOM.
        var enc = DetectEncoding(Paths.GameIni);

        int si = lines.FindIndex(l => l.Trim().Equals(Section, StringComparison.OrdinalIgnoreCase));
        if (si < 0)
        {
            // Keeps a blank line between the previous block and the new section.
            if (lines.Count > 0 && lines[^1].Trim() != "") lines.Add("");
            lines.Add(Section);
            lines.Add(key + "=" + value);
        }
        else
        {
            // The section ends at the next line starting with '[' or at end of file.
            int end = lines.FindIndex(si + 1, l => l.TrimStart().StartsWith('['));
            if (end < 0) end = lines.Count;
            // Nur innerhalb der Sektion suchen, sonst direkt nach dem Sektionskopf einfuegen.
            int idx = lines.FindIndex(si + 1, end - si - 1,
                l => l.TrimStart().StartsWith(key + "=", StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) lines[idx] = key + "=" + value;
            else lines.Insert(si + 1, key + "=" + value);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Paths.GameIni)!);
        // Always writes CRLF line endings with a trailing CRLF.
        File.WriteAllText(Paths.GameIni, string.Join("\r\n", lines) + "\r\n", enc);
    }

    static Encoding DetectEncoding(string file)
    {
        try
        {
            if (!File.Exists(file)) return new UTF8Encoding(false);
            byte[] head = new byte[3];
            using var fs = File.OpenRead(file);
            int n = fs.Read(head, 0, 3);
            // FF FE is the UTF-16 little-endian BOM and EF BB BF is the UTF-8 BOM. The chosen
            // encodings write those BOMs back.
            if (n >= 2 && head[0] == 0xFF && head[1] == 0xFE) return new UnicodeEncoding(false, true);
            if (n >= 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF) return new UTF8Encoding(true);
        }
        catch { }
        return new UTF8Encoding(false);
    }
}

public sealed class PresenceInfo
{
    // Ohne Secret wird das Feld nicht mitgesendet.
    [JsonPropertyName("secret"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Secret { get; set; }
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("state")] public string State { get; set; } = "";   // launcher/menu/solo/server
    [JsonPropertyName("server")] public string Server { get; set; } = "";
    [JsonPropertyName("serverName")] public string ServerName { get; set; } = "";
    [JsonPropertyName("map")] public string Map { get; set; } = "";
}

/// <summary>
/// Online-Update: signierte manifest.json. Glaubwuerdig ist nur ein Manifest mit gueltiger
/// Signatur; der Installer wird zusaetzlich per SHA-256 geprueft.
/// </summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("size")]
    public long Size { get; set; }
    [JsonPropertyName("notes")] public string Notes { get; set; } = "";
    [JsonPropertyName("date")] public string Date { get; set; } = "";
    [JsonPropertyName("sig")] public string Sig { get; set; } = "";

    // Public-Key-Koordinaten (P-256) als Hex.
    const string PubX = "1E3B1222673E3AD03D9D8D5EEE9C0E9F884CC2D17A370BE13FC90DFE83D8A95A";
    const string PubY = "CE1C116C53A8CBE1506A4EAC1F597645644D9EF1562115DF5F5BB8149E03039D";

    /// <summary>
    /// Prueft die Signatur ueber eine kanonische Zeichenkette aus den Manifest-Feldern
    /// (nicht ueber das JSON selbst). Reihenfolge, Zeilenendungen und Kleinschreibung
    /// muessen exakt der Signierseite entsprechen.
    /// </summary>
    public bool SignatureValid()
    {
        try
        {
            var msg = Encoding.UTF8.GetBytes(
                $"KZUPDATE1\n{Version}\n{Url}\n{Sha256.ToLowerInvariant()}\n{Size}\n{Notes}");
            using var pub = ECDsa.Create(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = { X = Convert.FromHexString(PubX), Y = Convert.FromHexString(PubY) },
            });
            // Sig must be base64 of the raw 64-byte r||s form, not DER. Bad base64 throws, and the
            // catch turns that into false.
            return Sig.Length > 0 && pub.VerifyData(msg, Convert.FromBase64String(Sig), HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch { return false; }
    }
}

public static class Net
{
    /// <summary>
    /// Used for presence and manifest requests. Every call gives up after 8 seconds.
    /// </summary>
    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    // Bewusst ohne Gesamt-Timeout: grosse Installer bei knapper Leitung brauchen lange.
    static readonly HttpClient Download = new() { Timeout = Timeout.InfiniteTimeSpan };
    public const string OfficialManifestUrl = "https://downloads.example/knautschzone/manifest.json";
    // --master schlaegt die Spiel-INI.
    public static string MasterUrl => (Paths.Arg("--master") ?? GameIni.Get("MasterServerUrl")).Trim().TrimEnd('/');

    /// <summary>Eigene Update-URL aus den Einstellungen. Ohne Eintrag gilt der offizielle Server.</summary>
    public static string ManifestUrl(LauncherSettings s)
        => !string.IsNullOrWhiteSpace(s.ManifestUrl) ? s.ManifestUrl.Trim() : OfficialManifestUrl;

    public static async Task PostPresence(ProfileData profile, string name)
    {
        if (MasterUrl.Length == 0) return;
        try
        {
            await Http.PostAsJsonAsync(MasterUrl + "/api/presence",
                new PresenceInfo { Code = profile.Code, Secret = profile.Secret, Name = name, State = "launcher" });
        }
        catch { /* Master nicht erreichbar - fuer den Start nicht noetig */ }
    }

    public static async Task<List<PresenceInfo>?> GetPresence(IEnumerable<string> codes)
    {
        // With no codes there is no request and the result is null. The commas are escaped along
        // with the codes.
        var csv = string.Join(",", codes);
        if (MasterUrl.Length == 0 || csv.Length == 0) return null;
        try { return await Http.GetFromJsonAsync<List<PresenceInfo>>(MasterUrl + "/api/presence?codes=" + Uri.EscapeDataString(csv)); }
        catch { return null; }
    }

    public static async Task<UpdateManifest?> GetManifest(string url)
    {
        if (url.Length == 0) return null;
        try
        {
            var m = await Http.GetFromJsonAsync<UpdateManifest>(url);
            // Ein Manifest mit ungueltiger Signatur wird verworfen.
            return m != null && m.SignatureValid() ? m : null;
        }
        catch { return null; }
    }

    /// <summary>Nur echte Zahlen vergleichen: "1.2.10" ist neuer als "1.2.9".</summary>
    public static bool IsNewer(string remote, string local)
    {
        // Splits on '.', '-' and '+', treats non-numeric parts as 0, pads with zeros and keeps the
        // first three. "1.2.10-beta" gives [1,2,10] and "2" gives [2,0,0].
        int[] Parts(string v) => v.Split('.', '-', '+').Select(x => int.TryParse(x, out var n) ? n : 0).Concat(new[] { 0, 0, 0 }).Take(3).ToArray();
        if (remote.Length == 0) return false;
        // An empty local version, from a missing or unreadable version.txt, makes any non-empty
        // remote version newer.
        if (local.Length == 0) return true;
        var r = Parts(remote); var l = Parts(local);
        for (int i = 0; i < 3; i++) { if (r[i] != l[i]) return r[i] > l[i]; }
        return false;
    }

    /// <summary>
    /// Laedt den Installer in %TEMP% und prueft SHA-256.
    /// progress: 0..1 (unbekannte Laenge -> Manifest-Groesse als Naeherung).
    /// </summary>
    public static async Task<string> DownloadInstaller(string manifestUrl, UpdateManifest m, IProgress<double> progress, CancellationToken ct)
    {
        var url = Uri.TryCreate(m.Url, UriKind.Absolute, out var abs) ? abs : new Uri(new Uri(manifestUrl), m.Url);
        // Relative Namen aus einem Master-Manifest (/api/update) liegen unter /updates/ des Masters.
        if (!Uri.TryCreate(m.Url, UriKind.Absolute, out _) && manifestUrl.EndsWith("/api/update"))
            url = new Uri(manifestUrl[..^"/api/update".Length] + "/updates/" +
                          Uri.EscapeDataString(Path.GetFileName(m.Url)));
        var dir = Path.Combine(Path.GetTempPath(), "KnautschzoneUpdate");
        Directory.CreateDirectory(dir);
        // The local name comes from the last URL segment, so a file from an earlier update with
        // the same name is only reused if its hash matches.
        var dest = Path.Combine(dir, Path.GetFileName(url.LocalPath));

        // Schon geladen und hash-gleich? Dann nichts tun. Jede andere Datei wird NEU gezogen
        // statt weitergefuehrt - ein halber Download ist ein Hash-Fehler, nicht ein Resume.
        if (File.Exists(dest) && await Sha256(dest) == m.Sha256.ToLowerInvariant())
        {
            progress.Report(1);
            return dest;
        }

        using var resp = await Download.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // Without Content-Length the manifest Size is the divisor. If both are 0, no progress is
        // reported until the final 1 from the cached path.
        long total = resp.Content.Headers.ContentLength ?? m.Size;
        // These using blocks must close dst before the hash check below reopens the file.
        await using (var src = await resp.Content.ReadAsStreamAsync(ct))
        await using (var dst = File.Create(dest))
        {
            var buf = new byte[1024 * 1024];
            long done = 0;
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                done += n;
                if (total > 0) progress.Report((double)done / total);
            }
        }

        // ohne gueltigen Hash im Manifest wird nichts installiert
        if (m.Sha256.Length != 64 || await Sha256(dest) != m.Sha256.ToLowerInvariant())
        {
            File.Delete(dest);
            throw new InvalidDataException("Prüfsumme des Updates stimmt nicht - Download verworfen.");
        }
        return dest;
    }

    static async Task<string> Sha256(string file)
    {
        await using var fs = File.OpenRead(file);
        var hash = await SHA256.HashDataAsync(fs);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}

public static class Game
{
    public static bool IsRunning() =>
        Process.GetProcessesByName("Knautschzone").Length > 0 ||
        Process.GetProcessesByName("Knautschzone-Win64-Shipping").Length > 0;

    /// <summary>Startet das Spiel; -KZJoin uebergibt optional ein Join-Ziel.</summary>
    public static void Start(string? join = null)
    {
        var args = "-KZNoUpdate -KZFromLauncher";
        if (!string.IsNullOrEmpty(join)) args += " -KZJoin=" + join;
        // Runs the game from its own folder so its relative paths resolve there.
        Process.Start(new ProcessStartInfo(Paths.GameExe, args) { WorkingDirectory = Path.GetDirectoryName(Paths.GameExe), UseShellExecute = false });
    }
}

static class Native
{
    public const int SW_RESTORE = 9;
    [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] public static extern bool FlashWindow(IntPtr h, bool invert);
}
