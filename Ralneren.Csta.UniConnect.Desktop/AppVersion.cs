using System.Reflection;

namespace Ralneren.Csta.UniConnect.Desktop;

internal static class AppVersion
{
    /// <summary>The version of the desktop assembly as major.minor.build, for example 1.0.0.</summary>
    public static string Current { get; } =
        typeof(AppVersion).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
