/*
 * Internal credentials body serialized as username and password JSON fields.
 */
using Newtonsoft.Json;

namespace EInvVat.DDApiClient.Models
{
    class LoginModel
    {
        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }
    }
}
