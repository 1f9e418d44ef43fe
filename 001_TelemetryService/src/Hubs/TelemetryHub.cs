using Microsoft.AspNetCore.SignalR;
using System.Threading.Tasks;
using TelemetryService.Services;

namespace TelemetryService.Hubs
{
    /// <summary>
    /// The hub that clients connect to. Pushes go out from IRacingTelemetryService through
    /// IHubContext; the two methods here hand on the on-demand pushes.
    /// </summary>
    public class TelemetryHub : Hub
    {
        private readonly IIRacingTelemetryService _telemetryService;
        private readonly IIRacingTelemetryBackgroundService _backgroundService;

        public TelemetryHub(IIRacingTelemetryService telemetryService, IIRacingTelemetryBackgroundService backgroundService)
        {
            _telemetryService = telemetryService;
            _backgroundService = backgroundService;
        }

        public Task RequestSessionData() => _telemetryService.SendSessionDataAsync();

        public Task RequestConnectionState() => _backgroundService.SendConnectionStatusAsync();
    }
}
