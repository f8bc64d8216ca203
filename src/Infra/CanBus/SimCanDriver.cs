using System;
using System.Threading.Tasks;
using System.Threading;



// TASK PATTERN (like BOAT_LOG’s async timers), but we can still RaiseFrame sync.
// Emits frames periodically using a cancellable Task loop (no System.Timers).
// We still raise FrameReceived synchronously so the rest of the pipeline sees
// a frame immediately, just like a real CAN read.
// ================================================================================

namespace App_EngineSteer.Infra.CanBus
{
    /// <summary>
    /// On every timer tick it emits all six IDs in a fixed order; each frame is raised directly
    /// from that loop.
    /// </summary>
    internal sealed class SimCanDriver : ICanDriver
    {

        public event Action<CanFrame> FrameReceived;

     
        // -------------------- Scenario selection --------------------
        public int Scenario { get; set; } = 0;

        // scenario 0: existing level-cycling 
        int _scenarioTick4B4 = 0;

        // board startup timing (ticks, not seconds, since scenario loop is time-based self then visual deterministic)
        // NOTE: uses add, so 100 ticks = time for ECS weed-out + PCS request occurence
        const int Sc1Phase0Ticks = 100;    // PCS not transferring
        const int Sc1Phase1Ticks = 200;    // board transfers to PCS

        // BOAT_LOG-specific for test of PCS takover:
        const int Sc1PhaseTotalTicks = Sc1Phase0Ticks + Sc1Phase1Ticks;


        // -------------------- Scenario 1 state --------------------
        private enum Scene1Phase
        {
            Pcs_NoTransfer,
            Pcs_TransferWin,
            ThinkingToEcs,
            Ecs_Latched
        }

        /// <summary>
        /// Never read or written by the code shown.
        /// </summary>
        private bool _scene1EcsEngaged;             // sticky “ECS in control”

        // eterno looper
        const int Scene1PcsNoXferTicks = 100;   // time of PCS no-xfer
        const int Scene1PcsXferTicks = 100;     // time of PCS xfer
        const int Scene1ThinkingTicks = 30;     // time of user thinking to pick PCS if risk, else just ECS
        /// <summary>
        /// Cycle: NoTransfer, then TransferWin, then back to NoTransfer, unless a request moves
        /// TransferWin on to ThinkingToEcs and then Ecs_Latched, which stays.
        /// </summary>
        private Scene1Phase _scene1Phase = Scene1Phase.Pcs_NoTransfer;
        /// <summary>
        /// Counts only 4B4 frames, one per timer tick. Example: at a 100 ms period, 100 ticks take
        /// about 10 s.
        /// </summary>
        private int _scene1PhaseTicks = 0;

        // When true, the next eligible transfer-win will trigger a user decision pause
        private volatile bool _scene1EcsRequested = false;



        // ---- CAN IDs from sim ----
        private const int ID_TX_SYS = 0x4B5; // 1205  system TX
        private const int ID_TX_PROP = 0x4B3; // 1203  propulsion TX
        private const int ID_TX_STEER = 0x4B7; // 1207  steering TX
        private const int ID_RX_SYS = 0x4B4; // 1204  system RX
        private const int ID_RX_PROP = 0x4B2; // 1202  propulsion RX
        private const int ID_RX_STEER = 0x4B6; // 1206  steering RX

        // ECS messaging is silent in some situations (normal behaviour)
        private bool _ecsSilentMode = false;
        /// <summary>
        /// Only meaningful while _ecsSilentMode is set.
        /// </summary>
        private DateTime _ecsSilentUntilUtc;

        // Debug control used during simulation testing of PCS vs ECS behavior.
        // When true, ECS stops broadcasting its own MC messages
        // (ID_TX_SYS / ID_TX_PROP / ID_TX_STEER) while the user has
        // manually switched to PCS *in this test run*.
        // This prevents ECS from “snapping back” too early
        // so we can observe the controller take-back logic clearly.
        private bool _freezeEcsMessaging = false;

        public bool FreezeEcsMessaging
        {
            get => _freezeEcsMessaging;
            set => _freezeEcsMessaging = value;
        }

