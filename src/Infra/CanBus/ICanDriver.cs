using System;
using System.Threading;

namespace App_EngineSteer.Infra.CanBus
{
    /// <summary>
    /// Disposing is asynchronous, so implementations can wait for background work to end.
    /// </summary>
    public interface ICanDriver : IAsyncDisposable
    {
        /// <summary>
        /// The simulator raises this on its own timer thread, so handlers must not assume the UI
        /// thread.
        /// </summary>
        event Action<CanFrame> FrameReceived;
        System.Threading.Tasks.Task StartAsync(System.Threading.CancellationToken ct);
        System.Threading.Tasks.Task SendAsync(CanFrame frame, System.Threading.CancellationToken ct);
    }
}
