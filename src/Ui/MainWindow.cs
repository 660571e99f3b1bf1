using System.ComponentModel;
using System.Diagnostics;
using QRCoder;
using TebligatBarkod.Core;

namespace TebligatBarkod.Ui;

// Ana pencere: gezinme, eşleştirme kodu ve karekod, bağlantı durumu, sayaçlar, okutulanlar, haber şeridi.
internal sealed class MainWindow : Form, IMessageFilter
{
    /// <summary>Sonuç durumlarının listede görünen adları.</summary>
    public static readonly Dictionary<string, string> Outcomes = new()
    {
        [Status.Sent] = "Gönderildi",
        [Status.UyapNotReady] = "UYAP hazır değil",
        [Status.Error] = "Hata",
    };

    public readonly NavItem Connection = new("Bağlantı") { Selected = true, Dot = Theme.Idle };
    public readonly NavItem Support = new("Sorun bildir");
    public readonly NavItem Info = new("Bilgi");
    public readonly NavItem NewVersion = new("Yeni sürüm") { External = true, IsNew = true };
    public readonly List<NavItem> Tools = new();
    private bool _updateShown;
    private readonly HeaderPanel _nav = new() { Bounds = new Rectangle(0, 0, 220, 640) };
    public readonly Label Footer = new()
    {
        Bounds = new Rectangle(18, 580, 190, 44), ForeColor = Color.FromArgb(200, 0xFF, 0xFF, 0xFF),
        BackColor = Color.Transparent, Font = Theme.Font(8f),
    };
    private readonly ToolTip _tips = new();

