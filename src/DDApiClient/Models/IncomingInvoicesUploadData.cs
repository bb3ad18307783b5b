/*
 * Upload body holding a list of named documents, each with string data and a MIME type.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EInvVat.DDApiClient.Models
{


    public class UploadedDocument
    {

        [JsonProperty("documentName")]
        public string DocumentName { get; set; }

        [JsonProperty("documentData")]
        public string DocumentData { get; set; }

        [JsonProperty("mimeType")]
        public string MimeType { get; set; }
    }

    public class IncomingInvoicesUploadData
    {
        /// <summary>
        /// Getter-only and initialized, so the list is never null. Callers add to it, and Json.NET
        /// fills this existing list on deserialization.
        /// </summary>
        [JsonProperty("files")]
        public List<UploadedDocument> Files { get; } = new List<UploadedDocument>();
    }
}
