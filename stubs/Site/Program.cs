// Stand-in for the portal site, its barcode relay and the phone's scanning page, so that
// TebligatBarkod can be run and tested on one machine. Not the real portal.
//   site:  dotnet Site.dll [--urls http://127.0.0.1:5080] [--feed F] [--form F] [--reports F]
//          GET <page>/?besleme=1   the feed file (feed.json; "{site}" becomes this site's address)
//          GET <page>/?destek=1    the support form (support.json) with a fresh arithmetic question
//          POST <page>/?destek=1   checks and appends the report to the reports file (in place of the e-mail)
//          /relay                  the relay: rooms by code, one host and one phone each
//  phone: dotnet Site.dll phone ws://127.0.0.1:5080/relay CODE DEVICE [BARCODE ...]
//          joins CODE, waits to be accepted, sends the barcodes, prints every message, and ends
//          once each barcode has its result (at once when it is given none).
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

if (args.Length > 0 && args[0] == "phone") return await Phone.RunAsync(args[1..]);

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseShutdownTimeout(TimeSpan.FromSeconds(1));
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
var app = builder.Build();
string Setting(string key, string name) => app.Configuration[key] ?? Path.Combine(AppContext.BaseDirectory, name);
var feedFile = Setting("feed", "feed.json");
var formFile = Setting("form", "support.json");
var reportsFile = app.Configuration["reports"] ?? "reports.txt";
var questions = new ConcurrentDictionary<string, string>();   // token → answer
var rooms = new ConcurrentDictionary<string, Room>();

app.UseWebSockets();
app.Map("/relay", async ctx =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    var protocol = ctx.WebSockets.WebSocketRequestedProtocols.Contains("barkod-protocol") ? "barkod-protocol" : null;
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync(protocol);
    await Relay.ServeAsync(new Peer(ws), rooms);
});

app.MapGet("/{**page}", async ctx =>
{
    if (ctx.Request.Query.ContainsKey("besleme"))
    {
        var site = $"{ctx.Request.Scheme}://{ctx.Request.Host}";
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync((await System.IO.File.ReadAllTextAsync(feedFile)).Replace("{site}", site));
    }
    else if (ctx.Request.Query.ContainsKey("destek"))
    {
        var form = JsonNode.Parse(await System.IO.File.ReadAllTextAsync(formFile))!.AsObject();
        int a = Random.Shared.Next(2, 10), b = Random.Shared.Next(2, 10);
        var token = Guid.NewGuid().ToString("N");
        questions[token] = (a + b).ToString();
        form["captcha"] = new JsonObject { ["soru"] = $"{a} + {b} kaç eder?", ["token"] = token };
        await ctx.Response.WriteAsJsonAsync(form);
    }
    else ctx.Response.StatusCode = 404;
});

