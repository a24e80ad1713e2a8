using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorlaVel.Core;
using WF = System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace DorlaVel;

public partial class MainWindow : Window
{
    // Providers offered for browser sign-in: Steam, Google, Discord, Epic, Telegram.
    private static readonly HashSet<string> BrowserProviders = new() { "steam", "google", "discord", "epic", "telegram" };

    private readonly ApiClient api;
    private readonly Telemetry telemetry;
    private readonly UpdateController updater;
    private readonly LauncherConfig config = LauncherConfig.Load();
    private readonly UserSettings settings = UserSettings.Load();
    private readonly string launcherVersion;

    // Screenshot mode: when set, the tabs are captured as PNG and the window closes.
    public static string? ShotsDirectory;
    public static bool StartMinimized;

    private ApiClient.MeResult? me;
    private List<NewsItem> news = new();
    private readonly Dictionary<string, ImageSource> imageCache = new();

    private bool launching; // our own updater loop is running right now; not a third-party maintenance action
    private bool maintenanceBusy; // move/uninstall/report: they own the UI away from the updater

    // false until the controls exist and the settings are applied (Loaded may await before that);
    // every settings-changing handler must bail out while this is false, or InitializeComponent's
    // own update events (first Checked during construction) dereference unset fields.
    private bool uiReady;
    private bool playEnabled;
    private string playKey = "btn.wait";

    private List<AuthProviderInfo> loginProviders = new();

    // Browser sign-in: the loopback attempt and its cancellation, so a second attempt is refused
    // while one runs and Cancel can stand it down.
    private CancellationTokenSource? browserSignIn;
    private bool browserCancelled;

    // The PC check (Minimum / Recommended / Epic / Cinematic): GPU, VRAM and RAM are detected
    // once and the requirements page gets a verdict.
    private PcInfo? pcInfo;
    private bool pcDetecting;

    // This account's entitlement: /me returns the `access` block; a grant or a revocation shows
    // up on its own, and getting access is a straight way from the play button.
    private readonly DispatcherTimer toastTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    private readonly DispatcherTimer recheckTimer = new() { Interval = TimeSpan.FromMinutes(30) };
    private readonly DispatcherTimer accessPollTimer = new() { Interval = TimeSpan.FromSeconds(60) };
    private DateTime lastAccountCheck = DateTime.MinValue;

    // One /me at a time, and a manual refresh started while another is already on the wire; a
    // stale response after a sign-out / password login must not be applied over the new state.
    private Task? accountRefresh;
    private int accountEpoch;

    // The answer of the in-window dialog that is open right now
    private TaskCompletionSource<string>? dialogResult;

