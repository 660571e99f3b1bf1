using System.Net;

namespace TebligatBarkod.Tests;

/// <summary>The rules and error paths that the jobs rest on.</summary>
[Collection("ui")]
public sealed class RuleTests
{
    [Theory]
    [InlineData(1L, true)]
    [InlineData(int.MaxValue, true)]
    [InlineData(0L, false)]
    [InlineData(-5L, false)]
    [InlineData(int.MaxValue + 1L, false)]
    public void Protocol_id_fits_in_an_int_and_is_positive(long id, bool ok) => Assert.Equal(ok, Protocol.IsId(id));

    [Theory]
    [InlineData("A1b2", true)]
    [InlineData("1234567890123456789012345678901234567890123456789012345678901234", true)]
    [InlineData("12345678901234567890123456789012345678901234567890123456789012345", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    [InlineData("AB 12", false)]
    [InlineData("AB12\n", false)]
    [InlineData("ÇĞ12", false)]
    [InlineData("١٢٣", false)]
    public void Protocol_barcode_is_1_to_64_ascii_letters_or_digits(string? code, bool ok) => Assert.Equal(ok, Protocol.IsBarcode(code));

    [Fact]
    public void AppConfig_command_line_overrides_the_file_and_save_keeps_the_choices()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.json");
        var defaults = AppConfig.Load([], path);
        Assert.Equal("https://syroria.com", defaults.SiteUrl());
        Assert.Equal("https://syroria.com/barkod/?besleme=1", defaults.FeedUrl());

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, """{ "ProxyUrl": "http://proxy.test:8080", "RelayUrl": "wss://relay.test/r" }""");
        var cfg = AppConfig.Load(["--page", "http://localhost:5080/barkod/", "--relay", "ws://localhost:5080/relay", "--proxy"], path);
        Assert.Equal("http://localhost:5080", cfg.SiteUrl());
        Assert.Equal("http://localhost:5080/barkod/?besleme=1", cfg.FeedUrl());
        Assert.Equal("ws://localhost:5080/relay", cfg.RelayUrl);
        Assert.Equal("http://proxy.test:8080", cfg.ProxyUrl);   // a flag without its value changes nothing

        cfg.KeyMode = "vk";
        cfg.KeyModeChosen = true;
        cfg.Save();
        var saved = AppConfig.Load([], path);
        Assert.Equal(("vk", true), (saved.KeyMode, saved.KeyModeChosen));
        Assert.Equal(("wss://relay.test/r", "https://syroria.com"), (saved.RelayUrl, saved.SiteUrl()));   // overrides are not kept

        File.WriteAllText(path, "{ bozuk");
        Assert.Equal("paste", AppConfig.Load([], path).KeyMode);
    }

    [Theory]
    [InlineData("vk", true, "vk")]          // an allowed choice stands
    [InlineData("vk", false, "unicode")]    // a mode never chosen follows the feed's default
    [InlineData("paste", true, "unicode")]  // a choice no longer allowed falls back to the default
    public void KeyPolicy_keeps_the_users_choice_only_when_chosen_and_allowed(string mode, bool chosen, string expected)
        => Assert.Equal(expected, KeyPolicy.Resolve(mode, chosen, ["unicode", "vk"], "unicode"));

    [Fact]
    public void KeyPolicy_takes_the_first_allowed_mode_when_the_default_is_not_allowed()
        => Assert.Equal("vk", KeyPolicy.Resolve("paste", false, ["vk", "unicode"], "paste"));

    [Theory]
    [InlineData("vk", "Ab9\n")]
    [InlineData("unicode", "Ab9\n")]
    [InlineData("paste", "^V\n")]
    public async Task KeySender_types_the_code_then_enter_in_each_mode(string mode, string expected)
    {
        var (_, typed) = Harness.Window("UYAP Bilişim Sistemi");
        var sender = new KeySender { Mode = mode };
        Assert.True(await Harness.Ui(() => sender.TypeAsync("Ab9", CancellationToken.None)));
        Assert.Equal(expected, File.ReadAllText(typed));
        if (mode == "paste") Assert.Equal("Ab9", Harness.Ui(() => Clipboard.GetText()));
    }

