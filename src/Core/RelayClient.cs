using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace TebligatBarkod.Core;

/// <summary>
/// Relay'e outbound WebSocket açar; kodla odaya katılır; mesaj alır/gönderir.
/// Kopunca backoff ile sonsuz yeniden bağlanır. Olaylar arka plan thread'inden tetiklenir.
/// </summary>
public sealed class RelayClient
{
    private readonly string _url;
    private readonly string _proxy;   // "" = sistem proxy'si; doluysa elle adres (örn. http://proxy.example:8080)
    private string _code;
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    private CancellationTokenSource? _wake;
    private Task? _loop;
    private bool _reconnectNow;
    private volatile bool _sleeping;                  // röle uykuda; döngü _resume'u bekler
    private TaskCompletionSource? _resume;            // Wake(): beklemeyi bırakır, uyku başına taze

    /// <summary>Bağlantı durumu değişti.</summary>
    public event Action<Link>? LinkChanged;
    /// <summary>Bekleyen istemci var. Parametre: istemcinin bildirdiği cihaz adı.</summary>
    public event Action<string>? JoinRequested;
    /// <summary>Eşleştirme onaylandı; artık barkod kabul ediliyor.</summary>
    public event Action<string>? ClientJoined;
    public event Action? PeerLeft;
    public event Action<int, string>? BarcodeReceived;
    public event Action? CodeInUse;          // oda dolu → aday yenile

    public string Code => _code;
    public string? LastError { get; private set; }   // kullanıcıya/loga düşen kök neden
    public int Attempt { get; private set; }          // 0 = ilk deneme

    public RelayClient(string url, string code, string proxy = "")
    {
        _url = url;
        _proxy = proxy;
        _code = code;
    }

