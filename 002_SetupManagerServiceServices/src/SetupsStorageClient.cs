//*************************************************************************************************
// SetupsStorageClient - Calls the SetupsStorage API to import setups and manage setup sessions.
//*************************************************************************************************
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using SetupManagerService.Helpers;

namespace SetupManagerService.Services
{
	/// <summary>
	/// Small wrapper around the SetupsStorage API endpoints.
	/// Kept simple: one POST per call, log result. No queueing, no retries, no extra services.
	/// </summary>
	public sealed class SetupsStorageClient
	{
		private readonly IHttpClientFactory _httpClientFactory;
		private readonly IConfiguration _config;

		public SetupsStorageClient(IHttpClientFactory httpClientFactory, IConfiguration config)
		{
			this._httpClientFactory = httpClientFactory;
			this._config = config;
		}

		/// <summary>
		/// Sent to the SetupsStorage import endpoint. Property names are serialized as camelCase.
		/// </summary>
		public sealed record SetupImportRequest(
			[property: JsonPropertyName("simulator")] string Simulator,
			[property: JsonPropertyName("driverId")] long DriverId,
			[property: JsonPropertyName("trackId")] int TrackId,
			[property: JsonPropertyName("carId")] int CarId,
			[property: JsonPropertyName("dateTime")] string DateTime,
			[property: JsonPropertyName("userId")] string UserId,
			[property: JsonPropertyName("setupTypeId")] int SetupTypeId,
			[property: JsonPropertyName("baseTypeId")] int BaseTypeId,
			[property: JsonPropertyName("setupId")] Guid? SetupId,
			[property: JsonPropertyName("setupDisplayName")] string? SetupDisplayName,
			[property: JsonPropertyName("triggerSetupMaker")] bool TriggerSetupMaker);

		/// <summary>
		/// Response from the SetupsStorage import endpoint.
		/// Properties must deserialize as camelCase from the API response.
		/// </summary>
		public sealed record ImportSetupResponse(
			[property: JsonPropertyName("setupId")] Guid SetupId,
			[property: JsonPropertyName("versionNumber")] int VersionNumber,
			[property: JsonPropertyName("setupSessionId")] Guid? SetupSessionId,
			[property: JsonPropertyName("baseVersionId")] Guid? BaseVersionId,
			[property: JsonPropertyName("setupMakerTriggered")] bool SetupMakerTriggered);

		/// <summary>
		/// Sends the setup upload to the SetupsStorage API, which returns the setupId + versionNumber
		/// and may trigger the Setup Maker.
		/// </summary>
		/// <param name="payload">Setup metadata.</param>
		/// <param name="ct">Cancellation token.</param>
		/// <returns>Setup ID and version number; or null if the service is not configured or the call fails.</returns>
		public async Task<ImportSetupResponse?> ImportSetupAsync(SetupImportRequest payload, CancellationToken ct = default)
		{
			var baseUrl = _config["SetupsStorageServiceUrl"];

			if (string.IsNullOrWhiteSpace(baseUrl))
			{
				Logger.LogWarning("SetupsStorageServiceUrl is not configured. Skipping import.");
				return null;
			}

			var serviceJwt = _config["SetupsStorageServiceJwt"];

			if (string.IsNullOrWhiteSpace(serviceJwt))
			{
				Logger.LogWarning("SetupsStorageServiceJwt is not configured. Skipping import.");
				return null;
			}

			var client = _httpClientFactory.CreateClient("setups-storage");

			// No retry here - a single attempt only. If it fails, we just log and move on.
			try
			{
				// Import posts to the configured URL exactly as given, while the session calls
				// post to a path under the derived base.
				using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl)
				{
					// sending it as camelCase names to match the API model
					Content = JsonContent.Create(payload, options: new JsonSerializerOptions
					{
						PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
					}),
				};
				req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", serviceJwt);
				using var resp = await client.SendAsync(req, ct);

				if (resp.IsSuccessStatusCode)
				{
					// A 2xx body of JSON null returns null. A body that does not deserialize
					// throws and ends in the generic catch as an unexpected error, after no OK
					// log.
					var responseResult = await resp.Content.ReadFromJsonAsync<ImportSetupResponse>(ct);
					Logger.LogInformation("SetupsStorage import OK (single attempt).");
					return responseResult;
				}

				var body = await SafeReadAsync(resp, ct);

				// Only the log text differs by status. Every non-2xx result returns null.
				switch ((int)resp.StatusCode)
				{
					case 400:
						Logger.LogWarning("SetupsStorage returned 400 Bad Request. Body: " + body);
						break;
					case 401:
						Logger.LogWarning("SetupsStorage returned 401 Unauthorized. Body: " + body);
						break;
					case 422:
						Logger.LogWarning("SetupsStorage returned 422 Unprocessable Entity. Body: " + body);
						break;
					default:
						Logger.LogWarning($"SetupsStorage returned {(int)resp.StatusCode}. Body: {body}");
						break;
				}

				return null;
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
			{
				Logger.LogWarning("SetupsStorage import cancelled.");
				return null;
			}
			catch (TaskCanceledException ex)
			{
				Logger.LogWarning(ex, "SetupsStorage import timed out.");
				return null;
			}
			catch (HttpRequestException ex)
			{
				Logger.LogWarning(ex, "HTTP error calling SetupsStorage.");
				return null;
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "Unexpected error calling SetupsStorage.");
				return null;
			}
		}

