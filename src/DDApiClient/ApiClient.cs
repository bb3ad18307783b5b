/*
 * Wraps a JSON HTTP API behind one stateful client. Login fills SessionInfo, and Send2FA confirms
 * it when that session requires a second factor. Every later call builds a fresh HttpClient
 * through InitClient, which always adds the service key and revision headers and, once a session
 * exists, the access token and the selected organization UUID. InitClient also renews an expired
 * access token through RefreshAccessToken, or clears the session and throws when renewal is
 * impossible. Most operations call CheckSession first, so they fail with NoSessionException before
 * login. Failures either throw ApiException or LoginException, or are logged to the console and
 * return null, depending on the method.
 */
using EInvVat.DDApiClient.Exceptions;
using EInvVat.DDApiClient.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace EInvVat.DDApiClient
{
	public class ApiClient
	{
		/// <summary>
		/// Read once in the constructor. Paths starting with '/' are appended directly to ApiUrl,
		/// so it must be configured without a trailing slash.
		/// </summary>
		private readonly string ApiUrl;
		private readonly string ApiRevision;
		private readonly string ApiServiceKey;

		/// <summary>
		/// OrganizationId для которой осуществляются операции
		/// </summary>
		public long? OrganizationId { get; private set; }

		/// <summary>
		/// OrganizationUUID для которой осуществляются операции
		/// </summary>
		public string OrganizationUUID { get; private set; }
        
		/// <summary>
		/// OrganizationTaxNumber для которой осуществляются операции
		/// </summary>
		public string OrganizationTaxNumber { get; private set; }

		/// <summary>
		/// Null means not logged in. Login sets it, and Logout and InitClient clear it. InitClient
		/// also rewrites its tokens and expiry times in place when it refreshes the access token.
		/// </summary>
		public SessionInfo SessionInfo { get; set; }

		/// <summary>
		/// A missing setting yields null, and nothing is validated here.
		/// </summary>
		public ApiClient()
		{
			ApiUrl = ConfigurationManager.AppSettings["delaiDeloApiUrl"];
			ApiRevision = ConfigurationManager.AppSettings["delaiDeloApiRevision"];
			ApiServiceKey = ConfigurationManager.AppSettings["delaiDeloApiServiceKey"];
		}

		/// <summary>
		/// Must follow a successful Login, because SessionInfo is read without a null check. The
		/// request is sent only when the session requires a second factor. The code and AuthToken
		/// travel as query parameters with an empty JSON body.
		/// </summary>
		public async Task Send2FA(string totpCode)
		{
			if (!this.SessionInfo.Required2FA) {
				// nothing to do
				return;
			}
			
			using(var client = await InitClient()) {
				// An empty HttpUtility collection is used because its ToString URL-encodes each
				// value and joins them, giving for example code=123456&authToken=... .
				var queryString = HttpUtility.ParseQueryString(string.Empty);
				queryString["code"] = totpCode;
				queryString["authToken"] = this.SessionInfo.AuthToken;
				
				var uriBuilder = new UriBuilder(ApiUrl + "/auth/2fa") { Query = queryString.ToString() };
				
				var response = await client.PostAsync(uriBuilder.ToString(), new StringContent("", Encoding.UTF8, "application/json"));
				
				// Only an exact 200 marks the session confirmed; any other status throws
				// LoginException.
				if(response.StatusCode == HttpStatusCode.OK) {
					SessionInfo.Confirmed2FA = true;
				}
				else {
					throw new LoginException("Ошибка подтверждения одноразового пароля");
				}
			}
		}
		
		/// <summary>
		/// Authorize user and initialize connection data - AuthToken in particular
		/// </summary>
		/// <param name="username"></param>
		/// <param name="password"></param>
		public async Task Login(string username, string password)
		{
			// If a previous session is still held, InitClient may refresh or reject it before the
			// login request goes out.
			using (var client = await InitClient())
			{
				var data = await SerializeObject(new LoginModel
				{
					Username = username,
					Password = password
				});

				var response = await client.PostAsync($"{ApiUrl}/auth/login", 
					new StringContent(data, Encoding.UTF8, "application/json"));
				
				var contentStr = await response.Content.ReadAsStringAsync();
				
				if (response.StatusCode == HttpStatusCode.OK)
				{
					// Replaces any previous session wholesale, including its 2FA flags.
					this.SessionInfo = await DeserializeObject<SessionInfo>(contentStr);
				}
				else {
					// The error body is parsed as LoginError; an empty body deserializes to null,
					// so the exception message is then null.
					var error = await DeserializeObject<LoginError>(contentStr);
					throw new LoginException(error?.Message);
				}
			}
		}
		
		/// <summary>
		/// JSON serialization and parsing run on the thread pool via Task.Run, off the calling
		/// thread.
		/// </summary>
		private static Task<string> SerializeObject(object o)
		{
			return Task.Run(() =>
			{
				return JsonConvert.SerializeObject(o);
			});
		}

		private static Task<T> DeserializeObject<T>(string jsonStr)
		{
			return Task.Run(() =>
			{
				return JsonConvert.DeserializeObject<T>(jsonStr);
			});
		}

		/// <summary>
		/// Sends the logout with the current token headers. A non-200 response is only logged, and
		/// the session is cleared locally either way.
		/// </summary>
		public async Task Logout()
		{
			if(SessionInfo == null) {
				// nothing to do
				return;
			}

			using (var client = await InitClient())
			{
				var response = await client.DeleteAsync($"{ApiUrl}/auth/logout");
				
				if (response.StatusCode != HttpStatusCode.OK)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    Console.WriteLine("Ошибка завершения сессии API: {0}", error);
                }
			}
			
			SessionInfo = null;
		}

		/// <summary>
		/// Find list of organizations by specified search query
		/// </summary>
		/// <param name="query"></param>
		public async Task<List<OrganizationDto>> FindOrganizations(string query)
		{
			// Stays null only when an exception is thrown, so Records is read only after a 200
			// response.
			OrganizationsListDto orgList = null;
			
			CheckSession();
			
			using (var client = await InitClient())
			{
				// A null or empty query sends "query=" with no value; otherwise it is
				// percent-escaped, e.g. "A & B" becomes "A%20%26%20B".
				var queryStr = string.IsNullOrEmpty(query) ? string.Empty : Uri.EscapeDataString(query);

				var response = await client.GetAsync($"{ApiUrl}/organizations?query={queryStr}");
				
				if (response.StatusCode == HttpStatusCode.OK)
				{
					var content = await response.Content.ReadAsStringAsync();
					orgList = await DeserializeObject<OrganizationsListDto>(content);
				}
				else {
					var errMsg = await response.Content.ReadAsStringAsync();
					throw new ApiException($"Can't get organizations list: {errMsg}");	
				}
			}
			
			return orgList.Records;
		}

		/// <summary>
		/// Stores the identifiers only. InitClient reads OrganizationUUID on every later request to
		/// add the X-Organization-Uuid header. A null argument throws NullReferenceException.
		/// </summary>
		public void SelectOrganization(OrganizationDto organization)
		{
			CheckSession();
			
			this.OrganizationId = organization.Id;
			this.OrganizationUUID = organization.UUID;
			this.OrganizationTaxNumber = organization.TaxNumber;
		}

		/// <summary>
		/// Выгрузка исходящих документов
		/// </summary>
		public void DownloadOutgoingInvoices()
		{
			CheckSession();
		}

		/// <summary>
		/// Checks only that a session is present; expiry is handled later, in InitClient.
		/// </summary>
		private void CheckSession()
		{
			if(SessionInfo == null) {
				throw new NoSessionException();
			}
		}
		
		/// <summary>
		/// The response status is ignored. Beyond the request itself, the effect is that InitClient
		/// refreshes an expired access token.
		/// </summary>
		public async Task PingApi()
		{
			CheckSession();
			
			using(var client = await InitClient()) {
				await client.GetAsync($"{ApiUrl}/auth/check");
			}
		}
		
		/// <summary>
		/// Checks presence only, so it also returns true before 2FA is confirmed or after the
		/// tokens have expired.
		/// </summary>
		public bool IsAuthorized()
		{
			return SessionInfo != null;
		}

		/// <summary>
		/// Prepare HttpClient instance with default headers set
		/// and auth_token if it's available (logged in)
		/// </summary>
		private async Task<HttpClient> InitClient()
		{
			// Each call creates a new client, and the caller owns it and disposes it with using.
			var client = new HttpClient();

			client.DefaultRequestHeaders.Add("Accept", "application/json");
			client.DefaultRequestHeaders.Add("service_key", ApiServiceKey);
			client.DefaultRequestHeaders.Add("API_REVISION", ApiRevision);

            // Example: with ExpiresAt 10:00 and RefreshExpiresAt 12:00, at 10:05 the refresh token
            // is exchanged and ExpiresAt becomes now plus ExpiresIn seconds (300 gives 10:10). At
            // 12:01 the session is dropped and an exception is thrown.
            if (SessionInfo != null)
            {
                // session exists

                if (DateTime.Now > SessionInfo.ExpiresAt)
                {
                    // access token expired

                    if (DateTime.Now <= SessionInfo.RefreshExpiresAt)
                    {
                        var accessTokenResponse = await RefreshAccessToken(SessionInfo.RefreshToken);
                        if (accessTokenResponse != null)
                        {
                            // update session info in memory
                            SessionInfo.AuthToken = accessTokenResponse.Token;
                            SessionInfo.RefreshToken = accessTokenResponse.RefreshToken;

                            // New expiry times are measured from the local clock when the response
                            // is processed, not from any server timestamp.
                            SessionInfo.ExpiresAt = DateTime.Now.AddSeconds(accessTokenResponse.ExpiresIn);
                            SessionInfo.RefreshExpiresAt = DateTime.Now.AddSeconds(accessTokenResponse.RefreshExpiresIn);
                        }
                        else
                        {
                            // the session must be recreated
                            this.SessionInfo = null;

                            // Because SessionInfo is cleared first, later calls fail in
                            // CheckSession with NoSessionException until Login runs again.
                            throw new Exception("Session expired");
                        }
                    }
                    else
                    {
                        // the refresh token has expired too
                        this.SessionInfo = null;
                        throw new Exception("Session expired");
                    }
                }

                var authToken = SessionInfo.AuthToken;
                // The same token is sent twice, as a custom auth_token header and as a Bearer
                // Authorization header.
                client.DefaultRequestHeaders.Add("auth_token", authToken);
                client.DefaultRequestHeaders.Add("Authorization", $"Bearer {authToken}");

                // Added only after SelectOrganization has set a UUID.
                if (OrganizationUUID != null)
                {
                    client.DefaultRequestHeaders.Add("X-Organization-Uuid", OrganizationUUID);
                }
            }

			return client;
		}
		
		/// <param name="type">Only INCOMING and OUTGOING are allowed</param>
		/// <param name="hasDocuments">For INCOMING only</param>
		public async Task<TableData<DocumentDto>> LoadEInvVats(
			DateTime from, DateTime to, 
			string query, 
			ApiEInvVatType type,
			bool? hasDocuments = null,
			int? pageSize = null,
			int? pageNumber = null)
		{
			CheckSession();
			
			using (var client = await InitClient())
			{
				var uriBuilder = new UriBuilder(ApiUrl + "/accounting/reports/invoices");
				
				var queryString = HttpUtility.ParseQueryString(string.Empty);
				
				// Only the date part is sent, so any times in from and to are dropped.
				queryString["from"] = $"{from:yyyy-MM-dd}";
				queryString["to"] = $"{to:yyyy-MM-dd}";
				queryString["tab"] = type.ToString();
				
				// hasDocument is sent only for INCOMING, as "True" or "False" from bool.ToString.
				if (type == ApiEInvVatType.INCOMING)
				{
					if (hasDocuments != null)
					{
						queryString["hasDocument"] = hasDocuments.ToString();
					}
				}

				// Paging is sent only when both values are given; if only one is given, neither is
				// sent.
				if (pageSize != null && pageNumber != null)
				{
					queryString["pageSize"] = pageSize.ToString();
					queryString["pageNumber"] = pageNumber.ToString();
				}

				uriBuilder.Query = queryString.ToString();

				var response = await client.GetAsync(uriBuilder.Uri);
				
				// On a non-200 response the method logs and returns null instead of throwing, so
				// callers must check for null.
				if(response.StatusCode == HttpStatusCode.OK) {
					var content = await response.Content.ReadAsStringAsync();

					return await DeserializeObject<TableData<DocumentDto>>(content);
				}
				else {
					var error = await response.Content.ReadAsStringAsync();
					Console.WriteLine($"Ошибка GET {uriBuilder.Uri.ToString()} {response.StatusCode}: {error}");
					
					return null;
				}
			}
		}

        /// <summary>
        /// Отправка входящих документов в обогатитель
        /// </summary>
        /// <param name="data">Данные входящих документов</param>
        public async Task<string> UploadIncomingEInvVat(IncomingInvoicesUploadData data)
		{
			CheckSession();
			
			using (var client = await InitClient())
			{
				var content = new StringContent(await SerializeObject(data), Encoding.UTF8, "application/json");

				var response = await client.PostAsync($"{ApiUrl}/accounting/reports/incoming-invoice/upload", content);

				// Any non-200 response is logged and also throws ApiException with the body. On
				// success the raw body text is returned unparsed.
				if (response.StatusCode != HttpStatusCode.OK)
				{
					var code = response.StatusCode;
					var err = await response.Content.ReadAsStringAsync();

					Console.WriteLine("Upload error: {0}, {1}", code, err);
					
					throw new ApiException("Ошибка отправки данных: " + err);
				}

				var textGuid = await response.Content.ReadAsStringAsync();
				
				return textGuid;
			}
		}
		
        /// <summary>
        /// Скачивание исходящих документов (счетов на оплату), выгруженных в Дело
        /// </summary>
        /// <param name="documentIds">Идентификаторы документов</param>
        public async Task<Stream> DownloadOutgoingDocuments(ICollection<long> documentIds)
		{			
			CheckSession();
			
			using (var client = await InitClient())
			{
				// Builds repeated parameters, e.g. ids 5 and 7 give invoice=5&invoice=7. Aggregate
				// without a seed throws InvalidOperationException on an empty collection, so at
				// least one id is required.
				var paramsStr = documentIds
					.Select(id => $"invoice={id}")
					.Aggregate((a,b) => a + "&" + b);

				var response = await client.GetAsync($"{ApiUrl}/accounting/reports/state/invoice-for-waybill/archive?{paramsStr}");

				if (response.StatusCode == HttpStatusCode.OK)
				{
					return await response.Content.ReadAsStreamAsync();
				}
				else {
					throw new ApiException($"Failed to download selected invoices");					
				}
			}
		}
		
        /// <summary>
        /// Пометить исходящие документы выгруженными
        /// </summary>
        /// <param name="sentDocs">Номера документов</param>
        public async Task MarkSentInvoices(ICollection<string> sentDocs)
		{			
			CheckSession();
			
			using (var client = await InitClient())
			{
				// The numbers are wrapped in a JSON object, and only the status code of the reply
				// is checked.
				var content = new StringContent(await SerializeObject(new SentInvoicesList { Numbers = sentDocs }), Encoding.UTF8, "application/json");
				
				var response = await client.PostAsync(ApiUrl + "/accounting/reports/state/invoice-for-waybill/mark-sent", content);
				
				if (response.StatusCode != HttpStatusCode.OK)
				{
					throw new ApiException($"Failed to mark sent invoices");					
				}
			}
		}
		
		/// <summary>
		/// Download sales invoice commercial offer file using documentId
		/// </summary>
		public async Task<FileDownloadResponse> LoadServicesResultInvoice(long invoiceId)
		{
			// Returns null for any non-success status, without logging.
			CheckSession();
			
			using (var client = await InitClient())
			{
				var uriBuilder = new UriBuilder($"{ApiUrl}/manage/data-communication/services-results/{invoiceId}/print");

				using (var result = await client.GetAsync(uriBuilder.Uri))
				{
					if (result.IsSuccessStatusCode)
					{
						string header = null;
						// The file name comes from the Content-Disposition header when present,
						// parsed by System.Net.Mime.ContentDisposition; otherwise it is
						// "invoice.pdf".
						if (result.Content.Headers.TryGetValues("Content-Disposition", out var headers))
						{
							header = headers.First();
						}

						var file = new FileDownloadResponse
						{
							Data = await result.Content.ReadAsByteArrayAsync(),
							FileName = header is null ? "invoice.pdf" : new System.Net.Mime.ContentDisposition(header).FileName
						};

						return file;
					}
				}
			}
			
			return null;
		}
		
		public async Task<TableData<BKCServicesResultListItem>> LoadCompanyServicesResults(
			DateTime? periodStart, DateTime? periodEnd, 
			BKCServicesResultType? resultType,
			long? organizationId,
			int? pageSize,
			int? pageNumber)
		{			
			CheckSession();
			
			using (var client = await InitClient())
			{
				// A missing start becomes midnight of the same day one month earlier; AddMonths
				// clamps to the last valid day of that month.
				if(periodStart is null) {
					periodStart = DateTime.Now.AddMonths(-1).Date;
				}
				
				var queryString = HttpUtility.ParseQueryString(string.Empty);
				
				queryString["periodStart"] = $"{periodStart:yyyy-MM-dd}";
				if(periodEnd != null) {
					queryString["periodEnd"] = $"{periodEnd:yyyy-MM-dd}";
				}
				if(resultType != null) {
					queryString["resultType"] = $"{resultType.ToString()}";
				}
				if(organizationId != null) {
					queryString["organizationId"] = organizationId.ToString();
				}

				if (pageSize != null && pageNumber != null)
				{
					queryString["pageSize"] = pageSize.ToString();
					queryString["pageNumber"] = pageNumber.ToString();
				}

				// These two filters are always sent, so this lists only active results that have
				// not been sent.
				queryString["notSentOnly"] = bool.TrueString;
				queryString["recordState"] = "ACTIVE";

				var uriBuilder = new UriBuilder(ApiUrl + "/manage/data-communication/services-results") { Query = queryString.ToString() };

				var response = await client.GetAsync(uriBuilder.Uri);
				
				if(response.StatusCode == HttpStatusCode.OK) {
					var content = await response.Content.ReadAsStringAsync();

					return await DeserializeObject<TableData<BKCServicesResultListItem>>(content);
				}
				else {
					var err = await response.Content.ReadAsStringAsync();
					Console.WriteLine($"Ошибка GET {uriBuilder.ToString()} {response.StatusCode}: {err}");
					
					return null;
				}
			}
		}
		
		/// <param name="invoiceData">Изменённый ЭСЧФ</param>
		/// <param name="signatureData">Подпись СЭД для собщения об оказании услуги</param>
		public async Task<string> UploadServicesResultWithSignatureAndSend(long resultId, byte[] invoiceData, byte[] signatureData)
		{
			// No CheckSession here, so without a session InitClient sends only the service
			// headers. Both arrays are Base64-encoded into the JSON body, and a null array throws
			// ArgumentNullException.
			using(var client = await InitClient())
			{
				var model = new ServicesResultUploadModel {
					EncodedSignature = Convert.ToBase64String(signatureData),
					EncodedInvoice = Convert.ToBase64String(invoiceData)
				};
				var uriBuilder = new UriBuilder($"{ApiUrl}/manage/data-communication/services-results/{resultId}/send-signed");

				using (var response = await client.PostAsync(
					uriBuilder.Uri, 
					new StringContent(await SerializeObject(model), Encoding.UTF8, "application/json")))
				{
					// Success is reported as the literal "OK"; otherwise the server's message is
					// returned, so both outcomes come back as a string.
					if (response.IsSuccessStatusCode)
					{
						return "OK";
					}
					
					// The error body is expected as ApiCallResult JSON; only its Message is used.
					var result = await DeserializeObject<ApiCallResult<object>>(await response.Content.ReadAsStringAsync());

					return result.Message;
				}
			}
		}
		
        /// <summary>
        /// Posts the numbers and date as JSON. Returns the parsed records on success and null after
        /// logging otherwise.
        /// </summary>
        public async Task<List<IncomingInvoicesStatusCheckRecord>> InvoicesStatusCheck(DateTime dateTime, IEnumerable<string> numbers)
		{						
			using(var client = await InitClient()) {
				var model = new IncomingInvoicesStatusCheckRequest {
					Numbers = numbers,
					Date = dateTime
				};

				var uriBuilder = new UriBuilder(ApiUrl + "/accounting/reports/incoming-invoice/status-check");
				
				using (var response = await client.PostAsync(uriBuilder.Uri, new StringContent(
					await SerializeObject(model), Encoding.UTF8, "application/json")))
				{
					if (response.IsSuccessStatusCode)
					{
						var recs = await DeserializeObject<List<IncomingInvoicesStatusCheckRecord>>(
						await response.Content.ReadAsStringAsync());
						
						return recs;
						
					} else {
						var content = await response.Content.ReadAsStringAsync();
						Console.WriteLine($"Ошибка GET {uriBuilder.ToString()} {response.StatusCode}: {content}");
					}
				}
			}

			return null;
		}

        /// <summary>
        /// Builds its own client rather than calling InitClient, because InitClient calls this
        /// method while a session is expired and would loop. Only the service headers are sent.
        /// </summary>
        public async Task<AccessTokenResponse> RefreshAccessToken(string refreshToken)
        {
            using var client = new HttpClient();

            client.DefaultRequestHeaders.Add("Accept", "application/json");
            client.DefaultRequestHeaders.Add("service_key", ApiServiceKey);
            client.DefaultRequestHeaders.Add("API_REVISION", ApiRevision);

            var queryString = HttpUtility.ParseQueryString(string.Empty);
            queryString["refreshToken"] = refreshToken;

            var builder = new UriBuilder(ApiUrl + "/auth/refresh-token");
            builder.Query = queryString.ToString();

            using (var response = await client.PostAsync(builder.Uri, new StringContent("")))
            {
                // A failed status returns null, which InitClient treats as an ended session.
                if (response.IsSuccessStatusCode)
                {
                    return await DeserializeObject<AccessTokenResponse>(
                            await response.Content.ReadAsStringAsync());
                }
                else
                {
                    return null;
                }
            }
        }
    }
}
