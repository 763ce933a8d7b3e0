/*
 * Stores uploaded images, videos and documents as objects in a Google Cloud Storage bucket,
 * records each one as a MediaAsset row, and later streams objects back from their public URL.
 * SaveAsync and SaveAttachmentAsync check size and extension, pick a kind, and pass the file to
 * UploadAndRecordAsync. UploadAndRecordAsync writes the object, builds the storage.googleapis.com
 * URL, and saves the database row. OpenReadAsync turns such a URL back into bucket and object
 * through TryParseGcsUrl. The StorageClient is built on first use from a credentials file found by
 * ResolveCredentialsPath.
 */
using System.IO;
using System.Text.RegularExpressions;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.Storage.V1;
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
/// Uploads files to Google Cloud Storage and returns a public https URL for the application.
/// Images, videos and documents are supported.
/// </summary>
public class GcsFileStorageService : IFileStorageService
{
    private static readonly Regex GcsUrlRegex = new(
        @"^https://storage\.googleapis\.com/(?<bucket>[^/]+)/(?<object>.+)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private readonly FileStorageSettings _settings;
    private readonly AppDbContext _db;
    private readonly IWebHostEnvironment _environment;
    private readonly ILogger<GcsFileStorageService> _logger;
    /// <summary>
    /// Deferred so that constructing the service never reads credentials. The
    /// Lazy&lt;T&gt;(Func&lt;T&gt;) constructor caches an exception thrown by the factory, so a
    /// failed client creation is rethrown on every later access for this instance.
    /// </summary>
    private readonly Lazy<StorageClient> _storage;

    public GcsFileStorageService(
        IOptions<FileStorageSettings> settings,
        AppDbContext db,
        IWebHostEnvironment environment,
        ILogger<GcsFileStorageService> logger)
    {
        _settings = settings.Value;
        _db = db;
        _environment = environment;
        _logger = logger;
        _storage = new Lazy<StorageClient>(CreateStorageClient);
    }

    public async Task<ApiResponse<FileUploadResultDto>> SaveAsync(IFormFile file, string userId, string publicBaseUrl)
    {
        // Empty uploads are rejected before the extension is checked.
        if (file.Length == 0)
            return ApiResponse<FileUploadResultDto>.Fail("File is empty.");

        // The message shows the limit in whole megabytes; for example, 10485760 bytes is shown as
        // 10 MB.
        if (file.Length > _settings.MaxFileSizeBytes)
            return ApiResponse<FileUploadResultDto>.Fail($"File exceeds maximum size of {_settings.MaxFileSizeBytes / 1024 / 1024} MB.");

        var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
        var isImage = _settings.AllowedImageExtensions.Contains(ext);
        var isVideo = _settings.AllowedVideoExtensions.Contains(ext);

        if (!isImage && !isVideo)
            return ApiResponse<FileUploadResultDto>.Fail(
                "Unsupported file type. Allowed: images (jpg, png, webp, gif) or videos (mp4, webm, mov).");

        // If an extension appears in both the image and video lists, it is treated as video.
        var kind = isVideo ? "video" : "image";
        return await UploadAndRecordAsync(file, userId, kind);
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

        // Here images take precedence, so an extension in both the image and document lists is
        // recorded as "image".
        var kind = isImage ? "image" : "document";
        return await UploadAndRecordAsync(file, userId, kind);
    }

    /// <summary>
    /// Returns null for a URL that does not parse as a GCS URL, and for any download error, which
    /// is logged and not rethrown. On success the caller owns the returned MemoryStream.
    /// </summary>
    public async Task<(Stream Stream, string ContentType)?> OpenReadAsync(string publicUrl, CancellationToken cancellationToken = default)
    {
        if (!TryParseGcsUrl(publicUrl, out var bucket, out var objectName))
            return null;

        try
        {
            // The whole object is buffered in memory before it is returned.
            var memory = new MemoryStream();
            var result = await _storage.Value.DownloadObjectAsync(
                bucket, objectName, memory, cancellationToken: cancellationToken);

            // Rewinds the stream, because the download leaves it positioned at the end.
            memory.Position = 0;
            var contentType = string.IsNullOrWhiteSpace(result.ContentType)
                ? "application/octet-stream"
                : result.ContentType;

            return (memory, contentType);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to download GCS object {Bucket}/{Object}", bucket, objectName);
            return null;
        }
    }

    /// <summary>
    /// Both outputs are set to empty before any early return. The result is true only when both
    /// parts are non-blank after percent-decoding; for example, "%20" becomes a space.
    /// </summary>
    public static bool TryParseGcsUrl(string url, out string bucket, out string objectName)
    {
        bucket = string.Empty;
        objectName = string.Empty;

        if (string.IsNullOrWhiteSpace(url))
            return false;

        // Surrounding whitespace is trimmed so that a padded stored URL still matches the anchored
        // pattern.
        var match = GcsUrlRegex.Match(url.Trim());
        if (!match.Success)
            return false;

        bucket = Uri.UnescapeDataString(match.Groups["bucket"].Value);
        objectName = Uri.UnescapeDataString(match.Groups["object"].Value);
        return !string.IsNullOrWhiteSpace(bucket) && !string.IsNullOrWhiteSpace(objectName);
    }

    /// <summary>
    /// Shared by both Save methods once validation has passed; kind is only copied into the result
    /// DTO. The object is uploaded first and the MediaAsset row is saved afterwards, and a failure
    /// in either step ends in the catch block.
    /// </summary>
    private async Task<ApiResponse<FileUploadResultDto>> UploadAndRecordAsync(IFormFile file, string userId, string kind)
    {
        var bucket = _settings.GcsBucketName;
        if (string.IsNullOrWhiteSpace(bucket))
            return ApiResponse<FileUploadResultDto>.Fail("GCS bucket is not configured.");

        var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
        // Object names take the form yyyy/MM/<32 hex digits><ext> in UTC. The "N" Guid format
        // omits hyphens, and the extension is lowercased, as in "…/3f2a….png".
        var objectName = $"{DateTime.UtcNow:yyyy}/{DateTime.UtcNow:MM}/{Guid.NewGuid():N}{ext}";
        var contentType = string.IsNullOrWhiteSpace(file.ContentType)
            ? "application/octet-stream"
            : file.ContentType;

        try
        {
            // Accessing _storage.Value here can throw the credentials error from
            // CreateStorageClient, and the catch block below handles it.
            await using var uploadStream = file.OpenReadStream();

            await _storage.Value.UploadObjectAsync(
                bucket,
                objectName,
                contentType,
                uploadStream);

            // The URL is built from bucket and object name so that it matches GcsUrlRegex, which
            // lets OpenReadAsync parse it back.
            var publicUrl = $"https://storage.googleapis.com/{bucket}/{objectName}";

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
            _logger.LogError(ex, "GCS upload error");
            // Prefers the inner exception's message, because the real cause can be wrapped.
            var detail = ex.InnerException?.Message ?? ex.Message;
            // These phrases match the InvalidOperationException text raised by
            // CreateStorageClient, so a missing credentials file gets its own message pointing at
            // the setting.
            if (detail.Contains("credentials not found", StringComparison.OrdinalIgnoreCase)
                || detail.Contains("Google credentials", StringComparison.OrdinalIgnoreCase))
                return ApiResponse<FileUploadResultDto>.Fail(
                    "تعذر العثور على ملف صلاحيات Google. راجع مسار FileStorage:GoogleCredentialsPath.");
            return ApiResponse<FileUploadResultDto>.Fail(
                $"فشل رفع الملف إلى Google Cloud Storage: {detail}");
        }
    }

    /// <summary>
    /// Throws if no credentials file can be found. The JSON file is read once, and the stream is
    /// closed before the client is created.
    /// </summary>
    private StorageClient CreateStorageClient()
    {
        var path = ResolveCredentialsPath(_settings.GoogleCredentialsPath);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new InvalidOperationException(
                $"Google credentials not found at '{_settings.GoogleCredentialsPath}'. Set FileStorage:GoogleCredentialsPath.");

        GoogleCredential credential;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
        {
            credential = GoogleCredential.FromStream(stream);
        }

        return StorageClient.Create(credential);
    }

    /// <summary>
    /// Gathers candidate paths in priority order, removes duplicates ignoring case, and returns the
    /// first path that exists, or null. For a relative configured value "cfg\sa.json", the
    /// candidates are &lt;root&gt;/cfg\sa.json, then &lt;root&gt;/secrets/sa.json, then
    /// &lt;root&gt;/sa.json, then &lt;root&gt;/secrets/google-drive-sa.json.
    /// </summary>
    private string? ResolveCredentialsPath(string configured)
    {
        var candidates = new List<string>();

        if (!string.IsNullOrWhiteSpace(configured))
        {
            // Relative paths are resolved against the content root, not the process working
            // directory.
            if (Path.IsPathRooted(configured))
                candidates.Add(configured);
            else
                candidates.Add(Path.GetFullPath(Path.Combine(_environment.ContentRootPath, configured)));

            // Backslashes are normalised first, so the bare file name is extracted correctly on
            // platforms that use "/" as the separator.
            var fileName = Path.GetFileName(configured.Replace('\\', '/'));
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                candidates.Add(Path.GetFullPath(Path.Combine(_environment.ContentRootPath, "secrets", fileName)));
                candidates.Add(Path.GetFullPath(Path.Combine(_environment.ContentRootPath, fileName)));
            }
        }

        // This fixed fallback is always the last candidate, even when nothing is configured.
        candidates.Add(
            Path.GetFullPath(Path.Combine(_environment.ContentRootPath, "secrets", "google-drive-sa.json")));

        return candidates.Distinct(StringComparer.OrdinalIgnoreCase).FirstOrDefault(File.Exists);
    }
}