        // Last known levels so 4B2 can “break ties” like real data showing both
        private readonly Random _rnd = new Random();
        /// <summary>
        /// 0x7D is the neutral gear code; with it, RandomThrottleForGear gives throttle 0.
        /// </summary>
        private byte _cmdDirPort = 0x7D;   // 125
        private byte _cmdDirStbd = 0x7D;   // 125
        private byte _statDirPort = 0x7D;
        private byte _statDirStbd = 0x7D;

        // 4B2 throttle simulation state
        private byte _cmdThrPort = 0;
        private byte _cmdThrStbd = 0;
        private byte _statThrPort = 0;
        private byte _statThrStbd = 0;
        private int _tick4B2 = 0;

        private readonly TimeSpan _period;
        private CancellationTokenSource _cts;
        private Task _loop;

        public SimCanDriver(TimeSpan period) { _period = period; }


        public Task StartAsync(CancellationToken ct)
        {
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Not awaited: the loop keeps running after this returns and stops through _cts.
            _loop = RunAsync(_cts.Token);
            return Task.CompletedTask;
        }

        public async Task SendAsync(CanFrame frame, CancellationToken ct)
        {
            // Yield makes the caller resume before handlers run, so a sent frame loops back as
            // received.
            await Task.Yield();
            try { FrameReceived?.Invoke(frame); } catch { /* keep sim robust */ }
        }


        private async Task RunAsync(CancellationToken ct)
        {
            using var timer = new PeriodicTimer(_period);
            try
            {
                // Cancelling the token makes the wait throw instead of returning false, which is
                // caught below.
                while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                {
                    ct.ThrowIfCancellationRequested();

                    // The order matters: each emit steps its own state, and 4B4 in scenario 1
                    // counts phase ticks.
                    Emit(ID_TX_SYS);
                    Emit(ID_TX_PROP);
                    Emit(ID_TX_STEER);
                    Emit(ID_RX_SYS);
                    Emit(ID_RX_PROP);
                    Emit(ID_RX_STEER);
                }
            }
            catch (OperationCanceledException) { /* normal */ }
        }

        private void Emit(int id)
        {
            Span<byte> d = stackalloc byte[8];
            // Fills all 8 bytes with random data; any byte the shaping code below leaves alone
            // stays random.
            _rnd.NextBytes(d);

            if (_freezeEcsMessaging)
            {
                // Only 0x4B5 / 0x4B3 / 0x4B7 are ECS outbound
                if (id == ID_TX_SYS || id == ID_TX_PROP || id == ID_TX_STEER)
                    return; // skip those frames while PCS is manually engaged
            }


            // 4B4 → detector with variety 
            if (id == ID_RX_SYS)
            {
                // 4B4 and 4B2 build their own frames and return early, so the random buffer and
                // the freeze check are not used for them.
                var sys = Make4B4Frame();
                try { FrameReceived?.Invoke(sys); } catch { }
                return;
            }

            if (id == ID_RX_PROP)
            {
                var prop = Build4B2Frame();
                try { FrameReceived?.Invoke(prop); } catch { }
                return;
            }

            // Everything else keeps the existing small shaping (using raw bytes)
            switch (id)
            {
                // Board TX (system)
                case ID_TX_SYS:
                    {
                        var now = DateTime.UtcNow;

                        // 1) If we’re in a silent window, suppress any TX for ECS
                        if (_ecsSilentMode && now < _ecsSilentUntilUtc)
                            return; // <<< key bit: no frame at all in ECS TX detection

                        // 2) If the silent window expired, clear the flag
                        if (_ecsSilentMode && now >= _ecsSilentUntilUtc)
                            _ecsSilentMode = false;

                        // 3) Occasionally (if not already silent) enter a silent window
                        if (!_ecsSilentMode && _rnd.NextDouble() < 0.02) // ~2% chance per tick
                        {
                            // Next(0, 5) gives 0 to 4, so the silence lasts 6 to 10 s. Example: a
                            // roll of 3 gives 9 s.
                            int silenceSeconds = 6 + _rnd.Next(0, 5);    // 6–10s
                            _ecsSilentMode = true;
                            _ecsSilentUntilUtc = now.AddSeconds(silenceSeconds);
                            return; // suppress this frame too
                        }

                        // 4) Normal ECS TX pattern
                        d[0] = 0xFF; d[1] = 0xFF; d[2] = 0xFF; d[3] = 0xFF;
                        d[4] = 0xFF; d[6] = 0xFF; d[7] = 0xFF;
                        // Next(0, 3) gives 0, 1 or 2.
                        d[5] = (byte)_rnd.Next(0, 3);
                        break;
                    }


                // Propulsion TX
                case ID_TX_PROP:
                    {
                        d[2] = 0xFF; d[3] = 0xFF; d[6] = 0xFF; d[7] = 0xFF;

                        // gear levels
                        byte[] gears = { 0x7C, 0x7D, 0x7E }; // 124,125,126
                        // Port and starboard gears are picked separately, so they can differ.
                        d[0] = gears[_rnd.Next(gears.Length)];
                        d[1] = gears[_rnd.Next(gears.Length)];

                        // throttles
                        byte[] thr = { 0x00, 0xFA }; // 0, 250
                        d[4] = thr[_rnd.Next(thr.Length)];
                        d[5] = thr[_rnd.Next(thr.Length)];
                        break;
                    }

                // Steering TX
                case ID_TX_STEER:
                    // Bytes 0 and 1 stay random.
                    d[2] = 0xFF; d[3] = 0xFF; d[4] = 0xFF; d[5] = 0xFF; d[6] = 0xFF; d[7] = 0xFF;
                    break;

                // Steering RX
                case ID_RX_STEER:
                    // (pad 4..7)
                    d[4] = 0xFF; d[5] = 0xFF; d[6] = 0xFF; d[7] = 0xFF;
                    break;

                default:
                    // no-op
                    break;
            }

            // standard raise for non-analog TX frames
            RaiseFrame(id, d);
        }

