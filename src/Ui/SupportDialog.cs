using TebligatBarkod.Core;

namespace TebligatBarkod.Ui;

// "Sorun bildir" penceresi: alanlar, soru ve metinler sitenin destek ucundan gelir.
internal sealed class SupportDialog : Form
{
    private readonly SupportService _service;
    private readonly Func<string> _diagnostics;
    private readonly Panel _body = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Canvas };
    private readonly Dictionary<SupportField, TextBox> _fields = new();
    private SupportFormDef? _form;
    private TextBox? _message, _answer;
    private CheckBox? _diagnose;
    private FlatButton? _send;
    private Label? _note;
    private int _y;

    public SupportDialog(SupportService service, Func<string> diagnostics)
    {
        _service = service;
        _diagnostics = diagnostics;
        Text = "Sorun bildir";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(500, 640);
        BackColor = Theme.Canvas;
        Font = Theme.Font(9.5f);
        Controls.Add(_body);
        Load += async (_, _) => await LoadFormAsync();
    }

    private T Add<T>(T control, int height, int gap = 8) where T : Control
    {
        control.Bounds = new Rectangle(24, _y, 440, height);
        _body.Controls.Add(control);
        _y += height + gap;
        return control;
    }

    private Label AddText(string text, Font font, Color color)
    {
        var size = TextRenderer.MeasureText(text, font, new Size(440, 0), TextFormatFlags.WordBreak);
        return Add(new Label { Text = text, Font = font, ForeColor = color }, size.Height + 4);
    }

    /// <summary>Formu siteden (yeniden) alır; yazılmış alanlar ve mesaj korunur, yeni soru gelir.</summary>
    internal async Task LoadFormAsync()
    {
        var kept = _fields.ToDictionary(p => p.Key.Key, p => p.Value.Text);
        var message = _message?.Text ?? "";
        _body.Controls.Clear();
        _fields.Clear();
        _message = _answer = null;
        _diagnose = null;
        _y = 20;
        _form = await _service.GetFormAsync();
        if (_form == null)
        {
            AddText("Sorun bildirme formu alınamadı. İnternet bağlantınızı kontrol edip yeniden deneyin.", Theme.Font(9.5f), Theme.Text);
            return;
        }
        AddText(_form.Title, Theme.Font(14f, FontStyle.Bold), Theme.Ink);
        if (_form.Description.Length > 0) AddText(_form.Description, Theme.Font(9.5f), Theme.Muted);
        if (!_form.Open) return;

        foreach (var field in _form.Fields)
        {
            AddText(field.Label + (field.Required ? " *" : ""), Theme.Font(9f, FontStyle.Bold), Theme.Text);
            _fields[field] = Add(new TextBox { MaxLength = field.Max, Text = kept.TryGetValue(field.Key, out var v) ? v : "" }, 24, 10);
        }
        AddText($"Mesajınız * (en az {_form.MinMessage} karakter)", Theme.Font(9f, FontStyle.Bold), Theme.Text);
        _message = Add(new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Text = message }, 110, 10);
        if (_form.Question != null)
        {
            AddText("Doğrulama: " + _form.Question, Theme.Font(9f, FontStyle.Bold), Theme.Text);
            _answer = Add(new TextBox { MaxLength = 20 }, 24, 10);
        }
        if (_form.AllowDiagnostics)
            _diagnose = Add(new CheckBox { Text = "Tanılama bilgisi ekle (sürüm, sistem, bağlantı durumu)", Checked = true }, 24);
        _note = Add(new Label { ForeColor = Theme.Bad }, 40);
        _send = Add(new FlatButton("Gönder", primary: true), 36);
        _send.Click += async (_, _) => await SendAsync();
        AcceptButton = _send;
    }

    internal async Task SendAsync()
    {
        if (_form == null || _message == null) return;
        var missing = _fields.FirstOrDefault(p => p.Key.Required && p.Value.Text.Trim().Length == 0).Key;
        if (missing != null) { _note!.Text = $"\"{missing.Label}\" alanı zorunludur."; return; }
        if (_message.Text.Trim().Length < _form.MinMessage) { _note!.Text = $"Mesaj en az {_form.MinMessage} karakter olmalıdır."; return; }
        if (_answer != null && _answer.Text.Trim().Length == 0) { _note!.Text = "Doğrulama sorusunu yanıtlayın."; return; }

        _note!.Text = "";
        _send!.Enabled = false;
        var result = await _service.SendAsync(
            _fields.ToDictionary(p => p.Key.Key, p => p.Value.Text.Trim()), _message.Text.Trim(),
            _answer?.Text.Trim() ?? "", _form.Token ?? "", _diagnose?.Checked == true ? _diagnostics() : "");
        if (result.Ok)
        {
            MessageBox.Show(this, result.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
            return;
        }
        if (result.Refresh) await LoadFormAsync();
        if (_note != null) _note.Text = result.Message;
        if (_send != null) _send.Enabled = true;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.DarkTitleBar(Handle, Theme.Dark);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _service.Dispose();
        base.Dispose(disposing);
    }
}
