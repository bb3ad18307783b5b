/*
 * Generic page of records of any type T, paired with the totalRecordsCount value as an int.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EInvVat.DDApiClient.Models
{
    public class TableData<T>
    {
        [JsonProperty("totalRecordsCount")]
        public int TotalRecordsCount { get; set; }

        [JsonProperty("records")]
        public ICollection<T> Records { get; set; }
    }
}
