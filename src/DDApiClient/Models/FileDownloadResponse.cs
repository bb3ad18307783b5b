/*
 * Pairs a downloaded file's name with its raw bytes.
 */
namespace EInvVat.DDApiClient.Models
{
    public class FileDownloadResponse
    {
        public string FileName { get; set; }
        public byte[] Data { get; set; }
    }
}
