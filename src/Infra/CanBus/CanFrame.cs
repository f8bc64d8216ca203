/*
 * Holds one CAN frame whose payload is copied out of the caller's span and cut to at most eight
 * bytes. ToString formats the frame for logs as a hex id, the length and space-separated hex
 * bytes.
 */
using System;

namespace App_EngineSteer.Infra.CanBus
{
    public readonly struct CanFrame
    {
        public int Id { get; }
        public byte Dlc { get; }        // data length (0..8)
        public byte[] Data { get; } // at most 8 bytes (truncated)
        public bool IsExtended { get; }

        public CanFrame(int id, ReadOnlySpan<byte> data, bool isExtended = false)
        {
            Id = id;
            IsExtended = isExtended;
            // For example, a 12-byte span gives Dlc 8 and keeps only its first eight bytes.
            int n = Math.Min(data.Length, 8);
            Dlc = (byte)n;
            Data = new byte[n];
            if (n > 0) data.Slice(0, n).CopyTo(Data);
        }

        public override string ToString()
        {
            var hex = Data.Length == 0 ? "" : BitConverter.ToString(Data).Replace("-", " ");
            return $"0x{Id:X3} [{Dlc}] {hex}";
        }
    }
}