    public MainWindow()
    {
        Strings.Language = Strings.Resolve(settings.Language);
        // A negative saved limit is clamped to 0, which means unlimited; e.g. 5 MB/s gives 5 ×
        // 1024 × 1024 = 5242880 bytes per second.
        Throttle.BytesPerSecond = Math.Max(0, settings.SpeedLimitMBps) * 1024L * 1024L;
        // One source of truth: the version recorded in the install; the number assembled at
        // build time is only a fallback for a source or dev run where no record exists yet.
        string? recorded = null;
        // A failure to read the recorded version is treated as no record.
        try { recorded = GameLauncherCore.PatchUtils.GetCurrentAppVersion(UpdateController.LauncherApp, LauncherConfig.LauncherDirectory); }
        catch { }
        // The assembly fallback uses three parts, e.g. 1.4.2; if that is missing too, "1.0.0" is
        // used.
        launcherVersion = string.IsNullOrWhiteSpace(recorded) ? (typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0") : recorded.Trim();
        api = new ApiClient(config.Api, launcherVersion);
        api.Token = SessionStore.Load();
        // Screenshot mode never sends usage data, whatever the setting says.
        telemetry = new Telemetry(config.Api, launcherVersion, () => api.Token, settings.SendUsageStats && ShotsDirectory is null);
        telemetry.Track("launcher_start");
        // The updater gets the folder and the auto-update flag as delegates, so a moved folder or
        // a changed setting applies to its next pass without rebuilding it.
        updater = new UpdateController(config, () => GameDirectory, telemetry, () => settings.AutoUpdate);
        updater.StateChanged += (s, d) =>
        {
            // QuietCheck is read on the updater's thread at event time; by the time the dispatcher
            // runs the handler a new pass may have changed it, and a checking state could then be
            // painted over the play status.
            bool quiet = updater.QuietCheck;
            Dispatcher.BeginInvoke(() => OnUpdateState(s, d, quiet));
        };
        updater.Progress += (p, d) => Dispatcher.BeginInvoke(() => OnProgress(p, d));

        // Fields above must exist before this: InitializeComponent already raises Checked and
        // SelectionChanged, and those handlers read them.
        InitializeComponent();
        SetupTray();
        // Hidden on Loaded rather than now, since Hide before the first show would leave the
        // window half initialized; trayHintShown stops the tray balloon for this silent start.
        if (StartMinimized)
            Loaded += (_, _) => { trayHintShown = true; Hide(); };

        toastTimer.Tick += (_, _) => { Toast.Visibility = Visibility.Collapsed; toastTimer.Stop(); };
        recheckTimer.Tick += (_, _) =>
        {
            // The background recheck is skipped while any pass, maintenance job, launch, patch or
            // pending launcher update is active; it starts as a quiet pass.
            if (!updater.IsBusy && !maintenanceBusy && !launching && updater.State != UpdateState.Patching && !updater.LauncherUpdatePending)
                updater.Start(true);
        };
        // The result task is discarded; RefreshAccount hands back the running refresh if one is on
        // the wire.
        accessPollTimer.Tick += (_, _) => _ = RefreshAccount();
        Log.Write($"launcher {launcherVersion} start; api={config.Api} updates={config.Updates} game={config.GameUpdates}");

        ApplyTexts();
        ApplySettingsUi();
        // Raised only after the texts and settings are applied, so the handlers above ignore the
        // events these steps raise.
        uiReady = true;

        Loaded += async (_, _) =>
        {
            DetectPc();
            updater.Start(false);
            recheckTimer.Start();
            // The three loads run side by side; screenshots wait for all of them.
            await Task.WhenAll(RefreshAccount(), LoadNews(), LoadProviders());
            if (ShotsDirectory is not null) await CaptureTabs(ShotsDirectory);
        };
    }

    /// <summary>
    /// Upper-cases in the UI culture, so a culture-specific letter (such as the Turkish dotted i)
    /// comes out right for that language; null gives "".
    /// </summary>
    static string Up(string? s) => (s ?? "").ToUpper(Strings.Culture);
    // Mono eyebrow in the UI language: "// NEWS".
    static string Eyebrow(string key) => "// " + Up(Strings.T(key));

    /// <summary>
    /// A saved install folder wins; otherwise the game sits under the launcher directory.
    /// </summary>
    string GameDirectory => !string.IsNullOrWhiteSpace(settings.InstallFolder)
        ? settings.InstallFolder!
        : Path.Combine(LauncherConfig.LauncherDirectory, config.GameFolder);

    async Task CaptureTabs(string dir)
    {
        Directory.CreateDirectory(dir);
        // A fixed 6 s wait for news and images; the shots are taken whether or not they arrived.
        await Task.Delay(6000);
        var tabs = new[] { (TabPlay, "1_play"), (TabNews, "2_news"), (TabProfile, "3_profile"), (TabSettings, "4_settings") };
        foreach (var (tab, name) in tabs)
        {
            tab.IsChecked = true;
            await Shot(dir, name);
            if (tab == TabSettings)
            {
                // also the bottom part: the Support block (browse/report), where the checks are
                SettingsScroll.ScrollToEnd();
                await Shot(dir, name + "_bottom");
            }
        }
        Close();
    }

    async Task Shot(string dir, string name)
    {
        // Waiting for ApplicationIdle lets the tab switch lay out and render before the capture;
        // the 700 ms after it covers images and animations.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        await Task.Delay(700);
        var source = (FrameworkElement)Content;
        source.UpdateLayout();
        // Rendered at 96 DPI, so the PNG size in pixels equals the window's layout size in
        // device-independent units.
        var bmp = new RenderTargetBitmap((int)source.ActualWidth, (int)source.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(source);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        // The file name carries the language, so one run per language gives separate sets of
        // shots.
        using var fs = File.Create(Path.Combine(dir, $"launcher_{Strings.Language}_{name}.png"));
        enc.Save(fs);
    }

    void ApplyTexts()
    {
        // Sets the element Language so WPF formats numbers and dates and applies hyphenation in
        // the UI culture.
        Language = System.Windows.Markup.XmlLanguage.GetLanguage(Strings.Culture.IetfLanguageTag);
        TabPlay.Content = Up(Strings.T("nav.play"));
        TabNews.Content = Up(Strings.T("nav.news"));
        TabProfile.Content = Up(Strings.T("nav.profile"));
        TabSettings.Content = Up(Strings.T("nav.settings"));

        // Play page (eyebrow / display title / card rows)
        PlayHeader.Eyebrow = Eyebrow("hero.kicker");
        PlayHeader.Title = Up(Strings.T("hero.titleA"));
        PlayHeader.TitleAccent = Up(Strings.T("hero.titleAccent"));
        HeroText.Text = Strings.T("hero.line");
        LatestTitle.Text = Up("// " + Strings.T("hero.latest"));
        AllNewsText.Text = Up(Strings.T("hero.allNews"));

        // news
        NewsHeader.Eyebrow = Eyebrow("eyebrow.news");
        NewsHeader.Title = Up(Strings.T("news.title"));
        NewsSiteButton.Text = Up(Strings.T("hero.allNews"));

        // profile
        ProfileHeader.Eyebrow = Eyebrow("eyebrow.account");
        ProfileHeader.Title = Up(Strings.T("profile.title"));
        LoginHint.Text = Strings.T("profile.signinHint");
        EmailLabel.Text = Up(Strings.T("profile.email"));
        PasswordLabel.Text = Up(Strings.T("profile.password"));
        LoginButtonText.Text = Up(Strings.T("btn.login"));
        RegisterText.Text = Strings.T("profile.register");
        ForgotText.Text = Strings.T("profile.forgot");
        OrContinueText.Text = Up(Strings.T("profile.orContinue"));
        BrowserWaitText.Text = Strings.T("profile.browserWait");
        BrowserCancelText.Text = Up(Strings.T("dlg.cancel"));
        // Provider buttons are rebuilt because their labels are translated.
        RenderProviders();
        AccessLabel.Text = Up(Strings.T("profile.access"));
        AccessRefreshText.Text = Strings.T("btn.refresh");
        GrantsLabel.Text = Up(Strings.T("profile.grants"));
        LogoutText.Text = Up(Strings.T("btn.logout"));
        KeyTitle.Text = Up(Strings.T("profile.keyTitle"));
        KeyHint.Text = Strings.T("profile.keyHint");
        RedeemText.Text = Up(Strings.T("btn.redeem"));
        AccountSiteText.Text = Strings.T("btn.site") + " →";
        ProfileEditText.Text = Strings.T("profile.edit") + " →";

        // settings
        SettingsHeader.Eyebrow = Eyebrow("eyebrow.launcher");
        SettingsHeader.Title = Up(Strings.T("settings.title"));
        AboutTitle.Text = Up(Strings.T("settings.about"));
        AboutLauncherLabel.Text = Up(Strings.T("settings.launcherVer"));
        AboutGameLabel.Text = Up(Strings.T("settings.gameVer"));
        AboutUpdatedLabel.Text = Up(Strings.T("settings.lastUpdate"));
        AboutPathLabel.Text = Up(Strings.T("settings.path"));
        AboutDiskLabel.Text = Up(Strings.T("settings.disk"));
        FilesTitle.Text = Up(Strings.T("settings.files"));
        // The two update operations get separate names: "update launcher and game" (the
        // quick sync) and "check and repair" (the full verification).
        UpdNowTitle.Text = Strings.T("settings.checkUpdates");
        UpdNowHint.Text = Strings.T("settings.checkUpdatesHint");
        UpdNowText.Text = Up(Strings.T("btn.check"));
        VerifyTitle.Text = Strings.T("settings.verify");
        VerifyHint.Text = Strings.T("settings.verifyHint");
        RepairText.Text = Up(Strings.T("btn.verify"));
        MoveTitle.Text = Strings.T("settings.move");
        MoveHint.Text = Strings.T("settings.moveHint");
        BrowseText.Text = Up(Strings.T("btn.browse"));
        UninstallTitle.Text = Strings.T("settings.uninstall");
        UninstallHint.Text = Strings.T("settings.uninstallHint");
        UninstallText.Text = Up(Strings.T("dlg.uninstall.ok"));
        LauncherTitle.Text = Up(Strings.T("settings.launcher"));
        LangLabel.Text = Up(Strings.T("settings.lang"));
        AfterLabel.Text = Up(Strings.T("settings.after"));
        AfterKeep.Content = Strings.T("settings.after.keep");
        AfterMin.Content = Strings.T("settings.after.min");
        AfterClose.Content = Strings.T("settings.after.close");
        AutostartBox.Content = Strings.T("settings.autostart");
        AutoUpdateBox.Content = Strings.T("settings.auto");
        TelemetryBox.Content = Strings.T("settings.telemetry");
        TelemetryBox.ToolTip = Strings.T("settings.telemetryHint");
        SpeedLabel.Text = Up(Strings.T("settings.speed"));
        SupportTitle.Text = Up(Strings.T("settings.support"));
        ReportHint.Text = Strings.T("settings.reportHint");
        ReportText.Text = Up(Strings.T("settings.report"));
        OpenLogText.Text = Up(Strings.T("settings.openLogs"));
        RenderLastReport();
        DialogCancelText.Text = Up(Strings.T("dlg.cancel"));
        ReqTitle.Text = Up(Strings.T("req.title"));
        ReqBeta.Text = Up(Strings.T("req.beta"));
        ReqSiteText.Text = Strings.T("req.site");
        PcTitle.Text = Up(Strings.T("pc.title"));
        FillSpeedBox();
        RenderRequirements();
        UpdateAbout();
        RenderAccount();
        RenderNews();
        // Repaints the status from the current updater state in the new language; without this the
        // status line keeps the old language.
        OnUpdateState(updater.State, "");
    }

    void FillSpeedBox()
    {
        // Steps in MB/s; 0 is "no limit". The label uses the UI language, so the list is rebuilt
        // on every language change.
        var items = new[] { 0, 1, 2, 5, 10, 25, 50 }.Select(v => new SpeedOption
        {
            MBps = v, Label = v == 0 ? Strings.T("settings.speedNone") : $"{v} {Strings.T("unit.mbps")}"
        }).ToList();
        var before = uiReady;
        // SelectionChanged fires while the list is replaced and the item reselected; with uiReady
        // lowered the handler cannot save a half-built choice or reset the throttle.
        uiReady = false;
        SpeedBox.ItemsSource = items;
        // A saved limit that is not in the list falls back to the first item, 0 = no limit.
        SpeedBox.SelectedItem = items.FirstOrDefault(o => o.MBps == settings.SpeedLimitMBps) ?? items[0];
        // Restores the previous value rather than setting true, because during construction this
        // runs before uiReady is first raised.
        uiReady = before;
    }

    void ApplySettingsUi()
    {
        // Only 0, 1 and 2 are mapped; any other stored value leaves all three unchecked.
        AfterKeep.IsChecked = settings.AfterLaunch == 0;
        AfterMin.IsChecked = settings.AfterLaunch == 1;
        AfterClose.IsChecked = settings.AfterLaunch == 2;
        AutoUpdateBox.IsChecked = settings.AutoUpdate;
        TelemetryBox.IsChecked = settings.SendUsageStats;
        // Autostart is read from the system, not from the settings file, so it shows what Windows
        // will really do.
        AutostartBox.IsChecked = Maintenance.GetAutostart();
        LangBox.ItemsSource = Strings.Languages;
        LangBox.SelectedItem = Strings.Current;
        if (!string.IsNullOrEmpty(settings.LastEmail)) EmailBox.Text = settings.LastEmail;
    }

    // ------------------------------------------------------------- the PC and the requirements page

    // Settings > About: launcher and game versions ("installed → available" while an update
    // waits), the last update, the install path and the disk use.
    async void UpdateAbout()
    {
        // Runs from ApplyTexts during construction, before the controls exist.
        if (AboutLauncher is null) return;
        AboutLauncher.Text = updater.LauncherUpdatePending && !string.IsNullOrEmpty(updater.LauncherAvailableVersion)
            ? launcherVersion + "  →  " + updater.LauncherAvailableVersion
            : launcherVersion;
        string gv = string.IsNullOrEmpty(updater.InstalledVersion) ? "—" : updater.InstalledVersion;
        // The arrow appears only with the game installed and a different version on offer.
        if (!string.IsNullOrEmpty(updater.AvailableVersion) && updater.AvailableVersion != updater.InstalledVersion && updater.GameInstalled)
            gv += "  →  " + updater.AvailableVersion;
        AboutGame.Text = updater.GameInstalled ? gv : "—";
        AboutUpdated.Text = Maintenance.LastUpdate(GameDirectory) is { } ts ? Strings.Date(ts, true) : "—";
        AboutPath.Text = GameDirectory;
        AboutPath.ToolTip = GameDirectory;

        string dir = GameDirectory;
        // Both numbers are computed on a worker thread; a large folder scan would otherwise freeze
        // the window.
        var (used, free) = await Task.Run(() => (Maintenance.FolderSize(dir), Maintenance.FreeSpace(dir)));
        AboutDisk.Text = Strings.T("settings.diskValue", Strings.Size(used), Strings.Size(free));

        // the installation controls: fetch/check/play share one updater, so no second pass
        // may run while one is going; uninstall needs a real game folder behind it
        UninstallButton.IsEnabled = updater.GameInstalled && !updater.IsBusy && !maintenanceBusy;
        MoveButton.IsEnabled = !updater.IsBusy && !maintenanceBusy;
    }

    // Detection off the UI thread, once: it must never block the window.
    async Task DetectPc()
    {
        pcDetecting = true;
        RenderRequirements();
        // Detection runs once per start; a failure leaves pcInfo null and the page shows
        // "unknown".
        try { pcInfo = await Task.Run(PcInfo.Detect); }
        catch (Exception ex) { Log.Write("pcinfo: " + ex.Message); }
        pcDetecting = false;
        RenderRequirements();
    }

    void ReqSite_Click(object sender, RoutedEventArgs e) => OpenUrl(SitePath("/requirements"));

    static string Gb(string n) => n + " " + Strings.T("unit.gb");

    // The requirements table is built in code: the column of the detected tier is highlighted
    // and the verdict sits above the table.
    void RenderRequirements()
    {
        // ApplyTexts calls this during construction, before the table exists.
        if (ReqTable is null) return;

        int? tier = pcInfo?.Tier();
        if (pcInfo is null)
        {
            PcLine.Text = Strings.T(pcDetecting ? "pc.detecting" : "pc.unknown");
            PcHint.Visibility = Visibility.Collapsed;
        }
        else
        {
            var spec = new List<string> { string.IsNullOrEmpty(pcInfo.Gpu) ? Strings.T("pc.unknown") : pcInfo.Gpu };
            if (pcInfo.VramBytes > 0) spec.Add(Strings.T("pc.vram", Gb(Math.Round(pcInfo.VramGb).ToString("0", Strings.Culture))));
            if (pcInfo.RamBytes > 0) spec.Add(Strings.T("pc.ram", Gb(Math.Round(pcInfo.RamGb).ToString("0", Strings.Culture))));
            PcLine.Text = string.Join("  ·  ", spec);

            // Below 15 GB flags the RAM note, e.g. 8 GB warns while 15.8 GB passes.
            bool lowRam = pcInfo.RamBytes > 0 && pcInfo.RamGb < 15;
            var notes = new List<string>();
            if (tier == -1) notes.Add(Strings.T("pc.below"));
            else if (tier is int t) notes.Add(Strings.T("pc.fit", Strings.T(new[] { "req.min", "req.rec", "req.epic", "req.cine" }[t])));
            if (lowRam) notes.Add(Strings.T("pc.lowRam"));
            PcHint.Text = string.Join(" ", notes);
            PcHint.Visibility = notes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            PcHint.Foreground = (Brush)FindResource((tier == -1 || lowRam) ? "Accent" : "Muted");
        }

        // -1 when nothing was detected or the PC is below the minimum; no column is highlighted
        // then.
        int mark = tier >= 0 ? tier.Value : -1;

        // columns: parameter | Minimum | Recommended | Epic | Cinematic
        string os = "Windows 10/11 " + Strings.T("req.bit");
        var cols = new[]
        {
            (Strings.T("req.min"), Strings.T("req.minSub")),
            (Strings.T("req.rec"), Strings.T("req.recSub")),
            (Strings.T("req.epic"), "1440p 60 FPS"),
            (Strings.T("req.cine"), "1440p–4K"),
        };
        var rows = new[]
        {
            (Strings.T("req.os"), new[] { os, os, os, "Windows 11 " + Strings.T("req.bit") }),
            (Strings.T("req.cpu"), new[] { "Intel Core i5-8400 / AMD Ryzen 5 2600", "Intel Core i7-9700 / AMD Ryzen 5 5600X", "Intel Core i7-12700 / AMD Ryzen 7 5800X3D", "Intel Core i7-13700K / AMD Ryzen 7 7800X3D" }),
            (Strings.T("req.gpu"), new[] { "NVIDIA GTX 1060 6 GB / AMD RX 580 8 GB", "NVIDIA RTX 2060 Super / RTX 3060 / AMD RX 6600 XT", "NVIDIA RTX 3070 / RTX 4060 Ti / AMD RX 6800", "NVIDIA RTX 3080 Ti / RTX 4070 Ti / AMD RX 7900 XT" }),
            (Strings.T("req.vram"), new[] { Gb("6"), Gb("8"), Gb("8–10"), Gb("12") + "+" }),
            (Strings.T("req.ram"), new[] { Gb("16"), Gb("16"), Gb("16"), Gb("32") }),
            (Strings.T("req.storage"), new[] { Gb("25") + " SSD", Gb("25") + " SSD", Gb("25") + " SSD", Gb("25") + " NVMe SSD" }),
            ("DirectX", new[] { "12 (SM6)", "12", "12", "12" }),
        };

        var g = ReqTable;
        // The grid is rebuilt from scratch, so calling this again (language change, detection
        // done) never stacks old cells.
        g.Children.Clear();
        g.RowDefinitions.Clear();
        g.ColumnDefinitions.Clear();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });
        for (int i = 0; i < 4; i++) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        // One more row than the data rows: row 0 is the header.
        for (int i = 0; i <= rows.Length; i++) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var line = (Brush)FindResource("Line");
        var tint = new SolidColorBrush(Color.FromArgb(20, 192, 88, 31)); // the detected column

        Border Cell(int row, int col, UIElement child, Brush? bg = null)
        {
            // Cells carry only a bottom border and the last data row drops it, so the outer frame
            // is not drawn twice.
            var b = new Border
            {
                Child = child,
                Padding = new Thickness(14, row == 0 ? 12 : 9, 14, row == 0 ? 12 : 9),
                BorderBrush = line,
                BorderThickness = new Thickness(0, 0, 0, row < rows.Length ? 1 : 0),
                Background = bg ?? (col > 0 && col - 1 == mark ? tint : null),
            };
            Grid.SetRow(b, row);
            Grid.SetColumn(b, col);
            g.Children.Add(b);
            return b;
        }

        TextBlock Txt(string s, string font, double size, string brush, FontWeight? weight = null) => new()
        {
            Text = s,
            FontFamily = (FontFamily)FindResource(font),
            FontSize = size,
            FontWeight = weight ?? FontWeights.Normal,
            Foreground = (Brush)FindResource(brush),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var surface = (Brush)FindResource("Surface");
        Cell(0, 0, Txt(Up(Strings.T("req.param")), "Mono", 10, "Muted"), surface);
        for (int c = 0; c < 4; c++)
        {
            var head = new StackPanel();
            head.Children.Add(Txt(Up(cols[c].Item1), "Head", 14, c == mark ? "Accent" : "Ink", FontWeights.SemiBold));
            var sub = Txt(cols[c].Item2, "Mono", 10, "Muted");
            sub.Margin = new Thickness(0, 3, 0, 0);
            head.Children.Add(sub);
            // The highlighted header gets an extra "this PC" line, so header heights differ only
            // in that column.
            if (c == mark)
            {
                var mine = Txt("● " + Up(Strings.T("pc.title")), "Mono", 10, "Accent");
                mine.Margin = new Thickness(0, 5, 0, 0);
                head.Children.Add(mine);
            }
            Cell(0, c + 1, head, c == mark ? tint : surface);
        }
        for (int r = 0; r < rows.Length; r++)
        {
            Cell(r + 1, 0, Txt(Up(rows[r].Item1), "Mono", 10, "Muted"));
            for (int c = 0; c < 4; c++)
                Cell(r + 1, c + 1, Txt(rows[r].Item2[c], "Body", 12.5, "Ink"));
        }

        // the notes are rebuilt too
        ReqNotes.Children.Clear();
        foreach (var key in new[] { "req.note1", "req.note2", "req.note3", "req.note4" })
        {
            // the dash and the text are two runs so the dash can take its own colour
            var note = new TextBlock { Style = (Style)FindResource("RowHint"), Margin = new Thickness(0, 0, 0, 4) };
            note.Inlines.Add(new System.Windows.Documents.Run("—  ") { Foreground = (Brush)FindResource("AccentDeep") });
            note.Inlines.Add(new System.Windows.Documents.Run(Strings.T(key)));
            ReqNotes.Children.Add(note);
        }
    }


    void ShowToast(string text)
    {
        ToastText.Text = text;
        Toast.Visibility = Visibility.Visible;
        // Restarting the timer gives each new toast the full 4 s.
        toastTimer.Stop();
        toastTimer.Start();
    }

    Task<string> Confirm(string title, string text, string? ok, string? alt = null,
        string? commentLabel = null, string? cancel = null)
    {
        DialogTitle.Text = title;
        DialogText.Text = text;
        // A null ok or alt hides that button; cancel is always shown.
        DialogOk.Visibility = ok is null ? Visibility.Collapsed : Visibility.Visible;
        if (ok is not null) DialogOkText.Text = Up(ok);
        DialogAlt.Visibility = alt is null ? Visibility.Collapsed : Visibility.Visible;
        if (alt is not null) DialogAltText.Text = Up(alt);
        DialogCancelText.Text = Up(cancel ?? Strings.T("dlg.cancel"));
        DialogCommentPanel.Visibility = commentLabel is null ? Visibility.Collapsed : Visibility.Visible;
        if (commentLabel is not null)
        {
            // a player comment travels with the report: optional, plain text
            DialogCommentLabel.Text = Up(commentLabel);
            DialogComment.Text = "";
            // Focus is posted at Input priority, after the panel has become visible and can take
            // it.
            Dispatcher.BeginInvoke(() => DialogComment.Focus(), DispatcherPriority.Input);
        }
        DialogLayer.Visibility = Visibility.Visible;
        // The returned task completes only through Dialog_Click, with "ok", "alt" or "cancel".
        dialogResult = new TaskCompletionSource<string>();
        return dialogResult.Task;
    }

    void Dialog_Click(object sender, RoutedEventArgs e)
    {
        DialogLayer.Visibility = Visibility.Collapsed;
        // A sender without a string Tag counts as "cancel".
        dialogResult?.TrySetResult((sender as FrameworkElement)?.Tag as string ?? "cancel");
    }

    void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    void Close_Click(object sender, RoutedEventArgs e) => Close();

    // ---- tray mode: the patcher keeps running when the window goes away
    WF.NotifyIcon? tray;
    bool exiting;
    bool trayHintShown;
    // One repair-and-retry per session: a crash right after the repair must not loop.
    bool bootstrapRepairTried;

    void SetupTray()
    {
        tray = new WF.NotifyIcon
        {
            Text = "DALTAVEX",
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!,
            Visible = true,
            ContextMenuStrip = new WF.ContextMenuStrip(),
        };
        TrayMenuStyle.Apply(tray.ContextMenuStrip);
        // Rebuild on open to pick up the current language
        tray.ContextMenuStrip.Opening += (_, _) => FillTrayMenu();
        FillTrayMenu();
        tray.MouseClick += (_, e) =>
        {
            if (e.Button == WF.MouseButtons.Left) ShowFromTray();
        };
        // A second launch asks this instance to reveal itself.
        if (App.ShowEvent is not null)
            ThreadPool.RegisterWaitForSingleObject(App.ShowEvent, (_, _) =>
                Dispatcher.BeginInvoke(ShowFromTray), null, -1, false);
    }

    void FillTrayMenu()
    {
        var m = tray!.ContextMenuStrip!;
        m.Items.Clear();
        m.Items.Add(Strings.T("tray.open"), null, (_, _) => ShowFromTray());
        m.Items.Add(new WF.ToolStripSeparator());
        m.Items.Add(Strings.T("tray.exit"), null, (_, _) => ExitLauncher());
        TrayMenuStyle.StyleItems(m);
    }

    void ShowFromTray()
    {
        Show();
        // Show alone does not restore a minimized window.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Setting and clearing Topmost brings the window to the front, where Activate alone may
        // only flash the taskbar.
        Topmost = true; Topmost = false;
    }

    void HideToTray()
    {
        Hide();
        // The balloon shows once per session, the first time the window goes to the tray.
        if (!trayHintShown && tray is not null)
        {
            trayHintShown = true;
            tray.ShowBalloonTip(4000, "DALTAVEX", Strings.T("tray.hint"), WF.ToolTipIcon.None);
        }
    }

    void ExitLauncher()
    {
        exiting = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The close button only hides the window — the launcher process must stay
        // alive until Exit, otherwise there is nothing running to receive an update.
        if (!exiting && tray is not null && ShotsDirectory is null)
        {
            // Screenshot mode closes for real, so the run ends after the last shot.
            e.Cancel = true;
            HideToTray();
            return;
        }
        // Tray first, so no menu click arrives during shutdown; then the browser sign-in and
        // updater are stopped and the settings saved.
        if (tray is not null) { tray.Visible = false; tray.Dispose(); tray = null; }
        browserSignIn?.Cancel();
        updater.Shutdown();
        settings.Save();
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Sent after the window is gone; with the launcher living in the tray this usually runs
        // only on Exit.
        telemetry.Shutdown();
    }

    // ----------------------------------------------------------------- navigation

    void Tab_Checked(object sender, RoutedEventArgs e)
    {
        if (PagePlay is null) return; // InitializeComponent fires this before the pages exist
        PagePlay.Visibility = TabPlay.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageNews.Visibility = TabNews.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageProfile.Visibility = TabProfile.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageSettings.Visibility = TabSettings.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // Opening settings refreshes the versions and disk numbers shown there.
        if (TabSettings.IsChecked == true) UpdateAbout();
    }

    // The account chip opens the profile page (where sign-in and the access state live).
    void AccountChip_Click(object sender, RoutedEventArgs e) => TabProfile.IsChecked = true;

    // ----------------------------------------------------------------- links

    static void OpenUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        // Only http and https go to the shell; other schemes from the server or news items are
        // never started.
        if (!url.StartsWith("http://", StringComparison.Ordinal) &&
            !url.StartsWith("https://", StringComparison.Ordinal)) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Write("open url: " + ex.Message); }
    }

    /// <summary>
    /// English uses the site root; any other language gets its code as the first path part, e.g.
    /// "de" gives site + "/de/news".
    /// </summary>
    string SitePath(string path) => config.Site + (Strings.Language == "en" ? "" : "/" + Strings.Language) + path;

    // ----------------------------------------------------------------- updater UI

    // quiet: the silent background cycle; its checking states would only flash over the
    // real play status
    void OnUpdateState(UpdateState state, string detail, bool quiet = false)
    {
        // InitializeComponent fires the language events before the controls exist
        if (StatusText is null)
            return;
        // The status line is shared: a maintenance worker owns it until it finishes; re-read the
        // updater state once it is free (CheckGame after a move/uninstall calls in here).
        if (maintenanceBusy)
            return;
        // A quiet background check does not repaint the status with its checking states.
        if (quiet && (state == UpdateState.CheckingLauncher || state == UpdateState.CheckingGame))
            return;
        bool busy = state == UpdateState.Starting || state == UpdateState.CheckingLauncher
            || state == UpdateState.UpdatingLauncher || state == UpdateState.CheckingGame
            || state == UpdateState.Patching;
        // Patching and a launcher update have real percentages; the other busy states show an
        // indeterminate bar.
        Progress.IsIndeterminate = busy && state != UpdateState.Patching && state != UpdateState.UpdatingLauncher;
        // An idle state sets the bar to full only when Ready, and to empty otherwise.
        if (!busy) { Progress.Value = state == UpdateState.Ready ? 100 : 0; ProgressText.Text = ""; }
        DetailText.Text = "";
        // "Check and repair" is available whenever the game is there and nothing runs, so
        // integrity can be restored without reinstalling everything.
        RepairButton.IsEnabled = !busy && updater.GameInstalled;
        UpdNowButton.IsEnabled = !busy;

        switch (state)
        {
            case UpdateState.Starting:
                SetStatus(Strings.T("status.starting"));
                SetPlay("btn.wait", false);
                break;
            case UpdateState.CheckingLauncher:
                SetStatus(Strings.T("status.checkLauncher"));
                SetPlay("btn.cancel", true);
                break;
            case UpdateState.UpdatingLauncher:
                SetStatus(Strings.T("status.updateLauncher"));
                SetPlay("btn.wait", false);
                break;
            case UpdateState.CheckingGame:
                SetStatus(Strings.T("status.checkGame"));
                SetPlay("btn.cancel", true);
                break;
            case UpdateState.NotInstalled:
                // Consumes the one-shot force flag in every final state, so it cannot carry over
                // to a later pass.
                updater.ConsumeForceInstall();
                SetStatus(Strings.T("status.notInstalled", Strings.Size(updater.DownloadSize)));
                SetPlay("btn.install", true);
                break;
            case UpdateState.UpdateAvailable:
                SetStatus(Strings.T("status.update", updater.AvailableVersion, Strings.Size(updater.DownloadSize)));
                SetPlay("btn.updateGame", true);
                // Patches by itself on a forced install, or when auto-update is on and no launcher
                // update waits ahead of the game.
                if (updater.ConsumeForceInstall() || (settings.AutoUpdate && !updater.LauncherUpdatePending))
                    updater.PatchGame();
                break;
            case UpdateState.Patching:
                SetStatus(Strings.T(updater.Operation == "verify" ? "status.verify" : "status.patching"));
                SetPlay("btn.cancel", true);
                break;
            case UpdateState.Ready:
                updater.ConsumeForceInstall();
                if (updater.Operation == "verify")
                {
                    // say whether something was repaired or nothing was broken
                    SetStatus(Strings.T(updater.LastPatchWasNoop ? "status.verifyOk" : "status.verifyFixed"));
                    ShowToast(StatusText.Text);
                    // Clears the verify operation, so the next Ready shows the normal "ready"
                    // text.
                    updater.ResetOperation();
                }
                else SetStatus(Strings.T("status.ready", string.IsNullOrEmpty(updater.InstalledVersion) ? updater.AvailableVersion : updater.InstalledVersion));
                SetPlay("btn.play", true);
                if (updater.LauncherCheckFailed)
                    DetailText.Text = Strings.T("status.launcherCheckFailed");
                break;
            case UpdateState.Failed:
                updater.ConsumeForceInstall();
                // A failure with the game installed stays playable; a waiting patch offers the
                // update instead.
                if (updater.GameInstalled && updater.GameUpdatePending)
                {
                    // The game itself is playable, but its own patch is still waiting to apply.
                    SetStatus(Strings.T("status.update", updater.AvailableVersion, Strings.Size(updater.DownloadSize)));
                    DetailText.Text = detail;
                    SetPlay("btn.updateGame", true);
                }
                else if (updater.GameInstalled)
                {
                    // The update server is unreachable, but the game itself is installed:
                    // the player plays offline and retries later.
                    SetStatus(Strings.T("status.offlinePlayable"));
                    DetailText.Text = detail;
                    SetPlay("btn.play", true);
                }
                else
                {
                    // An empty failure detail falls back to the generic error.
                    SetStatus(string.IsNullOrEmpty(detail) ? Strings.T("err.unknown") : detail);
                    SetPlay("btn.retry", true);
                }
                break;
        }

        // A pending launcher update overrides: the launcher updates itself before the game
        if (!busy && updater.LauncherUpdatePending)
        {
            SetStatus(Strings.T("status.launcherUpdate", updater.LauncherAvailableVersion, Strings.Size(updater.LauncherDownloadSize)));
            SetPlay("btn.updateLauncher", true);
        }

        UpdateAbout();
    }

    void SetStatus(string text) => StatusText.Text = text;
    void SetPlay(string key, bool enabled)
    {
        playKey = key; playEnabled = enabled;
        RenderPlayButton();
    }

    // Get-access is an action of its own: it routes to the key box (Tag) instead of launching.
    void RenderPlayButton()
    {
        if (PlayButton is null) return; // may run before the button is built
        string key = playKey;
        // Play is relabelled "get access" only when /me has said there is no access; an unknown
        // access state (no profile, no access block) keeps the plain Play.
        if (key == "btn.play" && me?.Access is not null && !me.Access.HasGameAccess) key = "btn.getAccess";
        PlayButtonText.Text = Up(Strings.T(key));
        // The button stays disabled while a launch or a maintenance job runs, whatever the updater
        // state asked for.
        PlayButton.IsEnabled = playEnabled && !launching && !maintenanceBusy;
        // The click handler switches on this Tag, so the tag has to be the effective key,
        // including the access override above.
        PlayButton.Tag = key;
    }

    void OnProgress(int percent, string? detail)
    {
        // Progress outside patching and launcher updates belongs to a check; showing it would make
        // the bar jump.
        if (updater.State != UpdateState.Patching && updater.State != UpdateState.UpdatingLauncher) return;
        Progress.IsIndeterminate = false;
        // A null detail means a percentage; a text detail only updates the line under the bar.
        if (detail is null) { Progress.Value = percent; ProgressText.Text = percent + "%"; }
        else DetailText.Text = detail;
    }

    async void PlayButton_Click(object sender, RoutedEventArgs e)
    {
        switch (PlayButton.Tag as string)
        {
            case "btn.install":
            case "btn.updateGame":
                // An explicit click always patches, even with auto-update off.
                updater.PatchGame();
                break;
            case "btn.updateLauncher":
                updater.UpdateLauncher();
                break;
            case "btn.cancel":
                // false: a player cancel, not the timeout cancel used before Play.
                updater.Cancel(false);
                break;
            case "btn.retry":
                updater.CheckGame();
                break;
            case "btn.play":
                await Play();
                break;
            case "btn.getAccess":
                // Get access: the profile page with the key box; freshen it so the page already
                // shows what the player has, then put the cursor where his action continues.
                TabProfile.IsChecked = true;
                // Focus is posted so it lands after the profile tab has become visible.
                Dispatcher.BeginInvoke(() => KeyBox.Focus(), DispatcherPriority.Input);
                // Refreshed after the tab switch, so the page is already shown while /me runs.
                await RefreshAccount();
                break;
        }
    }

    // ----------------------------------------------------------------- launch

    async Task Play()
    {
        // Without a profile Play only points to sign-in; no check or ticket request runs.
        if (me is null)
        {
            TabProfile.IsChecked = true;
            ShowToast(Strings.T("play.needLogin"));
            return;
        }

        if (!updater.GameInstalled)
        {
            // A missing game starts a check, which ends in NotInstalled and offers the install.
            updater.CheckGame();
            return;
        }

        // Never hand a stale local build straight to the game: verify once more right before
        // launch and stop if the patch server has moved on meanwhile.
        var verdict = await RecheckBeforePlay();
        // An unreachable update server with the game installed and nothing pending is playable;
        // only a verdict that leaves us waiting on an update blocks Play.
        bool failedButPlayable = verdict == UpdateState.Failed && updater.GameInstalled && !updater.GameUpdatePending;
        // A pending launcher update blocks the game even when the game verdict is Ready; the
        // launcher is updated first.
        if ((verdict != UpdateState.Ready && !failedButPlayable) || updater.LauncherUpdatePending)
        {
            // Blocked without an update waiting (for example a check that simply failed), Play
            // returns without a toast; the status line already shows the reason.
            if (updater.GameUpdatePending || updater.LauncherUpdatePending || verdict == UpdateState.UpdatingLauncher)
                ShowToast(Strings.T("play.updateFirst"));
            return;
        }

        launching = true;
        PlayButton.IsEnabled = false;
        try
        {
            // Runs after the freshness check: a declined or failed runtime install stops the
            // launch before any ticket is requested.
            if (!await EnsurePrerequisites()) return;

            // A patch/check may already be in flight on the same shared updater (its
            // fire-and-forget loop runs after CheckGame returns). Launching then would
            // make the game read DLLs the patcher is mid-way through writing.
            if (updater.IsBusy) return;

            SetStatus(Strings.T("status.launching"));
            // The ticket is requested only after every local check has passed; an entitlement or
            // session error from it is handled by the catches below.
            var ticket = await api.Ticket();

            var psi = new ProcessStartInfo(updater.GameExecutablePath)
            {
                WorkingDirectory = updater.GameDirectory,
                UseShellExecute = false,
                Arguments = config.GameArguments ?? ""
            };
            // The ticket reaches the game through the child environment only; this needs
            // UseShellExecute = false above, since shell execution does not pass a custom
            // environment.
            psi.Environment["TGU_TICKET"] = ticket.Ticket;
            // The renewal pair is set only when the server sent a renewal token; the game then
            // also gets the address to renew at.
            if (!string.IsNullOrEmpty(ticket.Renew))
            {
                psi.Environment["TGU_TICKET_RENEW"] = ticket.Renew;
                psi.Environment["TGU_TICKET_RENEW_URL"] = api.TicketRenewUrl;
            }
            // The session key travels as an encrypted envelope over an inherited one-shot pipe,
            // delivered after the game process has started and closed when disposed.
            Process? game;
            using (var sessionHandoff = SessionKeyHandoff.TryCreate(ticket.SessionKey))
            {
                // The pipe is attached before the start so the child inherits it; delivery comes
                // only after a process actually exists.
                sessionHandoff?.Attach(psi);
                game = Process.Start(psi);
                // If Process.Start returned null there is no reader, so nothing is delivered; the
                // handoff is still disposed at the end of the using block.
                if (game is not null) sessionHandoff?.Deliver();
                Log.Write(sessionHandoff is null ? "game started (no session key)" : "game started (encrypted session key handed over)");
            }
            // The exit watch is wired before EnableRaisingEvents is turned on below, so a game
            // that dies at once still reaches the Exited handler.
            WatchForFailedStart(game);
            telemetry.GameLaunched(game, updater.InstalledVersion);
            // Failing to watch the exit is logged and the launch still counts as done.
            if (game is not null) try { game.EnableRaisingEvents = true; } catch (Exception ex) { Log.Write("watch game exit: " + ex.GetType().Name); }
            SetStatus(Strings.T("status.launched"));

            // 0 keeps the window, 1 minimizes, 2 exits the launcher; any other value behaves like
            // 0.
            switch (settings.AfterLaunch)
            {
                case 1: WindowState = WindowState.Minimized; break;
                // Goes through ExitLauncher so OnClosing really closes instead of hiding to the
                // tray.
                case 2: ExitLauncher(); break;
            }
        }
        catch (ApiException ex) when (ex.Code == "no-entitlement")
        {
            // No entitlement is not a session problem: the player stays signed in and is sent to
            // the key box.
            TabProfile.IsChecked = true;
            ShowToast(Strings.T("play.needAccess"));
            SetStatus(Strings.T("play.needAccess"));
            _ = RefreshAccount(); // pick up the current state in the background
        }
        catch (ApiException ex) when (ex.IsUnauthorized)
        {
            // An expired or rejected session: clear the stale session state and ask the player
            // to sign in again.
            SignedOut();
            TabProfile.IsChecked = true;
            ShowToast(Strings.T("play.needLogin"));
        }
        catch (ApiException ex)
        {
            // Other API errors only change the status line; the next Play starts from the top
            // again.
            SetStatus(Strings.T("play.ticketFailed", ex.IsOffline ? Strings.T("err.offline") : ex.Message));
        }
        catch (Exception ex)
        {
            Log.Write("launch: " + ex);
            SetStatus(ex.Message);
            // A launch that cannot run at all (corrupt EXE, damaged image) forces the next pass
            // to a full verification.
            if (ex is Win32Exception or BadImageFormatException)
                updater.RequestFullVerify();
        }
        finally
        {
            // Lowered before the delay, but the Play button comes back only through OnUpdateState
            // 1.5 s later.
            launching = false;

            // give the processes a moment before letting the player press play again
            await Task.Delay(1500);
            // Repaints from the real updater state, so a check that started meanwhile is shown
            // instead of a stale Play.
            OnUpdateState(updater.State, "");
        }
    }

    // A game that exits on its own is classified: a normal session is left alone, damaged files
    // force a verification, anything else leads to the prerequisite check.
    void WatchForFailedStart(Process? game)
    {
        if (game is null) return;
        var started = DateTime.UtcNow;
        try
        {
            game.Exited += (_, _) =>
            {
                try
                {
                    int code;
                    // ExitCode throws when the process has not exited; that event is ignored.
                    try { code = game.ExitCode; } catch { return; }

                    // Run time is measured from the launcher's own start call, not from the game's
                    // start time.
                    var ran = DateTime.UtcNow - started;
                    var kind = Prerequisites.ClassifyGameExit(code, ran);
                    // A normal session ends silently; only short runs or loader and runtime codes
                    // go on to the checks below.
                    if (kind == GameExitKind.None) return;

                    Log.Write($"game exited with code {code} ({Prerequisites.CodeText(code)}) after {ran.TotalSeconds:0} s: {kind}");
                    // Damaged files skip the runtime dialog: a full verification is requested and
                    // the player only gets a toast.
                    if (kind == GameExitKind.DamagedFiles)
                    {
                        // files broken on disk: next launch must verify them, not relaunch blindly
                        updater.RequestFullVerify();
                        // Exited is raised on a worker thread, so every UI step is marshalled to
                        // the dispatcher.
                        Dispatcher.BeginInvoke(() => ShowToast(Strings.T("play.crashedVerify")));
                        return;
                    }
                    Dispatcher.BeginInvoke(() => OnComponentExit(kind, code));
                }
                catch (Exception ex)
                {
                    // an event handler on a worker thread must never let an exception escape
                    Log.Write("game exit check: " + ex.GetType().Name + ": " + ex.Message);
                }
            };
        }
        catch (Exception ex) { Log.Write("watch game start: " + ex.GetType().Name); }
    }

    string GameExeDirectory => Path.GetDirectoryName(updater.GameExecutablePath)!;
    Task<PrereqStatus> CheckPrerequisites()
    {
        string dir = GameExeDirectory;
        return Task.Run(() => Prerequisites.Check(dir));
    }

    /// <summary>
    /// Placeholder order for the prereq texts: required version, installed version, arch, installer
    /// size, exit code. The size falls back to 11 MiB (11534336 bytes) on Arm64 and 18 MiB
    /// (18874368 bytes) otherwise when the installer size is not known.
    /// </summary>
    static object[] PrereqArgs(PrereqStatus s, int code = 0) => new object[]
    {
        Prerequisites.Short(s.Required), Prerequisites.Short(s.Registry), s.Arch,
        Strings.Size(s.InstallerBytes > 0 ? s.InstallerBytes : (s.Arm64 ? 11534336L : 18874368L)),
        Prerequisites.CodeText(code),
    };

    // Before a launch: one system-wide check for the Microsoft Visual C++ runtime. The launcher
    // never installs it silently; a bundled official redist installer, an honest prompt and at
    // most one UAC consent do. Returns false when the launch must not proceed (the player
    // declined, UAC was denied, or verification failed).
    async Task<bool> EnsurePrerequisites()
    {
        PrereqStatus status;
        // A check that throws lets the launch go on; the game then shows its own error instead of
        // the launcher locking the player out.
        try { status = await CheckPrerequisites(); }
        catch (Exception ex)
        {
            Log.Write("prereq check: " + ex);
            return true;
        }
        Log.Write("prereq: " + status.Describe());
        // Only a failed runtime check leads to a prompt; the media component is not checked before
        // launch.
        if (status.VcOk) return true;
        // Repair mode is chosen only for a broken runtime; missing or outdated gets a normal
        // install.
        return await OfferVcRuntime(status, repair: status.Vc == VcState.Broken);
    }

    // The game process died quickly (or with a loader/runtime code). Re-check the prerequisites
    // once that process is gone and give one specific, non-looping suggestion.
    async Task OnComponentExit(GameExitKind kind, int code)
    {
        // A dialog already open, a launch or maintenance job take priority; a crash found then
        // only toasts and offers nothing.
        if (launching || maintenanceBusy || DialogLayer.Visibility == Visibility.Visible)
        {
            ShowToast(Strings.T("prereq.busyToast"));
            return;
        }
        // the finally always lowers `launching`, so a thrown status check cannot block later launches
        bool start = false;

        // The process may be in the tray after an "after launch" setting; the dialog needs the
        // window on screen.
        ShowFromTray();
        // Raising launching disables Play and stops the update timer and manual checks from
        // starting a pass while the dialogs are open.
        launching = true;
        RenderPlayButton();
        try
        {
            var status = await CheckPrerequisites();
            Log.Write("prereq after exit " + Prerequisites.CodeText(code) + ": " + status.Describe());

            // A missing or broken runtime is always offered first, even after a repair has been
            // tried this session.
            if (!status.VcOk)
                start = await OfferVcRuntime(status, repair: status.Vc == VcState.Broken);
            else if (kind == GameExitKind.Prerequisite && !bootstrapRepairTried)
            {
                // Every system-wide runtime is present, yet the game bails out before its window
                // exists: reinstall the runtime once (repair) and retry. One retry per session.
                bootstrapRepairTried = true;
                // Returns true only for a verified install; Play is then retried once after the
                // finally below.
                start = await OfferVcRuntime(status, repair: true);
            }
            else if (kind == GameExitKind.Prerequisite)
            {
                // the same failure with the repair already tried: one more specific sentence,
                // then leave it alone instead of looping
                TrackPrereq("vc_" + status.Arch + "_bootstrap", "failed", code);
                if (await Confirm(Strings.T("prereq.title"),
                        Strings.T("prereq.failed", PrereqArgs(status, code)),
                        ok: Strings.T("prereq.site"), cancel: Strings.T("dlg.close")) == "ok")
                    OpenUrl("https://learn.microsoft.com/cpp/windows/latest-supported-vc-redist");
            }
            else if (!status.MediaFeaturePack)
                await OfferMediaPack();
            else
            {
                // files on the player's side look broken: the next start must verify them
                updater.RequestFullVerify();
                ShowToast(Strings.T("play.crashedVerify"));
            }
        }
        catch (Exception ex) { Log.Write("prereq after exit: " + ex); }
        finally
        {
            launching = false;
            OnUpdateState(updater.State, ""); // idle again: Play carries the current verdict
        }

        // after the finally has lowered `launching`
        if (start) await Play();
    }

    // Shows the fixed prompt and runs the bundled official redist installer (repair or install).
    // Returns true only when the installer ran successfully and the system re-check now passes;
    // anything else reports an honest outcome and returns false. "Try again" re-runs the same
    // installer.
    async Task<bool> OfferVcRuntime(PrereqStatus status, bool repair)
    {
        string title = Strings.T("prereq.title");
        var args = PrereqArgs(status);
        // With the runtime reported fine, the telemetry tag names the bootstrap case instead of a
        // missing component.
        string missing = status.VcOk ? "vc_" + status.Arch + "_bootstrap" : status.MissingTag;

        // Without a bundled installer, or with one that is unusable, nothing is run; the player
        // gets the verify and site options instead.
        if (!status.InstallerPresent)
        {
            TrackPrereq(missing, "no_installer");
            await ShowInstallerProblem("prereq.noInstaller", args);
            return false;
        }
        if (!status.InstallerUsable)
        {
            TrackPrereq(missing, "installer_old");
            await ShowInstallerProblem("prereq.installerOld", args);
            return false;
        }

        // Missing or outdated gives the install text; broken with its DLLs gone gives the
        // missing-DLL text; anything else gives "not loading".
        string body = Strings.T(status.Vc is VcState.Missing or VcState.Outdated ? "prereq.missing"
            : status.Vc == VcState.Broken && !status.DllFilesOk ? "prereq.dllMissing" : "prereq.notLoading", args);
        if (status.Vc == VcState.Outdated) body += "\n\n" + Strings.T("prereq.outdated", args);

        // Any answer but OK, the cancel button included, ends here without starting an installer.
        if (await Confirm(title, body, ok: Strings.T(repair ? "prereq.repairOk" : "prereq.install"),
                cancel: Strings.T("prereq.cancel")) != "ok")
        {
            TrackPrereq(missing, "declined");
            return false;
        }

        // Loops only through an explicit "retry" or "repair"; every other outcome returns, so an
        // installer never starts again without a new click.
        while (true)
        {
            var (step, code) = await RunVcInstaller(repair);
            // Each attempt is reported with its own outcome and exit code, so retries show up as
            // separate events.
            TrackPrereq(missing, Prerequisites.ResultTag(step, repair), code);
            switch (step)
            {
                case InstallStep.Done:
                    ShowToast(Strings.T("prereq.done"));
                    return true;
                case InstallStep.OfferRepair:
                    if (await Confirm(title, Strings.T("prereq.repair", args),
                            ok: Strings.T("prereq.repairOk"), cancel: Strings.T("prereq.cancel")) != "ok")
                        return false;
                    // A repair offer switches the next attempt to repair mode and reruns without a
                    // new consent prompt.
                    repair = true;
                    continue;
                case InstallStep.Reboot:
                    // ok is null, so only the close button shows; a reboot is never started from
                    // here.
                    await Confirm(title, Strings.T("prereq.reboot", args), ok: null, cancel: Strings.T("dlg.close"));
                    return false;
                case InstallStep.UacDenied:
                case InstallStep.Busy:
                case InstallStep.Cancelled:
                {
                    string msg = step switch
                    {
                        InstallStep.UacDenied => "prereq.uacDenied",
                        InstallStep.Busy => "prereq.busy",
                        _ => "prereq.cancelled",
                    };
                    if (await Confirm(title, Strings.T(msg, args), ok: Strings.T("prereq.retry"),
                            cancel: Strings.T("prereq.cancel")) != "ok")
                        return false;
                    // A break leaves the switch, not the loop, so the while runs the installer
                    // once more.
                    break;
                }
                case InstallStep.NoInstaller:
                    await ShowInstallerProblem("prereq.noInstaller", args);
                    return false;
                case InstallStep.InstallerTooOld:
                    await ShowInstallerProblem("prereq.installerOld", args);
                    return false;
                case InstallStep.BadSignature:
                    await ShowInstallerProblem("prereq.badSignature", args);
                    return false;
                // Also reached when the installer reported success but the system check afterwards
                // still fails.
                default:
                {
                    string? choice = await Confirm(title, Strings.T("prereq.failed", PrereqArgs(status, code)),
                        ok: Strings.T("prereq.retry"), alt: Strings.T("prereq.site"), cancel: Strings.T("prereq.cancel"));
                    // "ok" retries the same installer; the site link and cancel both end the loop.
                    if (choice == "ok") break;
                    if (choice == "alt")
                        OpenUrl("https://learn.microsoft.com/cpp/windows/latest-supported-vc-redist");
                    return false;
                }
            }
        }
    }

    async Task<(InstallStep Step, int Code)> RunVcInstaller(bool repair)
    {
        SetStatus(Strings.T("prereq.installing"));
        DetailText.Text = "";
        Progress.IsIndeterminate = true;
        try
        {
            var dir = GameExeDirectory;
            var run = await Task.Run(() => Prerequisites.InstallVcRedist(dir, repair));
            Log.Write($"prereq: vc_redist {(repair ? "repair" : "install")} -> {run.Launch}, code {Prerequisites.CodeText(run.ExitCode)}");

            // A reported success is only trusted after the system check agrees.
            bool verified = false;
            // The system is checked again only for a started installer whose exit code asks for
            // it; Decide gets verified = false otherwise.
            if (run.Launch == InstallLaunch.Ran && Prerequisites.NeedsRecheck(run.ExitCode))
            {
                var after = await CheckPrerequisites();
                Log.Write("prereq after install: " + after.Describe());
                verified = after.VcOk;
            }
            // Decide turns launch state, exit code and check result into one step; Done needs a
            // verified check.
            return (Prerequisites.Decide(run.Launch, run.ExitCode, verified, repair), run.ExitCode);
        }
        finally { Progress.IsIndeterminate = false; }
    }

    // Problems that "repair" cannot fix: explain, offer the launcher's own verification
    // and the fallback page, and never start an installer on top.
    async Task ShowInstallerProblem(string key, object[] args)
    {
        string title = Strings.T("prereq.title");
        string? choice = await Confirm(title, Strings.T(key, args),
            ok: Strings.T("settings.verify"), alt: Strings.T("prereq.site"), cancel: Strings.T("prereq.cancel"));
        if (choice == "ok")
        {
            // Verification needs the shared updater free; a running quiet pass is waited out
            // first, and a pass still busy after that leaves the verify unstarted.
            await WaitForQuietCheck();
            if (!updater.IsBusy) updater.VerifyGame();
        }
        else if (choice == "alt")
            OpenUrl("https://learn.microsoft.com/cpp/windows/latest-supported-vc-redist");
    }

    // Optional Windows component: name what is missing and open settings; never installs it.
    async Task OfferMediaPack()
    {
        string title = Strings.T("prereq.title");
        string? choice = await Confirm(title, Strings.T("prereq.mediaPack"),
            ok: Strings.T("prereq.openSettings"), cancel: Strings.T("dlg.close"));
        // The answer is recorded before acting on it, so a decline is counted too.
        TrackPrereq("mediapack", choice == "ok" ? "settings" : "declined");
        if (choice != "ok") return;
        // Windows' optional features page is opened with the ms-settings scheme; the launcher
        // never installs the component itself.
        try { Process.Start(new ProcessStartInfo("ms-settings:optionalfeatures") { UseShellExecute = true }); }
        catch (Exception ex) { Log.Write("open optional features: " + ex.Message); }
    }

    void TrackPrereq(string missing, string result, int code = 0)
    {
        Log.Write($"prereq: {missing} -> {result} ({Prerequisites.CodeText(code)})");
        // A null missing tag is sent as an empty string so the event keeps the same fields.
        telemetry.Track("prereq", new Dictionary<string, object?>
        {
            ["missing"] = missing ?? "",
            ["result"] = result,
            ["code"] = code,
        });
    }

    // ----------------------------------------------------------------- entry checks

    static bool IsCheckState(UpdateState s) =>
        s == UpdateState.Starting || s == UpdateState.CheckingLauncher || s == UpdateState.CheckingGame;

    // If the shared updater is running the quiet background pass, let it finish (bounded)
    // instead of failing the player's action.
    async Task WaitForQuietCheck()
    {
        // Only a quiet background pass in a check state is waited out; a visible check, a patch or
        // an idle updater returns at once, so the caller acts on the updater as it stands.
        if (!updater.IsBusy || !updater.QuietCheck || !IsCheckState(updater.State)) return;
        // Continuations run asynchronously so the awaiting UI code never resumes inline on
        // whatever thread raised StateChanged.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void onState(UpdateState s, string d) { if (!IsCheckState(s)) done.TrySetResult(true); }
        updater.StateChanged += onState;
        try
        {
            // Checked again after subscribing: the quiet pass may have ended between the first
            // test and the subscription, and its final state event would then never reach this
            // handler.
            if (!updater.IsBusy || !IsCheckState(updater.State)) return;
            // Waits at most 120 s; after that the caller goes on even if the quiet pass is still
            // in a check state.
            await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(120)));
        }
        finally { updater.StateChanged -= onState; }
    }

    // A fresh update verdict right before Play, bounded by a timeout. Waits if a check is
    // already in flight; otherwise starts a normal check. A stalled check is cancelled rather
    // than left hanging past the timeout.
    async Task<UpdateState> RecheckBeforePlay()
    {
        // A check already in flight counts as the fresh verdict; it is waited for, not restarted.
        bool inFlight = updater.IsBusy && IsCheckState(updater.State);
        // A busy updater that is not checking (patching, installing, launcher update) is no
        // freshness check, so its current state goes back unchanged and Play decides on it.
        if (updater.IsBusy && !inFlight) return updater.State;
        var done = new TaskCompletionSource<UpdateState>(TaskCreationOptions.RunContinuationsAsynchronously);
        void onState(UpdateState s, string d) { if (!IsCheckState(s)) done.TrySetResult(s); }
        updater.StateChanged += onState;
        try
        {
            // Start the check only after the handler is attached; started first, a fast check
            // could finish and raise its last state before anyone listened, and the wait would run
            // into the timeout.
            if (!updater.IsBusy) updater.Start(false);
            else if (!IsCheckState(updater.State)) done.TrySetResult(updater.State);
            // 15 s bounds the wait; a check that has not left its checking states by then is
            // cancelled rather than holding the Play button.
            if (await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(15))) != done.Task)
            {
                Log.Write("pre-launch update check timed out; cancelling the active request");
                updater.Cancel(true);
                // After the cancel, a 2 s grace lets the updater report the state it settled in.
                await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(2)));
            }
            // When no final state arrived even after the grace, the updater's current state is the
            // verdict; Play then blocks unless that state is Ready or a playable failure.
            return done.Task.IsCompleted ? done.Task.Result : updater.State;
        }
        finally { updater.StateChanged -= onState; }
    }

    // ----------------------------------------------------------------- profile / auth

    Task RefreshAccount() => accountRefresh is { IsCompleted: false } ? accountRefresh : accountRefresh = DoRefreshAccount();

    async Task DoRefreshAccount()
    {
        int epoch = accountEpoch;
        // No token: the account is shown as signed out without a request.
        if (string.IsNullOrEmpty(api.Token))
        {
            me = null;
            RenderAccount();
            return;
        }
        // The access this request ran against; comparing it with the answer gives the grant and
        // revocation toasts below.
        AccessSummary? before = me?.Access;
        SetAccessRefreshing(true);
        string? error = null;
        try
        {
            var result = await api.Me();
            // The epoch changes on sign-out, sign-in and redeem; a /me answer that started before
            // any of these is dropped so it cannot bring back the previous account or access.
            if (epoch != accountEpoch) return;
            me = result;
        }
        catch (ApiException ex) when (ex.IsUnauthorized)
        {
            // A 401 from a stale request is ignored; only the current session's rejection signs
            // the player out.
            if (epoch == accountEpoch) SignedOut();
            return;
        }
        catch (ApiException ex) { error = ex.IsOffline ? Strings.T("err.offline") : ex.Message; }
        catch (Exception ex)
        {
            Log.Write("account refresh: " + ex.Message);
            error = ex.Message;
        }
        finally
        {
            // stamped at the end of every pass, success or not
            lastAccountCheck = DateTime.UtcNow;
            SetAccessRefreshing(false);
        }
        // Checked again after the finally: the await inside the try is where a sign-out or login
        // can slip in, and the error text and toasts below belong only to the current session.
        if (epoch != accountEpoch) return;

        AccessRefreshError.Text = error is null ? "" : Strings.T("access.refreshFailed", error);
        AccessRefreshError.Visibility = error is null ? Visibility.Collapsed : Visibility.Visible;
        RenderAccount();

        // a grant that arrived without a relaunch announces itself, a revocation says what
        // leaves; "before" is the grant the request actually ran against.
        var after = me?.Access;
        // Only compared when both sides are known, so the first /me after start or sign-in never
        // toasts a "grant" the player already had.
        if (before is not null && after is not null)
        {
            // A tier change while access stays on is announced as a grant too, e.g. moving from
            // one paid tier to a higher one.
            if (after.HasGameAccess && (!before.HasGameAccess || after.Tier != before.Tier))
            {
                Log.Write($"access granted: '{before.Tier}' -> '{after.Tier}'");
                ShowToast(Strings.T("access.granted", TierLabel(after)));
            }
            else if (before.HasGameAccess && !after.HasGameAccess)
            {
                Log.Write($"access revoked: '{before.Tier}'");
                ShowToast(Strings.T("access.revoked"));
            }
        }
    }

    // While a signed-in account has no access, the launcher rechecks on its own every 60 s:
    // a purchase confirmed on the site reaches the player without a reopen.
    void UpdateAccessPolling()
    {
        // Polls while signed in without known access, including before the first /me answers.
        bool waiting = !string.IsNullOrEmpty(api.Token) && me?.Access?.HasGameAccess != true;
        if (waiting && !accessPollTimer.IsEnabled) accessPollTimer.Start();
        else if (!waiting && accessPollTimer.IsEnabled) accessPollTimer.Stop();
    }

    // The rotating icon on "check access" shows that a check is really running.
    void SetAccessRefreshing(bool on)
    {
        AccessRefreshButton.IsEnabled = !on;
        // A null animation stops the spin and puts the icon back at its base angle.
        AccessRefreshSpin.BeginAnimation(RotateTransform.AngleProperty, on
            ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = RepeatBehavior.Forever }
            : null);
    }

    async void AccessRefresh_Click(object sender, RoutedEventArgs e) => await RefreshAccount();

    // Coming back to the launcher refreshes the account, but at most every 30 s.
    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        if (uiReady && !string.IsNullOrEmpty(api.Token) && DateTime.UtcNow - lastAccountCheck > TimeSpan.FromSeconds(30))
            _ = RefreshAccount();
    }

    static string TierLabel(AccessSummary a) => string.IsNullOrWhiteSpace(a.TierName) ? a.Tier : a.TierName;

    void SignedOut()
    {
        me = null;
        api.Token = null;
        SessionStore.Clear();
        // Without this bump an in-flight /me could finish after the sign-out and paint the old
        // account back in.
        accountEpoch++;
        AccessRefreshError.Visibility = Visibility.Collapsed;
        RenderAccount();
        // Providers are fetched again only when none are loaded, e.g. when the first fetch at
        // start failed.
        if (loginProviders.Count == 0) _ = LoadProviders();
    }

    void RenderAccount()
    {
        if (AccountChipText is null) return; // UI not built yet (called from ApplyTexts during construction)
        UpdateAccessPolling();
        RenderPlayButton(); // the access part of Play follows the grant (and its absence, e.g. sign-out)
        bool loggedIn = me?.User is not null;
        LoginCard.Visibility = loggedIn ? Visibility.Collapsed : Visibility.Visible;
        AccountPanel.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;

        if (!loggedIn)
        {
            AccountChipText.Text = Up(Strings.T("btn.login"));
            // No account: the status dot means "not signed in", not "no launch access"
            AccountDot.Fill = (Brush)FindResource("Faint");
            return;
        }

        // A missing access block counts as no access.
        var access = me!.Access ?? new AccessSummary();
        var name = string.IsNullOrWhiteSpace(me.User!.DisplayName) ? me.User.Email : me.User.DisplayName!;
        AccountChipText.Text = Up(name);
        // two distinct meanings, two distinct colours
        AccountDot.Fill = (Brush)FindResource(access.HasGameAccess ? "Good" : "Accent");

        UserName.Text = name;
        UserEmail.Text = me.User.Email;

        if (access.HasGameAccess)
        {
            AccessText.Text = Up(TierLabel(access));
            AccessText.Foreground = (Brush)FindResource("Accent");
            AccessBadge.BorderBrush = (Brush)FindResource("AccentDeep");
            AccessBadge.Background = (Brush)FindResource("AccentTint");
        }
        else
        {
            AccessText.Text = Up(Strings.T("profile.noAccess"));
            AccessText.Foreground = (Brush)FindResource("Muted");
            AccessBadge.BorderBrush = (Brush)FindResource("Line");
            AccessBadge.Background = Brushes.Transparent;
        }

        // Individual grants are not the launch condition, so their label stays hidden
        GrantsLabel.Visibility = Visibility.Collapsed;
        // The tier is shown when access is on; the badge stays for the "no access" case.
        AccessBadge.Visibility = access.HasGameAccess ? Visibility.Collapsed : Visibility.Visible;
        GrantsList.ItemsSource = access.Items.Select(g => new GrantVm
        {
            Left = string.IsNullOrWhiteSpace(g.TierName) ? g.Tier : g.TierName,
            Right = Strings.T("profile.source." + g.Source) + " · " + FormatDate(g.CreatedAt),
        }).ToList();
    }

    static string FormatDate(string? iso)
    {
        // Parsed as invariant UTC and shown in local time; an unparsable value is shown as the
        // server sent it.
        if (DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal, out var d))
            return Strings.Date(d.ToLocalTime());
        return iso ?? "";
    }

    async void Login_Click(object sender, RoutedEventArgs e) => await DoLogin();
    async void PasswordBox_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) await DoLogin(); }

    async Task DoLogin()
    {
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Password;
        // Nothing is sent with an empty email or password, and no error is shown.
        if (email.Length == 0 || password.Length == 0) return;
        LoginButton.IsEnabled = false;
        LoginError.Visibility = Visibility.Collapsed;
        try
        {
            var r = await api.Login(email, password);
            // The email is kept only after a successful login; CompleteSignIn saves it.
            settings.LastEmail = email;
            CompleteSignIn(r);
        }
        catch (ApiException ex)
        {
            // 401 means wrong credentials here, not an expired session, so no sign-out happens.
            LoginError.Text =
                ex.IsUnauthorized ? Strings.T("profile.badLogin") :
                ex.Status == System.Net.HttpStatusCode.TooManyRequests ? Strings.T("profile.tooMany") :
                ex.IsOffline ? Strings.T("err.offline") : ex.Message;
            LoginError.Visibility = Visibility.Visible;
        }
        finally { LoginButton.IsEnabled = true; }
    }

    // Token + profile in one go: the session is stored and the account shown at once.
    void CompleteSignIn(ApiClient.LoginResult r)
    {
        // Token first, then the stored session, then the epoch bump and the new profile, so the
        // next /me already runs against the new session.
        api.Token = r.Token;
        SessionStore.Save(r.Token);
        telemetry.Track("login");
        // Saves LastEmail, which DoLogin set just before this call.
        settings.Save();
        // Bumped after the token is set, so a /me from the previous session, still pending, is
        // discarded when it returns.
        accountEpoch++;
        me = new ApiClient.MeResult { User = r.User, Access = r.Access };
        PasswordBox.Clear();
        LoginError.Visibility = Visibility.Collapsed;
        RenderAccount();
        // Shows the display name, else the email, else an empty toast.
        ShowToast(r.User?.DisplayName ?? r.User?.Email ?? "");
    }

    // The sign-in options offered by the service, limited to the browser providers above.
    async Task LoadProviders()
    {
        // AuthProviders gives an empty list on any failure; with no providers loaded, SignedOut tries again.
        var all = await api.AuthProviders();
        // Only keys in the fixed provider set are shown; anything else the service lists is
        // dropped, and entries with no key are skipped.
        loginProviders = all.Where(p => p is not null && !string.IsNullOrEmpty(p.Key) && BrowserProviders.Contains(p.Key)).ToList();
        RenderProviders();
    }

    void RenderProviders()
    {
        if (ProviderButtons is null) return;
        ProviderButtons.Children.Clear();
        // While a browser attempt runs, provider buttons and the password login are all disabled.
        bool busy = browserSignIn is not null;
        foreach (var p in loginProviders)
        {
            var label = string.IsNullOrWhiteSpace(p.Label) ? p.Key : p.Label;
            var button = new Button
            {
                Style = (Style)FindResource("GhostButton"),
                Margin = new Thickness(0, 0, 10, 10),
                Tag = p.Key,
                Content = new TextBlock { Text = Up(Strings.T("profile.via", label)) },
                IsEnabled = !busy,
            };
            button.Click += Provider_Click;
            ProviderButtons.Children.Add(button);
        }
        ProviderPanel.Visibility = loginProviders.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        BrowserWaitPanel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        LoginButton.IsEnabled = !busy;
    }

    async void Provider_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is string provider) await DoBrowserLogin(provider);
    }

    // Stand the browser sign-in down: the browser tab cannot be closed from here.
    void BrowserCancel_Click(object sender, RoutedEventArgs e)
    {
        browserCancelled = true;
        browserSignIn?.Cancel();
    }

    void ShowLoginError(string text)
    {
        LoginError.Text = text;
        LoginError.Visibility = Visibility.Visible;
    }

    static string BrowserPage(bool ok)
        => BrowserSignIn.Page(Strings.T(ok ? "browser.okTitle" : "browser.failTitle"), Strings.T(ok ? "browser.okText" : "browser.failText"), ok);

    // Browser sign-in: the OS browser signs in on the site, a loopback listener receives a
    // one-shot code and the code is exchanged for a session; the password never comes near
    // the launcher. Only one attempt runs at a time.
    async Task DoBrowserLogin(string provider)
    {
        // Refuses a second attempt while one is running; the field is cleared only in the finally
        // below.
        if (browserSignIn is not null) return;
        LoginError.Visibility = Visibility.Collapsed;

        BrowserSignIn flow;
        // Failing to open the loopback listener ends the attempt before any state is changed or a
        // browser is opened.
        try { flow = BrowserSignIn.Start(); }
        catch (Exception ex)
        {
            Log.Write("browser sign-in: loopback listener failed: " + ex.GetType().Name + " " + ex.Message);
            ShowLoginError(Strings.T("profile.browserFailed"));
            return;
        }

        // The attempt ends after 5 minutes; a timeout is told apart from Cancel by
        // browserCancelled.
        var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        browserSignIn = cts;
        browserCancelled = false;
        // Redrawn at once so the provider buttons disable and the wait panel shows while the
        // browser is open.
        RenderProviders();
        Log.Write($"browser sign-in: {provider}, waiting on loopback port {flow.Port}");
        try
        {
            // Disposing the flow closes the loopback listener on every path out of this block.
            using var _ = flow;
            OpenUrl(flow.LoginUrl(SitePath(""), provider));
            // The request stays open after the code arrives, so the browser tab can get a page
            // that matches the real exchange result.
            var (code, request) = await flow.WaitForCodeAsync(cts.Token, BrowserPage);

            ApiClient.LoginResult? result = null;
            string? error = null;
            // The verifier and state from this flow go with the code, so the exchange fits only
            // the attempt that produced it.
            try { result = await api.ExchangeBrowserCode(code, flow.Verifier, flow.State); }
            catch (ApiException ex)
            {
                Log.Write($"browser sign-in: exchange failed ({(int)ex.Status} {ex.Code})");
                // Only these three cases get their own text; any other exchange error shows the
                // generic browser failure.
                error = ex.Code == "banned" ? Strings.T("profile.banned")
                    : ex.Status == System.Net.HttpStatusCode.TooManyRequests ? Strings.T("profile.tooMany")
                    : ex.IsOffline ? Strings.T("err.offline") : Strings.T("profile.browserFailed");
            }

            // The browser tab gets 200 and the success page only when the exchange worked;
            // otherwise 400 and the failure page.
            BrowserSignIn.Reply(request, result is not null ? 200 : 400, BrowserPage(result is not null));
            ShowFromTray(); // the browser tab is answered; the player is back here

            if (result is not null)
            {
                Log.Write("browser sign-in: ok");
                CompleteSignIn(result);
            }
            else ShowLoginError(error!);
        }
        catch (OperationCanceledException)
        {
            Log.Write(browserCancelled ? "browser sign-in: cancelled" : "browser sign-in: timed out");
            // A timeout brings the window back with a message; a cancel by the player stays
            // silent.
            if (!browserCancelled)
            {
                ShowFromTray(); // the browser tab got nobody's answer; the player is back here
                ShowLoginError(Strings.T("profile.browserTimeout"));
            }
        }
        catch (Exception ex)
        {
            Log.Write("browser sign-in: " + ex.GetType().Name);
            ShowLoginError(Strings.T("profile.browserFailed"));
        }
        finally
        {
            // Cleared before the redraw, so the provider buttons and password login come back on
            // every path.
            browserSignIn = null;
            cts.Dispose();
            RenderProviders();
        }
    }

    // One real logout action: clears the server session and the stored token together.
    async void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (await Confirm(Strings.T("dlg.logout.title"), Strings.T("dlg.logout.text"), Strings.T("dlg.logout.ok")) != "ok") return;
        telemetry.Track("logout");
        // Flushed while the token still exists, so the logout event is sent under the account;
        // waits at most 1.5 s.
        await telemetry.FlushNow(TimeSpan.FromSeconds(1.5));
        // The server session is ended before the local sign-out clears the token.
        await api.Logout();
        SignedOut();
    }

    void Register_Click(object sender, RoutedEventArgs e) => OpenUrl(SitePath("/register"));
    void Forgot_Click(object sender, RoutedEventArgs e) => OpenUrl(SitePath("/forgot-password"));
    void AccountSite_Click(object sender, RoutedEventArgs e) => OpenUrl(SitePath("/account"));

    async void Redeem_Click(object sender, RoutedEventArgs e) => await DoRedeem();
    async void KeyBox_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) await DoRedeem(); }

    async Task DoRedeem()
    {
        var key = KeyBox.Text.Trim();
        // Entries shorter than 10 characters are ignored without a request or a message.
        if (key.Length < 10) return;
        RedeemButton.IsEnabled = false;
        KeyMessage.Visibility = Visibility.Collapsed;
        try
        {
            var r = await api.Redeem(key);
            KeyBox.Clear();
            // The redeem answer already carries the new access; a /me started earlier would
            // otherwise replace it with the pre-redeem state.
            accountEpoch++;
            // With no profile loaded yet, the access is not stored here; the next /me brings it.
            if (me is not null) me.Access = r.Access;
            RenderAccount();
            KeyMessage.Text = Strings.T("profile.keyOk", r.TierName);
            KeyMessage.Foreground = (Brush)FindResource("Good");
            KeyMessage.Visibility = Visibility.Visible;
            ShowToast(Strings.T("profile.keyOk", r.TierName));
        }
        catch (ApiException ex)
        {
            if (ex.IsUnauthorized) { SignedOut(); return; }
            // An error with no code is treated as an invalid key.
            var code = string.IsNullOrEmpty(ex.Code) ? "invalid" : ex.Code;
            var message = Strings.T("key." + code);
            // A key with no translation comes back unchanged, so that case shows the offline text
            // or the server message instead.
            KeyMessage.Text = message == "key." + code ? (ex.IsOffline ? Strings.T("err.offline") : ex.Message) : message;
            KeyMessage.Foreground = (Brush)FindResource("Accent");
            KeyMessage.Visibility = Visibility.Visible;
        }
        finally { RedeemButton.IsEnabled = true; }
    }

    // ----------------------------------------------------------------- news

    async Task LoadNews()
    {
        try
        {
            // Asks for 12 items in the UI language.
            news = await api.News(Strings.Language, 12);
            // The empty text is set on success too; it is only shown when the list is empty.
            NewsStatus.Visibility = news.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            NewsStatus.Text = Strings.T("news.empty");
        }
        catch (ApiException)
        {
            // On failure the old list is dropped, so RenderNews hides the play page cards.
            news = new();
            NewsStatus.Text = Strings.T("news.error");
            NewsStatus.Visibility = Visibility.Visible;
        }
        RenderNews();
    }

    void RenderNews()
    {
        if (NewsList is null) return;
        var vms = news.Select(n => new NewsVm
        {
            Title = n.Title,
            Excerpt = n.Excerpt,
            Url = n.Url,
            ImageUrl = n.Image,
            More = Up(Strings.T("news.more")),
            Meta = Up(string.Join("  ·  ", new[] { n.Tag, string.IsNullOrEmpty(n.DateLabel) ? FormatDate(n.PublishedAt) : n.DateLabel }.Where(x => !string.IsNullOrWhiteSpace(x)))),
        }).ToList();

        NewsList.ItemsSource = vms;
        // The play page carries the latest three.
        LatestNews.ItemsSource = vms.Take(3).ToList();
        LatestPanel.Visibility = vms.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Images load without awaiting; each card's image appears when its bytes arrive.
        foreach (var vm in vms) LoadImage(vm);
    }

    async Task LoadImage(NewsVm vm)
    {
        if (string.IsNullOrEmpty(vm.ImageUrl)) return;
        // The cache is keyed by URL, so a language switch or rerender reuses decoded images.
        if (imageCache.TryGetValue(vm.ImageUrl, out var cached)) { vm.Image = cached; return; }
        var bytes = await api.Bytes(vm.ImageUrl);
        // A null answer means no image; the card stays without one.
        if (bytes is null) return;
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad decodes during EndInit, so the memory stream is no longer needed afterwards.
            img.CacheOption = BitmapCacheOption.OnLoad;
            // decode at card width instead of the full source size
            img.DecodePixelWidth = 680;
            img.StreamSource = new MemoryStream(bytes);
            img.EndInit();
            // Frozen so the image can be shared between cards and the cache.
            img.Freeze();
            imageCache[vm.ImageUrl] = img;
            vm.Image = img;
        }
        catch (Exception ex) { Log.Write("news image: " + ex.GetType().Name); }
    }

    void NewsCard_Click(object sender, RoutedEventArgs e)
        => OpenUrl((sender as FrameworkElement)?.Tag as string);

    void AllNews_Click(object sender, RoutedEventArgs e) => OpenUrl(SitePath("/news"));

    // ----------------------------------------------------------------- settings

    // Manual pass over the update servers. Waits out a running quiet pass first instead of
    // returning early.
    async void CheckUpdatesNow_Click(object sender, RoutedEventArgs e)
    {
        if (maintenanceBusy || launching) return;
        await WaitForQuietCheck();
        updater.CheckAndInstallNow();
    }

    async void Repair_Click(object sender, RoutedEventArgs e)
    {
        if (maintenanceBusy || launching) return;
        await WaitForQuietCheck();
        updater.VerifyGame(); // explicit verify pass, not the silent patch operation
    }

    async void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        // A move needs the updater and jobs idle; the player gets a toast instead of the dialog.
        if (updater.IsBusy || maintenanceBusy) { ShowToast(Strings.T("settings.folderBusy")); return; }

        // The native folder dialog owns picking and creating folders.
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            InitialDirectory = Directory.Exists(GameDirectory)
                ? Path.GetDirectoryName(GameDirectory)
                : LauncherConfig.LauncherDirectory,
        };
        if (dialog.ShowDialog(this) != true) return;
        // The picked folder goes through ResolvePickedFolder before use; the move and the saved
        // setting both use its result.
        string target = Maintenance.ResolvePickedFolder(dialog.FolderName);

        // Compared as full paths, without a trailing backslash and ignoring case, so the same
        // folder written differently is not moved onto itself.
        if (string.Equals(Path.GetFullPath(target).TrimEnd('\\'), Path.GetFullPath(GameDirectory).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            return;

        // nothing installed: remember the folder and let the next check install there
        if (!updater.GameInstalled || !Maintenance.IsGameFolder(GameDirectory))
        {
            settings.InstallFolder = target;
            settings.Save();
            updater.CheckGame();
            return;
        }

        // Counted on a worker thread for the confirm text; the move itself counts its own totals.
        long size = await Task.Run(() => Maintenance.FolderSize(GameDirectory));
        if (await Confirm(Strings.T("dlg.move.title"), Strings.T("dlg.move.text", GameDirectory, target, Strings.Size(size)),
            ok: Strings.T("dlg.move.ok")) != "ok") return;

        maintenanceBusy = true;
        // Raising maintenanceBusy also stops OnUpdateState from repainting the status while the
        // move owns it.
        PlayButton.IsEnabled = false;
        Progress.IsIndeterminate = false;
        string from = GameDirectory;
        var progress = new Progress<(long Done, long Total)>(p =>
        {
            // A zero total shows 0%; e.g. 3 GB of 12 GB gives 25%.
            int pct = p.Total > 0 ? (int)(p.Done * 100 / p.Total) : 0;
            Progress.Value = pct;
            ProgressText.Text = pct + "%";
            StatusText.Text = Strings.T("status.moving", Strings.Size(p.Done) + " / " + Strings.Size(p.Total));
        });
        try
        {
            // No cancellation token, so a started move runs to its end or to an error.
            await Task.Run(() => Maintenance.MoveGame(from, target, progress, CancellationToken.None));
            // The new folder is saved only after the move succeeds; a failed move keeps the old
            // path.
            settings.InstallFolder = target;
            settings.Save();
            ShowToast(Strings.T("status.moved"));
        }
        catch (Exception ex)
        {
            Log.Write("move: " + ex);
            ShowToast(Strings.T("err.move", ex.Message));
        }
        finally
        {
            // Cleared before CheckGame, or OnUpdateState would ignore the new state.
            maintenanceBusy = false;
            updater.CheckGame(); // folder, state and buttons back in sync
        }
    }

    async void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        // Refuses silently unless the folder looks like a game folder, so a wrong setting cannot
        // wipe some other directory.
        if (updater.IsBusy || maintenanceBusy || !Maintenance.IsGameFolder(GameDirectory)) return;
        if (await Confirm(Strings.T("dlg.uninstall.title"), Strings.T("dlg.uninstall.text", GameDirectory),
            ok: Strings.T("dlg.uninstall.ok")) != "ok") return;

        maintenanceBusy = true;
        try
        {
            var dir = GameDirectory;
            // The folder is fixed before the await, so a path change meanwhile cannot redirect the
            // delete.
            await Task.Run(() => Maintenance.Uninstall(dir));
            Log.Write("game uninstalled: " + dir);
            ShowToast(Strings.T("status.uninstalled"));
        }
        catch (Exception ex)
        {
            Log.Write("uninstall: " + ex);
            ShowToast(ex.Message);
        }
        finally
        {
            maintenanceBusy = false;
            // Whether the delete worked or failed, the updater state is read again from disk.
            updater.CheckGame(); // back to "not installed" if the folder is indeed gone
        }
    }

    // One click builds the report and sends it to the site, or saves it locally.
    async void Report_Click(object sender, RoutedEventArgs e)
    {
        // The dialog lists the same files that BuildReport will pack, plus the system summary.
        var sources = Maintenance.ReportSources(GameDirectory).Select(Maintenance.ReportName).ToList();
        string folder = Path.Combine(UserData.Directory, "reports");
        string hint = "• system.txt\n" + string.Join("\n", sources.Select(s => "• " + s));
        string answer = await Confirm(Strings.T("dlg.report.title"),
            Strings.T("dlg.report.text", hint, folder),
            ok: Strings.T("dlg.report.ok"), alt: Strings.T("dlg.report.save"),
            commentLabel: Strings.T("dlg.report.comment"));
        // Only "ok" (send) and "alt" (save only) go on.
        if (answer == "cancel") return;
        // Read after the dialog closes; the dialog clears the box each time it opens.
        string comment = DialogComment.Text?.Trim() ?? "";

        ReportButton.IsEnabled = false;
        string? zip = null;
        try
        {
            string dir = GameDirectory, gameVersion = updater.InstalledVersion;
            zip = await Task.Run(() => Maintenance.BuildReport(dir, launcherVersion, gameVersion, comment));
            // Save-only stops here and never sends; the finally still re-enables the button.
            if (answer == "alt") { ShowToast(Strings.T("status.reportSaved", zip)); RevealInExplorer(zip); return; }

            SetStatus(Strings.T("status.reportSending"));
            // Sent with the current token if there is one; the returned id is what the player
            // quotes to support.
            string id = await Maintenance.SendReport(config.Api, api.Token, zip, comment, launcherVersion, gameVersion);
            Log.Write("report sent: " + id);
            telemetry.Track("report_sent", new Dictionary<string, object?> { ["id"] = id });

            // The player refers to the report by this number: copy right away
            bool copied = TryCopy(id);
            settings.LastReportId = id;
            settings.LastReportAt = DateTime.Now;
            settings.Save();
            RenderLastReport();
            SetStatus(Strings.T("status.reportSent", id));
            if (await Confirm(Strings.T("dlg.reportSent.title"),
                    Strings.T("dlg.reportSent.text", id) + (copied ? "\n\n" + Strings.T("dlg.reportSent.copied") : ""),
                    ok: Strings.T("dlg.reportSent.copy"), cancel: Strings.T("dlg.close")) == "ok" && TryCopy(id))
                ShowToast(Strings.T("dlg.reportSent.copied"));
        }
        catch (Exception ex)
        {
            // -1 marks an error not from the report upload, such as a failed build.
            int status = ex is ReportSendException rx ? rx.Status : -1;
            Log.Write($"report failed ({status}): {ex.Message}");
            // With no zip there is nothing to save or show, so only a toast is given.
            if (zip is null) { ShowToast(ex.Message); return; }
            // The status is clamped to 0 or more for telemetry, and the message is sanitized
            // before it is sent.
            telemetry.Track("report_fail", new Dictionary<string, object?> { ["status"] = Math.Max(0, status), ["error"] = TelemetryFormat.SanitizeError(ex.Message) });

            SetStatus(Strings.T("status.reportNotSent"));
            string reason = ReportFailReason(status, ex.Message);
            if (await Confirm(Strings.T("dlg.reportFailed.title"), Strings.T("dlg.reportFailed.text", reason, zip),
                    ok: Strings.T("dlg.openFolder"), cancel: Strings.T("dlg.close")) == "ok")
                RevealInExplorer(zip);
        }
        finally
        {
            ReportButton.IsEnabled = true;
            // Status is repainted only when no other job owns it.
            if (!updater.IsBusy && !maintenanceBusy && !launching) OnUpdateState(updater.State, "");
        }
    }

    void RenderLastReport()
    {
        if (LastReportText is null) return; // raised from ApplyTexts before the page exists
        if (string.IsNullOrEmpty(settings.LastReportId)) { LastReportPanel.Visibility = Visibility.Collapsed; return; }
        LastReportLabel.Text = Up(Strings.T("settings.lastReport"));
        LastReportText.Text = settings.LastReportAt is { } at
            ? settings.LastReportId + "  ·  " + Strings.Date(at, true)
            : settings.LastReportId;
        LastReportPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// 0 is no connection, -1 an error not from the upload; other HTTP codes get their own text or
    /// the generic server text with the code.
    /// </summary>
    static string ReportFailReason(int status, string message) => status switch
    {
        0 => Strings.T("err.offline"),
        -1 => message,
        413 => Strings.T("report.err.tooLarge"),
        429 => Strings.T("report.err.rateLimited"),
        503 => Strings.T("report.err.disabled"),
        _ => Strings.T("report.err.server", status),
    };

    static bool TryCopy(string text)
    {
        // Clipboard.SetText throws when another process holds the clipboard.
        try { Clipboard.SetText(text); return true; }
        catch { return false; } // clipboard is busy; the number is on screen anyway
    }

    static void RevealInExplorer(string path)
    {
        // /select opens Explorer with the file highlighted; the quotes keep a path with spaces
        // together.
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }); }
        catch (Exception ex) { Log.Write("explorer: " + ex.Message); }
    }

    void After_Checked(object sender, RoutedEventArgs e)
    {
        if (!uiReady) return;
        // Keep = 0, Close = 2, and anything else (Minimize) = 1.
        settings.AfterLaunch = AfterKeep.IsChecked == true ? 0 : AfterClose.IsChecked == true ? 2 : 1;
        settings.Save();
    }

    // Switching background updates on catches a pending update up at once, without waiting
    // for the next timer tick or relaunch
    void AutoUpdate_Changed(object sender, RoutedEventArgs e)
    {
        if (!uiReady) return;
        settings.AutoUpdate = AutoUpdateBox.IsChecked == true;
        settings.Save();
        // Only switching on acts; a busy updater or job picks the update up on its next pass.
        if (!settings.AutoUpdate || updater.IsBusy || maintenanceBusy || launching) return;
        // A waiting launcher update goes first, as on the play button.
        if (updater.LauncherUpdatePending) updater.UpdateLauncher();
        else if (updater.State == UpdateState.UpdateAvailable) updater.PatchGame();
    }

    void Telemetry_Changed(object sender, RoutedEventArgs e)
    {
        if (!uiReady) return; // InitializeComponent fires Checked before the fields exist
        settings.SendUsageStats = TelemetryBox.IsChecked == true;
        // Screenshot mode keeps telemetry off even when the box is ticked.
        telemetry.Enabled = settings.SendUsageStats && ShotsDirectory is null; // takes effect now, not after a restart
        settings.Save();
    }

    void Autostart_Changed(object sender, RoutedEventArgs e)
    {
        if (!uiReady) return;
        // The setting is saved only after the system accepts the change.
        try { Maintenance.SetAutostart(AutostartBox.IsChecked == true); settings.StartWithWindows = AutostartBox.IsChecked == true; settings.Save(); }
        catch (Exception ex) { Log.Write("autostart: " + ex.Message); }
    }

    void SpeedBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!uiReady || SpeedBox.SelectedItem is not SpeedOption option) return;
        settings.SpeedLimitMBps = option.MBps;
        // Applied at once to the shared throttle, e.g. 10 MB/s = 10485760 bytes per second; 0
        // lifts the limit.
        Throttle.BytesPerSecond = option.MBps * 1024L * 1024L;
        settings.Save();
    }

    async void LangBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Reselecting the current language does nothing.
        if (!uiReady || LangBox.SelectedItem is not UiLanguage lang || lang.Code == Strings.Language) return;
        Strings.Language = lang.Code;
        settings.Language = lang.Code;
        settings.Save();
        ApplyTexts();
        // News is fetched again in the new language; the cards showed the old one until then.
        await LoadNews();
    }

    void OpenLog_Click(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{UserData.Directory}\"") { UseShellExecute = true });
}
