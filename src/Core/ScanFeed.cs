using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace TebligatBarkod.Core;

/*
 * Portal beslemesi: araç menüsü, haber şeridi, yazma kanalı, boşta çıkış ve sürüm bilgisi.
 *
 * Beklenmeyen her şey sessizce yok sayılır ve son geçerli görünüm korunur.
 */

/// <summary>Menüde listelenen bir araç (portalın kendi tanımı).</summary>
public sealed record FeedTool(string Name, string Description, string Url, bool IsNew = false);

/// <summary>Üst haberler şeridindeki tek bir başlık.</summary>
public sealed record FeedNews(string Title, string Url, string Time);

/// <summary>Ayıklanmış beslemenin tamamı. Bulunmayan alan varsayılan değerini alır.</summary>
public sealed class FeedData
{
    public List<FeedTool> Tools { get; init; } = new();
    public List<FeedNews> News { get; init; } = new();
    public bool NewsEnabled { get; init; } = true;
    public int NewsSeconds { get; init; } = 6;      // haber başına görünme süresi (alt sınır 3)
    public string Footer { get; init; } = "";

    /// <summary>İzin verilen yazma kanalları (portalın listesi, biz yalnız kısıtlarız).</summary>
    public List<string> KeyModes { get; init; } = new(KeyPolicy.All);
    public string DefaultKeyMode { get; init; } = "paste";

    /// <summary>Boşta otomatik çıkış (dakika, 0..240); −1 = besleme kararı yok.</summary>
    public int IdleMinutes { get; init; } = -1;

    /// <summary>Sürüm denetimi. Sürüm veya adres geçersizse üç alan da boş kalır.</summary>
    public string UpdateVersion { get; init; } = "";
    public string UpdateUrl { get; init; } = "";
    public string UpdateNote { get; init; } = "";
}

/// <summary>
/// Besleme izin verilen yazma kanallarını ve varsayılanı yayınlar; bu sınıf
/// kullanıcının seçimini izinli listeye indirger. Kullanıcı seçmediyse veya seçtiği
/// artık izinli değilse varsayılan, o da izinli değilse listenin ilk öğesi kullanılır.
/// </summary>
public static class KeyPolicy
{
    /// <summary>Bilinen tüm yazma kanalları.</summary>
    public static readonly string[] All = { "paste", "vk", "unicode" };

    /// <summary>
    /// Kullanıcı seçimini izinli listedeki duruma indirger.
    /// <paramref name="chosen"/> yanlışsa kullanıcının tercihi yok sayılır.
    /// </summary>
    public static string Resolve(string current, bool chosen, IReadOnlyList<string> allowed, string def)
    {
        // Parse never yields an empty list, but callers may pass one; in that case the default is
        // returned even if it isn't a known mode.
        if (allowed.Count == 0) return def;                               // yalnız savunma
        // A stored choice counts only when chosen is true, so a value the user never picked
        // follows the feed's default instead.
        if (chosen && allowed.Contains(current)) return current;          // kullanıcının seçimi izinli
        return allowed.Contains(def) ? def : allowed[0];                  // besleme kararıyla; o da yoksa listenin başı
    }
}

/// <summary>Ham JSON → temiz <see cref="FeedData"/>. Saf ve statik: ağı bilmez.</summary>
public static class FeedParser
{
    public const int MaxBytes = 256 * 1024;
    public const string BrandHost = "syroria.com";

    /// <summary>Host'u küçük harfe çevirir ve baştaki "www." önekini atar.</summary>
    public static string NormalizeHost(string host)
    {
        host = (host ?? "").ToLowerInvariant();
        return host.StartsWith("www.") ? host[4..] : host;
    }

    /// <summary>
    /// URL güveni: şema https, kullanıcı bilgisi yok, host ana marka (apex veya
    /// altalan adı) ya da site ile aynı veya onun altalan adı. Http yalnız marka
    /// dışındaki yerel/test sitelerinde (localhost, .test, .local) kabul edilir.
    /// </summary>
    public static bool IsSiteUrl(string url, string siteHost)
    {
        if (string.IsNullOrWhiteSpace(url) || url.Length > 400) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        if (u.Scheme != "https" && u.Scheme != "http") return false;
        if (!string.IsNullOrEmpty(u.UserInfo)) return false;
        var site = NormalizeHost(siteHost);
        var host = NormalizeHost(u.Host);
        // IsSiteUrl rejects every URL when the site host is empty, so a missing site setting drops
        // all tools, news and the update block.
        if (site.Length == 0) return false;
        // The dot prefix matters: "x.syroria.com" counts as the brand, but "evilsyroria.com"
        // does not, because it doesn't end with ".syroria.com".
        var brand = host == BrandHost || host.EndsWith($".{BrandHost}");
        if (!brand && host != site && !host.EndsWith($".{site}"))
            return false;
        // Brand hosts must always use https; plain http is accepted only for a non-brand site host
        // under localhost, .test or .local.
        return u.Scheme == "https"
               || (!brand && (site == "localhost" || site.EndsWith(".test") || site.EndsWith(".local")));
    }

