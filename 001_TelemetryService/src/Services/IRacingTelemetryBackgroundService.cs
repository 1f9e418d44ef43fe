/*
 * Runs as a hosted service that starts the simulator SDK and then passes the host's stopping token
 * to the telemetry service's polling, which runs until that token fires or polling ends. IsRunning
 * is true only from SDK start until polling finishes or throws. The hub's connection-status
 * requests are passed through to the telemetry service.
 */
using HerboldRacing;
using Microsoft.Extensions.Hosting;
using System.Threading;
using System.Threading.Tasks;
using TelemetryService.Helpers;

namespace TelemetryService.Services
{
    /// <summary>
    /// Starts the simulator SDK and polls it until the host stops.
    /// </summary>
    public class IRacingTelemetryBackgroundService : BackgroundService, IIRacingTelemetryBackgroundService
    {
        private readonly IIRacingTelemetryService _telemetryService;
        private readonly IRSDKSharper _iRacingSdk;

        public IRacingTelemetryBackgroundService(IIRacingTelemetryService telemetryService, IRSDKSharper iRacingSdk)
        {
            _telemetryService = telemetryService;
            _iRacingSdk = iRacingSdk;
        }

        public bool IsRunning { get; private set; }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            Logger.LogInformation("Telemetry background service is starting.");
            _iRacingSdk.Start();
            IsRunning = true;
            try
            {
                await _telemetryService.StartTelemetryPollingAsync(stoppingToken);
            }
            finally
            {
                // This is in finally, so a faulted or cancelled polling task still clears
                // IsRunning.
                IsRunning = false;
                Logger.LogInformation("Telemetry background service is stopping.");
            }
        }

        public Task SendConnectionStatusAsync() => _telemetryService.SendIRacingConnectionStatusAsync();
    }
}