        private void RaiseFrame(int id, Span<byte> buf)
        {
            // CanFrame copies the bytes, so the frame never refers to the stack buffer.
            var frame = new CanFrame(id, buf, false);
            try { FrameReceived?.Invoke(frame); } catch { }
        }


        public async ValueTask DisposeAsync()
        {
            try { _cts?.Cancel(); } catch { }
            // Waits up to 200 ms for the loop; if it has not stopped by then, disposal goes ahead
            // anyway.
            if (_loop is not null) try { await Task.WhenAny(_loop, Task.Delay(200)); } catch { }
            // Disposing the token source does not stop a loop that is still running; it has
            // already been cancelled above.
            _cts?.Dispose();
        }



        // Build a 4B4 frame with SSM_S2_50d approved patterns
        private CanFrame Make4B4Frame()
        {
            if (Scenario == 1)
                return Make4B4FrameScenario1();

            // ------------------- default -------------------
            // STATUS (byte0): 0x00 = OK, 0x01 = ERROR, 0x02+ = UNKNOWN
            // CONTROLLING (byte4): 0x00 = OK, 0x01 = ERROR, 0x0D = UNKNOWN
            // THROTTLING (byte5): 0x00 = OK, 0x04 = ERROR, 0x0D = UNKNOWN

            byte[] d = new byte[8];

            // Choose scenario with bias to OK/ERROR and some UNKNOWN
            int roll = _rnd.Next(100); // 0..99

            byte status;
            if (roll < 40) status = 0x00;                 // OK
            else if (roll < 80) status = 0x01;            // ERROR
            else status = (byte)_rnd.Next(0x02, 0xFF);    // UNKNOWN (2..254)

            byte controlling;
            byte throttling;

            if (status == 0x00) // consistent OK
            {
                controlling = 0x00;
                throttling = 0x00;
            }
            else if (status == 0x01) // consistent ERROR
            {
                controlling = 0x01;
                throttling = 0x04;
            }
            else // UNKNOWN
            {
                controlling = 0x0D;
                throttling = 0x0D;
            }

            d[0] = status;
            d[4] = controlling;
            d[5] = throttling;

            return new CanFrame(ID_RX_SYS, d);
        }