    /// <summary>Geçerli bir JSON nesnesiyse sonuç; aksi hâlde null.
    /// Bilinmeyen üyeler yok sayılır.</summary>
    public static FeedData? Parse(string json, string siteHost)
    {
        try
        {
            // MaxDepth 8 makes a deeper document throw JsonException, which is caught below and
            // treated like any other bad feed.
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            var tools = new List<FeedTool>();
            if (root.TryGetProperty("araclar", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var t in arr.EnumerateArray())
                {
                    // At most 20 valid tools are kept; invalid entries are skipped and do not
                    // count toward the limit.
                    if (tools.Count >= 20) break;
                    var name = Str(t, "ad", 50);
                    var url = Str(t, "url", 400);
                    if (name.Length == 0 || !IsSiteUrl(url, siteHost)) continue;
                    // Only JSON true or the integer 1 marks a tool as new; "1", 1.0 and 2 all
                    // leave it false.
                    var isNew = t.TryGetProperty("yeni", out var n)
                                && (n.ValueKind == JsonValueKind.True
                                    || (n.ValueKind == JsonValueKind.Number && n.TryGetInt32(out var v) && v == 1));
                    tools.Add(new FeedTool(name, Str(t, "aciklama", 100), url, isNew));
                }
            }

            var news = new List<FeedNews>();
            bool newsEnabled = true;
            int seconds = 6;
            if (root.TryGetProperty("haber", out var h) && h.ValueKind == JsonValueKind.Object)
            {
                if (h.TryGetProperty("acik", out var a) && a.ValueKind == JsonValueKind.False) newsEnabled = false;
                // Non-integer numbers fail TryGetInt32 and keep 6; integers are clamped, so 1
                // becomes 3 and 99 becomes 30.
                if (h.TryGetProperty("sure", out var s) && s.ValueKind == JsonValueKind.Number && s.TryGetInt32(out var v))
                    seconds = Math.Clamp(v, 3, 30);
                // When "acik" is false the list is not read at all, so the news list stays empty.
                if (newsEnabled && h.TryGetProperty("liste", out var list) && list.ValueKind == JsonValueKind.Array)
                {
                    foreach (var it in list.EnumerateArray())
                    {
                        if (news.Count >= 20) break;
                        var title = Str(it, "b", 200);
                        var url = Str(it, "u", 400);
                        if (title.Length == 0 || !IsSiteUrl(url, siteHost)) continue;
                        news.Add(new FeedNews(title, url, Str(it, "s", 8)));
                    }
                }
            }

            // Yazma kanalı: yalnız bilinen adlar kabul edilir, bilinmeyenler yok sayılır.
            // Liste yoksa ya da boşsa tüm kanallar izinli sayılır.
            var keyModes = new List<string>();
            string defKey = "paste";
            if (root.TryGetProperty("yazma", out var kb) && kb.ValueKind == JsonValueKind.Object)
            {
                if (kb.TryGetProperty("acik", out var a) && a.ValueKind == JsonValueKind.Array)
                    foreach (var e in a.EnumerateArray())
                        if (e.ValueKind == JsonValueKind.String && e.GetString() is { } m
                            && KeyPolicy.All.Contains(m) && !keyModes.Contains(m))
                            keyModes.Add(m);
                var d = Str(kb, "varsayilan", 10);
                if (KeyPolicy.All.Contains(d)) defKey = d;
            }
            if (keyModes.Count == 0) keyModes.AddRange(KeyPolicy.All);
            // After the fallback to all modes, the list is never empty, so keyModes[0] is safe; an
            // unknown or disallowed default becomes the first allowed mode.
            if (!keyModes.Contains(defKey)) defKey = keyModes[0];

            // Boşta otomatik çıkış. Tam sayı ise 0..240'a sıkıştırılır;
            // yok ya da bozuksa −1: besleme kararı yok.
            int idle = root.TryGetProperty("bosta", out var id) &&
                       id.ValueKind == JsonValueKind.Number && id.TryGetInt32(out var bi)
                       ? Math.Clamp(bi, 0, 240) : -1;

            // Sürüm denetimi. Sürüm ayrıştırılamıyor ya da adres güvenilir değilse
            // blok tamamen yok sayılır.
            string uVersion = "", uUrl = "", uNote = "";
            if (root.TryGetProperty("surum", out var su) && su.ValueKind == JsonValueKind.Object)
            {
                uVersion = Str(su, "son", 20);
                uUrl = Str(su, "url", 300);
                uNote = Str(su, "not", 100);
                // Version and URL must both be valid, otherwise all three fields are cleared
                // together, so the UI never sees a version without its link.
                if (!Version.TryParse(uVersion, out _) || !IsSiteUrl(uUrl, siteHost))
                    uVersion = uUrl = uNote = "";
            }

            return new FeedData
            {
                Tools = tools,
                News = news,
                NewsEnabled = newsEnabled,
                NewsSeconds = seconds,
                Footer = Str(root, "alt", 60),
                KeyModes = keyModes,
                DefaultKeyMode = defKey,
                IdleMinutes = idle,
                UpdateVersion = uVersion,
                UpdateUrl = uUrl,
                UpdateNote = uNote,
            };
        }
        catch (JsonException)
        {
            // A null result makes RefreshAsync return false without calling Set, so Current keeps
            // the last good view.
            return null;
        }
    }

