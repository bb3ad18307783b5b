/*
 * Request body listing invoice numbers to check, with one date that applies to all of them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EInvVat.DDApiClient.Models
{
    public class IncomingInvoicesStatusCheckRequest
    {
        [JsonProperty("numbers")]
        public IEnumerable<string> Numbers { get; set; }

        [JsonProperty("date")]
        public DateTime Date { get; set; }
    }
}
