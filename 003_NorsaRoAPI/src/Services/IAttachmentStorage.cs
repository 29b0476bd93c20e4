/*
 * Declares attachment storage. User uploads go by user id and file name, and support files go by
 * object key. Reads return a MemoryStream paired with a string.
 */
namespace NorsaRo.API.Services
{
    public interface IAttachmentStorage
    {
        Task<string> UploadFileAsync(short usuarioId, string filename, Stream stream, string contentType);
        Task DeleteFileAsync(string fileUrl);
        Task<(MemoryStream, string)> GetFileStreamAsync(string fileUrl);
        Task<string> UploadSupportFileAsync(string objectKey, Stream stream, string contentType);
        Task<(MemoryStream, string)> GetSupportFileStreamAsync(string objectKey);
    }
}
