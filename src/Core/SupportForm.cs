/*
 * Fetches a support-form definition from the site and posts problem reports back to it.
 * SupportService builds an HttpClient with the same proxy choice as the relay connection and
 * accepts only an https endpoint or http to a few local hosts. GetFormAsync reads at most
 * SupportParser.MaxBytes of the reply and hands it to SupportParser.Parse, which keeps only known
 * field keys and clamps every length. SendAsync merges the caller's field values with the message,
 * captcha answer, token and diagnostics into one JSON body, posts it and turns the JSON reply into
 * a SupportResult. Network errors become null or a failed result instead of exceptions.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace TebligatBarkod.Core;

/// <summary>
/// Key is always one of the Known names; Max is clamped to 1..200 and is 80 when the site sends
/// none.
/// </summary>
public sealed record SupportField(string Key, string Label, bool Required, int Max);

/// <summary>Sitenin "destek" mesajından okunan form tanımı; null = özellik kapalı/ulaşılamaz.</summary>
public sealed class SupportFormDef
{
    public bool Open { get; init; }
    public string Title { get; init; } = "Sorun bildir";
    public string Description { get; init; } = "";
    public List<SupportField> Fields { get; init; } = new();
    /// <summary>
    /// Used when the JSON has no usable mesaj_en_az; a parsed form gets a value clamped to 1..200.
    /// </summary>
    public int MinMessage { get; init; } = 10;
    public bool AllowDiagnostics { get; init; }
    /// <summary>
    /// Question and Token are either both set or both null, because Parse clears both when either
    /// is empty.
    /// </summary>
    public string? Question { get; init; }
    public string? Token { get; init; }
}

/// <summary>Sitenin "destek" mesajı — formun alanları site panelinden yönetilir, program
/// güncellenmez. Bilinmeyen alanlar yok sayılır (eski program + yeni panel davranış kırılmadan).</summary>
public static class SupportParser
{
    /// <summary>
    /// Also used by SupportService as the byte cap for every HTTP reply body.
    /// </summary>
    public const int MaxBytes = 16384;

    /// <summary>
    /// The order here sets the order of Fields, whatever order the keys have in the JSON.
    /// </summary>
    private static readonly string[] Known = { "ad", "sicil", "telefon", "eposta" };

    public static SupportFormDef? Parse(string json)
    {
        try
        {
            // A document nested deeper than 8 levels throws JsonException, so Parse returns null.
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            var fields = new List<SupportField>();
            if (root.TryGetProperty("alanlar", out var af) && af.ValueKind == JsonValueKind.Object)
            {
                foreach (var key in Known)            // bilinmeyen alanlar sessizce yok sayılır
                {
                    if (!af.TryGetProperty(key, out var f) || f.ValueKind != JsonValueKind.Object) continue;
                    var label = Str(f, "etiket", 40);
                    // A label that is empty after cleaning, trimming and cutting to 40 characters
                    // drops the whole field.
                    if (label.Length == 0) continue;
                    var req = f.TryGetProperty("zorunlu", out var z) && z.ValueKind == JsonValueKind.True;
                    // Example: sinir 500 gives 200 and 0 gives 1, while 12.5 fails TryGetInt32 and
                    // falls back to 80.
                    var max = f.TryGetProperty("sinir", out var mx) && mx.ValueKind == JsonValueKind.Number
                              && mx.TryGetInt32(out var limit) ? Math.Clamp(limit, 1, 200) : 80;
                    fields.Add(new SupportField(key, label, req, max));
                }
            }

            string? q = null, tok = null;
            if (root.TryGetProperty("captcha", out var c) && c.ValueKind == JsonValueKind.Object)
            {
                q = Str(c, "soru", 30);
                tok = Str(c, "token", 120);
                // Clearing both keeps a form from ever showing a question without a token to send
                // with the answer.
                if (q.Length == 0 || tok.Length == 0) { q = null; tok = null; }
            }

            // Flags such as acik and tanilama count only as the JSON literal true; the string
            // "true" or the number 1 reads as false.
            return new SupportFormDef
            {
                Open = root.TryGetProperty("acik", out var op) && op.ValueKind == JsonValueKind.True,
                Title = Str(root, "baslik", 60) is { Length: > 0 } t ? t : "Sorun bildir",
                Description = Str(root, "aciklama", 300),
                Fields = fields,
                MinMessage = root.TryGetProperty("mesaj_en_az", out var me) && me.ValueKind == JsonValueKind.Number
                              && me.TryGetInt32(out var minMessage) ? Math.Clamp(minMessage, 1, 200) : 10,
                AllowDiagnostics = root.TryGetProperty("tanilama", out var td) && td.ValueKind == JsonValueKind.True,
                Question = q,
                Token = tok,
            };
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Ekrana basılan/gönderilen metin: kontrol karakteri temizlenir, kırpılır.</summary>
    private static string Str(JsonElement e, string name, int max)
    {
        // Returns "" for a missing, non-string or non-object value, so callers never receive null.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String)
            return "";
        // Control characters become spaces before trimming and cutting, so "a\nb" yields "a b".
        var s = new string((v.GetString() ?? "").Select(ch => char.IsControl(ch) ? ' ' : ch).ToArray()).Trim();
        return s.Length <= max ? s : s[..max];
    }
}

/// <summary>
/// Refresh asks the caller to fetch the form again, for example to get a new captcha token.
/// </summary>
public sealed record SupportResult(bool Ok, string Message, bool Refresh = false);

/// <summary>Sitenin destek ucuna GET/POST; Refresh=true dönerse çağıran formu yeniden almalı.</summary>
public sealed class SupportService : IDisposable
{
    private const int MaxBody = 8192;
    private readonly AppConfig _cfg;
    private readonly HttpClient _http;

    public SupportService(AppConfig cfg)
    {
        _cfg = cfg;
        // An empty ProxyUrl selects the system proxy; both paths use the default network
        // credentials.
        var handler = new HttpClientHandler { Proxy = RelayClient.CreateProxy(cfg.ProxyUrl), UseProxy = true };
        // Hitting the 20 second timeout raises TaskCanceledException, which both request methods
        // catch.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("AdaletPortalAsistan/1.0");
    }

    /// <summary>Sayfa adresine ?destek=1 eklenmiş destek ucu.</summary>
    public string Endpoint() => _cfg.PageUrl.TrimEnd('/') + "/?destek=1";

    /// <summary>Sadece https:// kabul; localhost/127.0.0.1/.test/.local için http istisna.</summary>
    public bool EndpointAllowed()
    {
        if (!Uri.TryCreate(Endpoint(), UriKind.Absolute, out var u)) return false;
        if (u.Scheme == "https") return true;
        return u.Scheme == "http" && (u.Host == "localhost" || u.Host == "127.0.0.1" || u.Host.EndsWith(".test") || u.Host.EndsWith(".local"));
    }

    /// <returns>null = form alınamadı.</returns>
    public async Task<SupportFormDef?> GetFormAsync(CancellationToken ct = default)
    {
        if (!EndpointAllowed()) return null;
        try
        {
            // Headers are read first so the body can be streamed through ReadLimitedAsync with its
            // size cap.
            using var resp = await _http.GetAsync(Endpoint(), HttpCompletionOption.ResponseHeadersRead, ct);
            // Any status other than 200, including other 2xx codes, counts as no form.
            if (resp.StatusCode != HttpStatusCode.OK) return null;
            var body = await ReadLimitedAsync(resp, SupportParser.MaxBytes, ct);
            return body == null ? null : SupportParser.Parse(body);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or IOException or UriFormatException)
        {
            return null;
        }
    }

    public async Task<SupportResult> SendAsync(IReadOnlyDictionary<string, string> fields, string message, string answer, string token, string diagnostics, CancellationToken ct = default)
    {
        if (!EndpointAllowed()) return new SupportResult(false, "Site adresi geçersiz; bildirim gönderilemedi.");
        var payload = new Dictionary<string, object?>
        {
            ["mesaj"] = message,
            ["cevap"] = answer,
            ["token"] = token,
            ["tanilama"] = diagnostics,
            ["web"] = "",                    // basit botları yakalayan boş tuzak alanı
        };
        // Caller fields are added after the fixed keys, so a field named like one of them
        // overwrites it.
        foreach (var (k, v) in fields) payload[k] = v;
        var wire = JsonSerializer.Serialize(payload);
        // The limit counts UTF-8 bytes, so Turkish letters such as ş or ğ each use two of the
        // 8192.
        if (Encoding.UTF8.GetByteCount(wire) > MaxBody) return new SupportResult(false, "Mesaj çok uzun.");

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, Endpoint())
            {
                Content = new StringContent(wire, Encoding.UTF8, "application/json"),
            };
            req.Headers.Add("X-AP-Asistan", "1");
            // The status is checked only after the body is read, so an error reply can still
            // supply its JSON message.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            var body = await ReadLimitedAsync(resp, SupportParser.MaxBytes, ct);
            var reply = "";
            var refresh = false;
            var ok = false;
            if (body != null)
            {
                try
                {
                    using var doc = JsonDocument.Parse(body);
                    var root = doc.RootElement;
                    if (root.ValueKind == JsonValueKind.Object)
                    {
                        if (root.TryGetProperty("mesaj", out var m) && m.ValueKind == JsonValueKind.String) reply = Clean(m.GetString());
                        // Read after mesaj, so when both are present the hata text is what the
                        // user sees.
                        if (root.TryGetProperty("hata", out var e) && e.ValueKind == JsonValueKind.String) reply = Clean(e.GetString());
                        ok = root.TryGetProperty("tamam", out var t) && t.ValueKind == JsonValueKind.True;
                        refresh = root.TryGetProperty("yenile", out var r) && r.ValueKind == JsonValueKind.True;
                    }
                }
                catch (JsonException) { }
            }
            // Success needs both status 200 and "tamam": true; a 200 reply without it is treated
            // as a failure.
            if (resp.StatusCode == HttpStatusCode.OK && ok)
                return new SupportResult(true, reply.Length > 0 ? reply : "Bildiriminiz alındı.");
            // Example: a 500 with no message gives "Bildirim gönderilemedi (500)."; a 422 always
            // asks for a refresh.
            return new SupportResult(false, reply.Length > 0 ? reply : "Bildirim gönderilemedi (" + (int)resp.StatusCode + ").", refresh || resp.StatusCode == (HttpStatusCode)422);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or IOException or UriFormatException)
        {
            // Cancelling through ct also lands here and is reported as an unreachable site.
            return new SupportResult(false, "Siteye ulaşılamadı. İnternet bağlantınızı ve proxy ayarınızı kontrol edin.");
        }
    }

    /// <summary>
    /// Server text is shown to the user, so it is cleaned the same way and cut to 200 characters.
    /// </summary>
    private static string Clean(string? s)
    {
        var clean = new string((s ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        return clean.Length <= 200 ? clean : clean[..200];
    }

    private static async Task<string?> ReadLimitedAsync(HttpResponseMessage resp, int max, CancellationToken ct)
    {
        // A declared length over max fails at once; a body without a length is checked while it is
        // read.
        if (resp.Content.Headers.ContentLength is { } len && len > max) return null;
        using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var ms = new MemoryStream();
        var buf = new byte[4096];
        int n;
        while ((n = await stream.ReadAsync(buf, ct)) > 0)
        {
            ms.Write(buf, 0, n);
            // Reading stops as soon as the total passes max, so at most one extra 4096 byte chunk
            // is ever buffered.
            if (ms.Length > max) return null;
        }
        // The body is always decoded as UTF-8, whatever charset the response declares.
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Disposing the HttpClient also releases the handler created in the constructor.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