    [Fact]
    public async Task KeySender_fails_when_uyap_is_not_in_front_or_the_keys_are_not_taken()
    {
        var (title, typed) = Harness.Window("Not Defteri");
        var sender = new KeySender { Mode = "unicode" };
        Assert.False(sender.IsTargetReady());
        Assert.False(await sender.TypeAsync("A1", CancellationToken.None));
        Assert.Equal("", File.ReadAllText(typed));

        File.WriteAllText(title, "UYAP");
        Environment.SetEnvironmentVariable("UYAP_TYPED", Path.GetTempPath());   // a folder: nothing can be typed
        Assert.True(sender.IsTargetReady());
        Assert.False(await sender.TypeAsync("A1", CancellationToken.None));
    }

    [Fact]
    public void FeedParser_trusts_only_the_brand_and_the_site_and_clamps_its_numbers()
    {
        Assert.True(FeedParser.IsSiteUrl("https://www.syroria.com/a", "portal.example"));
        Assert.True(FeedParser.IsSiteUrl("https://araclar.portal.example/a", "portal.example"));
        Assert.True(FeedParser.IsSiteUrl("http://localhost:5080/a", "localhost"));
        Assert.False(FeedParser.IsSiteUrl("http://syroria.com/a", "localhost"));
        Assert.False(FeedParser.IsSiteUrl("https://evilsyroria.com/a", "portal.example"));
        Assert.False(FeedParser.IsSiteUrl("https://user@portal.example/a", "portal.example"));
        Assert.False(FeedParser.IsSiteUrl("http://portal.example/a", "portal.example"));
        Assert.False(FeedParser.IsSiteUrl("https://portal.example/a", ""));

        var feed = FeedParser.Parse("""
            {"haber":{"sure":1,"liste":[{"b":"x\u0007y","u":"https://syroria.com/1"}]},"bosta":999,
             "yazma":{"acik":["vk","klavye"],"varsayilan":"paste"},"surum":{"son":"2.0","url":"https://example.org/x"}}
            """, "syroria.com")!;
        Assert.Equal(3, feed.NewsSeconds);
        Assert.Equal("x y", feed.News.Single().Title);
        Assert.Equal(240, feed.IdleMinutes);
        Assert.Equal(["vk"], feed.KeyModes);
        Assert.Equal("vk", feed.DefaultKeyMode);
        Assert.Equal("", feed.UpdateVersion);   // an untrusted link drops the whole update block

        Assert.Null(FeedParser.Parse("[1]", "syroria.com"));
        Assert.Null(FeedParser.Parse("{\"a\":", "syroria.com"));
        Assert.Null(FeedParser.Parse("{\"a\":[[[[[[[[[1]]]]]]]]]}", "syroria.com"));
    }

    [Fact]
    public async Task SupportService_refuses_plain_http_sites_and_oversized_reports()
    {
        var foreign = AppConfig.Load(["--page", "http://portal.example/barkod"], Path.GetTempFileName());
        using (var service = new SupportService(foreign))
        {
            Assert.False(service.EndpointAllowed());
            Assert.Null(await service.GetFormAsync());
            Assert.False((await service.SendAsync(new Dictionary<string, string>(), "mesaj mesaj", "1", "t", "")).Ok);
        }
        using var local = new SupportService(AppConfig.Load(["--page", $"http://127.0.0.1:{Site.FreePort()}/barkod"], Path.GetTempFileName()));
        Assert.Equal("Mesaj çok uzun.", (await local.SendAsync(new Dictionary<string, string>(), new string('ş', 4100), "1", "t", "")).Message);
        Assert.Null(await local.GetFormAsync());   // nothing listens there
    }

    [Fact]
    public void SupportParser_reads_known_fields_in_order_and_needs_question_and_token_together()
    {
        var form = SupportParser.Parse("""
            {"acik":true,"alanlar":{"eposta":{"etiket":"E-posta","sinir":999},"ad":{"etiket":"Ad","zorunlu":true},
             "adres":{"etiket":"Adres"},"sicil":{"zorunlu":true}},"mesaj_en_az":0,"captcha":{"soru":"2 + 2","token":""}}
            """)!;
        Assert.Equal([("ad", true, 80), ("eposta", false, 200)], form.Fields.Select(f => (f.Key, f.Required, f.Max)));
        Assert.Equal(1, form.MinMessage);
        Assert.Null(form.Question);
        Assert.Null(form.Token);
        Assert.Null(SupportParser.Parse("\"acik\""));
    }
}
