/*
 * Builds an integration's logo address and downloads it into an Avalonia bitmap, returning null
 * with a logged warning on an HTTP error status or any exception.
 */
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Microsoft.Extensions.Logging;

namespace Ralneren.Csta.UniConnect.Desktop.Services;

internal static class IntegrationLogoLoader
{
    public static string BuildUrl(string apiServer, string integrationKey, bool darkMode = false)
    {
        // Trailing slashes are trimmed so the path never doubles one: server "srv/" with key
        // "acme" in dark mode gives "srv/images/thirdparty/acme_logo_white.png".
        return $"{apiServer.TrimEnd('/')}/images/thirdparty/{integrationKey}_logo{(darkMode ? "_white" : string.Empty)}.png";
    }

    public static async Task<Bitmap?> LoadAsync(string url, ILogger? logger = null)
    {
        try
        {
            using var response = await Http.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                logger?.LogWarning("Integration logo {url} returned HTTP {status}.", url, (int)response.StatusCode);
                return null;
            }

            var bytes = await response.Content.ReadAsByteArrayAsync();
            using var stream = new MemoryStream(bytes);
            return new Bitmap(stream);
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Could not load integration logo from {url}.", url);
            return null;
        }
    }

    /// <summary>
    /// One client is shared by all calls. A timeout surfaces as an exception, so LoadAsync returns
    /// null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
}
