/*
 * Wraps a collection of invoice numbers under the JSON field numbers.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace EInvVat.DDApiClient.Models
{
    public class SentInvoicesList
    {
        [JsonProperty("numbers")]
        public ICollection<string> Numbers { get; set; }
    }
}
