/*
 * Stores and retrieves files in a MinIO/S3 bucket, for user attachments and for support files.
 * Every public method first awaits EnsureInitializedAsync. On the first call it resolves the
 * endpoint, credentials and bucket, taking configuration keys first and database parameters for
 * whichever are blank. It then builds the client, creates the bucket if it is absent and tries to
 * grant public read on the attachments/ prefix; later calls reuse the cached client and fields.
 * Upload methods return a URL built from endpoint, bucket and key, and the delete and read methods
 * turn that URL, or a relative uploads/ path, back into an object key.
 */
using Microsoft.EntityFrameworkCore;
using Minio;
using Minio.DataModel.Args;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services;

namespace NorsaRo.API.Services
{
    /// <summary>
    /// Resolution order: env vars (Minio:Endpoint/AccessKey/SecretKey/Bucket) → legacy Parametro fallback.
    /// </summary>
    public class MinioStorageService : IAttachmentStorage
    {
        private readonly AlvaVanContext _context;
        private readonly IConfiguration _configuration;
        private readonly ILogger<MinioStorageService> _logger;
        private readonly IHttpClientFactory _httpClientFactory;

        /// <summary>
        /// EnsureInitializedAsync fills these from the resolved settings, and every upload, delete
        /// and read method then reads them; they hold nothing until that first call.
        /// </summary>
        private string _endpoint;
        private string _accessKey;
        private string _secretKey;
        private string _bucket;
        /// <summary>
        /// Null until the first successful build; a non-null value is what lets
        /// EnsureInitializedAsync skip resolution and the bucket checks on later calls.
        /// </summary>
        private IMinioClient _client;

