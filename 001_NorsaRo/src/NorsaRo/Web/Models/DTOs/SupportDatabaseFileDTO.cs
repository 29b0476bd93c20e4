/*
 * Describes an uploaded support database file and its owner, with a computed readable size.
 */
namespace NorsaRo.Web.Models.DTOs
{
    public class SupportDatabaseFileDTO
    {
        public int Id { get; set; }
        public string FileId { get; set; } = string.Empty;
        public short UserId { get; set; }
        public string UserName { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public long FileSizeBytes { get; set; }
        public DateTime UploadedAt { get; set; }
        /// <summary>
        /// Uses 1024-based units with two decimals: 512 gives "512 B", 1536 gives "1.50 KB" and
        /// 5242880 gives "5.00 MB". The separator follows the current culture, and anything past a
        /// gigabyte still shows in MB.
        /// </summary>
        public string FormattedSize
        {
            get
            {
                if (FileSizeBytes < 1024)
                    return $"{FileSizeBytes} B";
                if (FileSizeBytes < 1024 * 1024)
                    return $"{(FileSizeBytes / 1024.0):F2} KB";
                return $"{(FileSizeBytes / (1024.0 * 1024.0)):F2} MB";
            }
        }
    }
}
