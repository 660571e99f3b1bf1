namespace TebligatBarkod.Tests;

/// <summary>Each job through TrayApp as Program joins it, against stubs/Site and stubs/user32.</summary>
[Collection("ui")]
public sealed class JobTests : IDisposable
{
    private readonly Site _site = new();

    public void Dispose() => _site.Dispose();

    [Fact]
    public void Feed_fills_the_nav_ticker_footer_key_modes_and_puts_the_relay_to_sleep_when_idle()
    {
        var app = Harness.App(_site);
        try
        {
            Harness.Until(() => Harness.Ui(() => app.Window.Tools.Count) > 0);
            Harness.Ui(() =>
            {
                Assert.Equal(["Tebligat sorgu", "Harç hesaplama"], app.Window.Tools.Select(t => t.Text));
                Assert.True(app.Window.Tools[1].IsNew);
                Assert.True(app.UpdateItem.Available);
                Assert.Equal("Yeni sürüm 1.1.0", app.Window.NewVersion.Text);
                Assert.Equal(3, app.Window.Ticker.Count);
                Assert.StartsWith("© AdaletPortal", app.Window.Footer.Text);
                var modes = app.ModesItem.DropDownItems.Cast<ToolStripMenuItem>().ToList();
                Assert.Equal(2, modes.Count);
                Assert.StartsWith("Unicode", modes.Single(m => m.Checked).Text);
                Assert.Equal("unicode", app.Keys.Mode);
                app.LastActivity = DateTime.Now.AddMinutes(-2);
            });
            Harness.Until(() => Harness.Ui(() => app.StatusText()) == "Uykuda" && app.Relay.Sleeping);
            Assert.Equal("Devam et", Harness.Ui(() => app.PauseItem.Text));
        }
        finally { Harness.Close(app); }
    }

    [Fact]
    public async Task Support_report_reaches_the_site_and_a_wrong_answer_asks_for_a_new_question()
    {
        var cfg = AppConfig.Load(["--page", _site.Page], Path.GetTempFileName());
        using var service = new SupportService(cfg);
        var form = (await service.GetFormAsync())!;
        Assert.True(form.Open);
        Assert.Equal(["ad", "telefon", "eposta"], form.Fields.Select(f => f.Key));
        var fields = new Dictionary<string, string> { ["ad"] = "Ayşe Yılmaz", ["eposta"] = "ayse@example.org" };

        var wrong = await service.SendAsync(fields, "Barkod yazılmıyor.", "0", form.Token!, "");
        Assert.False(wrong.Ok);
        Assert.True(wrong.Refresh);
        Assert.StartsWith("Doğrulama cevabı yanlış", wrong.Message);

        form = (await service.GetFormAsync())!;
        var sum = form.Question!.Split(' ').Where(w => int.TryParse(w, out _)).Sum(int.Parse).ToString();
        var sent = await service.SendAsync(fields, "Barkod yazılmıyor.", sum, form.Token!, "Sürüm 1.0.0.0");
        Assert.True(sent.Ok, sent.Message);
        var report = File.ReadAllText(_site.Reports);
        Assert.Contains("ad: Ayşe Yılmaz", report);
        Assert.Contains("mesaj: Barkod yazılmıyor.", report);
        Assert.Contains("tanilama: Sürüm 1.0.0.0", report);
    }

    [Fact]
    public async Task Pairing_accepts_the_phone_and_draws_a_new_code_when_the_room_is_held()
    {
        var app = Harness.App(_site);
        try
        {
            var phone = Harness.Phone(_site, app);
            Assert.Contains("< {\"type\":\"joined\"}", phone);

            var holder = new RelayClient(_site.Relay, "111111");
            var held = new ManualResetEventSlim();
            holder.LinkChanged += link => { if (link == Link.Online) held.Set(); };
            holder.Start();
            Assert.True(held.Wait(10000));
            app.Relay.Reconnect("111111");
            Harness.Until(() => app.Relay.Code != "111111" && Harness.Ui(() => app.StatusText()) == "Çevrimiçi");
            Assert.Equal(app.Relay.Code, Harness.Ui(() => app.Window.Code.Text));
            await holder.StopAsync();
        }
        finally { Harness.Close(app); }
    }

    [Fact]
    public void Relay_down_shows_offline_with_the_error_and_attempt()
    {
        var app = Harness.App(_site, $"ws://127.0.0.1:{Site.FreePort()}/relay");
        try
        {
            Harness.Until(() => Harness.Ui(() => app.Window.LinkText.Text).StartsWith("Çevrimdışı: "));
            Assert.Contains("(deneme 1)", Harness.Ui(() => app.Window.LinkText.Text));
        }
        finally { Harness.Close(app); }
    }

    [Fact]
    public void Barcodes_are_typed_in_order_and_refused_when_uyap_is_not_in_front()
    {
        var (title, typed) = Harness.Window("UYAP Doküman Editörü");
        var app = Harness.App(_site);
        try
        {
            var phone = Harness.Phone(_site, app, "AB12", "cd34");
            Assert.Contains("< {\"type\":\"result\",\"id\":1,\"durum\":\"sent\"}", phone);
            Assert.Contains("< {\"type\":\"result\",\"id\":2,\"durum\":\"sent\"}", phone);
            Assert.Equal("AB12\ncd34\n", File.ReadAllText(typed));
            Assert.Equal(["cd34", "AB12"], Harness.Ui(() => app.Window.Scans.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text).ToArray()));

            File.WriteAllText(title, "Hesap Makinesi");
            phone = Harness.Phone(_site, app, "EF56");
            Assert.Contains("< {\"type\":\"host_state\",\"durum\":\"uyap_not_ready\"}", phone);
            Assert.Contains("< {\"type\":\"result\",\"id\":1,\"durum\":\"uyap_not_ready\"}", phone);
            Assert.Equal("AB12\ncd34\n", File.ReadAllText(typed));
            Assert.Equal("UYAP hazır değil", Harness.Ui(() => app.Window.Scans.Items[0].SubItems[2].Text));
        }
        finally { Harness.Close(app); }
    }
}
