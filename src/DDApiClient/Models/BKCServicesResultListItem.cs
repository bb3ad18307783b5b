/*
 * A result row read from JSON, with display helpers for list binding. It adds a Selected flag and
 * computed RecordTitle and NotSent values on top of the mapped fields.
 */
using System;
using Newtonsoft.Json;

namespace EInvVat.DDApiClient.Models
{
    public class BKCServicesResultListItem
    {
        /// <summary>
        /// Maps ResultType to a suffix. Any value outside the three named members, such as an
        /// integer 5 cast to the enum, falls through to the same suffix as COMPLETE.
        /// </summary>
        private string Addendum()
        {
            switch (ResultType)
            {
                case BKCServicesResultType.COMPLETE: return "(Полный счёт)";
                case BKCServicesResultType.WO_MIL: return "(Без воинского учёта)";
                case BKCServicesResultType.ONLY_MIL: return "(Воинский учёт)";
            }

            return "(Полный счёт)";
        }

        /// <summary>
        /// Joins the title and suffix with no space. Title "Abc" with WO_MIL gives "Abc(Без
        /// воинского учёта)". A null Organization throws NullReferenceException.
        /// </summary>
        public string RecordTitle => Organization.Title + Addendum();

        public bool NotSent => !Sent;
        
        /// <summary>
        /// Has no JsonProperty attribute, so Json.NET still maps it under its own property name.
        /// </summary>
        public bool Selected { get; set; }
        [JsonProperty("id")]
        public long? Id { get; set; }
        [JsonProperty("organization")]
        public OrganizationDto Organization { get; set; }
        [JsonProperty("resultType")]
        public BKCServicesResultType ResultType { get; set; }
        [JsonProperty("period")]
        public DateTime Period { get; set; }
        [JsonProperty("discount")]
        public decimal Discount { get; set; }
        [JsonProperty("totalSum")]
        public decimal TotalSum { get; set; }
        [JsonProperty("totalSumBase")]
        public decimal TotalSumBase { get; set; }
        [JsonProperty("sent")]
        public bool Sent { get; set; }
        [JsonProperty("invalid")]
        public bool Invalid { get; set; }
        [JsonProperty("sendTimeDate")]
        public DateTime? SendTimeDate { get; set; }

    }
}