    // Denetim karakterleri ekranda hayalet boşluk yapar → boşluğa çevrilir.
    private static string Str(JsonElement e, string name, int max)
    {
        if (e.ValueKind != JsonValueKind.Object
            || !e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String)
            return "";
        // Control characters are replaced before trimming and truncating, so a field made only of
        // control characters ends up empty and is treated as missing.
        var s = new string((v.GetString() ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        return s.Length <= max ? s : s[..max];
    }
}

/// <summary>
/// Beslemeyi periyodik çeker, doğrular, güncel görünümü tutar.
/// Çekme başarısız olursa son geçerli görünüm korunur.
/// </summary>
public sealed class FeedService : IDisposable
{
    private readonly AppConfig _cfg;
    private readonly HttpClient _http;
    public FeedData? Current { get; private set; }
    public event Action? Updated;
    private readonly CancellationTokenSource _cts = new();

    public FeedService(AppConfig cfg)
    {
        _cfg = cfg;
        var handler = new HttpClientHandler { Proxy = RelayClient.CreateProxy(cfg.ProxyUrl), UseProxy = true };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("QuavoBex/1.0");
    }

    /// <summary>
    /// The loop task is not kept, so calling Start twice runs two loops against the same client.
    /// </summary>
    public void Start() => Task.Run(LoopAsync);

    public void Set(FeedData data)
    {
        // Updated is raised on the loop's thread-pool thread, so Windows Forms handlers must
        // marshal to the UI thread themselves.
        Current = data;
        Updated?.Invoke();
    }

    public async Task<bool> RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.GetAsync(_cfg.FeedUrl(), HttpCompletionOption.ResponseHeadersRead, ct);
            // Only a 200 response is accepted; redirect targets that end in another status, and
            // 204, count as failures.
            if (resp.StatusCode != System.Net.HttpStatusCode.OK) return false;
            // A missing Content-Length counts as 0 and passes this check; the read loop below
            // enforces the size limit for chunked or unlabeled bodies.
            if ((resp.Content.Headers.ContentLength ?? 0) > FeedParser.MaxBytes) return false;
            using var s = await resp.Content.ReadAsStreamAsync(ct);
            using var ms = new MemoryStream();
            var buf = new byte[8192]; int n;
            while ((n = await s.ReadAsync(buf, ct)) > 0)
            {
                ms.Write(buf, 0, n);
                // The check runs after each write, so the buffer can grow to at most MaxBytes plus
                // one 8192-byte chunk before the read gives up.
                if (ms.Length > FeedParser.MaxBytes) return false;
            }
            // A malformed SiteUrl throws UriFormatException, which the filter below catches, so
            // the refresh counts as failed.
            var host = new Uri(_cfg.SiteUrl()).Host;
            var data = FeedParser.Parse(Encoding.UTF8.GetString(ms.ToArray()), host);
            if (data is null) return false;
            Set(data);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                    or OperationCanceledException or IOException or UriFormatException)
        {
            return false; // son geçerli görünüm (boşsa varsayılan) kalır
        }
    }

    private async Task LoopAsync()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var ok = await RefreshAsync(_cts.Token);
                // A successful refresh waits 10 minutes and a failed one 2; cancelling during the
                // wait ends the loop through the catch.
                await Task.Delay(ok ? TimeSpan.FromMinutes(10) : TimeSpan.FromMinutes(2), _cts.Token);
            }
        }
        catch (OperationCanceledException) { }
    }

    public void Dispose()
    {
        // The token is cancelled before the client is disposed, so an in-flight request ends with
        // a cancellation the loop already catches.
        _cts.Cancel();
        _http.Dispose();
    }
}
