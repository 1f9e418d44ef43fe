/*
 * Reports a finished lap to an analysis service by POSTing a small JSON document to a URL read
 * from configuration, with a bearer token when one is configured. Each call builds a fresh
 * request. Failures, including exceptions, are only logged, so the returned task completes without
 * error in every case.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

using Microsoft.Extensions.Configuration;

namespace TelemetryService.Helpers
{
  public class LapNotifier
  {
    private readonly HttpClient _httpClient;
    private readonly IConfiguration _configuration;

    public LapNotifier(IConfiguration configuration)
    {
      _configuration = configuration;
      // One HttpClient is created per notifier and reused for every notification it sends.
      _httpClient = new HttpClient();
    }

    public async Task NotifyLapFinishedAsync(string simulatorName,
                                             string iracingId,
                                             string trackId,
                                             string carId,
                                             string sessionTimestamp,
                                             string subsession,
                                             int lapNumber,
                                             bool bestlapUpdated)
    {
      try
      {
        // Numeric identifiers arrive as strings, and any that fail to parse, including null, are
        // sent as -1: "12345" becomes 12345 and "abc" becomes -1. Anonymous member names are
        // serialized as written, which gives camelCase keys.
        var payload = new
        {
          simulator = simulatorName,
          iracingId = int.TryParse(iracingId, out var parsedIracingId) ? parsedIracingId : -1,
          trackId = int.TryParse(trackId, out var parsedTrackId) ? parsedTrackId : -1,
          carId = int.TryParse(carId, out var parsedCarId) ? parsedCarId : -1,
          sessionTimestamp,
          subsession,
          lapNumber,
          bestLapUpdated = bestlapUpdated
        };

        var json = JsonSerializer.Serialize(payload);
        var content = new StringContent(json, Encoding.UTF8, "application/json");


        // If the setting is missing, url is null and SendAsync throws; the catch below logs that.
        var url = _configuration["TelemetryAnalysisServiceURL"];

        // Line breaks and surrounding spaces are removed so that a token pasted across lines still
        // forms a single header value. An empty result means no Authorization header is sent.
        var trimmedJwt = _configuration["TelemetryAnalysisServiceJwt"]?.Replace("\r", "").Replace("\n", "").Trim();
        var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
          Content = content
        };

        if (!string.IsNullOrEmpty(trimmedJwt))
        {
          request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", trimmedJwt);
        }

        var response = await _httpClient.SendAsync(request);

        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
          Logger.LogError($"? HTTP {(int)response.StatusCode} {response.StatusCode}");
          Logger.LogError($"? Request JSON: {json}");
          Logger.LogError($"? Response Body: {body}");
        }

        if (response.IsSuccessStatusCode)
        {
          Logger.LogInformation($"LapNotifier: Sent lap notification to {url}");
        }
        else
        {
          Logger.LogWarning($"LapNotifier: Notification failed (Status: {response.StatusCode})");
        }
      }
      catch (Exception ex)
      {
        Logger.LogError(ex, $"LapNotifier: Error while sending lap notification");
      }
    }
  }
}
