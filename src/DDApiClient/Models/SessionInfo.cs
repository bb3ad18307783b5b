/*
 * Session data read from JSON: tokens with their expiry times, the user and organization identity,
 * and option sets and flags. Some JSON keys differ from their property names. The key in each
 * attribute, not the property name, must match the JSON text, or the value silently stays at its
 * default.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EInvVat.DDApiClient.Models
{
    public class SessionInfo
    {
        [JsonProperty("authToken")]
        public string AuthToken { get; set; }

        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; }

        [JsonProperty("expiresAt")]
        public DateTime ExpiresAt { get; set; }

        [JsonProperty("refreshExpiresAt")]
        public DateTime RefreshExpiresAt { get; set; }

        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("fullName")]
        public string FullName { get; set; }

        [JsonProperty("group")]
        public string Group { get; set; }

        [JsonProperty("subGroup")]
        public string SubGroup { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("organization")]
        public string Organization { get; set; }

        [JsonProperty("organizationId")]
        public long? OrganizationId { get; set; }

        [JsonProperty("organizationTaxNumber")]
        public string OrganizationTaxNumber { get; set; }

        [JsonProperty("servicesProviderTitle")]
        public string ServicesProviderTitle { get; set; }

        /// <summary>
        /// This key is capitalized. On reading, Json.NET falls back to a case-insensitive match, so
        /// "servicesProviderId" also maps. On writing, it emits this exact spelling.
        /// </summary>
        [JsonProperty("ServicesProviderId")]
        public long? ServicesProviderId { get; set; }

        [JsonProperty("showDenominationInfo")]
        public bool ShowDenominationInfo { get; set; }

        [JsonProperty("readOnlyAccess")]
        public bool ReadOnlyAccess { get; set; }

        /// <summary>
        /// The JSON key is spelled "wearehouseDenominated", unlike the property name, and only that
        /// spelling is read.
        /// </summary>
        [JsonProperty("wearehouseDenominated")]
        public bool WarehouseDenominated { get; set; }

        /// <summary>
        /// Json.NET creates a HashSet for an ISet property, so duplicate entries in the JSON array
        /// collapse to one.
        /// </summary>
        [JsonProperty("blocks")]
        public ISet<string> Blocks { get; set; }

        [JsonProperty("accountingOptions")]
        public ISet<string> AccountingOptions { get; set; }

        [JsonProperty("managerOptions")]
        public ISet<string> ManagerOptions { get; set; }

        /// <summary>
        /// Typed as Object, so Json.NET leaves a JSON object here as a JToken tree. The key is
        /// spelled "interaceTemplate".
        /// </summary>
        [JsonProperty("interaceTemplate")]
        public Object InterfaceTemplate { get; set; }

        [JsonProperty("managementProperties")]
        public Object ManagementProperties { get; set; }

        [JsonProperty("bsbUserId")]
        public string BsbUserId { get; set; }

        [JsonProperty("selfPaid")]
        public bool SelfPaid { get; set; }

        [JsonProperty("required2FA")]
        public bool Required2FA { get; set; }

        [JsonProperty("confirmed2FA")]
        public bool Confirmed2FA { get; set; }
    }
}
