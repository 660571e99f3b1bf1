namespace TebligatBarkod.Core;

/// <summary>Sunucunun onayladığı karar — kaydın <c>durum</c> alanıyla aynı dize.</summary>
public static class HostState
{
    public const string Ready = "ready";
    public const string UyapNotReady = "uyap_not_ready";
    public const string Paused = "paused";
}
