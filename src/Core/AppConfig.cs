using System.Text.Json;

namespace TebligatBarkod.Core;

/// <summary>
/// Ayarlar: dosyadan okunur, komut satırı (--page, --relay, --proxy) dosyanın üstüne yazar.
/// </summary>
public sealed class AppConfig
{
    public string PageUrl { get; set; } = "https://syroria.com/barkod";
    public string RelayUrl { get; set; } = "wss://syroria.com/relay";
    public string ProxyUrl { get; set; } = "";   // "" = sistem proxy'si
    public string KeyMode { get; set; } = "paste";
    public bool KeyModeChosen { get; set; }      // kullanıcı kendisi seçti mi
    public bool InfoSeen { get; set; }           // bilgi penceresi ilk açılışta gösterildi mi

    private string _path = "";

    public static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TebligatBarkod", "settings.json");

    /// <param name="path">null = ApplicationData altındaki varsayılan dosya.</param>
    public static AppConfig Load(string[] args, string? path)
    {
        path ??= DefaultPath();
        AppConfig cfg;
        try { cfg = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path)) ?? new AppConfig(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { cfg = new AppConfig(); }
        cfg._path = path;
        for (var i = 0; i + 1 < args.Length; i++)
        {
            switch (args[i])
            {
                case "--page": cfg.PageUrl = args[++i]; break;
                case "--relay": cfg.RelayUrl = args[++i]; break;
                case "--proxy": cfg.ProxyUrl = args[++i]; break;
            }
        }
        return cfg;
    }

    /// <summary>Kullanıcının seçimlerini yazar; adresler dosyadaki gibi kalır (komut satırı kalıcı değildir).</summary>
    public void Save()
    {
        var stored = Load([], _path);
        stored.KeyMode = KeyMode;
        stored.KeyModeChosen = KeyModeChosen;
        stored.InfoSeen = InfoSeen;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Sayfa adresinin şema + host (+ port) kısmı.</summary>
    public string SiteUrl() => new Uri(PageUrl).GetLeftPart(UriPartial.Authority);

    /// <summary>Sayfa adresine ?besleme=1 eklenmiş besleme ucu.</summary>
    public string FeedUrl() => PageUrl.TrimEnd('/') + "/?besleme=1";
}
