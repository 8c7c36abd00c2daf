using Avalonia.Media.Imaging;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Ralneren.Csta.UniConnect.Desktop.Services
{
    /// <summary>
    /// Resolves the caller-card integration logo for an integration key by loading
    /// the ThirdParty logo by URL from the API server.
    /// </summary>
    internal static class IntegrationLogoLoader
    {
        // One reusable client — never disposed (the app lives for the whole session).
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        /// <summary>
        /// The <c>_white</c> suffix marks the variant for a dark-mode card.
        /// </summary>
        public static string BuildUrl(string apiServer, string integrationKey, bool darkMode = false) =>
            $"{apiServer.TrimEnd('/')}/images/thirdparty/{integrationKey}_logo{(darkMode ? "_white" : string.Empty)}.png";

        /// <summary>
        /// Returns null for a non-success status, a request over the 10-second timeout, a network
        /// error or image data the Bitmap cannot decode; the logger is optional.
        /// </summary>
        public static async Task<Bitmap> LoadAsync(string url, ILogger logger = null)
        {
            try
            {
                using var response = await Http.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                {
                    logger?.LogWarning("Integration logo {url} returned HTTP {status}.", url, (int)response.StatusCode);
                    return null;
                }

                // The body is buffered into a seekable MemoryStream, so the Bitmap is decoded
                // before the response is disposed.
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
    }
}