    public void Start()
    {
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => RunAsync(_cts.Token));
    }

    public async Task StopAsync()
    {
        _cts?.Cancel();
        try { _ws?.Abort(); } catch { }
        if (_loop != null) try { await _loop.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
    }

    /// <summary>Uykuda mı; menü durum metni bundan okur.</summary>
    public bool Sleeping => _sleeping;

    /// <summary>
    /// Uyku: açık bağlantıyı ve bekleyen yeniden bağlanma gecikmesini keser;
    /// döngü Wake() gelene kadar bağlanmaz.
    /// </summary>
    public void Sleep()
    {
        // A fresh completion source is made before the flag is set, so the loop never waits on one
        // that an earlier Wake() already completed. Continuations run asynchronously, so Wake()
        // does not run the loop inline on the caller's thread.
        _resume = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _sleeping = true;
        // This cuts a pending backoff delay, so the loop reaches the sleep gate without waiting
        // out the delay.
        try { _wake?.Cancel(); } catch { }     // bekleniyorsa hemen uykuya dön
        try { _ws?.Abort(); } catch { }        // açık bağlantı da kapansın
    }

    /// <summary>Uykudan çık; döngü yeniden bağlanır.</summary>
    public void Wake()
    {
        _sleeping = false;
        _resume?.TrySetResult();
    }

    /// <returns>Uyku bitti; false = uykudayken kapanıyor, iptal.</returns>
    private async Task<bool> SleepGateAsync(CancellationToken ct)
    {
        if (!_sleeping) return true;
        // Uykudayken eski deneme sayacı ve son hata "pasif" durumuna bulaşmasın.
        // Pasif = biz bilerek bağlı değiliz; ne deniyoruz ne bekliyoruz. Uyanınca
        // bağlantı kendiliğinden taze kurulur.
        LastError = null;
        Attempt = 0;
        _ws = null;
        LinkChanged?.Invoke(Link.Idle);
        // Without a completion source, a new one that never completes is awaited, so only shutdown
        // through ct ends the wait.
        try { await (_resume ?? new TaskCompletionSource()).Task.WaitAsync(ct); }
        catch (OperationCanceledException) { return false; }
        return true;
    }

    public void Reconnect(string newCode)
    {
        _code = newCode;
        // While asleep there is no socket or delay to cut. Waking is enough, and the loop picks up
        // the new _code on its next connect.
        if (_sleeping) { Wake(); return; }     // uykudaysak aday oda için uyanış yeterli
        _reconnectNow = true;
        // This breaks out of a backoff delay. Aborting the socket below ends a live receive loop,
        // so either way the next pass connects with the new code.
        try { _wake?.Cancel(); } catch { }
        try { _ws?.Abort(); } catch { }        // bekleme/döngü yeni kodla bağlansın diye kapat
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            if (_sleeping)
            {
                // A false result means shutdown was requested while asleep, so the loop exits
                // instead of connecting.
                if (!await SleepGateAsync(ct)) break;
                attempt = 0;                   // uykudan çıkan bağlantı bayat denemelerle gecikmesin
            }
            using var ws = new ClientWebSocket();
            ws.Options.AddSubProtocol("barkod-protocol");
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            ws.Options.Proxy = CreateProxy(_proxy);
            _ws = ws;
            // This is reset on every attempt, so a registration from an earlier socket cannot
            // reset the backoff counter.
            _registered = false;
            LinkChanged?.Invoke(Link.Connecting);
            try
            {
                await ws.ConnectAsync(new Uri(_url), ct);
                LastError = null;
                await SendOnAsync(ws, new { type = "host_join", code = _code }, ct);
                await ReceiveLoopAsync(ws, ct);
                // normal kapanış → backoff'a gir
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception e)
            {
                LastError = Describe(e);
            }
            // A drop caused by Sleep() is intended. It skips the Offline event, the attempt count
            // and the backoff, and goes straight to the sleep gate.
            if (_sleeping) { _reconnectNow = false; continue; }   // uykuya geçerken kopma; sayaç/backoff yok
            // Kayıt alındıysa (host_registered) sayaç baştan başlar.
            if (_registered) attempt = 0;
            // Attempt is reported one-based here, while the local counter starts at zero.
            Attempt = attempt + 1;
            _ws = null;
            LinkChanged?.Invoke(Link.Offline);

            // A code change from Reconnect() skips the backoff and retries at once with the
            // counter cleared.
            if (_reconnectNow)
            {   // yeni aday kodla hemen dene
                _reconnectNow = false;
                attempt = 0;
                continue;
            }

            // The delay doubles per failure and is capped at 30 s. With attempt 0..5 it is 1, 2,
            // 4, 8, 16, then 30 s (32 capped), and 30 s for every later attempt.
            var delay = TimeSpan.FromSeconds(Math.Min(30, 1 << Math.Min(attempt, 5)));
            attempt++;
            // Reconnect() bu beklemeyi de kesebilsin diye ayrı, ama dış ct'ye bağlı bir token
            var wakeCts = _wake = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                await Task.Delay(delay, _wake.Token);   // Reconnect() bu beklemeyi de iptal eder
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of the outer token stops the loop. A cancel through _wake
                // alone falls through and the loop retries.
                break;
            }
            catch (OperationCanceledException)
            {
                // wake (yeni kodla bağlan) → döngü başına dön
            }
            finally
            {
                wakeCts.Dispose();
                _wake = null;
            }
            // This clears a Reconnect() request that arrived during the delay, since the next pass
            // already uses the new code.
            _reconnectNow = false;
        }
    }

    private bool _registered;   // host_registered alındı mı = relay'de oda oluştu

    /// <summary>
    /// Dolu → elle verilen adres, boş → sistem proxy'si; ikisinde de
    /// varsayılan ağ kimlik bilgileri kullanılır.
    /// </summary>
    public static IWebProxy CreateProxy(string custom)
    {
        if (!string.IsNullOrWhiteSpace(custom))
            return new WebProxy(custom) { Credentials = CredentialCache.DefaultNetworkCredentials };
        var p = WebRequest.GetSystemWebProxy();
        p.Credentials = CredentialCache.DefaultNetworkCredentials;
        return p;
    }

    /// <summary>Hatayı gerçek nedeninden okunur yap (iç içe gelen sebeple birlikte).</summary>
    private static string Describe(Exception e)
    {
        // The base exception gives the root cause. Control characters become spaces so the text
        // stays on one line in the UI and the log.
        var msg = new string(e.GetBaseException().Message.Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        // Socket errors often carry the real network reason in the inner exception. It is appended
        // only when it is not already in the text.
        if (e is WebSocketException && e.InnerException != null && !msg.Contains(e.InnerException.Message))
            msg += " / " + e.InnerException.Message;
        return msg.Length > 160 ? msg[..160] : msg;
    }

    private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[8192];
        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            using var ms = new MemoryStream();
            WebSocketReceiveResult res;
            do
            {
                res = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                if (res.MessageType == WebSocketMessageType.Close)
                {
                    LastError = "Sunucu bağlantıyı kapattı (" + res.CloseStatus + (string.IsNullOrEmpty(res.CloseStatusDescription) ? "" : ": " + res.CloseStatusDescription) + ")";
                    return;
                }
                // Messages above 16384 bytes end the receive loop. The caller treats this as a
                // normal close and goes into backoff.
                if (ms.Length + res.Count > 16384) return; // aşırı büyük
                ms.Write(buffer, 0, res.Count);
            } while (!res.EndOfMessage);

            // Only text frames are parsed. Binary messages are read fully and then dropped.
            if (res.MessageType != WebSocketMessageType.Text) continue;
            Dispatch(ms.ToArray());
        }
    }

    private void Dispatch(byte[] data)
    {
        try
        {
            using var doc = JsonDocument.Parse(data);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("type", out var typeEl) || typeEl.ValueKind != JsonValueKind.String) return;

            switch (typeEl.GetString())
            {
                case "host_registered":
                    _registered = true;
                    Attempt = 0;
                    LastError = null;
                    LinkChanged?.Invoke(Link.Online);
                    break;
                // With no subscriber the guard fails, no case matches, and the message is ignored.
                case "room_full" when CodeInUse is { } full:
                    full();
                    break;
                case "join_request" when JoinRequested is { } req:
                    req(Str(root, "device") ?? "Bilinmeyen Cihaz");
                    break;
                case "client_joined" when ClientJoined is { } joined:
                    joined(Str(root, "device") ?? "Bilinmeyen Cihaz");
                    break;
                case "peer_left" when PeerLeft is { } left:
                    left();
                    break;
                case "barcode":
                    // The id and the barcode must both pass the Protocol checks, or the message is
                    // dropped without an event.
                    if (!root.TryGetProperty("id", out var idEl) || !idEl.TryGetInt64(out var id) ||
                        !Protocol.IsId(id)) break;
                    var code = Str(root, "code");
                    if (!Protocol.IsBarcode(code)) break;
                    if (BarcodeReceived is { } r) r((int)id, code!);
                    break;
            }
        }
        catch { /* zehirli/bozuk mesaj → düşür */ }
    }

    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Mesajı açık bağlantı üzerinden gönderir.</summary>
    public async Task<bool> SendAsync(object message)   // false = gönderilemedi
    {
        // The field is copied to a local first, because the loop may set _ws to null at any time.
        var ws = _ws;
        if (ws == null || ws.State != WebSocketState.Open) return false;
        // Before Start() there is no token source, so the send cannot be cancelled.
        try { await SendOnAsync(ws, message, _cts?.Token ?? CancellationToken.None); return true; }
        catch { return false; }
    }

    private readonly SemaphoreSlim _sendLock = new(1, 1);

    private async Task SendOnAsync(ClientWebSocket ws, object message, CancellationToken ct)
    {
        var payload = JsonSerializer.Serialize(message);
        var bytes = Encoding.UTF8.GetBytes(payload);
        // ClientWebSocket allows only one send at a time. host_join from the loop and SendAsync
        // from callers can overlap, so all sends are serialized here.
        await _sendLock.WaitAsync(ct);
        try
        {
            await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);
        }
        finally
        {
            _sendLock.Release();
        }
    }
}
