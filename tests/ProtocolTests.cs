/*
 * Checks the protocol's boot self-test and the bit packer's decoding, with no server or scene
 * involved. The boot check must log exactly one line whose CRC matches ComputeProtocolCRC32. The
 * packer tests build words field by field and compare the results with values derived from each
 * field's width: 17 bits for x and y over 1024, 14 for z over 1000 and 12 for yaw over 360 in the
 * 64-bit form. The assembly attribute here turns off parallel runs for every test class, so
 * Sessions never overlap on shared engine state.
 */
using System;
using System.Collections.Generic;
using BraneVia.SDK;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraneVia.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void BootCheck_LogsTheCrcOfTheStrideSchema()
        {
            var logs = new List<string>();
            // The hook is attached only around the call, so only the validation's own messages are
            // captured.
            Application.LogCallback hook = (text, stack, type) => logs.Add(text);
            Application.logMessageReceived += hook;
            ProtocolConstants.ValidateProtocolStridesAtBoot();
            Application.logMessageReceived -= hook;

            // 0x394DB59B is the IEEE CRC-32 of "01:7:10|03:32|...|11:16", taken apart from this code.
            Assert.Equal(new[] { "[NORBELOR CORE] Protocol v3.4.0 Blittable Stride Parity Verified. Signature: 0x394DB59B" }, logs);
            Assert.Equal(0x394DB59Bu, ProtocolConstants.ComputeProtocolCRC32());
        }

        /// <summary>
        /// One step of a 17-bit field over 1024, since 131071 = 2^17 − 1.
        /// </summary>
        private const double XY_STEP = 1024.0 / 131071.0;

        [Fact]
        public void Unpack64_DecodesCellCentresAndTheTopBits()
        {
            NORBELORBitPacker.Unpack64Bit(0UL, out float x, out float y, out float z, out float yaw, out byte flags, out byte epoch);
            // Field value 0 decodes to the centre of the first cell, half a step up.
            Assert.Equal(0.5 * XY_STEP, x, 5);
            Assert.Equal(0.5 * XY_STEP, y, 5);
            Assert.Equal(0.5 * 1000.0 / 16383.0, z, 5);
            Assert.Equal(0.5 * 360.0 / 4095.0, yaw, 5);
            // Both are bytes and so never negative, so a sum of 0 means both are 0.
            Assert.Equal(0, flags + epoch);

            // Every field at its mask: the half-step bias lands half a step past each range.
            NORBELORBitPacker.Unpack64Bit(ulong.MaxValue, out x, out y, out z, out yaw, out flags, out epoch);
            Assert.Equal(1024.0 + 0.5 * XY_STEP, x, 3);
            Assert.Equal(1024.0 + 0.5 * XY_STEP, y, 3);
            Assert.Equal(1000.0 + 0.5 * 1000.0 / 16383.0, z, 3);
            Assert.Equal(360.0 + 0.5 * 360.0 / 4095.0, yaw, 3);
            Assert.Equal((3, 3), (flags, epoch));

            // Fields sit at bits 0, 17, 34, 48, 60 and 62, none spilling into its neighbour.
            ulong word = 1000UL | 2000UL << 17 | 3000UL << 34 | 100UL << 48 | 2UL << 60 | 1UL << 62;
            // The byte-array form is expected to decode the same as the ulong form, given
            // little-endian bytes.
            NORBELORBitPacker.Unpack64Bit(BitConverter.GetBytes(word), out x, out y, out z, out yaw, out flags, out epoch);
            Assert.Equal(1000.5 * XY_STEP, x, 3);
            Assert.Equal(2000.5 * XY_STEP, y, 3);
            Assert.Equal(3000.5 * 1000.0 / 16383.0, z, 3);
            Assert.Equal(100.5 * 360.0 / 4095.0, yaw, 3);
            // 2 at bit 60 and 1 at bit 62 come out as flags 2 and epoch 1, so neither two-bit
            // field bleeds into the other.
            Assert.Equal((2, 1), (flags, epoch));
        }

        [Fact]
        public void Unpack128_MapsMasksToFullRangesAndCentresPitchAndRoll()
        {
            byte[] buffer = new byte[20];
            // x and y take 20 bits each, z 16 bits at bit 40, and flags 8 bits at bit 56.
            ulong low = 0xFFFFFUL | 0xFFFFFUL << 20 | 0xFFFFUL << 40 | 0xABUL << 56;
            // Yaw takes 14 bits, pitch 12 bits at bit 14, roll 12 bits at bit 26, custom 24 bits
            // at bit 38, and epoch 2 bits at bit 62.
            ulong high = 0x3FFFUL | 0UL << 14 | 0xFFFUL << 26 | 0x123456UL << 38 | 2UL << 62;
            BitConverter.GetBytes(low).CopyTo(buffer, 4);
            BitConverter.GetBytes(high).CopyTo(buffer, 12);
            // Offset 4 places the 16 bytes exactly at the end of the 20-byte buffer.
            NORBELORBitPacker.Unpack128Bit(buffer, 4, out float x, out float y, out float z, out byte flags, out byte epoch, out float yaw, out float pitch, out float roll, out uint custom);
            // Unlike the 64-bit form, a full mask maps exactly to the top of each range, with no
            // half step.
            Assert.Equal(1024f, x, 3);
            Assert.Equal(1024f, y, 3);
            Assert.Equal(1000f, z, 3);
            Assert.Equal(360f, yaw, 3);
            // Pitch is 0, the bottom of its range; roll is all ones, the top of its range.
            Assert.Equal(-90f, pitch, 3);
            Assert.Equal(180f, roll, 3);
            Assert.Equal((0xAB, 2, 0x123456u), (flags, epoch, custom));

            NORBELORBitPacker.Unpack128Bit(new byte[16], out x, out _, out z, out _, out _, out yaw, out pitch, out roll, out _);
            // All zeros gives 0 for positions and yaw, and the bottom of the signed pitch and roll
            // ranges.
            Assert.Equal((0f, 0f, 0f, -90f, -180f), (x, z, yaw, pitch, roll));
            // Offset 5 needs bytes 5 to 20, one past the end of the buffer.
            Assert.Throws<ArgumentOutOfRangeException>(() => NORBELORBitPacker.Unpack128Bit(buffer, 5, out _, out _, out _, out _, out _, out _, out _, out _, out _));
        }

        [Fact]
        public void AxisDelta_OverwritesOnlyTheMaskedAxes()
        {
            ulong word = 1000UL | 2000UL << 17 | 3000UL << 34 | 100UL << 48 | 1UL << 60 | 3UL << 62;
            float x = -1f, y = -2f, z = -3f;
            // Only x and z are masked in, so y keeps its old value.
            NORBELORBitPacker.ApplyAxisDelta64Bit(word, NORBELORBitPacker.AXIS_MASK_DX | NORBELORBitPacker.AXIS_MASK_DZ, ref x, ref y, ref z, out float yaw, out byte flags, out byte epoch);
            Assert.Equal(1000.5 * XY_STEP, x, 3);
            Assert.Equal(-2f, y);
            Assert.Equal(3000.5 * 1000.0 / 16383.0, z, 3);
            Assert.Equal(100.5 * 360.0 / 4095.0, yaw, 3);
            Assert.Equal((1, 3), (flags, epoch));

            (float, float, float) before = (x, y, z);
            // With mask 0 no axis changes, but yaw, flags and epoch are still decoded from the
            // word.
            NORBELORBitPacker.ApplyAxisDelta64Bit(0UL, 0, ref x, ref y, ref z, out yaw, out flags, out epoch);
            Assert.Equal(before, (x, y, z));
            Assert.Equal(0.5 * 360.0 / 4095.0, yaw, 5);
            Assert.Equal((0, 0), (flags, epoch));
        }
    }
}
