/*
 * Provides the same IFileStorageService contract backed by a Google Drive folder, using a service
 * account's credentials. An upload creates the Drive file, grants anyone-with-the-link read
 * access, builds a display or download URL from the file id, and saves a MediaAsset row. If a
 * later step fails, the Drive file already created is deleted. OpenReadAsync works in reverse: it
 * pulls the file id out of a stored URL, fetches the MIME type, and then downloads the content
 * into memory. The DriveService is created lazily on first use.
 */
using System.IO;
using System.Text.RegularExpressions;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Media;
using DorlaLio.Application.Interfaces;
using DorlaLio.Application.Settings;
using DorlaLio.Domain.Entities;
using DorlaLio.Infrastructure.Data;

namespace DorlaLio.Infrastructure.Services;

/// <summary>
/// Uploads images and videos to a Google Drive folder (service account) and returns public display URLs.
/// </summary>
public class GoogleDriveFileStorageService : IFileStorageService
{
    private static readonly Regex DriveFileIdRegex = new(
        @"(?:/d/|id=|googleusercontent\.com/d/)([a-zA-Z0-9_-]{10,})",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private readonly FileStorageSettings _settings;
    private readonly AppDbContext _db;
    private readonly IWebHostEnvironment _environment;
    private readonly ILogger<GoogleDriveFileStorageService> _logger;
    /// <summary>
    /// Not created until the first Drive call, so a missing credentials file surfaces at upload or
    /// download time rather than at construction.
    /// </summary>
    private readonly Lazy<DriveService> _drive;

    public GoogleDriveFileStorageService(
        IOptions<FileStorageSettings> settings,
        AppDbContext db,
        IWebHostEnvironment environment,
        ILogger<GoogleDriveFileStorageService> logger)
    {
        _settings = settings.Value;
        _db = db;
        _environment = environment;
        _logger = logger;
        _drive = new Lazy<DriveService>(CreateDriveService);
    }

    public async Task<ApiResponse<FileUploadResultDto>> SaveAsync(IFormFile file, string userId, string publicBaseUrl)
    {
        if (file.Length == 0)
            return ApiResponse<FileUploadResultDto>.Fail("File is empty.");

        if (file.Length > _settings.MaxFileSizeBytes)
            return ApiResponse<FileUploadResultDto>.Fail($"File exceeds maximum size of {_settings.MaxFileSizeBytes / 1024 / 1024} MB.");

        var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
        var isImage = _settings.AllowedImageExtensions.Contains(ext);
        var isVideo = _settings.AllowedVideoExtensions.Contains(ext);

        if (!isImage && !isVideo)
            return ApiResponse<FileUploadResultDto>.Fail(
                "Unsupported file type. Allowed: images (jpg, png, webp, gif) or videos (mp4, webm, mov).");

        var kind = isVideo ? "video" : "image";
        // isImage is passed separately from kind. An extension in both lists gets kind "video",
        // but BuildPublicUrl still gives it the image URL.
        return await UploadAndRecordAsync(file, userId, kind, isImage: isImage);
    }

    public async Task<ApiResponse<FileUploadResultDto>> SaveAttachmentAsync(IFormFile file, string userId, string publicBaseUrl)
    {
        if (file.Length == 0)
            return ApiResponse<FileUploadResultDto>.Fail("File is empty.");

        if (file.Length > _settings.MaxFileSizeBytes)
            return ApiResponse<FileUploadResultDto>.Fail($"File exceeds maximum size of {_settings.MaxFileSizeBytes / 1024 / 1024} MB.");

        var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
        var isImage = _settings.AllowedImageExtensions.Contains(ext);
        var isDocument = _settings.AllowedDocumentExtensions.Contains(ext);

        if (!isImage && !isDocument)
            return ApiResponse<FileUploadResultDto>.Fail(
                "Unsupported file type. Allowed: images, PDF, Word, or Excel.");

        var kind = isImage ? "image" : "document";
        return await UploadAndRecordAsync(file, userId, kind, isImage: isImage);
    }

    /// <summary>
    /// Returns null when no id can be extracted, when the download ends in any status other than
    /// Completed, or when any exception occurs. Failures are logged, not thrown.
    /// </summary>
    public async Task<(Stream Stream, string ContentType)?> OpenReadAsync(string publicUrl, CancellationToken cancellationToken = default)
    {
        var fileId = TryExtractFileId(publicUrl);
        if (fileId is null)
            return null;

        try
        {
            // A metadata-only request, used solely for the MIME type of the returned content.
            var metadataRequest = _drive.Value.Files.Get(fileId);
            metadataRequest.SupportsAllDrives = true;
            var metadata = await metadataRequest.ExecuteAsync(cancellationToken);
            // A second Get request on the same id, this time used to download the media.
            var download = _drive.Value.Files.Get(fileId);
            download.SupportsAllDrives = true;
            var memory = new MemoryStream();
            var progress = await download.DownloadAsync(memory, cancellationToken);
            // DownloadAsync reports failure through the progress status instead of throwing, so
            // the status must be checked here.
            if (progress.Status != Google.Apis.Download.DownloadStatus.Completed)
            {
                _logger.LogWarning(progress.Exception, "Failed to download Drive file {FileId}", fileId);
                return null;
            }
            memory.Position = 0;
            var contentType = string.IsNullOrWhiteSpace(metadata.MimeType)
                ? "application/octet-stream"
                : metadata.MimeType;
            return (memory, contentType);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to download Drive file {FileId}", fileId);
            return null;
        }
    }

    public static string? TryExtractFileId(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;

        var match = DriveFileIdRegex.Match(url);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// Uses a substring test on the host, so subdomains such as lh3.googleusercontent.com are
    /// accepted. Relative or unparseable URLs return false.
    /// </summary>
    public static bool IsGoogleDriveUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return false;

        var host = uri.Host;
        return host.Contains("drive.google.com", StringComparison.OrdinalIgnoreCase)
               || host.Contains("googleusercontent.com", StringComparison.OrdinalIgnoreCase)
               || host.Contains("docs.google.com", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// If UploadAsync does not complete, it returns a failure without cleanup, since no file id was
    /// captured. After the file exists, any exception from the permission grant or the database
    /// save triggers a delete of that file in the catch block.
    /// </summary>
    private async Task<ApiResponse<FileUploadResultDto>> UploadAndRecordAsync(
        IFormFile file,
        string userId,
        string kind,
        bool isImage)
    {
        if (string.IsNullOrWhiteSpace(_settings.GoogleDriveFolderId))
            return ApiResponse<FileUploadResultDto>.Fail("Google Drive folder is not configured.");

        var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
        var driveFileName = $"{DateTime.UtcNow:yyyy}/{DateTime.UtcNow:MM}/{Guid.NewGuid():N}{ext}";
        var contentType = string.IsNullOrWhiteSpace(file.ContentType) ? "application/octet-stream" : file.ContentType;
        // Remains null until Drive confirms creation; the catch block uses it to decide whether a
        // file must be deleted.
        string? uploadedId = null;

        try
        {
            var metadata = new Google.Apis.Drive.v3.Data.File
            {
                Name = driveFileName,
                Parents = new List<string> { _settings.GoogleDriveFolderId },
            };

            await using var uploadStream = file.OpenReadStream();
            var createRequest = _drive.Value.Files.Create(metadata, uploadStream, contentType);
            // Lists the fields Drive returns in ResponseBody; the id is the one the rest of the
            // method depends on.
            createRequest.Fields = "id, name, mimeType, size, webViewLink";
            createRequest.SupportsAllDrives = true;

            // Upload failures are reported through the progress status, not an exception, and a
            // Completed status with no response body is treated as a failure too.
            var progress = await createRequest.UploadAsync();
            if (progress.Status != Google.Apis.Upload.UploadStatus.Completed || createRequest.ResponseBody is null)
            {
                var detail = progress.Exception?.Message ?? progress.Status.ToString();
                _logger.LogError(progress.Exception, "Drive upload failed: {Detail}", detail);
                return ApiResponse<FileUploadResultDto>.Fail($"Google Drive upload failed: {detail}");
            }

            var driveFile = createRequest.ResponseBody;
            uploadedId = driveFile.Id;
            // Without this permission the built URL would not be viewable by users outside the
            // service account.
            await MakeAnyoneWithLinkReaderAsync(driveFile.Id);

            var publicUrl = BuildPublicUrl(driveFile.Id, isImage, kind);

            var asset = new MediaAsset
            {
                Id = Guid.NewGuid(),
                FileName = file.FileName,
                Url = publicUrl,
                ContentType = contentType,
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
                ContentType = contentType,
                SizeBytes = file.Length,
                Kind = kind,
                MediaAssetId = asset.Id,
            }, "File uploaded.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Google Drive upload error");
            // A failure during cleanup is only logged, so the caller still receives the general
            // failure message.
            if (uploadedId is not null)
            {
                try
                {
                    var delete = _drive.Value.Files.Delete(uploadedId);
                    delete.SupportsAllDrives = true;
                    await delete.ExecuteAsync();
                }
                catch (Exception cleanupEx)
                {
                    _logger.LogWarning(cleanupEx, "Failed to remove Drive file {FileId} after a failed upload", uploadedId);
                }
            }
            return ApiResponse<FileUploadResultDto>.Fail(
                "Google Drive upload failed. Confirm the folder is shared with the service account as Editor.");
        }
    }

    private async Task MakeAnyoneWithLinkReaderAsync(string fileId)
    {
        // Anyone holding the link can view the file, but AllowFileDiscovery = false keeps it out
        // of search results.
        var permission = new Google.Apis.Drive.v3.Data.Permission
        {
            Type = "anyone",
            Role = "reader",
            AllowFileDiscovery = false,
        };

        var request = _drive.Value.Permissions.Create(permission, fileId);
        request.SupportsAllDrives = true;
        await request.ExecuteAsync();
    }

    /// <summary>
    /// Images get the googleusercontent.com display link, which can be embedded directly. Videos
    /// and documents get the uc?export=download link. Both forms contain the id in a shape that
    /// DriveFileIdRegex matches.
    /// </summary>
    private static string BuildPublicUrl(string fileId, bool isImage, string kind)
    {
        if (isImage || kind == "image")
            return $"https://lh3.googleusercontent.com/d/{fileId}";

        return $"https://drive.google.com/uc?export=download&id={fileId}";
    }

    /// <summary>
    /// Throws when no credentials file is found. The credential is scoped to the full Drive scope,
    /// which covers creating, sharing and deleting files.
    /// </summary>
    private DriveService CreateDriveService()
    {
        var path = ResolveCredentialsPath(_settings.GoogleDriveCredentialsPath);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new InvalidOperationException(
                $"Google Drive credentials not found at '{_settings.GoogleDriveCredentialsPath}'. Set FileStorage:GoogleDriveCredentialsPath.");

        GoogleCredential credential;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
        {
            credential = GoogleCredential.FromStream(stream)
                .CreateScoped(DriveService.Scope.Drive);
        }

        return new DriveService(new BaseClientService.Initializer
        {
            HttpClientInitializer = credential,
            ApplicationName = "DorlaLio",
        });
    }

    /// <summary>
    /// Unlike the GCS resolver, this one returns null only for a blank setting, and it has no
    /// secrets-folder fallback.
    /// </summary>
    private string? ResolveCredentialsPath(string configured)
    {
        if (string.IsNullOrWhiteSpace(configured))
            return null;

        // A rooted path is returned as-is; CreateDriveService then checks whether it exists.
        if (Path.IsPathRooted(configured))
            return configured;

        var combined = Path.GetFullPath(Path.Combine(_environment.ContentRootPath, configured));
        if (File.Exists(combined))
            return combined;

        // When the file is not under the content root, it falls back to resolving against the
        // process's current directory. That result is not checked here, so the caller's
        // File.Exists test decides.
        return Path.GetFullPath(configured);
    }
}
