/*
 * Maps a JSON error body that has a message field.
 */
using Newtonsoft.Json;

namespace EInvVat.DDApiClient.Models
{
	class LoginError
	{
		[JsonProperty("message")]
		public string Message { get; set; }
	}
}