    public readonly CodeLabel Code = new() { Bounds = new Rectangle(20, 40, 400, 56), Font = Theme.Font(30f, FontStyle.Bold), ForeColor = Theme.Ink, BackColor = Color.Transparent };
    private readonly PictureBox _qr = new() { Bounds = new Rectangle(452, 16, 184, 184), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
    public readonly Label LinkText = new() { Bounds = new Rectangle(20, 102, 420, 22), BackColor = Color.Transparent };
    public readonly Label Device = new() { Bounds = new Rectangle(20, 128, 420, 22), BackColor = Color.Transparent, ForeColor = Theme.Text };
    private readonly Panel _join = new() { Bounds = new Rectangle(20, 154, 420, 60), BackColor = Color.Transparent, Visible = false };
    public readonly Label JoinText = new() { Bounds = new Rectangle(0, 0, 420, 22), ForeColor = Theme.Text, Font = Theme.Font(9.5f, FontStyle.Bold) };
    public readonly FlatButton Accept = new("Kabul Et", primary: true) { Bounds = new Rectangle(0, 26, 120, 32) };
    public readonly FlatButton Reject = new("Reddet") { Bounds = new Rectangle(130, 26, 120, 32) };

    public readonly StatTile SentTile = new("Gönderildi") { Bounds = new Rectangle(244, 256, 208, 76) };
    public readonly StatTile NotReadyTile = new("UYAP hazır değil") { Bounds = new Rectangle(466, 256, 208, 76) };
    public readonly StatTile ErrorTile = new("Hata") { Bounds = new Rectangle(688, 256, 208, 76) };
    public readonly ListView Scans = new()
    {
        Bounds = new Rectangle(244, 372, 652, 184), View = View.Details, FullRowSelect = true,
        HeaderStyle = ColumnHeaderStyle.Nonclickable, BorderStyle = BorderStyle.FixedSingle,
    };
    public readonly TickerBar Ticker = new() { Bounds = new Rectangle(244, 572, 652, 44) };
    private readonly List<ScanEntry> _entries = new();

    public MainWindow()
    {
        Text = "AdaletPortal Asistan";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(920, 640);
        BackColor = Theme.Canvas;
        Font = Theme.Font(9.5f);
        Icon = SystemIcons.Application;

        _nav.Controls.Add(new Label
        {
            Text = "AdaletPortal Asistan", Font = Theme.Font(12f, FontStyle.Bold), ForeColor = Color.White,
            BackColor = Color.Transparent, Bounds = new Rectangle(18, 20, 200, 28),
        });
        _nav.Controls.Add(new Label
        {
            Text = "Tebligat barkodu", Font = Theme.Font(9f), ForeColor = Color.FromArgb(215, 0xFF, 0xFF, 0xFF),
            BackColor = Color.Transparent, Bounds = new Rectangle(19, 48, 200, 20),
        });
        _nav.Controls.Add(Footer);
        LayoutNav();

        var pairing = new Card { Bounds = new Rectangle(244, 20, 652, 216) };
        pairing.Controls.Add(new Label
        {
            Text = "EŞLEŞTİRME KODU", Font = Theme.Font(8.5f, FontStyle.Bold), ForeColor = Theme.AccentText,
            BackColor = Color.Transparent, Bounds = new Rectangle(20, 16, 300, 20),
        });
        _join.Controls.AddRange([JoinText, Accept, Reject]);
        pairing.Controls.AddRange([Code, LinkText, Device, _join, _qr]);

        var listTitle = new Label
        {
            Text = "Okutulanlar", Font = Theme.Font(10f, FontStyle.Bold), ForeColor = Theme.Text,
            Bounds = new Rectangle(244, 344, 300, 24),
        };
        Scans.Columns.Add("Saat", 90);
        Scans.Columns.Add("Barkod", 340);
        Scans.Columns.Add("Sonuç", 200);

        Ticker.ItemClicked += item => Open(item.Url);
        Controls.AddRange([_nav, pairing, SentTile, NotReadyTile, ErrorTile, listTitle, Scans, Ticker]);
        ShowDevice(null);
        UpdateTiles();
        Application.AddMessageFilter(this);
    }

    /// <summary>Tarayıcıda açar; açılamazsa sessizce geçer.</summary>
    public static void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or FileNotFoundException) { }
    }

    private void LayoutNav()
    {
        var y = 90;
        foreach (var item in new[] { Connection, Support, Info }.Concat(Tools).Concat(_updateShown ? [NewVersion] : []))
        {
            item.Bounds = new Rectangle(0, y, _nav.Width, item.Height);
            if (item.Parent != _nav) _nav.Controls.Add(item);
            y += item.Height + 2;
        }
        if (!_updateShown) _nav.Controls.Remove(NewVersion);
    }

    public void ShowCode(string code, string url)
    {
        Code.Text = code;
        Code.Invalidate();
        using var data = new QRCodeGenerator().CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
        var old = _qr.Image;
        _qr.Image = new QRCode(data).GetGraphic(8);
        old?.Dispose();
    }

    public void ShowLink(Link link, string text)
    {
        var tone = link switch { Link.Online => Theme.Good, Link.Connecting => Theme.Warn, Link.Offline => Theme.Bad, _ => Theme.Idle };
        Connection.Dot = tone;
        Connection.Invalidate();
        LinkText.Text = text;
        LinkText.ForeColor = link == Link.Offline ? Theme.Bad : Theme.Muted;
    }

    /// <summary>Bekleyen eşleştirme isteği; null = yok.</summary>
    public void ShowJoin(string? device)
    {
        JoinText.Text = device + " bağlanmak istiyor";
        _join.Visible = device != null;
    }

    public void ShowDevice(string? device) =>
        Device.Text = device == null ? "Telefonunuzla karekodu okutun." : "Bağlı cihaz: " + device;

    public void AddScan(ScanEntry entry)
    {
        _entries.Add(entry);
        Scans.Items.Insert(0, new ListViewItem([entry.Time.ToString("HH:mm:ss"), entry.Code, entry.Outcome]));
        UpdateTiles();
    }

    private void UpdateTiles()
    {
        (StatTile Tile, string Status, Color Tone)[] tiles =
            [(SentTile, Status.Sent, Theme.Good), (NotReadyTile, Status.UyapNotReady, Theme.Warn), (ErrorTile, Status.Error, Theme.Bad)];
        foreach (var (tile, status, tone) in tiles)
        {
            var hits = _entries.Where(e => e.Outcome == Outcomes[status]).ToList();
            tile.Set(hits.Count.ToString(), hits.Count > 0 ? "Son: " + hits[^1].Time.ToString("HH:mm:ss") : "",
                hits.Count > 0 ? tone : Theme.Idle);
        }
    }

    public void ShowFeed(FeedData feed, bool newer)
    {
        foreach (var old in Tools) { _nav.Controls.Remove(old); old.Dispose(); }
        Tools.Clear();
        foreach (var tool in feed.Tools)
        {
            var item = new NavItem(tool.Name) { External = true, IsNew = tool.IsNew };
            item.Click += (_, _) => Open(tool.Url);
            _tips.SetToolTip(item, tool.Description);
            Tools.Add(item);
        }
        _updateShown = newer;
        NewVersion.Text = "Yeni sürüm " + feed.UpdateVersion;
        _tips.SetToolTip(NewVersion, feed.UpdateNote);
        LayoutNav();
        Footer.Text = feed.Footer;
        Ticker.Visible = feed.NewsEnabled;
        Ticker.SetItems(feed.News, feed.NewsSeconds);
    }

    /// <summary>Tutulan haber şeridi, okları dışında herhangi bir yere tıklanınca yeniden akar.</summary>
    public bool PreFilterMessage(ref Message m)
    {
        const int WM_LBUTTONDOWN = 0x0201;
        if (m.Msg == WM_LBUTTONDOWN && Ticker.Held && !Ticker.IsOnArrow(Cursor.Position)) Ticker.Resume();
        return false;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.DarkTitleBar(Handle, Theme.Dark);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { Application.RemoveMessageFilter(this); _tips.Dispose(); }
        base.Dispose(disposing);
    }
}
