/*
 * Per-number result of an incoming invoice status check: the number plus the present and coupled
 * flags.
 */
using Newtonsoft.Json;

namespace EInvVat.DDApiClient.Models
{
    public class IncomingInvoicesStatusCheckRecord
    {
        [JsonProperty("number")]
        public string Number { get; set; }

        [JsonProperty("present")]
        public bool Present { get; set; }
        
        [JsonProperty("coupled")]
        public bool Coupled { get; set; }
        
    }
}
