using System.Diagnostics;
using System.Security.Cryptography;
using TebligatBarkod.Core;

namespace TebligatBarkod.Ui;

/// <summary>
/// Bildirim alanı uygulaması: röle istemcisini, beslemeyi, tuş yazıcıyı ve ana pencereyi bağlar.
/// Röle ve besleme olayları arka plan thread'lerinden gelir; hepsi UI thread'ine taşınır.
/// </summary>
public sealed class TrayApp : ApplicationContext
{
    internal static readonly Version Running = typeof(TrayApp).Assembly.GetName().Version!;
    private static readonly Dictionary<string, string> ModeNames = new()
    {
        ["paste"] = "Yapıştır (pano + Ctrl+V)",
        ["vk"] = "Sanal tuşlar",
        ["unicode"] = "Unicode karakterler",
    };

    private readonly AppConfig _cfg;
    private readonly SynchronizationContext _ui;
    internal readonly RelayClient Relay;
    internal readonly FeedService Feed;
    internal readonly KeySender Keys = new();
    internal readonly MainWindow Window;
    private readonly NotifyIcon _icon;
    internal readonly ToolStripMenuItem StatusItem, PauseItem, ModesItem, UpdateItem;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private FeedData _feed = new();          // besleme gelene kadar varsayılanlar
    private Link _link = Link.Connecting;
    private Task _queue = Task.CompletedTask; // barkodlar geliş sırasıyla, tek tek
    private bool _paired;
    private bool? _ready;                    // telefona son bildirilen hedef durumu
    internal DateTime LastActivity = DateTime.Now;  // son barkod/eşleştirme etkinliği
    private bool _exiting;

