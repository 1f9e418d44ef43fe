/*
 * Connects as a SignalR client to the telemetry hub at the given URL and relays its four pit and
 * menu events to every CollectorHub client, updating the pit, menu and telemetry-enabled flags
 * before each relay. StartAsync launches the connection loop without waiting for it. The loop
 * retries every two seconds until it connects, and the Closed handler restarts it after a drop
 * unless StopAsync has already cancelled the shared token.
 */
using System;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using SetupManagerService.Hubs;

namespace SetupManagerService.Services
{
    /// <summary>
    /// SignalR client of the telemetry hub. Keeps the pit and menu state from the telemetry events and
    /// forwards each event to the CollectorHub's clients. While the telemetry service is down it
    /// retries in the background; HasCollectorSignal tells whether it is connected.
    /// </summary>
    public class SignalRClientService
    {
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

        private readonly HubConnection _connection;
        private readonly IHubContext<CollectorHub> _hubContext;
        private readonly CancellationTokenSource _stopping = new CancellationTokenSource();

        public SignalRClientService(string url, IHubContext<CollectorHub> hubContext)
        {
            _hubContext = hubContext;
            _connection = new HubConnectionBuilder().WithUrl(url).Build();

            _connection.On<TelemetryEvent>("PitEntryDetected", e => ForwardAsync("PitEntryDetected", e, () => IsInPit = true));
            // The exit events also keep the whole event, so the last pit exit's and menu exit's
            // track, car and times stay readable after later events.
            _connection.On<TelemetryEvent>("PitExitDetected", e => ForwardAsync("PitExitDetected", e, () =>
            {
                IsInPit = false;
                LastPitExit = e;
            }));
            _connection.On<TelemetryEvent>("UserExitedToMenu", e => ForwardAsync("UserExitedToMenu", e, () =>
            {
                IsInMenu = true;
                UserExitToMenu = e;
            }));
            _connection.On<TelemetryEvent>("UserEnteredTrack", e => ForwardAsync("UserEnteredTrack", e, () => IsInMenu = false));

            // Cancellation is checked first, so the close that StopAsync causes does not start a
            // new connection loop.
            _connection.Closed += _ => _stopping.IsCancellationRequested ? Task.CompletedTask : ConnectWithRetryAsync();
        }

        public bool HasCollectorSignal => _connection.State == HubConnectionState.Connected;
        public bool IsTelemetryEnabled { get; private set; }
        public bool IsInPit { get; private set; }
        public bool IsInMenu { get; private set; }
        public TelemetryEvent LastPitExit { get; private set; }
        public TelemetryEvent UserExitToMenu { get; private set; }

        public Task StartAsync()
        {
            // The task is discarded so startup does not wait while the telemetry hub is down;
            // connection failures are logged by the loop, not thrown here.
            _ = ConnectWithRetryAsync();
            return Task.CompletedTask;
        }

        public async Task StopAsync()
        {
            // Cancelling before stopping lets the Closed handler and any running retry see the
            // request and end.
            _stopping.Cancel();
            await _connection.StopAsync();
        }

        private async Task ConnectWithRetryAsync()
        {
            while (!_stopping.IsCancellationRequested)
            {
                try
                {
                    // The token ends a pending attempt once stopping begins; the filter below then
                    // lets the OperationCanceledException fall to the branch that returns.
                    await _connection.StartAsync(_stopping.Token);
                    Logger.LogInformation("Connected to the telemetry hub.");
                    return;
                }
                catch (Exception ex) when (!_stopping.IsCancellationRequested)
                {
                    Logger.LogWarning($"Telemetry hub not reachable, retrying in {RetryDelay.TotalSeconds} s: {ex.Message}");
                    // A cancelled delay is swallowed, and the loop condition then ends the loop.
                    try { await Task.Delay(RetryDelay, _stopping.Token); } catch (OperationCanceledException) { }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }

        private Task ForwardAsync(string eventName, TelemetryEvent telemetryEvent, Action updateState)
        {
            // Every event overwrites this flag, and a missing or null iRacingTelemetryEnabled
            // counts as false.
            IsTelemetryEnabled = telemetryEvent.IsIRacingTelemetryEnabled == true;
            updateState();
            Logger.LogInformation($"{eventName} received: InPit={IsInPit}, InMenu={IsInMenu}, TelemetryEnabled={IsTelemetryEnabled}");
            return _hubContext.Clients.All.SendAsync(eventName, telemetryEvent);
        }
    }

    /// <summary>
    /// The pit and menu events of the telemetry hub.
    /// </summary>
    public class TelemetryEvent
    {
        public DateTime? Timestamp { get; set; }
        public DateTime? StartedAt { get; set; }
        public DateTime? EndedAt { get; set; }
        public string TrackId { get; set; }
        public string CarId { get; set; }
        public string IRacingId { get; set; }

        [JsonPropertyName("iRacingTelemetryEnabled")]
        public bool? IsIRacingTelemetryEnabled { get; set; }
    }
}
