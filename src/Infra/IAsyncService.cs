/*
 * Defines a named service that is started and stopped asynchronously, and each call can be
 * cancelled.
 */
using System.Threading.Tasks;

namespace App_EngineSteer.Infra
{
    internal interface IAsyncService
    {
        string Name { get; }
        Task StartAsync(CancellationToken ct);
        Task StopAsync(CancellationToken ct);
    }
}
