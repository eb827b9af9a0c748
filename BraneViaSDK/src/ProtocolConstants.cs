/*
 * Defines the protocol's opcodes, text headers, removal reason codes and packet and stride sizes.
 * It also defines Pack = 1 structs whose fields carry byte offsets for each binary message.
 * ComputeProtocolCRC32 ties these together: it checks that each listed struct's size equals its
 * size constant, then hashes a text summary of opcodes and sizes into a CRC-32 signature held in a
 * static cache. ValidateProtocolStridesAtBoot runs that check before the first scene loads, so a
 * layout mismatch throws at startup. Serializable data structs and the connection-state enum sit
 * alongside.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace BraneVia.SDK
{
    /// <summary>
    /// Holds one snapshot of engine counters as plain fields; nothing here computes or validates
    /// them.
    /// </summary>
    [Serializable]
    public struct EngineVitalsData
    {
        public string uptime;
        public int frames;
        public int entities;
        public int humans;
        public int bots;
        public float ingress;
        public float egress;
        public int admission;
        public float session;
        public float proc_cpu;
        public float os_cpu;
        public int kernels;
        public int refusals;
        public int saves;
        public int db_queue;
        public int threads;
        public int handles;
        public float ram;
        public float metabolic;
    }

    [Serializable]
    public struct PrefabPrefixRoute
    {
        [Tooltip("The EID string prefix to match (e.g., 'P_', 'CHAOS_', 'B_', 'VEH_').")]
        public string prefix;
        [Tooltip("The target index in PrefabCatalog to instantiate for this prefix.")]
        public ushort prefabId;
    }

    /// <summary>
    /// Names entities by EID string, while VitalsStride16 carries a ushort netId and has resource2
    /// where this has Shield.
    /// </summary>
    [Serializable]
    public struct VitalsUpdatePayload
    {
        public string EID;
        public ushort Health;
        public ushort Resource1;
        public ushort Shield;
        public string TargetEID;
        public ushort StanceCode;
        public uint StatusBitmask;
    }

    public static class ProtocolConstants
    {
        /// <summary>
        /// Five 4-byte fields with Pack = 1 give exactly 20 bytes, matching
        /// MAP_GEOMETRY_STRIDE_SIZE, which ComputeProtocolCRC32 verifies.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ObstacleAABB
        {
            public float sX;
            public float sY;
            public float width;
            public float length;
            public uint typeId;
        }

        /// <summary>
        /// Backed by byte so a status fits one byte. Codes 0x02 to 0x05 have no name here, so
        /// casting such a byte yields an unnamed value.
        /// </summary>
        public enum SidecarStatusCode : byte
        {
            Success = 0x00,
            GenericError = 0x01,
            RateLimited = 0x06,
            ServiceOffline = 0x07
        }

        /// <summary>
        /// Neither buffer size is part of the protocol signature, so changing them leaves the CRC
        /// unchanged.
        /// </summary>
        public const int TCP_OS_WINDOW_SIZE = 65536;
        public const int STREAM_READ_ARRAY_SIZE = 65536;
        public enum TelemetryProfileType
        {
            PROFILE_HIGH_DENSITY_CELL = 0,
            PROFILE_SYNC_TACTICAL = 1,
            PROFILE_PRECISION_60HZ = 2,
            PROFILE_CUSTOM = 3
        }

        /// <summary>
        /// Static and writable, unlike the constants around it, so assigning it changes the profile
        /// seen by every reader.
        /// </summary>
        public static TelemetryProfileType ACTIVE_TELEMETRY_PROFILE = TelemetryProfileType.PROFILE_HIGH_DENSITY_CELL;

        /// <summary>
        /// HEADER_QUEUE carries a trailing colon and REQ_ADMIN_TELEMETRY a trailing newline, so
        /// comparisons against them include those characters. ERR_SERVER_FULL uses a colon, so it
        /// does not begin with ERR_PREFIX.
        /// </summary>
        public const string HEADER_AUTH = "ATH";
        public const string HEADER_GHOST = "GHO";
        public const string HEADER_STRESS = "STR";
        public const string HEADER_ADMIN = "ADM";
        public const string HEADER_CLIENT_READY = "CHR";
        public const string HEADER_CONFIG = "CFG";
        public const string HEADER_QUEUE = "QUE:";
        public const string ERR_PROTOCOL_VERSION_MISMATCH = "ERR_PROTOCOL_VERSION_MISMATCH";
        public const string ERR_SERVER_FULL = "ERR:SERVER_FULL";
        public const string ERR_DUPLICATE_AUTH = "ERR_DUPLICATE_AUTH";
        public const string ERR_PREFIX = "ERR_";
        public const string REQ_ADMIN_TELEMETRY = "REQ_ADMIN_TELEMETRY\n";

        public const string PREFIX_PLAYER = "P_";
        public const string PREFIX_GHOST = "G_";
        public const string PREFIX_BOT = "B_";
        public const string PREFIX_ADMIN = "A_";
        public const string HEADER_POS = "POS";
        public const string HEADER_CHAT = "CHT";
        public const string HEADER_ZONE_ENTER = "ZNE";
        public const string HEADER_ACT = "ACT";

        /// <summary>
        /// 0x0B and 0x0E to 0x10 are unassigned here. Every opcode except OP_CONFIG appears in the
        /// signature string, so renumbering any of the others changes the CRC.
        /// </summary>
        public const byte OP_BROADCAST = 0x01;
        public const byte OP_CONFIG = 0x02;
        public const byte OP_SET_POS = 0x03;
        public const byte OP_BUNDLE = 0x04;
        public const byte OP_REMOVE = 0x05;
        public const byte OP_ZONE_EVENT = 0x06;
        public const byte OP_FLASH_DAMAGE = 0x07;
        public const byte OP_VITALS = 0x08;
        public const byte OP_MAP_GEOMETRY = 0x09;
        public const byte OP_PING = 0x0A;

        public const byte OP_CLIENT_ACTION = 0x0C;
        public const byte OP_GAME_EVENT = 0x0D;
        public const byte OP_TELEMETRY = 0x11;

        // =========================================================================
        // ACTIVE PAYLOAD STRIDE WIRE LAYOUT STRUCTURES (Little Endian, Pack = 1)
        // =========================================================================

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WirePingPacket5
        {
            /// <summary>
            /// Pack = 1 removes the 3 padding bytes that default alignment would insert before this
            /// uint, keeping the packet at 5 bytes.
            /// </summary>
            public byte opcode;            // Byte 0
            public uint clientTimestampMs; // Bytes 1-4
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WireRemovePacket4
        {
            /// <summary>
            /// 1 + 2 + 1 = 4 bytes, checked against REMOVE_PACKET_SIZE. LEGACY_REMOVE_PACKET_SIZE
            /// has no struct and is not checked.
            /// </summary>
            public byte opcode;           // Byte 0
            public ushort targetNetId;    // Bytes 1-2
            public byte reasonCode;       // Byte 3
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WireSetPosPacket32
        {
            /// <summary>
            /// 1 + 2 + 16 + 3×4 + 1 = 32 bytes. eid is a fixed buffer, so it can only be accessed
            /// in an unsafe context.
            /// </summary>
            public byte opcode;              // Byte 0
            public ushort netId;             // Bytes 1-2
            public unsafe fixed byte eid[16]; // Bytes 3-18
            public float posX;               // Bytes 19-22
            public float posY;               // Bytes 23-26
            public float posZ;               // Bytes 27-30
            public byte zoneEpoch;           // Byte 31
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WireBroadcastStride10
        {
            /// <summary>
            /// Pack = 1 lets the ulong start at byte 2. Default alignment would move it to byte 8
            /// and grow the stride to 16 bytes.
            /// </summary>
            public ushort netId;   // Bytes 0-1
            /// <summary>
            /// This is the word decoded by NORBELORBitPacker.Unpack64Bit.
            /// </summary>
            public ulong packed64; // Bytes 2-9
        }

        /// <summary>
        /// ENTITY_MEMORY_STRIDE equals BUNDLE_STRIDE_SIZE but is neither size-checked nor hashed.
        /// EID_BYTE_LENGTH matches every fixed eid buffer, though those are declared with a literal
        /// 16, so changing this constant does not resize them.
        /// </summary>
        public const int ENTITY_MEMORY_STRIDE = 64;
        public const int EID_BYTE_LENGTH = 16;

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WireBundleStride64
        {
            /// <summary>
            /// The fields take 2 + 16 + 16 + 12 + 1 + 2 + 2 + 2 + 1 = 54 bytes, and the 10-byte
            /// padding buffer brings the stride to 64.
            /// </summary>
            public ushort netId;      // Bytes 0-1
            public unsafe fixed byte eid[16]; // Bytes 2-17
            public unsafe fixed byte name[16]; // Bytes 18-33
            public float posX;        // Bytes 34-37
            public float posY;        // Bytes 38-41
            public float posZ;        // Bytes 42-45
            public byte zoneEpoch;    // Byte 46
            public ushort prefabId;   // Bytes 47-48
            public ushort parentNetId; // Bytes 49-50
            public short yawScaled;   // Bytes 51-52
            public byte role;         // Byte 53
            public unsafe fixed byte padding[10]; // Bytes 54-63
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WireZoneEventPacket22
        {
            /// <summary>
            /// 1 + 1 + 16 + 4 = 22 bytes, matching EVENT_PACKET_SIZE.
            /// </summary>
            public byte opcode;            // Byte 0
            public byte subType;           // Byte 1
            public unsafe fixed byte eid[16]; // Bytes 2-17
            public int zoneId;             // Bytes 18-21
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WireFlashDamageStride4
        {
            /// <summary>
            /// A signed 16-bit delta covers -32768 to 32767 per stride. The 3-byte
            /// FLASH_HEADER_SIZE exists only as a constant, with no struct.
            /// </summary>
            public ushort targetNetId;      // Bytes 0-1
            public short signedHpDelta;     // Bytes 2-3
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VitalsStride16
        {
            /// <summary>
            /// Six ushorts and one uint give 16 bytes, matching VITALS_STRIDE_SIZE.
            /// </summary>
            public ushort netId;            // Bytes 0-1
            public ushort health;           // Bytes 2-3 (CurrentHealth)
            public ushort resource1;        // Bytes 4-5
            public ushort resource2;        // Bytes 6-7
            public ushort targetNetId;      // Bytes 8-9 (LockOnTarget)
            public ushort stanceActionCode; // Bytes 10-11
            public uint statusEffectBitmask; // Bytes 12-15 (StatusBitmask)
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WireClientActionPacket4
        {
            public byte opcode;      // Byte 0
            public byte actionId;    // Byte 1
            public ushort targetNetId; // Bytes 2-3
        }

        /// <summary>
        /// Both game-event headers begin with an opcode and a 2-byte length. The 7-byte form adds
        /// serviceId, subOpcode and requestId. Each size is checked separately, against
        /// GAME_EVENT_HEADER_SIZE and GAME_EVENT_WIRE_HEADER_SIZE.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WireGameEventHeader3
        {
            public byte opcode;          // Byte 0
            public ushort payloadLength; // Bytes 1-2
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WireGameEventHeader
        {
            public byte opcode;       // Byte 0
            public ushort payloadLen; // Bytes 1-2
            public byte serviceId;    // Byte 3
            public byte subOpcode;    // Byte 4
            public ushort requestId;  // Bytes 5-6
        }

        /// <summary>
        /// Byte values fitting WireRemovePacket4.reasonCode; none of them enter the signature.
        /// </summary>
        public const byte REASON_LOGOUT = 0x00;
        public const byte REASON_TIMEOUT = 0x01;
        public const byte REASON_SPEEDHACK = 0x02;
        public const byte REASON_DUPLICATE_AUTH = 0x03;
        public const byte REASON_AOI_EXIT = 0x04;
        public const byte REASON_SERVER_SHUTDOWN = 0x05;
        public const byte REASON_PROJECTILE_EXPIRE = 0x06;

        /// <summary>
        /// sizeof checks cover only sizes paired with a struct. Header sizes and
        /// MAP_GEOMETRY_INGRESS_SIZE appear only in the signature string. LEGACY_REMOVE_PACKET_SIZE
        /// and the two SIDECAR sizes appear in neither.
        /// </summary>
        public const int BROADCAST_HEADER_SIZE = 7;
        public const int BROADCAST_STRIDE_SIZE = 10;
        public const int SET_POS_PACKET_SIZE = 32;
        public const int BUNDLE_HEADER_SIZE = 3;
        public const int BUNDLE_STRIDE_SIZE = 64;
        public const int REMOVE_PACKET_SIZE = 4;
        public const int LEGACY_REMOVE_PACKET_SIZE = 17;
        public const int EVENT_PACKET_SIZE = 22;
        public const int FLASH_HEADER_SIZE = 3;
        public const int FLASH_STRIDE_SIZE = 4;
        public const int VITALS_HEADER_SIZE = 3;
        public const int VITALS_STRIDE_SIZE = 16;
        public const int MAP_GEOMETRY_HEADER_SIZE = 5;
        public const int MAP_GEOMETRY_STRIDE_SIZE = 20;
        public const int MAP_GEOMETRY_INGRESS_SIZE = 21;

        public const int PING_PACKET_SIZE = 5;
        public const int CLIENT_ACTION_PACKET_SIZE = 4;
        public const int GAME_EVENT_HEADER_SIZE = 3;
        public const int GAME_EVENT_WIRE_HEADER_SIZE = 7;
        public const int SIDECAR_CLIENT_HEADER_SIZE = 4;
        public const int SIDECAR_MAX_PAYLOAD_SIZE = 4096;
        public const int TELEMETRY_PACKET_SIZE = 16;

        /// <summary>
        /// Unity calls this before the first scene loads. Clearing the cache first makes the size
        /// check and hash run again instead of returning any value already stored. A mismatch
        /// throws out of this method, and the log prints the signature as eight hex digits.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void ValidateProtocolStridesAtBoot()
        {
            cachedProtocolCrc32 = 0;
            uint signature = ComputeProtocolCRC32();
            Debug.Log($"[NORBELOR CORE] Protocol v3.4.0 Blittable Stride Parity Verified. Signature: 0x{signature:X8}");
        }

        /// <summary>
        /// Zero marks a value not yet computed, so a real CRC of 0 would be recomputed on every
        /// call.
        /// </summary>
        private static uint cachedProtocolCrc32 = 0;

        public unsafe static uint ComputeProtocolCRC32()
        {
            // Later calls skip both the size check and the string build once a signature is
            // cached.
            if (cachedProtocolCrc32 != 0)
            {
                return cachedProtocolCrc32;
            }

            // A size mismatch throws before anything is cached, so every later call repeats the
            // check and throws again.
            if (sizeof(WireBroadcastStride10) != ProtocolConstants.BROADCAST_STRIDE_SIZE ||
                sizeof(WireSetPosPacket32) != ProtocolConstants.SET_POS_PACKET_SIZE ||
                sizeof(WireBundleStride64) != ProtocolConstants.BUNDLE_STRIDE_SIZE ||
                sizeof(WireRemovePacket4) != ProtocolConstants.REMOVE_PACKET_SIZE ||
                sizeof(WireZoneEventPacket22) != ProtocolConstants.EVENT_PACKET_SIZE ||
                sizeof(WireFlashDamageStride4) != ProtocolConstants.FLASH_STRIDE_SIZE ||
                sizeof(VitalsStride16) != ProtocolConstants.VITALS_STRIDE_SIZE ||
                sizeof(ObstacleAABB) != ProtocolConstants.MAP_GEOMETRY_STRIDE_SIZE ||
                sizeof(WirePingPacket5) != ProtocolConstants.PING_PACKET_SIZE ||
                sizeof(WireClientActionPacket4) != ProtocolConstants.CLIENT_ACTION_PACKET_SIZE ||
                sizeof(WireGameEventHeader3) != ProtocolConstants.GAME_EVENT_HEADER_SIZE ||
                sizeof(WireGameEventHeader) != ProtocolConstants.GAME_EVENT_WIRE_HEADER_SIZE ||
                sizeof(WireTelemetryPacket16) != ProtocolConstants.TELEMETRY_PACKET_SIZE)
            {
                throw new System.InvalidOperationException("[NORBELOR CORE FATAL] C# Blittable Wire Struct size mismatch detected!");
            }

            // Each entry is the opcode as two uppercase hex digits followed by its sizes, joined
            // by colons, with '|' between entries. For example, the first entry is "01:7:10|" and
            // the last is "11:16". Changing any listed opcode or size changes the signature.
            string signingSchema =
                $"{ProtocolConstants.OP_BROADCAST:X2}:{ProtocolConstants.BROADCAST_HEADER_SIZE}:{ProtocolConstants.BROADCAST_STRIDE_SIZE}|" +
                $"{ProtocolConstants.OP_SET_POS:X2}:{ProtocolConstants.SET_POS_PACKET_SIZE}|" +
                $"{ProtocolConstants.OP_BUNDLE:X2}:{ProtocolConstants.BUNDLE_HEADER_SIZE}:{ProtocolConstants.BUNDLE_STRIDE_SIZE}|" +
                $"{ProtocolConstants.OP_REMOVE:X2}:{ProtocolConstants.REMOVE_PACKET_SIZE}|" +
                $"{ProtocolConstants.OP_ZONE_EVENT:X2}:{ProtocolConstants.EVENT_PACKET_SIZE}|" +
                $"{ProtocolConstants.OP_FLASH_DAMAGE:X2}:{ProtocolConstants.FLASH_HEADER_SIZE}:{ProtocolConstants.FLASH_STRIDE_SIZE}|" +
                $"{ProtocolConstants.OP_VITALS:X2}:{ProtocolConstants.VITALS_HEADER_SIZE}:{ProtocolConstants.VITALS_STRIDE_SIZE}|" +
                $"{ProtocolConstants.OP_MAP_GEOMETRY:X2}:{ProtocolConstants.MAP_GEOMETRY_HEADER_SIZE}:{ProtocolConstants.MAP_GEOMETRY_STRIDE_SIZE}:{ProtocolConstants.MAP_GEOMETRY_INGRESS_SIZE}|" +
                $"{ProtocolConstants.OP_PING:X2}:{ProtocolConstants.PING_PACKET_SIZE}|" +
                $"{ProtocolConstants.OP_CLIENT_ACTION:X2}:{ProtocolConstants.CLIENT_ACTION_PACKET_SIZE}|" +
                $"{ProtocolConstants.OP_GAME_EVENT:X2}:{ProtocolConstants.GAME_EVENT_HEADER_SIZE}:{ProtocolConstants.GAME_EVENT_WIRE_HEADER_SIZE}|" +
                $"{ProtocolConstants.OP_TELEMETRY:X2}:{ProtocolConstants.TELEMETRY_PACKET_SIZE}";

            // The schema holds only hex digits, decimal digits, ':' and '|', so its ASCII bytes
            // are the same as its UTF-8 bytes.
            cachedProtocolCrc32 = ComputeIEEE8023Crc32(Encoding.ASCII.GetBytes(signingSchema));
            return cachedProtocolCrc32;
        }

        /// <summary>
        /// Bitwise reflected CRC-32 with polynomial 0xEDB88320, start value 0xFFFFFFFF and a final
        /// inversion, consuming each byte low bit first. For the ASCII text "123456789" it returns
        /// 0xCBF43926.
        /// </summary>
        private static uint ComputeIEEE8023Crc32(ReadOnlySpan<byte> data)
        {
            uint crc = 0xFFFFFFFFu;
            for (int i = 0; i < data.Length; i++)
            {
                // XORs the byte into the low 8 bits; the eight shifts that follow consume those
                // bits one at a time.
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 1) != 0)
                    {
                        crc = (crc >> 1) ^ 0xEDB88320u;
                    }
                    else
                    {
                        crc >>= 1;
                    }
                }
            }
            // Inverting is the final XOR with 0xFFFFFFFF.
            return ~crc;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WireTelemetryPacket16
        {
            /// <summary>
            /// 1 + 6×2 + 2 + 1 = 16 bytes, matching TELEMETRY_PACKET_SIZE. As a nested type it is
            /// usable in the size check above even though it is declared later.
            /// </summary>
            public byte opcode;         // Byte 0
            public short qX;            // Bytes 1-2
            public short qY;            // Bytes 3-4
            public short qZ;            // Bytes 5-6
            public short qYaw;          // Bytes 7-8
            public short qPitch;        // Bytes 9-10
            public short qSpeed;        // Bytes 11-12
            public ushort clientSeq;    // Bytes 13-14
            public byte flags;          // Byte 15
        }
    }

    /// <summary>
    /// Aliases reuse a primary state's number; for example Connected, RuntimeReady and
    /// ActiveGameplay are all 6. Such names compare equal and cannot be separate case labels in one
    /// switch, and ToString on a shared value may return any of the names that share it.
    /// </summary>
    public enum EngineConnectionState
    {
        Disconnected = 0,
        LoginPrompt = 1,
        Stage1_Config = 2,
        InQueue = 3,
        Stage2_Hydrating = 4,
        Stage3_Syncing = 5,
        ActiveGameplay = 6,
        Reconnecting = 7,
        Offline = LoginPrompt,
        Queued = InQueue,
        Connected = ActiveGameplay,
        RuntimeReady = ActiveGameplay,
        Error = Disconnected,
        InstanceDisconnected = Disconnected
    }
}
