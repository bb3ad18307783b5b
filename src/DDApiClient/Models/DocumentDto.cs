/*
 * A document row read from JSON, plus a UI-only Selected flag and a sent status derived from the
 * free-form Properties dictionary. ToString builds a one-line caption from the number, date,
 * contractor and currency.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EInvVat.DDApiClient.Models
{
    public class DocumentDto
    {
        

        public bool Selected { get; set; }
        
        [JsonProperty("documentId")]
        public long DocumentId { get; set; }
        
        [JsonProperty("documentNumber")]
        public string DocumentNumber { get; set; }

        [JsonProperty("documentName")]
        public string DocumentName { get; set; }
        
        [JsonProperty("documentDate")]
        public DateTime? DocumentDate { get; set; }
        
        [JsonProperty("contractorName")]
        public string ContractorName { get; set; }
        
        [JsonProperty("documentType")]
        public string DocumentType { get; set; }
        
        [JsonProperty("totalSum")]
        public decimal TotalSum { get; set; }
        
        [JsonProperty("documentState")]
        public string DocumentState { get; set; }
        
        [JsonProperty("currency")]
        public string Currency { get; set; }
        
        [JsonProperty("properties")]
        public Dictionary<string, object> Properties { get; set; }

        /// <summary>
        /// Gives false when Properties is null, when the "sent" key is missing, or when its value
        /// is null. Json.NET stores a JSON boolean as a boxed bool, which casts cleanly. A non-bool
        /// value such as the string "true" makes the cast throw InvalidCastException.
        /// </summary>
        public bool IsSent
        {
            get => Properties != null && Properties.ContainsKey("sent") && (bool)(Properties["sent"] ?? false);
            // Assignments are discarded; the value always comes from Properties.
            set { }
        }

        [JsonProperty("additionalActions")]
        public Dictionary<string, object> AdditionalAcctions { get; set; }
        
        [JsonProperty("isContractionAct")]
        public bool IsConstructionAct { get; set; }
        
        [JsonProperty("coupled")]
        public bool IsCoupled { get; set; }


        /// <summary>
        /// A null DocumentDate formats as empty text. With Currency "USD" the caption ends in
        /// "(USD)" directly after the contractor name, with no space. A null or empty Currency adds
        /// nothing.
        /// </summary>
        public override string ToString()
        {
            return
                $"{DocumentNumber} от {DocumentDate:dd.MM.yyyy} {ContractorName}{(string.IsNullOrEmpty(Currency) ? "" : $"({Currency})")}";
        }
    }
}
