/*
 * Tests the launcher code: profile creation and code normalization, writing the game's INI,
 * presence through a master started by ServerProcess, update checks and downloads, and starting
 * the game. Each test gets its own data folder through XDG_DATA_HOME. The constructor sets it
 * before any launcher call and Dispose deletes it, so one test's files never show up in another.
 */
using System.Security.Cryptography;
using System.Text;
using Knautschzone.Launcher;

namespace Knautschzone.Tests;

/// <summary>
/// Launcher.cs compiled into the tests. Its data folder follows XDG_DATA_HOME on Linux, so each
/// test points it at a new temporary folder; the tests of this class run one after another.
/// </summary>
public class LauncherTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("kz-launcher-").FullName;

    /// <summary>
    /// Set before any Store, Paths or GameIni call, since the data folder follows this variable.
    /// </summary>
    public LauncherTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home);

    public void Dispose() => Directory.Delete(_home, true);

    [Fact]
    public void Profile_is_made_once_and_codes_are_normalized()
    {
        // The profile lives at Knautschzone/profile.json under the data folder.
        var file = Path.Combine(_home, "Knautschzone", "profile.json");
        var first = Store.LoadProfile();
        Assert.Matches("^KZ-[A-Z0-9]{6}$", first.Code);
        // The secret is 64 lower-case hex characters.
        Assert.Matches("^[0-9a-f]{64}$", first.Secret);
        Assert.True(File.Exists(file));
        var again = Store.LoadProfile();
        Assert.Equal((first.Code, first.Secret), (again.Code, again.Secret));

        // A damaged profile gets a new identity, but the old file is kept beside it.
        var damaged = "{\"code\":\"" + first.Code + "\",\"secret\":\"" + first.Secret[..10];
        File.WriteAllText(file, damaged);
        Assert.NotEqual(first.Code, Store.LoadProfile().Code);
        Assert.Equal(damaged, File.ReadAllText(file + ".bak"));

        // Normalizing upper-cases, drops spaces and the dash, and adds KZ- where it is missing, so
        // " kz- 7hm q2x " and "7hmq2x" both give KZ-7HMQ2X.
        foreach (var typed in new[] { "KZ-7HMQ2X", "kz7hmq2x", "7hmq2x", " kz- 7hm q2x " })
            Assert.Equal("KZ-7HMQ2X", Store.NormalizeCode(typed));
    }

    [Fact]
    public void GameIni_sets_keys_only_in_the_launcher_section_and_keeps_utf16()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Paths.GameIni)!);
        // The file starts as UTF-16 little-endian with a BOM and has PlayerName only in another
        // section. Get reads just the launcher section, so it returns empty.
        File.WriteAllText(Paths.GameIni, "[/Script/Engine.GameUserSettings]\r\nPlayerName=Andere\r\n", new UnicodeEncoding(false, true));
        Assert.Equal("", GameIni.Get("PlayerName"));

        GameIni.Set("PlayerName", "Max");
        // Setting the key twice replaces the value instead of adding a second line.
        GameIni.Set("PlayerName", "Moritz");
        Assert.Equal("Moritz", GameIni.Get("PlayerName"));
        var bytes = File.ReadAllBytes(Paths.GameIni);
        // The FF FE byte-order mark is kept after writing.
        Assert.Equal(new byte[] { 0xFF, 0xFE }, bytes[..2]);
        var text = Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        // The launcher section is appended after a blank line, and the other section is left as it
        // was.
        Assert.Equal("[/Script/Engine.GameUserSettings]\r\nPlayerName=Andere\r\n\r\n[/Script/Knautschzone.KZUserSettings]\r\nPlayerName=Moritz\r\n", text);
    }

    [Fact]
    public async Task Presence_is_posted_to_the_master_and_read_back()
    {
        using var m = await ServerProcess.Master();
        // Net reads the master URL from the game INI, so setting it here points Net at this test's
        // master.
        GameIni.Set("MasterServerUrl", m.Url + "/");
        var profile = Store.LoadProfile();
        await Net.PostPresence(profile, "Max");
        // Unknown codes are left out of the answer, so only the own code comes back, in state
        // launcher.
        var me = Assert.Single((await Net.GetPresence([profile.Code, "KZ-UNBEKA"]))!);
        Assert.Equal((profile.Code, "Max", "launcher"), (me.Code, me.Name, me.State));

        // Nothing listens on this free port; GetPresence returns null instead of throwing.
        GameIni.Set("MasterServerUrl", "http://127.0.0.1:" + Ports.Free());
        Assert.Null(await Net.GetPresence([profile.Code]));
    }

    [Fact]
    public async Task Update_needs_a_signed_manifest_and_an_installer_with_the_right_hash()
    {
        // Versions compare part by part as numbers: 10 beats 9, a missing part counts as 0, and
        // any version is newer than an empty one.
        Assert.True(Net.IsNewer("1.2.10", "1.2.9"));
        Assert.False(Net.IsNewer("1.2", "1.2.0"));
        Assert.True(Net.IsNewer("1.0", ""));

        using var m = await ServerProcess.Master();
        var updates = Directory.CreateDirectory(Path.Combine(m.Dir, "updates")).FullName;
        var data = RandomNumberGenerator.GetBytes(5000);
        var name = $"setup-{Guid.NewGuid():N}.exe";
        File.WriteAllBytes(Path.Combine(updates, name), data);
        var manifest = new UpdateManifest { Version = "9.0.0", Url = name, Sha256 = Convert.ToHexString(SHA256.HashData(data)), Size = data.Length };
        File.WriteAllText(Path.Combine(updates, "manifest.json"), System.Text.Json.JsonSerializer.Serialize(manifest));

        // Neither a missing signature nor a made-up 64-byte one is valid, so GetManifest returns
        // null for the served manifest.
        Assert.False(manifest.SignatureValid());
        manifest.Sig = Convert.ToBase64String(new byte[64]);
        Assert.False(manifest.SignatureValid());
        Assert.Null(await Net.GetManifest(m.Url + "/api/update"));

        // With the matching hash, the installer is downloaded to a file whose path is returned and
        // whose bytes equal the served data.
        var file = await Net.DownloadInstaller(m.Url + "/api/update", manifest, new Progress<double>(), default);
        Assert.Equal(data, File.ReadAllBytes(file));
        File.Delete(file);

        manifest.Sha256 = new string('0', 64);
        // A wrong hash throws InvalidDataException and leaves no file behind at the path used
        // before.
        await Assert.ThrowsAsync<InvalidDataException>(() => Net.DownloadInstaller(m.Url + "/api/update", manifest, new Progress<double>(), default));
        Assert.False(File.Exists(file));
    }

    /// <summary>
    /// Runs only off Windows, where a shell script can be written as the game executable.
    /// </summary>
    [Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task Play_starts_the_game_with_the_launcher_flags_and_the_join_target()
    {
        // The script writes its arguments to a file named after itself plus .args.
        File.WriteAllText(Paths.GameExe, "#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
        File.SetUnixFileMode(Paths.GameExe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var args = Paths.GameExe + ".args";
        try
        {
            Game.Start("127.0.0.1:47010");
            // Start returns before the game has run, so the test polls for up to 10 s until the
            // args file is non-empty.
            for (var until = DateTime.UtcNow.AddSeconds(10); !File.Exists(args) || new FileInfo(args).Length == 0; await Task.Delay(50))
                Assert.True(DateTime.UtcNow < until, "Das Spiel wurde nicht gestartet.");
            Assert.Equal("-KZNoUpdate -KZFromLauncher -KZJoin=127.0.0.1:47010", File.ReadAllText(args).Trim());
        }
        finally
        {
            File.Delete(Paths.GameExe);
            File.Delete(args);
        }
    }
}