        private CanFrame Make4B4FrameScenario1()
        {
            // Incremented before the checks, so a phase lasting N ticks produces exactly N frames.
            _scene1PhaseTicks++;

            byte status, controlling, throttling;

            switch (_scene1Phase)
            {
                // Board-at-wheel, PCS not transferring for PCS_NoTransfer ticks
                // PCS = OK, controlling = board-at-wheel, throttling = OK
                case Scene1Phase.Pcs_NoTransfer:
                    {
                        status = 0x00;        // OK
                        // In this scenario 0x01 means the board is at the wheel, not an error.
                        controlling = 0x01;   // board still at wheel
                        throttling = 0x00;    // board still throttling

                        if (_scene1PhaseTicks >= Scene1PcsNoXferTicks)
                        {
                            _scene1Phase = Scene1Phase.Pcs_TransferWin;
                            _scene1PhaseTicks = 0;
                            _scene1EcsRequested = false;
                        }
                        break;
                    }

                // Board to PCS transfer window open, for PCS_TransferWin ticks
                // PCS = OK, controlling = OK, throttling = OK (PCS willing / can take)
                case Scene1Phase.Pcs_TransferWin:
                    {
                        status = 0x00;          // OK
                        controlling = 0x00;     // PCS weed-out 
                        throttling = 0x00;

                        // A request is checked before the timeout, so a request on the last tick
                        // still wins.
                        if (_scene1EcsRequested)
                        {
                            _scene1Phase = Scene1Phase.ThinkingToEcs;
                            _scene1PhaseTicks = 0;
                            _scene1EcsRequested = false;
                        }
                        else if (_scene1PhaseTicks >= Scene1PcsXferTicks)
                        {
                            _scene1Phase = Scene1Phase.Pcs_NoTransfer;
                            _scene1PhaseTicks = 0;
                            _scene1EcsRequested = false;
                        }
                        break;
                    }

                case Scene1Phase.ThinkingToEcs:
                    {
                        // Pretend ECS has just weeded out the board and PCS
                        // Tell ECS engaged 
                        status = 0x00;          // OK
                        controlling = 0x00;     // ECS weed-out 
                        throttling = 0x00;

                        // we will return control to BOAT_LOG's ECS automatic CBA protocols
                        if (_scene1PhaseTicks >= Scene1ThinkingTicks)
                        {
                            _scene1Phase = Scene1Phase.Ecs_Latched;
                            _scene1PhaseTicks = 0;
                        }
                        break;
                    }

                // No transition leaves this phase; only ResetScenarioState restarts the cycle.
                case Scene1Phase.Ecs_Latched:
                default:
                    {
                        // Board heading along true peak according to ECS!
                        status = 0x01;          // ERROR
                        controlling = 0x01;     //  0x01 board at wheel
                        throttling = 0x04;
                        break;
                    }
            }

            var d = new byte[8];
            d[0] = status;
            d[4] = controlling;
            d[5] = throttling;

            return new CanFrame(ID_RX_SYS, d);
        }

        /// <summary>
        /// Pick a random 4B2 gear command:
        /// gearcode 126, 125, or 124.
        /// </summary>
        private byte RandomGear()
        {
            int pick = _rnd.Next(0, 3); // 0..2 inclusive
            return pick switch
            {
                0 => 0x7E, // 126
                1 => 0x7D, // 125
                _ => 0x7C, // 124
            };
        }

        /// <summary>
        /// Given a commanded gear (for one side),
        /// return a plausible throttle command value.
        /// - gear 125 => throttle must be 0
        /// - gear 126 => throttle in upper “ahead” band (e.g. 32..250)
        /// - gear 124 => throttle in lower “astern/brake” band (e.g. 16..128)
        /// All final throttle values are capped at 250.
        /// </summary>
        private byte RandomThrottleForGear(byte gear)
        {
            // Any code other than 0x7D or 0x7E falls into the astern band.
            switch (gear)
            {
                case 0x7D: // 125 = NONE → ALWAYS 0 throttle
                    return 0x00;

                case 0x7E: // 126 = forward / ahead
                           // Use a ratio band that will produce numbers like 32 / 88 / 138 / 188 / 238...
                    int uMin = 32;                    // start point observed in captures
                    int uMax = 250;                   // hard limit you asked for
                    // The upper bound is exclusive, hence +1: the range is 32 to 250 inclusive.
                    int uPick = _rnd.Next(uMin, uMax + 1);
                    if (uPick > 250) uPick = 250;     // safety, though uMax is 250
                    if (uPick < 0) uPick = 0;
                    return (byte)uPick;

                case 0x7C: // 124 = astern / braking
                default:
                           // Use a lower band - capture shows things like 16, 58, 120…
                    int lMin = 16;
                    int lMax = 128;
                    // The range is 16 to 128 inclusive, so the clamps below never change it.
                    int lPick = _rnd.Next(lMin, lMax + 1);
                    if (lPick > 250) lPick = 250;     // cap anyway
                    if (lPick < 0) lPick = 0;
                    return (byte)lPick;
            }
        }

