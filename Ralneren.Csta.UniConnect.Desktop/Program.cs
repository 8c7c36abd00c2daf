using Avalonia;
using Ralneren.Csta.UniConnect.Desktop.TelProtocol;
using Velopack;

namespace Ralneren.Csta.UniConnect.Desktop;

internal static class Program
{
    /// <summary>
    /// A second launch hands its tel: argument to the running instance and exits; the first one
    /// holds the single-instance mutex for as long as the desktop lifetime runs.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build().Run();

        using var mutex = new Mutex(true, SingleInstance.MutexName, out var isFirstInstance);
        if (!isFirstInstance)
        {
            SingleInstance.SignalExistingInstance(args.FirstOrDefault(TelUri.IsTelUri));
            return;
        }

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
