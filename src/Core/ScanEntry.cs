namespace TebligatBarkod.Core;

/// <summary>Tek bir tarama kaydı: zaman, kod ve sonuç.</summary>
public sealed record ScanEntry(DateTime Time, string Code, string Outcome);