        /// <summary>
        /// Move a throttle value one step toward the commanded value.
        /// This fakes “engine actually ramping” rather than instantly snapping.
        /// </summary>
        private static byte StepTowards(byte current, byte target, byte step)
        {
            // The result never passes target, so a step larger than the gap lands exactly on it.
            if (current == target) return current;

            if (current < target)
            {
                // The sum is computed as int, so it cannot wrap before being clamped to target.
                int next = current + step;
                if (next > target) next = target;
                return (byte)next;
            }
            else
            {
                int next = current - step;
                if (next < target) next = target;
                return (byte)next;
            }
        }

        /// <summary>
        /// Update 4B2 state:
        /// - occasionally change what PCS is "asking" for (CMD gear/throttle)
        /// - ramp STAT throttle toward CMD slowly
        /// - keep STAT gear roughly equal to CMD gear
        /// </summary>
        private void Update4B2State()
        {
            _tick4B2++;

            // Every so often, change the requested gear (like a skipper moving throttle)
            if ((_tick4B2 % 50) == 0) // roughly every 5 seconds at 100 msec
            {
                _cmdDirPort = RandomGear();
                _cmdDirStbd = RandomGear();

                // Pick new commanded throttle based on current commanded gear
                _cmdThrPort = RandomThrottleForGear(_cmdDirPort);
                _cmdThrStbd = RandomThrottleForGear(_cmdDirStbd);
            }

            // Actual direction/state catch up to commanded direction.
            _statDirPort = _cmdDirPort;
            _statDirStbd = _cmdDirStbd;

            // Ramp actual throttle toward commanded throttle.
            // step=5 per 100 ms tick => ~5.0%/sec slew.
            // (Feels like a realistic engine brake / throttle blend.)
            _statThrPort = StepTowards(_statThrPort, _cmdThrPort, step: 5);
            _statThrStbd = StepTowards(_statThrStbd, _cmdThrStbd, step: 5);
        }

        /// <summary>
        /// Build the current 4B2 frame using current sim state.
        /// </summary>
        private CanFrame Build4B2Frame()
        {
            // State advances only when this frame is built, once per tick.
            Update4B2State();

            byte[] d = new byte[8];

            // byte0 = CMD direction (new gear requested)
            d[0] = _cmdDirPort;

            // byte1 = CMD direction (new gear requested)
            d[1] = _cmdDirStbd;

            // byte2 = STAT direction (actual gear state)
            d[2] = _statDirPort;

            // byte3 = STAT direction (actual gear state)
            d[3] = _statDirStbd;

            // byte4 = CMD throttle (requested thrust)
            d[4] = _cmdThrPort;

            // byte5 = CMD throttle (requested thrust)
            d[5] = _cmdThrStbd;

            // byte6 = STAT throttle (actual engine state)
            d[6] = _statThrPort;

            // byte7 = STAT throttle (actual engine state)
            d[7] = _statThrStbd;

            return new CanFrame(ID_RX_PROP, d);
        }

        /// <summary>
        /// Reset any scenario-specific state so that each demo / capture run
        /// starts from the same clean PCS-free-running condition.
        /// </summary>
        public void ResetScenarioState()
        {
            // Scenario 1: restart from Pcs_NoTransfer
            _scene1Phase = Scene1Phase.Pcs_NoTransfer;
            _scene1PhaseTicks = 0;
            _scene1EcsRequested = false;
        }


        /// <summary>
        /// Has no effect outside the transfer window; a request made in any other phase is dropped.
        /// </summary>
        public void RequestScene1EcsTakeover()
        {
            // Only matters if we’re in the PCS takeover test
            if (Scenario != 1)
                return;

            // We only flag the request while PCS is “for the taking”
            if (_scene1Phase == Scene1Phase.Pcs_TransferWin)
            {
                // The next 4B4 tick picks this up and moves on to ThinkingToEcs.
                _scene1EcsRequested = true;
            }
        }


    }
}
