// Local replacement for the Google.Apis.Drive.v3 package, which NuGet does not serve here.
// It has only the members GoogleDriveFileStorageService calls. Nothing goes over the network:
// each file is kept in a local folder as "<id>" (content) and "<id>.json" (metadata and permissions).
// The folder is GOOGLE_DRIVE_STUB_DIR, or "google-drive-stub" under the temp folder.
using System.Net;
using System.Text.Json;
using Google.Apis.Download;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Drive.v3.Data;
using File = Google.Apis.Drive.v3.Data.File;

namespace Google.Apis.Drive.v3;

public class DriveService
{
    public static class Scope
    {
        public const string Drive = "https://www.googleapis.com/auth/drive";
    }

    /// <summary>
    /// The initializer is ignored in this stub, so credentials and application name have no effect
    /// and no request reaches Google; the real service uses it to build its authenticated HTTP
    /// client.
    /// </summary>
    public DriveService(BaseClientService.Initializer initializer)
    {
        var root = Environment.GetEnvironmentVariable("GOOGLE_DRIVE_STUB_DIR");
        var store = new LocalDriveStore(string.IsNullOrWhiteSpace(root)
            ? Path.Combine(Path.GetTempPath(), "google-drive-stub")
            : root);
        Files = new FilesResource(store);
        Permissions = new PermissionsResource(store);
    }

    public FilesResource Files { get; }
    public PermissionsResource Permissions { get; }
}

public class FilesResource
{
    private readonly LocalDriveStore _store;

    internal FilesResource(LocalDriveStore store) => _store = store;

    public GetRequest Get(string fileId) => new(_store, fileId);

    public DeleteRequest Delete(string fileId) => new(_store, fileId);

    public CreateMediaUpload Create(File body, Stream stream, string contentType) => new(_store, body, stream, contentType);

    public class GetRequest
    {
        private readonly LocalDriveStore _store;
        private readonly string _fileId;

        internal GetRequest(LocalDriveStore store, string fileId)
        {
            _store = store;
            _fileId = fileId;
        }

        public bool? SupportsAllDrives { get; set; }

        public Task<File> ExecuteAsync(CancellationToken cancellationToken) =>
            Task.FromResult(_store.Load(_fileId).File);

        // Like the real downloader, a failure is reported in the returned progress, not thrown.
        public async Task<IDownloadProgress> DownloadAsync(Stream stream, CancellationToken cancellationToken)
        {
            try
            {
                _store.Load(_fileId);
                await using var content = System.IO.File.OpenRead(_store.ContentPath(_fileId));
                await content.CopyToAsync(stream, cancellationToken);
                return new DownloadProgress(DownloadStatus.Completed, content.Length, null);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return new DownloadProgress(DownloadStatus.Failed, 0, ex);
            }
        }
    }

    public class DeleteRequest
    {
        private readonly LocalDriveStore _store;
        private readonly string _fileId;

        internal DeleteRequest(LocalDriveStore store, string fileId)
        {
            _store = store;
            _fileId = fileId;
        }

        public bool? SupportsAllDrives { get; set; }

        public Task<string> ExecuteAsync()
        {
            _store.Delete(_fileId);
            return Task.FromResult(string.Empty);
        }
    }

    public class CreateMediaUpload
    {
        private readonly LocalDriveStore _store;
        private readonly File _body;
        private readonly Stream _stream;
        private readonly string _contentType;

        internal CreateMediaUpload(LocalDriveStore store, File body, Stream stream, string contentType)
        {
            _store = store;
            _body = body;
            _stream = stream;
            _contentType = contentType;
        }

        /// <summary>
        /// Fields and SupportsAllDrives are never read in this stub, so ResponseBody always holds
        /// every property set below, whereas the real request returns only the fields listed.
        /// </summary>
        public string? Fields { get; set; }
        public bool? SupportsAllDrives { get; set; }
        public File? ResponseBody { get; private set; }

        public async Task<IUploadProgress> UploadAsync()
        {
            try
            {
                // The id is a random GUID made locally in this stub, unlike the real API, where
                // Drive assigns the id.
                var file = new File
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Name = _body.Name,
                    Parents = _body.Parents,
                    MimeType = _contentType,
                };
                Directory.CreateDirectory(_store.Root);
                long size;
                await using (var content = System.IO.File.Create(_store.ContentPath(file.Id)))
                {
                    await _stream.CopyToAsync(content);
                    size = content.Length;
                }
                _store.Save(new StoredFile { File = file });
                ResponseBody = file;
                return new UploadProgress(UploadStatus.Completed, size, null);
            }
            catch (Exception ex)
            {
                return new UploadProgress(UploadStatus.Failed, 0, ex);
            }
        }
    }

    private sealed record UploadProgress(UploadStatus Status, long BytesSent, Exception? Exception) : IUploadProgress;

    private sealed record DownloadProgress(DownloadStatus Status, long BytesDownloaded, Exception? Exception) : IDownloadProgress;
}

public class PermissionsResource
{
    private readonly LocalDriveStore _store;

    internal PermissionsResource(LocalDriveStore store) => _store = store;

    public CreateRequest Create(Permission body, string fileId) => new(_store, body, fileId);

    public class CreateRequest
    {
        private readonly LocalDriveStore _store;
        private readonly Permission _body;
        private readonly string _fileId;

        internal CreateRequest(LocalDriveStore store, Permission body, string fileId)
        {
            _store = store;
            _body = body;
            _fileId = fileId;
        }

        public bool? SupportsAllDrives { get; set; }

        /// <summary>
        /// This stub appends the permission as given and returns that same object with no check of
        /// Type or Role, unlike the real API, which validates it and returns the created
        /// permission.
        /// </summary>
        public Task<Permission> ExecuteAsync()
        {
            var stored = _store.Load(_fileId);
            stored.Permissions.Add(_body);
            _store.Save(stored);
            return Task.FromResult(_body);
        }
    }
}

internal sealed class StoredFile
{
    public File File { get; set; } = new();
    public List<Permission> Permissions { get; set; } = [];
}

internal sealed class LocalDriveStore(string root)
{
    public string Root { get; } = root;

    public string ContentPath(string fileId) => Path.Combine(Root, fileId);

    private string MetadataPath(string fileId) => Path.Combine(Root, fileId + ".json");

    public StoredFile Load(string fileId)
    {
        var path = MetadataPath(fileId);
        if (!System.IO.File.Exists(path))
            throw new GoogleApiException("drive", $"File not found: {fileId}.") { HttpStatusCode = HttpStatusCode.NotFound };
        return JsonSerializer.Deserialize<StoredFile>(System.IO.File.ReadAllText(path))!;
    }

    public void Save(StoredFile stored) =>
        System.IO.File.WriteAllText(MetadataPath(stored.File.Id), JsonSerializer.Serialize(stored));

    public void Delete(string fileId)
    {
        Load(fileId);
        System.IO.File.Delete(ContentPath(fileId));
        System.IO.File.Delete(MetadataPath(fileId));
    }
}
