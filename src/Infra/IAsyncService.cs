using System.Threading.Tasks;

namespace App_EngineSteer.Infra
{
    /// <summary>
    /// Start and stop take a cancellation token, so callers can limit how long each step runs.
    /// </summary>
    internal interface IAsyncService
    {
        string Name { get; }
        System.Threading.Tasks.Task StartAsync(System.Threading.CancellationToken ct);
        System.Threading.Tasks.Task StopAsync(System.Threading.CancellationToken ct);
    }
}
