namespace TebligatBarkod.Core;

/// <summary>Relay mesajlarındaki değerlerin kuralları.</summary>
public static class Protocol
{
    /// <summary>Barkod kimliği: 1..int.MaxValue (çağıran int'e çevirir).</summary>
    public static bool IsId(long id) => id >= 1 && id <= int.MaxValue;

    /// <summary>Barkod: 1..64 ASCII harf veya rakam; UYAP'a yazılan metin tuş taşımaz.</summary>
    public static bool IsBarcode(string? code)
        => code is { Length: >= 1 and <= 64 } && code.All(c => c < 128 && char.IsLetterOrDigit(c));
}
