/*
 * Custom WinForms controls and one dialog for the tray app's interface. NavItem paints a vertical
 * navigation entry: a rounded highlight, a letter or badge chip, an optional "new" pill, an
 * outgoing arrow and a colored dot, and Enter or Space raise Click. TickerBar shows one news item
 * at a time in a clipped title area. A 25 ms timer scrolls it, and the prev/next buttons pin the
 * chosen item until Resume is called. CodeLabel draws characters with fixed extra spacing, and
 * StatTile paints a caption, a note and a large value over Card's own painting. InfoForm builds a
 * fixed-size dialog of stacked text cards whose heights come from measuring the wrapped text.
 */
using TebligatBarkod.Core;

namespace TebligatBarkod.Ui;

// Dikey gezinme öğesi.
internal sealed class NavItem : Control
{
    /// <summary>
    /// Set by mouse enter and leave; together with Focused it selects the lighter highlight in
    /// OnPaint.
    /// </summary>
    private bool _hover;

    public bool Selected { get; set; }
    public bool External { get; set; }
    public string? BadgeText { get; set; }
    public Color Dot { get; set; } = Color.Empty;
    public bool IsNew { get; set; }

    /// <summary>
    /// Height is fixed at 38 and ResizeRedraw repaints on width changes. The transparent back color
    /// lets the parent show around the rounded highlight.
    /// </summary>
    public NavItem(string text)
    {
        Text = text;
        Height = 38;
        Cursor = Cursors.Hand;
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Font = Theme.Font(9.5f);
        TabStop = true;
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Enter and Space go through OnClick, so keyboard activation reaches the same Click
        // handlers as a mouse click.
        if (e.KeyCode is Keys.Enter or Keys.Space) { OnClick(EventArgs.Empty); e.Handled = true; }
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Focus changes repaint because Focused picks the same 26-alpha fill as hover.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // r is inset 8 px left and right and 2 px top and bottom, and the later positions are
        // measured from it. For a 200x38 item, r is (8,2,184,34).
        var r = new Rectangle(8, 2, Width - 16, Height - 4);

        // Selected wins over hover or focus: alpha 46 when selected, 26 when hovered or focused,
        // and no fill otherwise.
        int fill = Selected ? 46 : _hover || Focused ? 26 : 0;
        if (fill > 0)
        {
            using var highlight = Theme.Rounded(r);
            using var surf = new SolidBrush(Color.FromArgb(fill, 0xFF, 0xFF, 0xFF));
            g.FillPath(surf, highlight);
        }

        var shown = Selected ? Color.White : Color.FromArgb(235, 0xFF, 0xFF, 0xFF);
        var strong = Selected ? Theme.Font(9.5f, FontStyle.Bold) : Font;

        if (Selected)
        {
            using var bar = new SolidBrush(Color.White);
            // The 4 px selection bar sits at x 0, outside r, and is shortened by 8 px at each end.
            // With r at y 2 and height 34, it runs from y 10 and is 18 px tall.
            using var path = Theme.Rounded(new Rectangle(0, r.Y + 8, 4, r.Height - 16), 2);
            g.FillPath(bar, path);
        }

        // The 24x24 chip is centered vertically in r. With r at y 2 and height 34, its top is 2 +
        // 5 = 7.
        var chip = new Rectangle(r.X + 10, r.Y + (r.Height - 24) / 2, 24, 24);
        // The halo is drawn for every BadgeText except the empty string, including null. In the
        // null case the glyph below falls back to the first letter of Text.
        if (BadgeText != "")
        {
            using var halo = Theme.Rounded(chip, 7);
            using var h = new SolidBrush(Color.FromArgb(Selected ? 70 : 38, 0xFF, 0xFF, 0xFF));
            g.FillPath(h, halo);
        }
        // With a null BadgeText the chip shows the first character of Text, upper-cased by
        // Theme.TrUpper. An empty Text gives an empty glyph.
        var glyph = BadgeText ?? (Text.Length > 0 ? Theme.TrUpper(Text[..1]) : "");
        TextRenderer.DrawText(g, glyph, Theme.Font(9f, FontStyle.Bold), chip, Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        // Yatay konum rozet varlığına bakar; rozet metni yokken de (null) aynı yerde kalır.
        int left = BadgeText == "" ? r.X + 14 : chip.Right + 10;
        // The right margin reserves 30 px for the outgoing arrow, 26 px for a dot, or 8 px
        // otherwise. External takes precedence when both are set.
        int right = r.Right - (External ? 30 : Dot != Color.Empty ? 26 : 8);

        if (IsNew)
        {
            // The 38x16 pill ends 2 px before the current right edge. Right then moves 46 px left,
            // so the label stops short of the pill.
            var nb = new Rectangle(right - 40, r.Y + (r.Height - 16) / 2, 38, 16);
            using (var p = Theme.Rounded(nb, 8))
            using (var brush = new SolidBrush(Color.FromArgb(255, 0xF5, 0xBE, 0x46)))
                g.FillPath(brush, p);
            TextRenderer.DrawText(g, "YENİ", Theme.Font(7f, FontStyle.Bold), nb, Color.FromArgb(70, 40, 0),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            right -= 46;
        }

        // The label width never drops below 10 even when the reservations overrun left.
        // EndEllipsis truncates long text, and NoPrefix shows an ampersand literally.
        var textBounds = new Rectangle(left, r.Y, Math.Max(10, right - left), r.Height);
        TextRenderer.DrawText(g, Text, strong, textBounds, shown,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        if (External)
            TextRenderer.DrawText(g, "↗", Theme.Font(9f), new Rectangle(r.Right - 26, r.Y, 20, r.Height),
                Color.FromArgb(170, 0xFF, 0xFF, 0xFF),
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter);

        if (Dot != Color.Empty)
        {
            using var brush = new SolidBrush(Dot);
            // A 9 px dot at r.Right - 22, its top 4 px above the vertical middle of r.
            g.FillEllipse(brush, r.Right - 22, r.Y + r.Height / 2 - 4, 9, 9);
        }
    }
}

// Kayan bant (alt şerit)
internal sealed class TickerBar : Control
{
    /// <summary>
    /// _index is the current item. _x is the offset of the text's left edge from _title.X;
    /// StartItem sets it to the area width, just past the right edge, and Tick decreases it.
    /// </summary>
    private int _index;
    private float _x;
    private float _width;   // saat + başlık metninin toplam genişliği
    /// <summary>
    /// The measured width of the time plus a 12 px gap. The title is drawn starting at this offset.
    /// </summary>
    private float _timeW;
    private bool _hover;
    /// <summary>
    /// Set by Jump to stop scrolling. Tick ignores the timer until Resume clears it.
    /// </summary>
    private bool _held;
    /// <summary>
    /// Client-coordinate rectangles filled by ComputeLayout. Hit tests and painting both rely on
    /// them.
    /// </summary>
    private Rectangle _chip, _title, _prev, _next;

    private List<FeedNews> _items = [];
    /// <summary>
    /// Pixels per second, recomputed by UpdateSpeed whenever the item or the hold time changes.
    /// </summary>
    private float _speed = 55f;
    private int _holdSeconds = 6;
    /// <summary>
    /// A 25 ms interval gives about 40 steps per second, each moving _speed × 0.025 px.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 25 };

    public string Placeholder { get; set; } = "Son gelişmeler yükleniyor…";
    public event Action<FeedNews>? ItemClicked;

    public TickerBar()
    {
        Height = 44;
        DoubleBuffered = true;
        Cursor = Cursors.Default;
        BackColor = Theme.Canvas;
        SetStyle(ControlStyles.ResizeRedraw, true);
        _timer.Tick += (_, _) => Tick();
    }

    public int Count => _items.Count;
    public bool Held => _held;

    /// <summary>
    /// Takes screen coordinates and converts them to client coordinates before testing the two
    /// arrow buttons.
    /// </summary>
    public bool IsOnArrow(Point screen)
    {
        var p = PointToClient(screen);
        return _prev.Contains(p) || _next.Contains(p);
    }

    /// <summary>
    /// Only clears the hold flag. The next tick resumes scrolling from the current _x.
    /// </summary>
    public void Resume()
    {
        if (!_held) return;
        _held = false;
    }

    public void SetItems(List<FeedNews> items, int seconds)
    {
        // The list counts as unchanged when the counts match and every pair is equal under
        // FeedNews's != operator. In that case the current position is kept and only the speed is
        // recomputed.
        var changed = _items.Count != items.Count || _items.Zip(items).Any(p => p.First != p.Second);
        // The hold time is clamped to 3..30 seconds, so 1 becomes 3 and 60 becomes 30.
        _holdSeconds = Math.Clamp(seconds, 3, 30);

        if (!changed) { UpdateSpeed(); return; }      // aynı liste geldi; atlama yapma

        // A new list restarts at the first item, and the timer runs only while there are items.
        _items = items;
        _index = 0;
        StartItem();
        if (_items.Count > 0) _timer.Start();
        else _timer.Stop();
        Invalidate();
    }

    /// <summary>
    /// Layout is rebuilt and the current item restarted, so the measured width and starting _x
    /// match the new size.
    /// </summary>
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        ComputeLayout();
        StartItem();
    }

    private void ComputeLayout()
    {
        int h = Height;
        // The chip is 132 px wide with an 8 px inset, and the arrows are 28 px wide at the right.
        // Width 600 and height 44 give next at x 564, prev at 530, and a title area from x 154
        // that is 364 px wide.
        _chip = new Rectangle(8, 8, 132, h - 16);

        _next = new Rectangle(Width - 8 - 28, (h - 28) / 2, 28, 28);
        _prev = new Rectangle(_next.X - 6 - 28, _next.Y, 28, 28);

        int left = _chip.Right + 14;
        _title = new Rectangle(left, 0, Math.Max(10, _prev.X - 12 - left), h);
    }

    private void StartItem()
    {
        _width = 0;
        // Measuring needs an item and a positive Width. Otherwise _width stays 0, which Tick
        // treats as nothing to scroll and OnPaint as a reason to show Placeholder.
        var cur = _items.Count > 0 ? _items[_index] : null;
        if (cur is not null && Width > 0)
        {
            using var g = CreateGraphics();
            using var baslik = Theme.Font(9.5f);
            using var saat = Theme.Font(9f, FontStyle.Bold);
            // GenericTypographic measures without padding, so the widths match the DrawString
            // calls in OnPaint, which use the same format.
            _timeW = g.MeasureString(cur.Time, saat, int.MaxValue, StringFormat.GenericTypographic).Width + 12f;
            _width = _timeW + g.MeasureString(cur.Title, baslik, int.MaxValue, StringFormat.GenericTypographic).Width;
        }
        // The layout must exist before _x is set from _title.Width.
        if (_title.Width == 0) ComputeLayout();
        _x = _title.Width;
        UpdateSpeed();
    }

    // Geçit en az _holdSeconds sürer; uzun metinlerde hız en çok 110 px/sn'ye göre ayarlanır.
    private void UpdateSpeed()
    {
        // The distance covers the area width plus the text width: the text enters at the right
        // edge and travels until its end leaves the left edge. A 364 px area and 500 px text give
        // 864 px, and 864/110 ≈ 7.85 s beats a 6 s hold, so speed is 110. With 100 px text,
        // 464/110 ≈ 4.2 s is under the hold, so speed is 464/6 ≈ 77.
        float distance = _title.Width + _width;
        float seconds = Math.Max(_holdSeconds, distance / 110f);
        _speed = Math.Max(30f, distance / seconds);
    }

    private void Tick()
    {
        // Scrolling pauses with no items, while held, while the mouse is over the text area, or
        // when nothing was measured.
        if (_items.Count == 0 || _held || _hover || _width <= 0) return;
        _x -= _speed * _timer.Interval / 1000f;
        // Once the text's right end passes the area's left edge, the next item starts, wrapping to
        // the first.
        if (_x + _width < 0)
        {
            _index = (_index + 1) % _items.Count;
            StartItem();
        }
        Invalidate(_title);      // yalnız yazının bulunduğu yer — diğerleri aynı durur
    }

    private void Jump(int delta)
    {
        if (_items.Count == 0) return;
        // Adding Count before the modulo keeps a negative step in range. Index 0, delta -1 and
        // Count 5 give 4.
        _index = (_index + delta + _items.Count) % _items.Count;
        StartItem();
        _x = 0;   // geçidin başından gösterir, ortasından değil
        _held = true;       // elle seçilen haber kaymaya devam etmesin
        Invalidate();
    }

    private bool OnItem(Point p)
    {
        if (_items.Count == 0 || !_title.Contains(p)) return false;
        // The clickable span runs from _title.X + _x across _width, and only inside the visible
        // title area.
        var off = _title.X + _x;
        return p.X >= off && p.X <= off + _width;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Metnin üstü ("OnItem") — gezinme düğmeleri zaten el.
        bool over = _prev.Contains(e.Location) || _next.Contains(e.Location);
        // A hand cursor appears over either arrow or over the text span.
        Cursor = over || OnItem(e.Location) ? Cursors.Hand : Cursors.Default;

        // Fare yazı alanındayken geçit durur.
        _hover = _title.Contains(e.Location);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = false;
        Cursor = Cursors.Default;
        base.OnMouseLeave(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Only left clicks act, and the arrows are tested before the text.
        if (e.Button != MouseButtons.Left || _items.Count == 0) return;
        if (_prev.Contains(e.Location)) { Jump(-1); return; }
        if (_next.Contains(e.Location)) { Jump(1); return; }
        if (OnItem(e.Location)) ItemClicked?.Invoke(_items[_index]);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // Covers a paint that arrives before any resize has built the layout.
        if (_chip.Width == 0) ComputeLayout();

        // Shrinking by one pixel keeps the 1.5 px border inside the client area.
        var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var path = Theme.Rounded(bounds, 10))
        using (var brush = new SolidBrush(Theme.Surface))
        using (var pen = new Pen(Theme.Line, 1.5f))
        {
            g.FillPath(brush, path);
            g.DrawPath(pen, path);
        }

        using (var chip = Theme.Rounded(_chip))
        using (var brush = new SolidBrush(Theme.Chip))
            g.FillPath(brush, chip);
        using (var dot = new SolidBrush(Theme.Accent))
            g.FillEllipse(dot, _chip.X + 12, _chip.Y + _chip.Height / 2 - 3, 7, 7);

        TextRenderer.DrawText(g, "SON GELİŞMELER", Theme.Font(8f, FontStyle.Bold),
            new Rectangle(_chip.X + 24, _chip.Y, _chip.Width - 26, _chip.Height),
            Theme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        if (_items.Count == 0 || _width <= 0)
        {
            TextRenderer.DrawText(g, Placeholder, Theme.Font(9f), new Rectangle(_chip.Right + 12, 0, Width - _chip.Right - 24, Height),
                Theme.Muted, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            return;
        }

        var cur = _items[_index];
        // Kayan metin yalnız yazı alanına çizilir.
        var state = g.Save();
        g.SetClip(_title);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        void Draw(Font baslik, Font saat, Brush fg, Brush muted)
        {
            using var format = new StringFormat(StringFormat.GenericTypographic)
            {
                LineAlignment = StringAlignment.Center,
                FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip,
            };
            // timeSlack and the extra 40 px widen the layout boxes. Together with NoWrap and
            // NoClip, they keep glyphs from being cut at the measured boundary.
            const float timeSlack = 4f;
            float off = _title.X + _x;
            g.DrawString(cur.Time, saat, muted,
                new RectangleF(off, 0f, _timeW + timeSlack, Height), format);
            g.DrawString(cur.Title, baslik, fg,
                new RectangleF(off + _timeW, 0, _width - _timeW + 40f, Height), format);
        }

        using (var baslik = Theme.Font(9.5f))
        using (var saat = Theme.Font(9f, FontStyle.Bold))
        using (var ink = new SolidBrush(Theme.Text))
        using (var light = new SolidBrush(Theme.Muted))
        {
            Draw(baslik, saat, ink, light);
        }

        g.Restore(state);

        // Yazı alanının iki kenarında solma.
        const int fade = 22;
        // Drawn after the restore, each 22 px gradient runs from Surface to transparent over one
        // end of the text area, so the text seems to fade in and out.
        using (var a = new System.Drawing.Drawing2D.LinearGradientBrush(
            new Rectangle(_title.X, 1, fade, Height - 2), Theme.Surface, Color.FromArgb(0, Theme.Surface), 0f))
            g.FillRectangle(a, _title.X, 1, fade, Height - 2);
        using (var b = new System.Drawing.Drawing2D.LinearGradientBrush(
            new Rectangle(_title.Right - fade, 1, fade, Height - 2), Color.FromArgb(0, Theme.Surface), Theme.Surface, 0f))
            g.FillRectangle(b, _title.Right - fade, 1, fade, Height - 2);

        DrawButton(g, _prev, -1);
        DrawButton(g, _next, 1);
    }

    // Yuvarlak çerçeveli ok düğmesi.
    private static void DrawButton(Graphics g, Rectangle r, int dir)
    {
        using var frame = new Pen(Theme.Line, 1.5f);
        g.DrawEllipse(frame, r.X, r.Y, r.Width - 1, r.Height - 1);
        using var chevron = new Pen(Theme.Text, 1.8f)
        { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
        // dir -1 points the chevron left with points (cx+2,cy-4), (cx-2,cy), (cx+2,cy+4); dir 1
        // mirrors it to the right.
        int cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
        g.DrawLines(chevron, [new Point(cx - dir * 2, cy - 4), new Point(cx + dir * 2, cy), new Point(cx - dir * 2, cy + 4)]);
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is owned by the control and is disposed with it.
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}

// Karakterleri aralıklı çizen etiket; Text değişmez.
internal sealed class CodeLabel : Label
{
    /// <summary>
    /// Extra pixels added after each character's measured width.
    /// </summary>
    public int Tracking { get; set; } = 7;

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        int x = 0;
        var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;

        // Each character is measured and drawn on its own, left to right from x 0. With 10 px
        // characters and Tracking 7, the second starts at 17.
        foreach (char c in Text)
        {
            var piece = c.ToString();
            var s = TextRenderer.MeasureText(e.Graphics, piece, Font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPadding);
            // The draw box is 4 px wider than the measured width so the glyph is not clipped.
            TextRenderer.DrawText(e.Graphics, piece, Font, new Rectangle(x, 0, s.Width + 4, Height), ForeColor, flags);
            x += s.Width + Tracking;
        }
    }
}

// Kartın içindeki istatistik kutusu
internal sealed class StatTile : Card
{
    private string _value = "0";
    /// <summary>
    /// _value and _tone start as "0" and Theme.Idle until the first Set.
    /// </summary>
    private Color _tone = Theme.Idle;

    public string Caption { get; set; } = "";
    public string Note { get; set; } = "";

    public StatTile(string caption) => Caption = caption;

    public void Set(string value, string note, Color tone)
    {
        // Set repaints only when the value, note or tone actually changed.
        if (_value == value && Note == note && _tone == tone) return;
        _value = value; Note = note; _tone = tone;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Card paints first; the tone bar and texts are overlays.
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // A 4 px tone bar at the left edge, inset 14 px top and bottom.
        using (var bar = new SolidBrush(_tone))
            g.FillRectangle(bar, 0, 14, 4, Height - 28);

        const TextFormatFlags f = TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter;
        // Caption and note share a column Width - 90 wide at x 18. The value is right-aligned in a
        // 72 px box ending 12 px from the right edge.
        TextRenderer.DrawText(g, Theme.TrUpper(Caption), Theme.Font(8f, FontStyle.Bold),
            new Rectangle(18, 8, Width - 90, 18), Theme.Muted, f);
        if (Note.Length > 0)
            TextRenderer.DrawText(g, Note, Theme.Font(8.5f), new Rectangle(18, Height - 26, Width - 90, 18), Theme.Muted, f);
        TextRenderer.DrawText(g, _value, Theme.Font(22f, FontStyle.Bold),
            new Rectangle(Width - 84, 0, 72, Height), Theme.Ink,
            TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
}

// Kullanım, gizlilik ve sorumluluk bilgisini gösteren pencere.
public sealed class InfoForm : Form
{
    /// <summary>
    /// The layout is fixed at 560x720: an 84 px header, a scrolling panel from y 84 to 644, and the
    /// button at y 660.
    /// </summary>
    public InfoForm()
    {
        Text = "AdaletPortal Asistan — Gizlilik ve bilgi";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(560, 720);
        BackColor = Theme.Canvas;
        Font = Theme.Font(9.5f);

        var masthead = new HeaderPanel { Bounds = new Rectangle(0, 0, 560, 84) };
        masthead.Controls.Add(new Label
        {
            Text = "Başlamadan önce",
            Font = Theme.Font(16f, FontStyle.Bold), ForeColor = Color.White, BackColor = Color.Transparent,
            AutoSize = false, Bounds = new Rectangle(24, 16, 500, 32)
        });
        masthead.Controls.Add(new Label
        {
            Text = "PelroRex'in nasıl çalıştığı ve verilerinizle ne yaptığı",
            Font = Theme.Font(9.5f), ForeColor = Color.FromArgb(215, 0xFF, 0xFF, 0xFF), BackColor = Color.Transparent,
            AutoSize = false, Bounds = new Rectangle(25, 50, 500, 22)
        });

        var panel = new Panel { Bounds = new Rectangle(0, 84, 560, 560), AutoScroll = true, BackColor = Theme.Canvas };
        // y is where the next card goes; each Block call returns the position after its card.
        int y = 14;
        y = Block(panel, y, "Nasıl kullanılır", [
            "1. Telefonunuzla ekrandaki karekodu okutun; bilgisayarda gelen isteği \"Kabul Et\" ile onaylayın.",
            "2. UYAP'ta \"Barkod No\" kutusuna bir kez tıklayın. Program yalnızca UYAP penceresi önde iken yazar.",
            "3. Barkodu telefon kamerasıyla okutun; barkod kutuya yazılır ve Enter'a basılır.",
        ]);
        y = Block(panel, y, "Gizlilik ve veri", [
            "• Okuttuğunuz barkod, aracı sunucu üzerinden yalnızca sizin bilgisayarınızdaki programa iletilir. Aracı sunucu barkodu saklamaz, yalnızca iletir.",
            "• Program barkodları kalıcı olarak kaydetmez. \"Okutulanlar\" listesi yalnızca bellekte tutulur ve program kapanınca silinir.",
            "• Kamera görüntüsü telefonunuzdan çıkmaz. UYAP'a şifre, e-imza ya da oturum bilgisiyle erişilmez; UYAP'ın içindeki veriler okunmaz ya da kaydedilmez.",
            "• Programdan sunucuya kişisel bilgi, dosya ya da ekran görüntüsü gönderilmez. Tek istisna, sizin doldurup gönderdiğiniz \"Sorun bildir\" formudur; yazdıklarınız yalnızca site yöneticisine e-posta olarak iletilir.",
        ]);
        y = Block(panel, y, "Önemli", [
            "• Resmî bağlantı yoktur: Bu program UYAP'ın, Adalet Bakanlığı'nın ya da başka bir kamu kurumunun yazılımı değildir; bu kurumlarla bağlantısı ya da onayı yoktur.",
            "• Sorumluluk kullanıcıdadır: Barkodun doğru kutuya yazıldığını ve UYAP'taki işlemin doğruluğunu kontrol etmek, ayrıca kurumunuzun bilgi güvenliği kurallarına uygunluğu değerlendirmek kullanıcıya aittir.",
        ]);
        // The scroll height comes from the final y, so the panel scrolls once the cards pass its
        // 560 px height.
        panel.AutoScrollMinSize = new Size(0, y + 8);
        var okButton = new FlatButton("Anladım", primary: true) { Bounds = new Rectangle(24, 660, 512, 44) };
        okButton.Click += (_, _) => Close();
        // The same button is both accept and cancel, so Enter and Esc both close the dialog.
        AcceptButton = okButton;
        CancelButton = okButton;
        Controls.AddRange([masthead, panel, okButton]);
    }

    /// <summary>
    /// Stacks a title label and one word-wrapped label per line in a new Card. Each line is
    /// measured at 474 px wide, given its height + 4, and advances by its height + 10. With two 38
    /// px lines, blockY goes 14 → 38 → 86 → 134, the card is 140 tall, and y + 152 is returned.
    /// </summary>
    private static int Block(Panel parent, int y, string title, string[] lines)
    {
        var card = new Card { Left = 24, Width = 512, BackColor = Theme.Surface };
        int blockY = 14;
        card.Controls.Add(new Label
        {
            Text = Theme.TrUpper(title),
            Font = Theme.Font(8.5f, FontStyle.Bold), ForeColor = Theme.AccentText, BackColor = Color.Transparent,
            AutoSize = false, Bounds = new Rectangle(18, blockY, 470, 18)
        });
        blockY += 24;
        foreach (var line in lines)
        {
            var size = TextRenderer.MeasureText(line, Theme.Font(9.5f), new Size(474, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            card.Controls.Add(new Label
            {
                Text = line, Font = Theme.Font(9.5f), ForeColor = Theme.Text, BackColor = Color.Transparent,
                AutoSize = false, Bounds = new Rectangle(18, blockY, 476, size.Height + 4)
            });
            blockY += size.Height + 10;
        }
        card.Height = blockY + 6;
        card.Top = y;
        parent.Controls.Add(card);
        return y + card.Height + 12;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The window handle exists only from here on, and the dark title bar is applied through
        // it.
        Theme.DarkTitleBar(Handle, Theme.Dark);
    }
}