        public MinioStorageService(AlvaVanContext context, IConfiguration configuration, ILogger<MinioStorageService> logger, IHttpClientFactory httpClientFactory)
        {
            _context = context;
            _configuration = configuration;
            _logger = logger;
            _httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// Returns the four settings. It reads configuration first and queries the Parametros table
        /// only when at least one value is blank; endpoint, access key and secret key must end
        /// non-blank or it throws, while the bucket may fall back to a default.
        /// </summary>
        private async Task<(string endpoint, string accessKey, string secretKey, string bucket)> ResolveConfigAsync()
        {
            var endpoint = _configuration["Minio:Endpoint"];
            var accessKey = _configuration["Minio:AccessKey"];
            var secretKey = _configuration["Minio:SecretKey"];
            var bucket = _configuration["Minio:Bucket"];

            // Fall back to legacy DB Parametro for any missing value (migration period).
            // This is intentionally `if missing` — env always wins *when* set.
            if (string.IsNullOrWhiteSpace(endpoint) ||
                string.IsNullOrWhiteSpace(accessKey) ||
                string.IsNullOrWhiteSpace(secretKey) ||
                string.IsNullOrWhiteSpace(bucket))
            {
                // One query loads all four legacy rows even if only one value is missing, and each
                // missing value is filled separately below, so a mix of configuration and database
                // values is possible.
                var parameters = await _context.Parametros
                    .Where(p => p.ParametroId == "MinioEndpoint"
                             || p.ParametroId == "MinioAccessKey"
                             || p.ParametroId == "MinioSecretKey"
                             || p.ParametroId == "MinioBucket")
                    .ToListAsync();

                if (string.IsNullOrWhiteSpace(endpoint))
                {
                    // Ids and values are trimmed in memory, so a row stored as "MinioEndpoint "
                    // with a trailing space still matches; if duplicate rows exist, the first one
                    // returned wins.
                    endpoint = parameters.FirstOrDefault(p => p.ParametroId.Trim() == "MinioEndpoint")?.ParametroValor?.Trim();
                    if (!string.IsNullOrWhiteSpace(endpoint))
                        _logger.LogWarning("[MINIO] Endpoint resolved from DB Parametro (legacy). Set Minio__Endpoint env var to migrate.");
                }
                if (string.IsNullOrWhiteSpace(accessKey))
                {
                    accessKey = parameters.FirstOrDefault(p => p.ParametroId.Trim() == "MinioAccessKey")?.ParametroValor?.Trim();
                    if (!string.IsNullOrWhiteSpace(accessKey))
                        _logger.LogWarning("[MINIO] AccessKey resolved from DB Parametro (legacy). Set Minio__AccessKey env var to migrate.");
                }
                if (string.IsNullOrWhiteSpace(secretKey))
                {
                    secretKey = parameters.FirstOrDefault(p => p.ParametroId.Trim() == "MinioSecretKey")?.ParametroValor?.Trim();
                    if (!string.IsNullOrWhiteSpace(secretKey))
                        _logger.LogWarning("[MINIO] SecretKey resolved from DB Parametro (legacy). Set Minio__SecretKey env var to migrate.");
                }
                if (string.IsNullOrWhiteSpace(bucket))
                {
                    // Unlike the other three settings, a bucket taken from the database logs no
                    // warning.
                    bucket = parameters.FirstOrDefault(p => p.ParametroId.Trim() == "MinioBucket")?.ParametroValor?.Trim();
                }
            }

            if (string.IsNullOrWhiteSpace(endpoint))
                throw new InvalidOperationException("MinIO endpoint not configured. Set Minio__Endpoint env var (or legacy Parametro 'MinioEndpoint').");
            if (string.IsNullOrWhiteSpace(accessKey))
                throw new InvalidOperationException("MinIO access key not configured. Set Minio__AccessKey env var (or legacy Parametro 'MinioAccessKey').");
            if (string.IsNullOrWhiteSpace(secretKey))
                throw new InvalidOperationException("MinIO secret key not configured. Set Minio__SecretKey env var (or legacy Parametro 'MinioSecretKey').");
            // Only a null bucket gets the fixed default, which happens when neither configuration
            // nor the database supplied one.
            bucket ??= "norsaro";

            return (endpoint, accessKey, secretKey, bucket);
        }

        private async Task EnsureInitializedAsync()
        {
            if (_client != null) return;

            var (endpoint, accessKey, secretKey, bucket) = await ResolveConfigAsync();
            _endpoint = endpoint;
            _accessKey = accessKey;
            _secretKey = secretKey;
            _bucket = bucket;

            var uri = new Uri(_endpoint);
            var minioBuilder = new MinioClient()
                .WithEndpoint(uri.Host, uri.Port)
                .WithCredentials(_accessKey, _secretKey)
                // The app's HttpClient factory (named client "Minio"), as the other outside clients.
                .WithHttpClient(_httpClientFactory.CreateClient("Minio"));

            // TLS is turned on only for an exact "https" scheme; any other scheme connects without
            // it.
            if (uri.Scheme == "https")
                minioBuilder = minioBuilder.WithSSL(true);

            _client = minioBuilder.Build();

            // Ensure bucket exists
            var found = await _client.BucketExistsAsync(new BucketExistsArgs().WithBucket(_bucket));
            // The existence check runs once per service instance, on first use, so this instance
            // does not recreate a bucket that is deleted later.
            if (!found)
            {
                await _client.MakeBucketAsync(new MakeBucketArgs().WithBucket(_bucket));
                _logger.LogInformation("Created MinIO bucket: {Bucket}", _bucket);
            }

            // Set public read policy for attachments prefix
            try
            {
                // The policy lets any principal call s3:GetObject on objects under this bucket's
                // attachments/ prefix, which makes the URLs returned by UploadFileAsync readable
                // without credentials; keys outside that prefix get no such grant.
                var policy = $$"""
                {
                    "Version": "2012-10-17",
                    "Statement": [
                        {
                            "Effect": "Allow",
                            "Principal": {"AWS": ["*"]},
                            "Action": ["s3:GetObject"],
                            "Resource": ["arn:aws:s3:::{{_bucket}}/attachments/*"]
                        }
                    ]
                }
                """;
                await _client.SetPolicyAsync(new SetPolicyArgs().WithBucket(_bucket).WithPolicy(policy));
            }
            catch (Exception ex)
            {
                // A failure here is logged and ignored, so initialization still completes and the
                // cached client is kept.
                _logger.LogWarning(ex, "Failed to set MinIO bucket policy (may already be set)");
            }

            _logger.LogInformation("MinIO storage initialized: {Endpoint}/{Bucket}", _endpoint, _bucket);
        }

        public async Task<string> UploadFileAsync(short usuarioId, string filename, Stream stream, string contentType)
        {
            await EnsureInitializedAsync();

            var objectName = $"attachments/{usuarioId}/{filename}";

            // Reading stream.Length needs a stream that reports its length, such as a seekable
            // one; as with any S3 put, the same user and filename replace the earlier object at
            // that key.
            await _client.PutObjectAsync(new PutObjectArgs()
                .WithBucket(_bucket)
                .WithObject(objectName)
                .WithStreamData(stream)
                .WithObjectSize(stream.Length)
                .WithContentType(contentType));

            // Trailing slashes are trimmed from the endpoint so that only one separator comes
            // before the bucket name.
            var url = $"{_endpoint.TrimEnd('/')}/{_bucket}/{objectName}";
            _logger.LogInformation("Uploaded file to MinIO: {Url}", url);
            return url;
        }

        /// <summary>
        /// Deletes the object behind a URL or relative path; errors from the removal are logged and
        /// swallowed, so callers get no signal of failure.
        /// </summary>
        public async Task DeleteFileAsync(string fileUrl)
        {
            await EnsureInitializedAsync();

            string objectName;
            if (fileUrl.StartsWith("http"))
            {
                var uri = new Uri(fileUrl);
                var path = uri.AbsolutePath.TrimStart('/');
                // Remove bucket name prefix if present
                if (path.StartsWith(_bucket + "/"))
                    objectName = path.Substring(_bucket.Length + 1);
                else
                    objectName = path;
            }
            else
            {
                // Relative paths are moved from the uploads/ prefix to attachments/, so
                // "/uploads/7/a.pdf" becomes "attachments/7/a.pdf"; Replace changes every
                // occurrence, not only the leading one.
                objectName = fileUrl.TrimStart('/').Replace("uploads/", "attachments/");
            }

            try
            {
                await _client.RemoveObjectAsync(new RemoveObjectArgs()
                    .WithBucket(_bucket)
                    .WithObject(objectName));
                _logger.LogInformation("Deleted file from MinIO: {ObjectName}", objectName);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete file from MinIO: {ObjectName}", objectName);
            }
        }

        /// <summary>
        /// Resolves the object key the same way as DeleteFileAsync, then returns the whole object
        /// buffered in memory together with its content type; the caller owns the returned
        /// MemoryStream.
        /// </summary>
        public async Task<(MemoryStream, string)> GetFileStreamAsync(string fileUrl)
        {
            await EnsureInitializedAsync();

            string objectName;
            if (fileUrl.StartsWith("http"))
            {
                var uri = new Uri(fileUrl);
                var path = uri.AbsolutePath.TrimStart('/');
                if (path.StartsWith(_bucket + "/"))
                    objectName = path.Substring(_bucket.Length + 1);
                else
                    objectName = path;
            }
            else
            {
                objectName = fileUrl.TrimStart('/').Replace("uploads/", "attachments/");
            }

            var ms = new MemoryStream();
            string contentType = "application/octet-stream";

            try
            {
                // If the metadata lookup fails, the generic binary type is kept, and it is also
                // used when the object has no ContentType.
                var stat = await _client.StatObjectAsync(new StatObjectArgs()
                    .WithBucket(_bucket)
                    .WithObject(objectName));
                contentType = stat.ContentType ?? contentType;
            }
            catch { /* stat is optional */ }

            // Unlike the stat call, errors from the download itself reach the caller; the callback
            // copies the full object into memory, so large files take matching memory.
            await _client.GetObjectAsync(new GetObjectArgs()
                .WithBucket(_bucket)
                .WithObject(objectName)
                .WithCallbackStream((stream) => stream.CopyTo(ms)));

            // The copy leaves the position at the end, so without this rewind the caller would
            // read zero bytes.
            ms.Position = 0;
            return (ms, contentType);
        }

        // ── Support ────────────────────────────────────────────────────

        public async Task<string> UploadSupportFileAsync(string objectKey, Stream stream, string contentType)
        {
            // Support files use the caller's key exactly as given, with no per-user prefix, and
            // the URL is built as in UploadFileAsync; the public-read policy does not cover these
            // keys unless one itself starts with attachments/.
            await EnsureInitializedAsync();

            await _client.PutObjectAsync(new PutObjectArgs()
                .WithBucket(_bucket)
                .WithObject(objectKey)
                .WithStreamData(stream)
                .WithObjectSize(stream.Length)
                .WithContentType(contentType));

            var url = $"{_endpoint.TrimEnd('/')}/{_bucket}/{objectKey}";
            _logger.LogInformation("Uploaded support file to MinIO: {Url}", url);
            return url;
        }

        /// <summary>
        /// Buffers the object and falls back on the content type the same way as
        /// GetFileStreamAsync, but takes the raw object key instead of parsing a URL.
        /// </summary>
        public async Task<(MemoryStream, string)> GetSupportFileStreamAsync(string objectKey)
        {
            await EnsureInitializedAsync();

            var ms = new MemoryStream();
            string contentType = "application/octet-stream";

            try
            {
                var stat = await _client.StatObjectAsync(new StatObjectArgs()
                    .WithBucket(_bucket)
                    .WithObject(objectKey));
                contentType = stat.ContentType ?? contentType;
            }
            catch { /* stat is optional */ }

            await _client.GetObjectAsync(new GetObjectArgs()
                .WithBucket(_bucket)
                .WithObject(objectKey)
                .WithCallbackStream((stream) => stream.CopyTo(ms)));

            ms.Position = 0;
            return (ms, contentType);
        }
    }
}
