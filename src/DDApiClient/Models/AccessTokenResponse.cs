using Newtonsoft.Json;

namespace EInvVat.DDApiClient.Models
{
    /// <summary>
    /// New token pair from a refresh; the lifetimes are in seconds.
    /// </summary>
    public class AccessTokenResponse
    {
        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; }

        [JsonProperty("expiresIn")]
        public int ExpiresIn { get; set; }

        [JsonProperty("refreshExpiresIn")]
        public int RefreshExpiresIn { get; set; }
    }
}
