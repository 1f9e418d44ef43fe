/*
 * Contract for a background worker that reports whether it is running and can send connection
 * status.
 */
using System.Threading.Tasks;

namespace TelemetryService.Services
{
    public interface IIRacingTelemetryBackgroundService
    {
        bool IsRunning { get; }

        Task SendConnectionStatusAsync();

    }
}
