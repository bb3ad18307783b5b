/*
 * Internal upload body carrying an invoice and its signature as strings.
 */
using Newtonsoft.Json;

namespace EInvVat.DDApiClient.Models
{
    class ServicesResultUploadModel
    {
        [JsonProperty("encodedInvoice")]
        public string EncodedInvoice { get; set; }
        [JsonProperty("encodedSignature")]
        public string EncodedSignature { get; set; }
    }
}
