/*
 * Defines a disposable CAN driver that is started, sends frames and reports each received frame
 * through an event.
 */
using System;
using System.Threading;

namespace App_EngineSteer.Infra.CanBus
{
    public interface ICanDriver : IAsyncDisposable
    {
        event Action<CanFrame> FrameReceived;
        Task StartAsync(CancellationToken ct);
        Task SendAsync(CanFrame frame, CancellationToken ct);
    }
}
