/*
 * An organization record read from JSON, with a derived search key.
 */
using Newtonsoft.Json;

namespace EInvVat.DDApiClient.Models
{
    public class OrganizationDto
    {
        [JsonProperty("id")]
        public long? Id { get; set; }

        [JsonProperty("shortTitle")]
        public string ShortTitle { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("taxNumber")]
        public string TaxNumber { get; set; }

        [JsonProperty("uuid")]
        public string UUID { get; set; }

        /// <summary>
        /// Concatenates with no separator, so TaxNumber "123" and ShortTitle "Abc" give "123Abc". A
        /// null part becomes empty.
        /// </summary>
        public string SearchText => TaxNumber + ShortTitle;
    }
}