		/// <summary>
		/// Tells the storage API to continue the setup cycle of the given setup session.
		/// </summary>
		public Task<ContinueSetupCycleResponse?> ContinueSetupCycleAsync(
			Guid setupSessionId,
			string userId,
			CancellationToken ct = default)
		{
			var payload = new ContinueSetupCycleRequest(userId);
			return SendStoragePostAsync<ContinueSetupCycleRequest, ContinueSetupCycleResponse>(
				$"api/setup-sessions/{setupSessionId}/cycle/continue",
				payload,
				"continue setup cycle",
				ct);
		}

		/// <summary>
		/// Asks the storage API to close a SetupSession.
		/// </summary>
		public async Task<bool> CloseSetupSessionAsync(Guid setupSessionId, CancellationToken ct = default)
		{
			// A 2xx with an empty body fails JSON parsing and yields false. A body of JSON null is
			// a Null element, not Undefined, so it yields true.
			var result = await SendStoragePostAsync<object, JsonElement>(
				$"api/setup-sessions/{setupSessionId}/close",
				new { },
				"close setup session",
				ct);

			// On success we get a JSON body back; on failure we get default(T) which is a default JsonElement (kind =
			// undefined).
			return result.ValueKind != JsonValueKind.Undefined;
		}

		/// <summary>
		/// Sends a JSON POST to one storage API endpoint and returns the deserialized response.
		/// Keeps error handling and bearer token wiring in one place for all storage endpoints.
		/// </summary>
		private async Task<TResponse?> SendStoragePostAsync<TRequest, TResponse>(
			string relativePath,
			TRequest payload,
			string operation,
			CancellationToken ct)
		{
			var baseUrl = GetStorageApiBaseUrl();

			if (string.IsNullOrWhiteSpace(baseUrl))
			{
				Logger.LogWarning("SetupsStorageServiceUrl is not configured. Skipping " + operation + ".");
				return default;
			}

			// The trims leave exactly one slash at the join, whatever slashes the base and
			// relative path carry.
			var endpoint = baseUrl.TrimEnd('/') + "/" + relativePath.TrimStart('/');
			var serviceJwt = _config["SetupsStorageServiceJwt"];

			if (string.IsNullOrWhiteSpace(serviceJwt))
			{
				Logger.LogWarning("SetupsStorageServiceJwt is not configured. Skipping " + operation + ".");
				return default;
			}

			var client = _httpClientFactory.CreateClient("setups-storage");

			try
			{
				using var req = new HttpRequestMessage(HttpMethod.Post, endpoint)
				{
					Content = JsonContent.Create(payload, options: new JsonSerializerOptions
					{
						PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
					}),
				};

				req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", serviceJwt);

				using var resp = await client.SendAsync(req, ct);

				if (resp.IsSuccessStatusCode)
				{
					Logger.LogInformation("SetupsStorage " + operation + " OK.");
					// The OK log comes before deserialization. A body that fails to parse
					// therefore logs OK and then an unexpected error, and default is returned.
					return await resp.Content.ReadFromJsonAsync<TResponse>(ct);
				}

				var body = await SafeReadAsync(resp, ct);
				Logger.LogWarning($"SetupsStorage {operation} failed. Status={(int)resp.StatusCode}. Body: {body}");
				return default;
			}
			catch(Exception ex) when (ex is OperationCanceledException || ex is HttpRequestException)
			{
				Logger.LogWarning(ex, "SetupsStorage " + operation + " request failed.");
				return default;
			}
			catch(Exception ex)
			{
				Logger.LogError(ex, "Unexpected error during SetupsStorage " + operation + ".");
				return default;
			}
		}

		private string? GetStorageApiBaseUrl()
		{
			var configuredUrl = _config["SetupsStorageServiceUrl"];

			if (string.IsNullOrWhiteSpace(configuredUrl))
			{
				return null;
			}

			if (!Uri.TryCreate(configuredUrl, UriKind.Absolute, out var uri))
			{
				// A value that is not an absolute URI is passed through unchanged, so the caller
				// still attempts the request with it.
				return configuredUrl;
			}

			var apiIndex = uri.AbsolutePath.IndexOf("/api/", StringComparison.OrdinalIgnoreCase);
			var apiPath = apiIndex >= 0 ? uri.AbsolutePath.Substring(0, apiIndex) : string.Empty;
			return uri.Scheme + "://" + uri.Authority + apiPath;
		}

		/// <summary>
		/// Payload sent to the SetupsStorage cycle continue endpoint.
		/// </summary>
		public sealed record ContinueSetupCycleRequest(
			[property: JsonPropertyName("userId")] string UserId);

		/// <summary>
		/// Response returned by the SetupsStorage cycle continue endpoint.
		/// </summary>
		public sealed record ContinueSetupCycleResponse(
			[property: JsonPropertyName("setupSessionId")] Guid SetupSessionId,
			[property: JsonPropertyName("setupId")] Guid SetupId,
			[property: JsonPropertyName("triggered")] bool Triggered,
			[property: JsonPropertyName("message")] string? Message);

		/// <summary>
		/// Never throws, not even on cancellation, so a failure log can always be written. The
		/// placeholder text stands in for any body that could not be read.
		/// </summary>
		private static async Task<string> SafeReadAsync(HttpResponseMessage resp, CancellationToken ct)
		{
			try
			{
				return await resp.Content.ReadAsStringAsync(ct);
			}
			catch
			{
				return "<failed to read response body>";
			}
		}
	}
}
