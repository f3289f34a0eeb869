/*
 * Downloads images and backgrounds from the web API by blob name and decodes the returned bytes
 * with ImageMagick. Both methods issue a GET with the name as a query parameter and differ only in
 * the endpoint.
 */
using ImageMagick;
using System.Net.Http;

namespace NODE.Infrastructure.Services
{
    public class WebImageService : IWebImageService
    {
        private readonly ILoggerService _loggerService;
        private readonly HttpClient _httpClient;
        public event EventHandler? CloudActivity;
        private readonly string _loggerPrefix = "WEB:IMAGE";

        public WebImageService(ILoggerService loggerService, HttpClient httpClient)
        {
            _loggerService = loggerService;
            _httpClient = httpClient;
        }

        /// <summary>
        /// Returns null for any non-success status. On success the response stream is decoded into
        /// a MagickImage, so bytes that do not form a readable image throw from the MagickImage
        /// constructor.
        /// </summary>
        public async Task<MagickImage?> DownloadImageFromBlob(string blobName)
        {
            _loggerService.Log($"Downloading image from blob: {blobName}", _loggerPrefix);
            var response = await _httpClient.GetAsync($"Image/GetImage?blobName={blobName}");
            if (response.IsSuccessStatusCode)
            {
                var stream = await response.Content.ReadAsStreamAsync();
                return new MagickImage(stream);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Follows the same flow as DownloadImageFromBlob against the background endpoint.
        /// </summary>
        public async Task<MagickImage?> DownloadBackgroundFromBlob(string blobName)
        {
            _loggerService.Log($"Downloading background from blob: {blobName}", _loggerPrefix);
            var response = await _httpClient.GetAsync($"Image/GetBackground?blobName={blobName}");
            if (response.IsSuccessStatusCode)
            {
                var stream = await response.Content.ReadAsStreamAsync();
                return new MagickImage(stream);
            }
            else
            {
                return null;
            }
        }
    }
}
