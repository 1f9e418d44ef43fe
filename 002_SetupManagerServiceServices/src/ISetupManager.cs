/*
 * Two contracts: one runs with a cancellation token and a SignalRClientService and takes setup
 * intents from the hub, and the other opens and closes a SignalRClientService.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SetupManagerService.Services
{
    public interface ISetupManager
    {
        Task startServiceIbtFileParser(CancellationToken cancellationToken, SignalRClientService signalRService);
        void SetSetupIntent(int setupTypeId, int baseTypeId, Guid? setupId, string userId);
    }

    public interface ISetupManagerBackground
    {
        Task InitializeSignalR(SignalRClientService signalRService);
        Task CloseSignalR(SignalRClientService signalRService);
    }
}
