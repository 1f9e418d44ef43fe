/*
 * Sends four shift-light RPM thresholds for one car to a remote configuration endpoint with an
 * HTTP PUT and reports the outcome as a boolean instead of throwing. The caller supplies the
 * HttpClient, which needs a BaseAddress because the request path is relative. The JSON body comes
 * from CarConfigurationSyncRequest, and every outcome is written through Logger.
 */
using Microsoft.Extensions.Configuration;

using System;
using System.Net.Http.Json;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Text;

namespace TelemetryService.Helpers
{

  public class CarConfigurationSyncClient
  {
    private readonly HttpClient _httpClient;

    public CarConfigurationSyncClient(HttpClient httpClient)
    {
      _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    public async Task<bool> SyncCarConfigurationAsync(
      int carId,
      int? firstRpm,
      int? shiftRpm,
      int? lastRpm,
      int? blinkRpm,
      CancellationToken cancellationToken = default)
    {
      var payload = new CarConfigurationSyncRequest
      {
        ShiftLightFirstRpm = firstRpm,
        ShiftLightShiftRpm = shiftRpm,
        ShiftLightLastRpm = lastRpm,
        ShiftLightBlinkRpm = blinkRpm
      };
      // With default serializer options the keys keep their PascalCase names and a null threshold
      // is written as JSON null, e.g. {"ShiftLightFirstRpm":5500,...,"ShiftLightBlinkRpm":null}.
      string json = JsonSerializer.Serialize(payload);
      using StringContent content = new StringContent(json, Encoding.UTF8, "application/json");

      using var request = new HttpRequestMessage(
        HttpMethod.Put,
        $"/api/simulators/iracing/cars/{carId}/configuration/sync")
      {
        Content = content
      };




      try
      {
        Logger.LogInformation($"[CarConfigSync] Sending sync request to SimulatorsMapping for carId {carId}. " +
            $"First={firstRpm}, Shift={shiftRpm}, Last={lastRpm}, Blink={blinkRpm}");

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // The body is read even when the status is an error, so the failure log can include the
        // server's reply.
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
          Logger.LogError($"[CarConfigSync] Sync failed for carId {carId}: " +
            $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}. " +
            $"ResponseBody={responseBody}");
          Logger.LogInformation($"[CarConfigSync] Request JSON: " + json);
          return false;
        }

        Logger.LogInformation($"[CarConfigSync] Sync SUCCESS for carId {carId}. " +
            $"HTTP {(int)response.StatusCode}. ResponseBody={responseBody}");
        return true;
      }
      catch (OperationCanceledException)
      {
        // HttpClient timeouts surface as TaskCanceledException, a subclass of
        // OperationCanceledException, so they also end up here and are logged as cancellations.
        Logger.LogWarning($"[CarConfigSync] Sync was cancelled for carId {carId}");
        return false;
      }
      catch (Exception ex)
      {
        // Any other failure, such as a network error or a relative path on a client with no
        // BaseAddress, returns false after it is logged.
        Logger.LogError(ex, $"[CarConfigSync] Exception while syncing car configuration for carId {carId}");
        return false;
      }
    }
  }
  public class CarConfigurationSyncRequest
  {
    public int? ShiftLightFirstRpm { get; set; }
    public int? ShiftLightShiftRpm { get; set; }
    public int? ShiftLightLastRpm { get; set; }
    public int? ShiftLightBlinkRpm { get; set; }
  }
}
