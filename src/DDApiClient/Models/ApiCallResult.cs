using Newtonsoft.Json;

namespace EInvVat.DDApiClient.Models
{
	/// <summary>
	/// Envelope for API replies. JsonProperty maps the service's lower-case and snake_case names,
	/// and Object holds the payload.
	/// </summary>
	class ApiCallResult<T>
	{
		/// <summary>
		/// Результат выполнения
		/// </summary>
		[JsonProperty(PropertyName = "object")]
		public T Object { get; set; }
		
		/// <summary>
		/// Описания результата (сообщение для пользователя)
		/// </summary>
		[JsonProperty(PropertyName = "message")]
		public string Message { get; set; }

		/// <summary>
		/// Результат выполнения
		/// </summary>
		[JsonProperty(PropertyName = "status")]
		public string Status { get; set; }
        
		/// <summary>
		/// Причина ошибки
		/// </summary>
		[JsonProperty(PropertyName = "fail_reason")]
		public string Reason { get; set; }
		
	}
}
