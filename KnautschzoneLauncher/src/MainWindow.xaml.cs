/*
 * Runs the launcher window. On load it fills the form from the profile, the launcher settings and
 * the game ini, then starts four dispatcher timers that refresh game state, presence, the friend
 * list and update checks. FriendView is the per-row display model that RefreshFriends rebuilds
 * from the profile's friends and the presence replies. An update found by CheckUpdate is
 * downloaded into _installer. UpdateGameState enables installing only while the game is stopped,
 * and Install_Click runs the installer and closes the window. The player name and master server
 * are written to the game ini only while the game is not running.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Knautschzone.Launcher;

public sealed class FriendView
{
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string Status { get; init; } = "offline";
    public string Server { get; init; } = "";
    public Brush Dot { get; init; } = Brushes.Gray;
    /// <summary>
    /// The join button appears only for friends whose presence state is "server", because
    /// RefreshFriends leaves Server empty for every other state.
    /// </summary>
    public Visibility JoinVisibility => Server.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
}

public partial class MainWindow : Window
{
    /// <summary>
    /// Shown in the news panel until CheckUpdate finds newer notes in a manifest.
    /// </summary>
    const string ThisVersionNotes =
        "• Robuste Autos: Schaden nur dort, wo der Aufprall ist (Schadensmodell wählbar)\n" +
        "• Kamera: C innen / außen, V Außenkameras, Kopfbewegung und Aufprall-Wackeln\n" +
        "• Grafik: Auflösung mit Rückfrage, Qualitätsstufen, Kantenglättung\n" +
        "• Karten: glatte Straßen, Leitplanken, Wälder, Felder, Bauernhöfe, neue Fenster\n" +
        "• Neue Menüs, Online-Beitritt zuverlässiger";

    ProfileData _profile = new();
    LauncherSettings _settings = new();
    readonly ObservableCollection<FriendView> _friends = new();
    /// <summary>
    /// All four timers tick on the UI thread, so their handlers may touch controls directly.
    /// </summary>
    readonly DispatcherTimer _gameStateTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    readonly DispatcherTimer _presenceTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    readonly DispatcherTimer _friendsTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromMinutes(3) };

    UpdateManifest? _pending;
    string? _installer;
    bool _downloading;
    /// <summary>
    /// Cancelled when the window closes, which aborts a running installer download.
    /// </summary>
    CancellationTokenSource _cts = new();

    public MainWindow()
    {
        InitializeComponent();
        FriendList.ItemsSource = _friends;
        // Init runs after Loaded, so every named control exists before it is filled.
        Loaded += async (_, _) => await Init();
        Closed += (_, _) => _cts.Cancel();
    }

    async Task Init()
    {
        _profile = Store.LoadProfile();
        _settings = Store.Load<LauncherSettings>(Paths.LauncherConfig);

        var gameName = GameIni.Get("PlayerName");
        NameBox.Text = gameName.Length > 0 ? gameName : "Fahrer";
        CodeText.Text = _profile.Code;
        MasterBox.Text = GameIni.Get("MasterServerUrl");
        ManifestBox.Text = _settings.ManifestUrl;
        CloseOnPlayBox.IsChecked = _settings.CloseOnPlay;

        var installed = Paths.InstalledVersion;
        VersionText.Text = installed.Length > 0 ? "Version " + installed : "Version unbekannt";
        NewsTitle.Text = installed.Length > 0 ? "NEU IN VERSION " + installed : "NEU IN DIESER VERSION";
        NewsText.Text = ThisVersionNotes;

        // Called by hand so the placeholder hints match the empty boxes at start; the handler
        // never reads its arguments.
        Hint_Changed(this, null!);

        _gameStateTimer.Tick += (_, _) => UpdateGameState();
        // Presence is posted from here only while the game is not running.
        _presenceTimer.Tick += async (_, _) => { if (!Game.IsRunning()) await Net.PostPresence(_profile, NameBox.Text.Trim()); };
        _friendsTimer.Tick += async (_, _) => await RefreshFriends();
        _updateTimer.Tick += async (_, _) => await CheckUpdate();

        _gameStateTimer.Start();
        _presenceTimer.Start();
        _friendsTimer.Start();
        _updateTimer.Start();

        // Each timer's work also runs once now, so the window does not wait up to three minutes
        // for its first update check.
        UpdateGameState();
        await Net.PostPresence(_profile, NameBox.Text.Trim());
        await RefreshFriends();
        await CheckUpdate();

        // Screenshot mode: render the finished window to a PNG and quit.
        var shot = Paths.Arg("--shot");
        // The 1500 ms delay lets the awaited network calls and layout settle before rendering.
        if (shot != null)
        {
            await Task.Delay(1500);
            UpdateLayout();
            var dpi = VisualTreeHelper.GetDpi(this);
            // Pixel size scales by DPI. For example, an 800×600 window at a 1.5 scale renders
            // 1200×900 pixels at 144 dpi.
            var bmp = new RenderTargetBitmap(
                (int)(ActualWidth * dpi.DpiScaleX), (int)(ActualHeight * dpi.DpiScaleY),
                96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
            bmp.Render(this);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            using var fs = File.Create(shot);
            png.Save(fs);
            Close();
        }
    }

    void UpdateGameState()
    {
        var running = Game.IsRunning();
        var haveExe = File.Exists(Paths.GameExe);
        PlayButton.IsEnabled = !running && haveExe;
        // Order of precedence: a missing executable beats a running game, and that beats a ready
        // update.
        StatusText.Text = !haveExe ? "Spiel nicht gefunden"
            : running ? "Spiel läuft"
            : _installer != null ? "Update bereit"
            : "Bereit";
        InstallButton.IsEnabled = _installer != null && !running;
        // Installing is blocked while the game runs, so the user is told when it will be possible.
        if (_installer != null && running)
            UpdateState.Text = "Wird installiert, sobald du das Spiel beendest und auf „Jetzt aktualisieren“ klickst.";
    }

    // -------- play --------

    void Play_Click(object sender, RoutedEventArgs e) => Launch(null);

    /// <summary>
    /// A null join starts the game normally, and a server string asks Game.Start to join that
    /// server. Any exception is shown in the status line instead of escaping.
    /// </summary>
    void Launch(string? join)
    {
        try
        {
            CommitName();
            Game.Start(join);
            StatusText.Text = join == null ? "Spiel startet …" : "Spiel startet und tritt bei …";
            // Closing or minimising happens only after Game.Start returned without throwing.
            if (_settings.CloseOnPlay) Close();
            else WindowState = WindowState.Minimized;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Start fehlgeschlagen: " + ex.Message;
        }
    }

    void Name_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) CommitName();
    }

    void Name_Commit(object sender, RoutedEventArgs e) => CommitName();

    void CommitName()
    {
        var name = NameBox.Text.Trim();
        // A blank name or one equal to the stored value causes no ini write.
        if (name.Length == 0 || name == GameIni.Get("PlayerName")) return;
        if (Game.IsRunning())
        {
            StatusText.Text = "Name wird übernommen, wenn das Spiel beendet ist";
            return;
        }
        // A failed ini write is silently ignored; the box keeps the typed name.
        try { GameIni.Set("PlayerName", name); } catch { }
    }

    void CopyCode_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(_profile.Code);
            StatusText.Text = "Freundescode kopiert";
        }
        catch { }
    }

    // -------- friends --------

    async Task RefreshFriends()
    {
        // If GetPresence returns null, every friend shows as offline and the count stays empty.
        var presence = await Net.GetPresence(_profile.Friends.Select(f => f.Code));
        _friends.Clear();
        var onlineCount = 0;
        foreach (var f in _profile.Friends)
        {
            // Presence codes are matched case-insensitively, while add and remove compare codes
            // exactly.
            var p = presence?.FirstOrDefault(x => x.Code.Equals(f.Code, StringComparison.OrdinalIgnoreCase));
            var (status, brush) = p?.State switch
            {
                "server" => ("spielt auf " + (p.ServerName.Length > 0 ? p.ServerName : p.Server) +
                             (p.Map.Length > 0 ? $" ({p.Map})" : ""), (Brush)FindResource("Accent")),
                "solo" => ("fährt allein" + (p.Map.Length > 0 ? $" ({p.Map})" : ""), (Brush)FindResource("Good")),
                "menu" => ("im Hauptmenü", (Brush)FindResource("Good")),
                "launcher" => ("im Launcher", (Brush)FindResource("Good")),
                _ => ("offline", new SolidColorBrush(Color.FromRgb(0x55, 0x5D, 0x69))),
            };
            // Counts every friend with a presence reply, whatever its state, including unknown
            // states shown as offline.
            if (p != null) onlineCount++;
            _friends.Add(new FriendView
            {
                Code = f.Code,
                Name = f.Name.Length > 0 ? f.Name : p?.Name ?? f.Code,
                Status = status,
                Dot = brush,
                Server = p?.State == "server" ? p.Server : "",
            });
        }
        // The count is blank when there are no friends or presence failed, so "0 online" never
        // appears for an unreachable server.
        FriendCount.Text = _profile.Friends.Count > 0 && presence != null
            ? $"{onlineCount} online" : "";
        if (_profile.Friends.Count == 0)
            FriendHint.Text = "Noch keine Freunde. Gib deinen Freundescode weiter und trag unten den Code deiner Freunde ein.";
        else if (Net.MasterUrl.Length == 0)
            FriendHint.Text = "Damit du siehst, wo deine Freunde spielen, trag unter Einstellungen einen Master-Server ein (z.B. http://dein-server:47080).";
        else if (presence == null)
            FriendHint.Text = "Master-Server nicht erreichbar.";
        else
            FriendHint.Text = "";
    }

    async void AddFriend_Click(object sender, RoutedEventArgs e)
    {
        var code = Store.NormalizeCode(AddCodeBox.Text);
        AddError.Text = "";
        // After normalising, a code must be 6 to 16 characters of upper-case letters, digits and
        // hyphens.
        if (!Regex.IsMatch(code, @"^[A-Z0-9-]{6,16}$"))
        {
            AddError.Text = "Das ist kein gültiger Freundescode (z.B. KZ-7F3QAX).";
            return;
        }
        if (code == _profile.Code)
        {
            AddError.Text = "Das ist dein eigener Code.";
            return;
        }
        // Duplicates are checked against the in-memory profile before reloading.
        if (_profile.Friends.Any(f => f.Code == code))
        {
            AddError.Text = "Dieser Freund ist schon in deiner Liste.";
            return;
        }
        // The profile is reloaded from disk before the change so the save does not discard a newer
        // copy.
        _profile = Store.LoadProfile();
        _profile.Friends.Add(new FriendEntry { Code = code, Name = AddNameBox.Text.Trim() });
        Store.Save(Paths.ProfileFile, _profile);
        AddCodeBox.Text = "";
        AddNameBox.Text = "";
        await RefreshFriends();
    }

    async void RemoveFriend_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the friend code; any other sender or tag type is ignored.
        if (sender is not System.Windows.Controls.Button { Tag: string code }) return;
        var f = _profile.Friends.FirstOrDefault(x => x.Code == code);
        if (f == null) return;
        var name = f.Name.Length > 0 ? f.Name : f.Code;
        if (MessageBox.Show(this, $"{name} aus der Freundesliste entfernen?", "Knautschzone",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        _profile = Store.LoadProfile();
        _profile.Friends.RemoveAll(x => x.Code == code);
        Store.Save(Paths.ProfileFile, _profile);
        await RefreshFriends();
    }

    void JoinFriend_Click(object sender, RoutedEventArgs e)
    {
        // Joining is ignored while the game already runs or the friend is not on a server.
        if (sender is System.Windows.Controls.Button { Tag: string server } && server.Length > 0 && !Game.IsRunning())
            Launch(server);
    }

    void Hint_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        AddCodeHint.Visibility = AddCodeBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        AddNameHint.Visibility = AddNameBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // -------- updates --------

    async Task CheckUpdate()
    {
        // Only one download runs at a time, and a finished installer stops further checks.
        if (_downloading || _installer != null) return;

        var url = Net.ManifestUrl(_settings);
        var m = await Net.GetManifest(url);
        // Checked again after the await: another check may have started a download meanwhile.
        if (m == null || _downloading || _installer != null || !Net.IsNewer(m.Version, Paths.InstalledVersion)) return;

        _pending = m;
        UpdateBanner.Visibility = Visibility.Visible;
        UpdateTitle.Text = "UPDATE " + m.Version + " VERFÜGBAR";
        UpdateNotes.Text = m.Notes.Length > 0 ? m.Notes : "Eine neue Version ist da.";
        NewsTitle.Text = "NEU IN VERSION " + m.Version;
        if (m.Notes.Length > 0) NewsText.Text = m.Notes;
        // FlashWindow runs before the download starts, so the taskbar entry flashes as soon as an
        // update is seen.
        FlashWindow();

        // Set before the first await so timer ticks during the download return at once.
        _downloading = true;
        UpdateState.Text = "Wird heruntergeladen …";
        try
        {
            var progress = new Progress<double>(p =>
            {
                UpdateProgress.Value = p;
                // The MB values come from the manifest size and the progress fraction. For
                // example, a Size of 52428800 bytes at p = 0.5 shows "25 von 50 MB".
                UpdateState.Text = $"Wird heruntergeladen … {p * 100:0} %  ({m.Size / 1048576.0 * p:0} von {m.Size / 1048576.0:0} MB)";
            });
            // _installer stays null if this throws, so the next timer tick retries the whole
            // check.
            _installer = await Net.DownloadInstaller(url, m, progress, _cts.Token);
            UpdateProgress.Value = 1;
            UpdateState.Text = "Heruntergeladen, Signatur und Prüfsumme geprüft. Bereit zur Installation.";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            UpdateState.Text = "Download fehlgeschlagen: " + ex.Message + " – neuer Versuch in 3 Minuten.";
        }
        finally
        {
            // The flag is cleared on success, failure and cancellation alike, and the buttons are
            // then refreshed for the new _installer state.
            _downloading = false;
            UpdateGameState();
        }
    }

    void Install_Click(object sender, RoutedEventArgs e)
    {
        // The button state is checked again here because the game may have started since the last
        // refresh.
        if (_installer == null || Game.IsRunning()) return;
        try
        {
            // The installer relaunches the launcher once it is done.
            var dir = Paths.InstallDir.TrimEnd('\\');
            Process.Start(new ProcessStartInfo(_installer,
                $"/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /DIR=\"{dir}\" /RELAUNCH")
            { UseShellExecute = true });
            // The launcher closes itself so its files are not in use during installation.
            Close();
        }
        catch (Exception ex)
        {
            UpdateState.Text = "Installation nicht gestartet: " + ex.Message;
        }
    }

    void FlashWindow()
    {
        try
        {
            // The handle exists only after the window is shown; any failure to flash is ignored.
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            Native.FlashWindow(h, true);
        }
        catch { }
    }

    // -------- settings --------

    void SettingsToggle_Click(object sender, RoutedEventArgs e)
    {
        // One button opens and closes the panel, and its arrow shows the current state.
        var open = SettingsPanel.Visibility != Visibility.Visible;
        SettingsPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        SettingsToggle.Content = open ? "Einstellungen ▴" : "Einstellungen ▾";
    }

    async void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        _settings.ManifestUrl = ManifestBox.Text.Trim();
        _settings.CloseOnPlay = CloseOnPlayBox.IsChecked == true;
        // Launcher settings are saved even while the game runs; only the ini write waits for the
        // game to stop.
        Store.Save(Paths.LauncherConfig, _settings);

        string? iniError = null;
        if (!Game.IsRunning())
        {
            try { GameIni.Set("MasterServerUrl", MasterBox.Text.Trim()); } catch (Exception ex) { iniError = ex.Message; }
        }
        // An ini error takes priority in the message, then the note that the game is still
        // running.
        StatusText.Text = iniError != null ? "Master-Server nicht gespeichert: " + iniError
            : Game.IsRunning()
            ? "Gespeichert (Master-Server gilt nach dem Beenden des Spiels)"
            : "Einstellungen gespeichert";

        // Presence, friends and updates refresh right away so a new master server or manifest URL
        // takes effect without waiting for the timers.
        await Net.PostPresence(_profile, NameBox.Text.Trim());
        await RefreshFriends();
        await CheckUpdate();
    }

    void Min_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    void Close_Click(object sender, RoutedEventArgs e) => Close();
}
