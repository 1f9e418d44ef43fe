/*
 * Tells a track-segments service that a lap has finished by POSTing JSON to the URL configured
 * under TrackSegmentsServiceURL, with the bearer token from TelemetryAnalysisServiceJwt when that
 * setting is present. The steps match LapNotifier: build the payload, send it, log the request and
 * response on failure, and swallow any exception so callers are never interrupted.
 * TrackSegmentsNotification lists the same fields as a typed class.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

using Microsoft.Extensions.Configuration;

namespace TelemetryService.Helpers
{


  public class TrackSegmentNotifier
  {
    private readonly HttpClient _httpClient;
    private readonly IConfiguration _configuration;
    public TrackSegmentNotifier(IConfiguration configuration)
    {
      _httpClient = new HttpClient();
      _configuration = configuration;
    }

    public async Task SendSegmentNotificationAsync(string simulator,
                                                   string iracingId,
                                                   string trackId,
                                                   string carId,
                                                   string sessionStamp,
                                                   string subSessionName,
                                                   int lapNumber)
    {
      try
      {
        // Identifiers that are null or don't parse become -1. Keys are serialized exactly as the
        // anonymous members are named, so this body uses sessionStamp and subSessionName rather
        // than the lap notification's sessionTimestamp and subsession.
        var payload = new
        {
          simulator,
          iracingId = int.TryParse(iracingId, out var parsedIracingId) ? parsedIracingId : -1,
          trackId = int.TryParse(trackId, out var parsedTrackId) ? parsedTrackId : -1,
          carId = int.TryParse(carId, out var parsedCarId) ? parsedCarId : -1,
          sessionStamp,
          subSessionName,
          lapNumber
        };
        var json = JsonSerializer.Serialize(payload);
        var content = new StringContent(json, Encoding.UTF8, "application/json");


        var url = _configuration["TrackSegmentsServiceURL"];


        // This token setting is shared with the lap notifier. Removing CR/LF and trimming keep it
        // a valid single-line header value.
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
        // The response body is read before the status check so that, on failure, it can be logged
        // next to the request JSON.
        if (!response.IsSuccessStatusCode)
        {
          Logger.LogError($"? HTTP {(int)response.StatusCode} {response.StatusCode}");
          Logger.LogError($"? Request JSON: {json}");
          Logger.LogError($"? Response Body: {body}");
        }

        if (response.IsSuccessStatusCode)
        {
          Logger.LogInformation($"TrackSegmentNotifier: Successfully sent to {url}");
        }
        else
        {
          Logger.LogWarning($"TrackSegmentNotifier: Failed (Status: {response.StatusCode})");
        }

      }
      catch (Exception ex)
      {
        Logger.LogError(ex, $"TrackSegmentNotifier: Exception during POST request");
      }
    }
  }
  public class TrackSegmentsNotification
  {
    /// <summary>
    /// With default serializer options these properties would give PascalCase keys, unlike the
    /// camelCase keys of the anonymous payload above.
    /// </summary>
    public string Simulator { get; set; }
    public int IracingId { get; set; }

    public int TrackId { get; set; }

    public int CarId { get; set; }

    public string SessionStamp { get; set; }
    public string SubSessionName { get; set; }
    public int LapNumber { get; set; }
  }
}
