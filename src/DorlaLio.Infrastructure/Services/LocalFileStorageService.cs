/*
 * Stores uploaded files on local disk under the content root plus the configured upload path, in
 * year/month subfolders. Each upload gets a random GUID file name. Each saved file gets a
 * MediaAsset row in the database, and the caller gets back a public URL built from the supplied
 * base URL. OpenReadAsync maps such a URL back to a file on disk. It only accepts URLs whose path
 * begins with "/uploads/", so a saved file can be read back only when the base URL passed at save
 * time supplies that path prefix.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Media;
using DorlaLio.Application.Interfaces;
using DorlaLio.Application.Settings;
using DorlaLio.Domain.Entities;
using DorlaLio.Infrastructure.Data;

namespace DorlaLio.Infrastructure.Services;

/// <summary>
/// File storage on local disk, behind the file storage interface.
/// </summary>
public class LocalFileStorageService : IFileStorageService
{
    /// <summary>
    /// Holds the size limit, the allowed extension lists and the upload folder that every method
    /// reads.
    /// </summary>
    private readonly FileStorageSettings _settings;
    private readonly IWebHostEnvironment _environment;
    /// <summary>
    /// Used only to record a MediaAsset row for each successful save.
    /// </summary>
    private readonly AppDbContext _db;

    public LocalFileStorageService(IOptions<FileStorageSettings> settings, IWebHostEnvironment environment, AppDbContext db)
    {
        _settings = settings.Value;
        _environment = environment;
        _db = db;
    }

    public async Task<ApiResponse<FileUploadResultDto>> SaveAsync(IFormFile file, string? userId, string publicBaseUrl)
    {
        // An empty upload is rejected before any folder or file is created.
        if (file.Length == 0)
            return ApiResponse<FileUploadResultDto>.Fail("File is empty.");

        if (file.Length > _settings.MaxFileSizeBytes)
            return ApiResponse<FileUploadResultDto>.Fail($"File exceeds maximum size of {_settings.MaxFileSizeBytes / (1024 * 1024)} MB.");

        // The extension keeps its dot and is lower-cased, so "Photo.JPG" is matched as ".jpg"
        // against the allowed lists.
        var extension = Path.GetExtension(file.FileName).ToLowerInvariant();
        var isImage = _settings.AllowedImageExtensions.Contains(extension);
        var isVideo = _settings.AllowedVideoExtensions.Contains(extension);

        if (!isImage && !isVideo)
            return ApiResponse<FileUploadResultDto>.Fail("Unsupported file type. Allowed: images (jpg, png, webp, gif) or videos (mp4, webm, mov).");

        // If an extension appears in both lists, it is labelled "video".
        var kind = isVideo ? "video" : "image";
        // The "N" format gives 32 hex digits with no hyphens. The client's file name is never used
        // on disk, only stored in the record and the response.
        var storedName = $"{Guid.NewGuid():N}{extension}";
        var rootPath = Path.Combine(_environment.ContentRootPath, _settings.UploadPath);
        var relativeFolder = Path.Combine(DateTime.UtcNow.ToString("yyyy"), DateTime.UtcNow.ToString("MM"));
        var folderPath = Path.Combine(rootPath, relativeFolder);
        // Does nothing if the month folder already exists.
        Directory.CreateDirectory(folderPath);

        var fullPath = Path.Combine(folderPath, storedName);
        // The stream is disposed before the database save, so the file is fully written and closed
        // by the time its record exists.
        await using (var stream = File.Create(fullPath))
        {
            await file.CopyToAsync(stream);
        }

        // Backslashes become forward slashes so a Windows path such as "yyyy\MM\name.png" becomes
        // valid URL segments.
        var relativeUrl = Path.Combine(relativeFolder, storedName).Replace('\\', '/');
        // Trimming the trailing slash avoids "//" when the base URL already ends with "/".
        var publicUrl = $"{publicBaseUrl.TrimEnd('/')}/{relativeUrl}";

        var asset = new MediaAsset
        {
            Id = Guid.NewGuid(),
            FileName = file.FileName,
            Url = publicUrl,
            ContentType = file.ContentType,
            UploadedByUserId = userId,
            UploadedAt = DateTime.UtcNow,
            SizeBytes = file.Length,
        };
        _db.MediaAssets.Add(asset);
        await _db.SaveChangesAsync();

        return ApiResponse<FileUploadResultDto>.Ok(new FileUploadResultDto
        {
            Url = publicUrl,
            FileName = file.FileName,
            ContentType = file.ContentType,
            SizeBytes = file.Length,
            Kind = kind,
            MediaAssetId = asset.Id,
        }, "File uploaded.");
    }

    /// <summary>
    /// Same validation, storage and recording as SaveAsync, but it accepts images and document
    /// extensions instead of videos, and it always takes a user id.
    /// </summary>
    public async Task<ApiResponse<FileUploadResultDto>> SaveAttachmentAsync(IFormFile file, string userId, string publicBaseUrl)
    {
        if (file.Length == 0)
            return ApiResponse<FileUploadResultDto>.Fail("File is empty.");

        if (file.Length > _settings.MaxFileSizeBytes)
            return ApiResponse<FileUploadResultDto>.Fail($"File exceeds maximum size of {_settings.MaxFileSizeBytes / (1024 * 1024)} MB.");

        var extension = Path.GetExtension(file.FileName).ToLowerInvariant();
        var isImage = _settings.AllowedImageExtensions.Contains(extension);
        var isDocument = _settings.AllowedDocumentExtensions.Contains(extension);

        if (!isImage && !isDocument)
            return ApiResponse<FileUploadResultDto>.Fail("Unsupported file type. Allowed: images, PDF, Word, or Excel.");

        // When an extension is in both lists, image wins here.
        var kind = isImage ? "image" : "document";
        var storedName = $"{Guid.NewGuid():N}{extension}";
        var rootPath = Path.Combine(_environment.ContentRootPath, _settings.UploadPath);
        var relativeFolder = Path.Combine(DateTime.UtcNow.ToString("yyyy"), DateTime.UtcNow.ToString("MM"));
        var folderPath = Path.Combine(rootPath, relativeFolder);
        Directory.CreateDirectory(folderPath);

        var fullPath = Path.Combine(folderPath, storedName);
        await using (var stream = File.Create(fullPath))
            await file.CopyToAsync(stream);

        var relativeUrl = Path.Combine(relativeFolder, storedName).Replace('\\', '/');
        var publicUrl = $"{publicBaseUrl.TrimEnd('/')}/{relativeUrl}";

        var asset = new MediaAsset
        {
            Id = Guid.NewGuid(),
            FileName = file.FileName,
            Url = publicUrl,
            ContentType = file.ContentType,
            UploadedByUserId = userId,
            UploadedAt = DateTime.UtcNow,
            SizeBytes = file.Length,
        };
        _db.MediaAssets.Add(asset);
        await _db.SaveChangesAsync();

        return ApiResponse<FileUploadResultDto>.Ok(new FileUploadResultDto
        {
            Url = publicUrl,
            FileName = file.FileName,
            ContentType = file.ContentType,
            SizeBytes = file.Length,
            Kind = kind,
            MediaAssetId = asset.Id,
        }, "File uploaded.");
    }

    /// <summary>
    /// Every rejected case returns null rather than throwing, so callers treat an unknown URL and a
    /// missing file the same way.
    /// </summary>
    public Task<(Stream Stream, string ContentType)?> OpenReadAsync(string publicUrl, CancellationToken cancellationToken = default)
    {
        // Relative URLs are refused because only an absolute URI exposes AbsolutePath.
        if (!Uri.TryCreate(publicUrl, UriKind.Absolute, out var uri))
            return Task.FromResult<(Stream, string)?>(null);

        var path = uri.AbsolutePath;
        if (!path.StartsWith("/uploads/", StringComparison.OrdinalIgnoreCase))
            return Task.FromResult<(Stream, string)?>(null);

        // For example, "/uploads/yyyy/MM/name.png" becomes "yyyy/MM/name.png" with the platform's
        // separator.
        var relative = path["/uploads/".Length..].Replace('/', Path.DirectorySeparatorChar);
        // Any ".." sequence is refused before a path is built.
        if (relative.Contains("..", StringComparison.Ordinal))
            return Task.FromResult<(Stream, string)?>(null);

        var rootPath = Path.GetFullPath(Path.Combine(_environment.ContentRootPath, _settings.UploadPath));
        // GetFullPath resolves the combined path, and the prefix test on the next line rejects
        // anything that resolves outside the upload root.
        var fullPath = Path.GetFullPath(Path.Combine(rootPath, relative));
        if (!fullPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase) || !File.Exists(fullPath))
            return Task.FromResult<(Stream, string)?>(null);

        // The content type comes from the URL path's extension. Unknown extensions are served as
        // "application/octet-stream".
        var contentType = new FileExtensionContentTypeProvider().TryGetContentType(path, out var knownType)
            ? knownType
            : "application/octet-stream";

        // The opened stream goes to the caller, who must dispose it.
        Stream stream = File.OpenRead(fullPath);
        return Task.FromResult<(Stream, string)?>((stream, contentType));
    }
}
