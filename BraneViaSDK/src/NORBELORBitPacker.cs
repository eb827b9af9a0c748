/*
 * Turns packed integer words into float position, orientation and flag values using two fixed bit
 * layouts: a single 64-bit word, and a 16-byte pair of words. Each decoder masks fields out with
 * shifts, then scales each integer onto its float range. The span and array overloads only read
 * the raw words and forward them. ApplyAxisDelta64Bit reuses the 64-bit decoder to refresh
 * selected cached axes. No state is kept between calls.
 */
using System;
using UnityEngine;
using System.Runtime.InteropServices;

namespace BraneVia.SDK
{
    public static class NORBELORBitPacker
    {
        /// <summary>
        /// Step sizes for the 64-bit layout: a 17-bit X or Y code spans about 0 to 1024, the 14-bit
        /// Z about 0 to 1000, and the 12-bit yaw about 0 to 360.
        /// </summary>
        const double INV_64_XY = 1024.0 / 131071.0; 
        const double INV_64_Z  = 1000.0 / 16383.0; 
        const double INV_64_YAW = 360.0 / 4095.0;

        const float INV_1048575 = 1.0f / 1048575.0f;
        const float INV_65535 = 1.0f / 65535.0f;
        const float INV_16383 = 1.0f / 16383.0f;
        const float INV_4095 = 1.0f / 4095.0f;

        public const byte AXIS_MASK_DX = 0x01;
        public const byte AXIS_MASK_DY = 0x02;
        public const byte AXIS_MASK_DZ = 0x04;

        /// <summary>
        /// The layout from bit 0 is X 17 bits, Y 17, Z 14, yaw 12, flags 2, zoneEpoch 2. Adding 0.5
        /// yields the centre of each step, so yaw code 0 gives about 0.044 degrees and 4095 about
        /// 360.044.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static void Unpack64Bit(ulong packed64, out float localX, out float localY, out float serverZ, out float yaw, out byte flags, out byte zoneEpoch)
        {
            uint packedX = (uint)(packed64 & 0x1FFFF);
            uint packedY = (uint)((packed64 >> 17) & 0x1FFFF);
            uint zBits = (uint)((packed64 >> 34) & 0x3FFF);
            uint yawBits = (uint)((packed64 >> 48) & 0xFFF);
            flags = (byte)((packed64 >> 60) & 0x03);
            zoneEpoch = (byte)((packed64 >> 62) & 0x03);

            localX = (float)((packedX + 0.5) * INV_64_XY);
            localY = (float)((packedY + 0.5) * INV_64_XY);
            serverZ = (float)((zBits + 0.5) * INV_64_Z);
            yaw = (float)((yawBits + 0.5) * INV_64_YAW);
        }

        /// <summary>
        /// Reads the first 8 bytes in the platform's byte order; a shorter span throws.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static void Unpack64Bit(ReadOnlySpan<byte> buffer, out float localX, out float localY, out float serverZ, out float yaw, out byte flags, out byte zoneEpoch)
        {
            Unpack64Bit(MemoryMarshal.Read<ulong>(buffer), out localX, out localY, out serverZ, out yaw, out flags, out zoneEpoch);
        }

        /// <summary>
        /// Needs 16 bytes. The low word holds X 20 bits, Y 20, Z 16 and flags 8; the high word
        /// holds yaw 14, pitch 12, roll 12, customBits 24 and zoneEpoch 2. With no half-step offset
        /// the end codes land on the range limits, e.g. pitch 0 gives -90 and 4095 gives +90.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static void Unpack128Bit(ReadOnlySpan<byte> buffer, out float localX, out float localY, out float serverZ, out byte flags, out byte zoneEpoch, out float yaw, out float pitch, out float roll, out uint customBits)
        {
            ulong low = MemoryMarshal.Read<ulong>(buffer);
            ulong high = MemoryMarshal.Read<ulong>(buffer.Slice(8));

            uint xBits = (uint)(low & 0xFFFFF);
            uint yBits = (uint)((low >> 20) & 0xFFFFF);
            uint zBits = (uint)((low >> 40) & 0xFFFF);
            flags = (byte)((low >> 56) & 0xFF);

            uint yawBits = (uint)(high & 0x3FFF);
            uint pitchBits = (uint)((high >> 14) & 0xFFF);
            uint rollBits = (uint)((high >> 26) & 0xFFF);
            customBits = (uint)((high >> 38) & 0xFFFFFF);
            zoneEpoch = (byte)((high >> 62) & 0x03);

            localX = xBits * INV_1048575 * 1024.0f;
            localY = yBits * INV_1048575 * 1024.0f;
            serverZ = zBits * INV_65535 * 1000.0f;
            yaw = yawBits * INV_16383 * 360.0f;
            pitch = pitchBits * INV_4095 * 180.0f - 90.0f;
            roll = rollBits * INV_4095 * 360.0f - 180.0f;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static void Unpack128Bit(byte[] buffer, int offset, out float localX, out float localY, out float serverZ, out byte flags, out byte zoneEpoch, out float yaw, out float pitch, out float roll, out uint customBits)
        {
            Unpack128Bit(new ReadOnlySpan<byte>(buffer, offset, 16), out localX, out localY, out serverZ, out flags, out zoneEpoch, out yaw, out pitch, out roll, out customBits);
        }

        /// <summary>
        /// yaw, flags and zoneEpoch are always overwritten. Each cached coordinate changes only
        /// when its mask bit is set, so a mask of 0x05 updates X and Z and leaves Y as it was.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static void ApplyAxisDelta64Bit(
            ulong packed64,
            byte axisMask,
            ref float cachedLocalX,
            ref float cachedLocalY,
            ref float cachedServerZ,
            out float yaw,
            out byte flags,
            out byte zoneEpoch)
        {
            Unpack64Bit(packed64, out float lx, out float ly, out float sz, out yaw, out flags, out zoneEpoch);
            if ((axisMask & AXIS_MASK_DX) != 0) cachedLocalX = lx;
            if ((axisMask & AXIS_MASK_DY) != 0) cachedLocalY = ly;
            if ((axisMask & AXIS_MASK_DZ) != 0) cachedServerZ = sz;
        }
    }
}
