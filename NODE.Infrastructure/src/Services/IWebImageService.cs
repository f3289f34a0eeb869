using ImageMagick;

namespace NODE.Infrastructure.Services;

/// <summary>
/// Service for managing image files.
/// </summary>
public interface IWebImageService
{
    /// <summary>
    /// Event that is raised when cloud activity occurs.
    /// </summary>
    event EventHandler? CloudActivity;

    /// <summary>
    /// Downloads a background image from the blob storage.
    /// </summary>
    /// <param name="blobName">The id of the image file in the blob</param>
    /// <returns>The image as a MagickImage object</returns>
    Task<MagickImage> DownloadBackgroundFromBlob(string blobName);

    /// <summary>
    /// Downloads an image from the blob storage.
    /// </summary>
    /// <param name="blobName">The id of the image file in the blob</param>
    /// <returns>The image as a MagickImage object</returns>
    Task<MagickImage> DownloadImageFromBlob(string blobName);
}