app.MapPost("/{**page}", async ctx =>
{
    async Task Answer(int status, object body) { ctx.Response.StatusCode = status; await ctx.Response.WriteAsJsonAsync(body); }
    if (!ctx.Request.Query.ContainsKey("destek")) { ctx.Response.StatusCode = 404; return; }
    if (ctx.Request.Headers["X-AP-Asistan"] != "1") { await Answer(403, new { hata = "İstek programdan gelmedi." }); return; }
    JsonObject report;
    try { report = (await JsonNode.ParseAsync(ctx.Request.Body))!.AsObject(); }
    catch (Exception e) when (e is JsonException or InvalidOperationException or NullReferenceException)
    { await Answer(400, new { hata = "Bozuk istek." }); return; }
    string Text(string key) => report[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : "";

    if (Text("web").Length > 0) { await Answer(400, new { hata = "Bildirim reddedildi." }); return; }
    if (!questions.TryRemove(Text("token"), out var right) || Text("cevap") != right)
    { await Answer(422, new { hata = "Doğrulama cevabı yanlış; yeni soruyu yanıtlayın.", yenile = true }); return; }
    var form = JsonNode.Parse(await System.IO.File.ReadAllTextAsync(formFile))!.AsObject();
    foreach (var (key, field) in form["alanlar"]?.AsObject() ?? new JsonObject())
        if (field?["zorunlu"]?.GetValue<bool>() == true && Text(key).Length == 0)
        { await Answer(400, new { hata = $"\"{field["etiket"]}\" alanı zorunludur." }); return; }
    if (Text("mesaj").Length < (form["mesaj_en_az"]?.GetValue<int>() ?? 10))
    { await Answer(400, new { hata = "Mesaj çok kısa." }); return; }

    var lines = new StringBuilder($"--- {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n");
    foreach (var (key, value) in report)
        if (key is not ("token" or "cevap" or "web")) lines.Append($"{key}: {value}\n");
    await System.IO.File.AppendAllTextAsync(reportsFile, lines.ToString());
    await Answer(200, new { tamam = true, mesaj = "Bildiriminiz alındı, teşekkür ederiz." });
});

await app.RunAsync();
return 0;

sealed class Peer(WebSocket ws)
{
    private readonly SemaphoreSlim _lock = new(1, 1);

    public async Task SendAsync(object message)
    {
        var bytes = Encoding.UTF8.GetBytes(message is JsonNode n ? n.ToJsonString() : JsonSerializer.Serialize(message));
        await _lock.WaitAsync();
        try { if (ws.State == WebSocketState.Open) await ws.SendAsync(bytes, WebSocketMessageType.Text, true, default); }
        catch (WebSocketException) { }
        finally { _lock.Release(); }
    }

    /// <summary>Next text message as a JSON object; null when the socket closes.</summary>
    public async Task<JsonObject?> ReceiveAsync()
    {
        var buffer = new byte[16384];
        while (ws.State == WebSocketState.Open)
        {
            using var ms = new MemoryStream();
            WebSocketReceiveResult res;
            do
            {
                try { res = await ws.ReceiveAsync(buffer, default); }
                catch (WebSocketException) { return null; }
                if (res.MessageType == WebSocketMessageType.Close) return null;
                ms.Write(buffer, 0, res.Count);
            } while (!res.EndOfMessage);
            try { if (JsonNode.Parse(ms.ToArray()) is JsonObject o) return o; }
            catch (JsonException) { }
        }
        return null;
    }
}

sealed class Room(Peer host)
{
    public Peer Host { get; } = host;
    public Peer? Pending, Phone;
    public string Device = "";
}

static class Relay
{
    public static async Task ServeAsync(Peer me, ConcurrentDictionary<string, Room> rooms)
    {
        string? hostCode = null;
        Room? hosted = null, joined = null;
        try
        {
            while (await me.ReceiveAsync() is { } msg)
            {
                var type = msg["type"]?.ToString();
                var code = msg["code"]?.ToString() ?? "";
                switch (type)
                {
                    case "host_join" when hosted == null:
                        var room = rooms.GetOrAdd(code, _ => new Room(me));
                        if (room.Host != me) { await me.SendAsync(new { type = "room_full" }); break; }
                        (hosted, hostCode) = (room, code);
                        await me.SendAsync(new { type = "host_registered" });
                        break;
                    case "client_join" when joined == null:
                        if (!rooms.TryGetValue(code, out var target) || target.Phone != null)
                        { await me.SendAsync(new { type = "rejected" }); break; }
                        joined = target;
                        lock (target) { target.Pending = me; target.Device = msg["device"]?.ToString() ?? ""; }
                        await target.Host.SendAsync(new { type = "join_request", device = target.Device });
                        break;
                    case "join_accept" or "join_reject" when hosted?.Pending is { } phone:
                        var accept = type == "join_accept";
                        lock (hosted) { hosted.Pending = null; if (accept) hosted.Phone = phone; }
                        if (accept) await me.SendAsync(new { type = "client_joined", device = hosted.Device });
                        await phone.SendAsync(new { type = accept ? "joined" : "rejected" });
                        break;
                    case "barcode" when joined?.Phone == me:
                        await joined.Host.SendAsync(msg);
                        break;
                    case "result" or "host_state" when hosted?.Phone is { } paired:
                        await paired.SendAsync(msg);
                        break;
                }
            }
        }
        finally
        {
            if (hosted != null)
            {
                rooms.TryRemove(new KeyValuePair<string, Room>(hostCode!, hosted));
                foreach (var phone in new[] { hosted.Phone, hosted.Pending })
                    if (phone != null) await phone.SendAsync(new { type = "peer_left" });
            }
            if (joined != null)
            {
                var wasPhone = joined.Phone == me;
                lock (joined) { if (wasPhone) joined.Phone = null; if (joined.Pending == me) joined.Pending = null; }
                if (wasPhone) await joined.Host.SendAsync(new { type = "peer_left" });
            }
        }
    }
}

static class Phone
{
    public static async Task<int> RunAsync(string[] args)
    {
        if (args.Length < 3) { Console.Error.WriteLine("phone RELAY_URL CODE DEVICE [BARCODE ...]"); return 2; }
        var (url, code, device, barcodes) = (args[0], args[1], args[2], args[3..]);
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri(url), default);
        var me = new Peer(ws);
        async Task Send(object message) { Console.WriteLine("> " + JsonSerializer.Serialize(message)); await me.SendAsync(message); }
        await Send(new { type = "client_join", code, device });
        var results = -1;   // "joined" counts as the first answer
        while (await me.ReceiveAsync() is { } msg)
        {
            Console.WriteLine("< " + msg.ToJsonString());
            switch (msg["type"]?.ToString())
            {
                case "rejected": return 1;
                case "joined":
                    for (var i = 0; i < barcodes.Length; i++) await Send(new { type = "barcode", id = i + 1, code = barcodes[i] });
                    if (++results == barcodes.Length) return 0;
                    break;
                case "result" when ++results == barcodes.Length: return 0;
            }
        }
        Console.WriteLine("bağlantı kapandı");
        return 1;
    }
}
