/*
 * One list of organizations plus the totalRecordsCount value, held as a long.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EInvVat.DDApiClient.Models
{
    public class OrganizationsListDto
    {
        [JsonProperty("records")]
        public List<OrganizationDto> Records { get; set; }

        [JsonProperty("totalRecordsCount")]
        public long TotalRecordCount { get; set; }
    }
}
