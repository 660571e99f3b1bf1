using System.Threading;
using System.Threading.Tasks;

namespace TebligatBarkod.Core;

/// <summary>
/// Gonderim implementasyonu: barkodlari hedef pencereye tuslar.
/// </summary>
public interface IKeySender
{
    /// <summary>Hedef pencere hazir mi.</summary>
    bool IsTargetReady();

    /// <summary>
    /// Tek barkodu gonderir. true = kabul edildi.
    /// false = hazir degil/dogrulanamadi/reddedildi.
    /// </summary>
    Task<bool> TypeAsync(string code, CancellationToken ct);
}
