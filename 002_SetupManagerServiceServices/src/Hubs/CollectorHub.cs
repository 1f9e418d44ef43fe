using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using SetupManagerService.Services;

namespace SetupManagerService.Hubs
{
    /// <summary>
    /// The UI's hub. It hands on what the UI sends; the telemetry events reach its clients through
    /// SignalRClientService and the import results through SetupManager.
    /// </summary>
    public class CollectorHub : Hub
    {
        private readonly ISetupManager _setupManager;
        private readonly SetupsStorageClient _setupsStorageClient;

        public CollectorHub(ISetupManager setupManager, SetupsStorageClient setupsStorageClient)
        {
            _setupManager = setupManager;
            _setupsStorageClient = setupsStorageClient;
        }

        // Receive setup intent information from the UI
        public void SetSetupIntent(int setupTypeId, int baseTypeId, Guid? setupId, string userId)
        {
            _setupManager.SetSetupIntent(setupTypeId, baseTypeId, setupId, userId);
        }

        public Task<SetupsStorageClient.ContinueSetupCycleResponse?> ContinueSetupCycle(Guid setupSessionId, string userId)
        {
            return _setupsStorageClient.ContinueSetupCycleAsync(setupSessionId, userId);
        }

        public Task<bool> CloseSetupSession(Guid setupSessionId)
        {
            return _setupsStorageClient.CloseSetupSessionAsync(setupSessionId);
        }
    }
}
