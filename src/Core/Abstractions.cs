namespace TebligatBarkod.Core;

/// <summary>Link durumu.</summary>
public enum Link
{
    Connecting,
    Online,
    Offline,
    Idle
}

/// <summary>
/// Sonuc durum degerleri.
/// </summary>
public static class Status
{
    /// <summary>
    /// These strings are the fixed result set; callers compare them literally, so keep values
    /// stable.
    /// </summary>
    public const string Sent = "sent";
    public const string UyapNotReady = "uyap_not_ready";
    public const string Error = "error";
}
