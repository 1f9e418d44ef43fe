/*
 * Contract for the iRacing telemetry service. It covers long-running polling that stops through a
 * CancellationToken, on-demand telemetry reads returned as a string-keyed map, checks on whether
 * the simulator is running, ending a session given the time remaining, and asynchronous sending of
 * session and connection data.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TelemetryService.Services
{
    public interface IIRacingTelemetryService
    {
        Task StartTelemetryPollingAsync(CancellationToken cancellationToken);
        Dictionary<string, object> GetReducedTelemetry();
        bool IsIRacingRunning();
        Task ProcessTelemetryAsync();
        Task EndSessionAsync(double timeRemaining);
        Task SendSessionDataAsync();
        Task SendIRacingConnectionStatusAsync();

    }
}
