/*
 * File upload limits and storage locations: a size cap, allowed extensions for each kind of file,
 * a local upload path, and settings for Google Cloud Storage and Google Drive.
 */
namespace DorlaLio.Application.Settings;

public class FileStorageSettings
{
    /// <summary>
    /// 50 × 1024 × 1024 = 52,428,800 bytes.
    /// </summary>
    public long MaxFileSizeBytes { get; set; } = 50 * 1024 * 1024;
    public string[] AllowedImageExtensions { get; set; } = [".jpg", ".jpeg", ".png", ".webp", ".gif"];
    public string[] AllowedVideoExtensions { get; set; } = [".mp4", ".webm", ".mov"];
    public string[] AllowedDocumentExtensions { get; set; } = [".pdf", ".doc", ".docx", ".xls", ".xlsx", ".csv", ".txt", ".zip"];
    public string UploadPath { get; set; } = "wwwroot/uploads";
    public string GcsBucketName { get; set; } = string.Empty;
    public string GoogleCredentialsPath { get; set; } = string.Empty;
    public string GoogleDriveCredentialsPath { get; set; } = string.Empty;
    public string GoogleDriveFolderId { get; set; } = string.Empty;
}