    public TrayApp(AppConfig cfg)
    {
        _cfg = cfg;
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

        Window = new MainWindow();
        Window.Accept.Click += (_, _) => Answer("join_accept");
        Window.Reject.Click += (_, _) => Answer("join_reject");
        Window.Support.Click += (_, _) => ShowSupport();
        Window.Info.Click += (_, _) => ShowInfo();
        Window.NewVersion.Click += (_, _) => MainWindow.Open(_feed.UpdateUrl);
        Window.FormClosing += (_, e) =>
        {
            // Pencereyi kapatmak programı kapatmaz; simge bildirim alanında kalır.
            if (_exiting || e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            Window.Hide();
        };
        Window.Shown += (_, _) =>
        {
            if (_cfg.InfoSeen) return;
            _cfg.InfoSeen = true;
            _cfg.Save();
            ShowInfo();
        };

        StatusItem = new ToolStripMenuItem { Enabled = false };
        PauseItem = new ToolStripMenuItem("Duraklat", null, (_, _) => TogglePause());
        ModesItem = new ToolStripMenuItem("Yazma yöntemi");
        UpdateItem = new ToolStripMenuItem("Yeni sürüm", null, (_, _) => MainWindow.Open(_feed.UpdateUrl)) { Visible = false };
        var menu = new ContextMenuStrip();
        menu.Items.AddRange(new ToolStripItem[]
        {
            StatusItem, new ToolStripSeparator(),
            new ToolStripMenuItem("Aç", null, (_, _) => ShowWindow()),
            PauseItem, ModesItem, UpdateItem,
            new ToolStripMenuItem("Sorun bildir", null, (_, _) => ShowSupport()),
            new ToolStripMenuItem("Bilgi", null, (_, _) => ShowInfo()),
            new ToolStripSeparator(),
            new ToolStripMenuItem("Çıkış", null, async (_, _) => await ExitAsync()),
        });
        menu.Opening += (_, _) => ShowStatus();
        _icon = new NotifyIcon { Icon = SystemIcons.Application, Text = "AdaletPortal Asistan", ContextMenuStrip = menu, Visible = true };
        _icon.DoubleClick += (_, _) => ShowWindow();
        ApplyKeyMode();

        Relay = new RelayClient(cfg.RelayUrl, NewCode(), cfg.ProxyUrl);
        Relay.LinkChanged += l => Post(() =>
        {
            _link = l;
            // Yeni bağlantı yeni oda demektir: eski istek ve eşleşme geçersiz.
            if (l != Link.Online) { _paired = false; Window.ShowJoin(null); Window.ShowDevice(null); }
            ShowStatus();
        });
        Relay.JoinRequested += device => Post(() => { LastActivity = DateTime.Now; Window.ShowJoin(device); });
        Relay.ClientJoined += device => Post(() =>
        {
            LastActivity = DateTime.Now;
            _paired = true;
            _ready = null;
            Window.ShowDevice(device);
            CheckTarget();
        });
        Relay.PeerLeft += () => Post(() => { _paired = false; Window.ShowDevice(null); });
        Relay.BarcodeReceived += (id, code) => Post(() => _queue = TypeAsync(_queue, id, code));
        Relay.CodeInUse += () => Post(() =>
        {
            var code = NewCode();
            Relay.Reconnect(code);
            ShowCode();
        });
        ShowCode();
        ShowStatus();
        Relay.Start();

        Feed = new FeedService(cfg);
        Feed.Updated += () => Post(() => ShowFeed(Feed.Current!));
        Feed.Start();

        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        Window.Show();
    }

    private void Post(Action action) => _ui.Post(_ => action(), null);

    private static string NewCode() => RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");

    private void ShowCode() => Window.ShowCode(Relay.Code, _cfg.PageUrl.TrimEnd('/') + "/?kod=" + Relay.Code);

    internal string StatusText() => Relay.Sleeping ? "Uykuda" : _link switch
    {
        Link.Online => "Çevrimiçi",
        Link.Connecting => "Bağlanıyor…",
        Link.Offline => $"Çevrimdışı: {Relay.LastError} (deneme {Relay.Attempt})",
        _ => "Uykuda",
    };

    private void ShowStatus()
    {
        StatusItem.Text = StatusText();
        PauseItem.Text = Relay.Sleeping ? "Devam et" : "Duraklat";
        Window.ShowLink(Relay.Sleeping ? Link.Idle : _link, StatusText());
    }

    private void Answer(string type)
    {
        LastActivity = DateTime.Now;
        Window.ShowJoin(null);
        _ = Relay.SendAsync(new { type });
    }

    private async Task TypeAsync(Task previous, int id, string code)
    {
        await previous;
        LastActivity = DateTime.Now;
        string durum;
        if (!Keys.IsTargetReady()) durum = Status.UyapNotReady;
        else
        {
            try { durum = await Keys.TypeAsync(code, CancellationToken.None) ? Status.Sent : Status.Error; }
            catch (Exception) { durum = Status.Error; }
        }
        await Relay.SendAsync(new { type = "result", id, durum });
        Window.AddScan(new ScanEntry(DateTime.Now, code, MainWindow.Outcomes[durum]));
    }

    /// <summary>Eşleşmiş telefona hedef pencerenin hazır olup olmadığını değişince bildirir.</summary>
    private void CheckTarget()
    {
        var ready = Keys.IsTargetReady();
        if (ready == _ready) return;
        _ready = ready;
        _ = Relay.SendAsync(new { type = "host_state", durum = ready ? HostState.Ready : HostState.UyapNotReady });
    }

    private void Tick()
    {
        if (_paired) CheckTarget();
        if (_feed.IdleMinutes > 0 && !Relay.Sleeping && DateTime.Now - LastActivity >= TimeSpan.FromMinutes(_feed.IdleMinutes))
            _ = PauseAsync();
    }

    internal async Task PauseAsync()
    {
        await Relay.SendAsync(new { type = "host_state", durum = HostState.Paused });
        Relay.Sleep();
        ShowStatus();
    }

    private void TogglePause()
    {
        if (!Relay.Sleeping) { _ = PauseAsync(); return; }
        LastActivity = DateTime.Now;
        Relay.Wake();
        ShowStatus();
    }

    private void ApplyKeyMode()
    {
        Keys.Mode = KeyPolicy.Resolve(_cfg.KeyMode, _cfg.KeyModeChosen, _feed.KeyModes, _feed.DefaultKeyMode);
        ModesItem.DropDownItems.Clear();
        foreach (var mode in _feed.KeyModes)
            ModesItem.DropDownItems.Add(new ToolStripMenuItem(ModeNames[mode], null, (_, _) =>
            {
                _cfg.KeyMode = mode;
                _cfg.KeyModeChosen = true;
                _cfg.Save();
                ApplyKeyMode();
            }) { Checked = mode == Keys.Mode });
    }

    private void ShowFeed(FeedData feed)
    {
        _feed = feed;
        ApplyKeyMode();
        var newer = Version.TryParse(feed.UpdateVersion, out var v) && v > Running;
        UpdateItem.Visible = newer;
        UpdateItem.ToolTipText = feed.UpdateNote;
        Window.ShowFeed(feed, newer);
    }

    private string Diagnostics() =>
        $"Sürüm {Running}; {Environment.OSVersion}; bağlantı: {StatusText()}; son hata: {Relay.LastError ?? "-"}; yazma: {Keys.Mode}";

    private void ShowWindow()
    {
        Window.Show();
        if (Window.WindowState == FormWindowState.Minimized) Window.WindowState = FormWindowState.Normal;
        Window.Activate();
    }

    private void ShowInfo()
    {
        using var info = new InfoForm();
        info.ShowDialog(Window.Visible ? Window : null);
    }

    private void ShowSupport()
    {
        using var dialog = new SupportDialog(new SupportService(_cfg), Diagnostics);
        dialog.ShowDialog(Window.Visible ? Window : null);
    }

    internal async Task ExitAsync()
    {
        _exiting = true;
        _timer.Stop();
        await Relay.StopAsync();
        Feed.Dispose();
        _icon.Visible = false;
        _icon.Dispose();
        Window.Close();
        ExitThread();
    }
}
