using Microsoft.AspNetCore.Http;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Media;

namespace DorlaLio.Application.Interfaces;

/// <summary>
/// SaveAsync accepts images only, while SaveAttachmentAsync also accepts documents. Choose by what
/// the upload is for. OpenReadAsync returns null, not a tuple, for a missing file or a foreign URL,
/// so callers must check for null before reading the stream.
/// </summary>
public interface IFileStorageService
{
    /// <summary>Validates and saves an image file. Returns the public URL and relative path.</summary>
    Task<ApiResponse<FileUploadResultDto>> SaveAsync(
        IFormFile file, string userId, string publicBaseUrl);

    /// <summary>
    /// Validates and saves a chat-attachment file. Accepts images (jpeg/png/webp/gif)
    /// AND documents (pdf, doc/docx, xls/xlsx, csv, txt, zip). Returns the same
    /// FileUploadResultDto but <c>Kind</c> is one of "image"/"document".
    /// </summary>
    Task<ApiResponse<FileUploadResultDto>> SaveAttachmentAsync(
        IFormFile file, string userId, string publicBaseUrl);

    /// <summary>
    /// Opens a stream + content type for a file the SERVER wrote under
    /// <c>wwwroot/uploads/</c>. Path traversal is rejected — only paths that
    /// resolve INSIDE the uploads root are returned. Returns null when the
    /// file doesn't exist or the URL doesn't point at our uploads tree
    /// (e.g. points at a third-party host — caller should proxy from origin).
    /// </summary>
    Task<(System.IO.Stream Stream, string ContentType)?> OpenReadAsync(
        string publicUrl, CancellationToken cancellationToken = default);
}
