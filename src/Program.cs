using TebligatBarkod.Core;

namespace TebligatBarkod;

/// <summary>
/// Program açıkken ikinci bir kopya açılmasını önler.
/// </summary>
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Mutex adı oturuma özgüdür (Local\).
        // Because the mutex is created already owned, `created` is true only for the first
        // process. The using block keeps the mutex alive for the whole message loop, so any later
        // launch sees `created` as false.
        using (var mutex = new Mutex(true, "Local\\TebligatBarkodPc", out var created))
        {
            if (!created)
            {
                // The message box is shown before `Initialize`, so it uses the default visual
                // settings rather than the app's.
                System.Windows.Forms.MessageBox.Show(
                    "Program zaten çalışıyor. Sağ alt köşedeki bildirim alanında simgesini bulabilirsiniz.",
                    "AdaletPortal Asistan",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                // This copy exits without building any UI. The using block then releases this
                // process's mutex handle.
                return;
            }
            // Visual styles and the DPI mode must be set before the first form is constructed on
            // the next lines.
            ApplicationConfiguration.Initialize();
            // Async köprü geri dönüşleri UI iş parçacığına bu bağlamla taşınır.
            System.Threading.SynchronizationContext.SetSynchronizationContext(
                new System.Windows.Forms.WindowsFormsSynchronizationContext());
            // `Run` blocks until the tray app exits. Only then is the mutex disposed, so a new
            // copy can start after that point.
            System.Windows.Forms.Application.Run(new Ui.TrayApp(AppConfig.Load(args, null)));
        }
    }
}

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}
