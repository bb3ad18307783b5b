using System.Collections.Generic;
using Newtonsoft.Json;

namespace EInvVat
{
    /// <summary>
    /// Контейнер документов, загружаемых на сервер
    /// </summary>
    public class IncomingInvoicesUploadData
    {
        /// <summary>
        /// Файлы, загружаемые на сервер
        /// </summary>
        [JsonProperty(PropertyName = "files")]
        public List<UploadedDocument> Files { get; } = [];
    }

    /// <summary>
    /// One entry of files. JsonProperty fixes the JSON keys, so renaming these properties does not
    /// change the payload. Fields left null are written as null.
    /// </summary>
    public class UploadedDocument
    {
        /// <summary>
        /// Имя документа
        /// </summary>
        [JsonProperty(PropertyName = "documentName")]
        public string? DocumentName { get; set; }

        /// <summary>
        /// Данные документа в формате base64
        /// </summary>
        [JsonProperty(PropertyName = "documentData")]
        public string? DocumentData { get; set; }

        /// <summary>
        /// Mime тип
        /// <a href="https://www.iana.org/assignments/media-types/media-types.xhtml">IANA</a>
        /// </summary>
        [JsonProperty(PropertyName = "mimeType")]
        public string? MimeType { get; set; }
    }
}
