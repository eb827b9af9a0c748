/*
 * Runs one client session over a TCP stream, from login to teardown, entirely from Update.
 * IgniteBootSequence opens the socket and starts a connect. Update waits on that task, sends the
 * login line, then drains the socket each frame into a pending buffer. ParsePending cuts that
 * buffer into whole messages with MessageLength and passes each to HandleMessage. Text lines drive
 * the login states. Binary messages spawn, move, update and remove entities held in two maps keyed
 * by netId and EID. Once ActiveGameplay is reached, a ping and a telemetry request go out every
 * second, and Teardown empties all session state.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace BraneVia.SDK
{
    /// <summary>
    /// The client's hub: logs in over one TCP stream, spawns and moves the entities the server
    /// sends, and sends the local player's telemetry, pings and game events. Socket work runs in
    /// Update without blocking the frame, so every event is raised on the frame loop.
    /// </summary>
    public class NORBELORNetworkManager : MonoBehaviour
    {
        /// <summary>
        /// Set by whichever manager ran Awake last. The API's SendGameEvent reaches the socket
        /// through it.
        /// </summary>
        public static NORBELORNetworkManager Instance { get; private set; }

        [Header("Configuration")]
        public NORBELOREngineConfig EngineConfig;

        [Header("Login Request")]
        public bool requestAdminLogin;
        /// <summary>
        /// Replaced by its sanitized, trimmed form when the boot sequence starts.
        /// </summary>
        public string requestedPlayerName = "";
        public string requestedAdminToken = "";
        /// <summary>
        /// Time.time before which the HUD holds the connect button back.
        /// </summary>
        public float nextConnectTime;

        public EngineConnectionState currentState = EngineConnectionState.LoginPrompt;
        /// <summary>
        /// Kept in step with netIdToIdentity: a spawn adds to both maps, and removal or teardown
        /// takes from both. Zone events find their identity through this map.
        /// </summary>
        public readonly Dictionary<string, ushort> eidToNetIdLookup = new Dictionary<string, ushort>();
        private readonly Dictionary<ushort, NORBELORNetworkIdentity> netIdToIdentity = new Dictionary<ushort, NORBELORNetworkIdentity>();

        private Socket socket;
        private Task connectTask;
        /// <summary>
        /// Scratch space for one Receive call; its bytes are copied into pending at once.
        /// </summary>
        private readonly byte[] readBuffer = new byte[ProtocolConstants.STREAM_READ_ARRAY_SIZE];
        /// <summary>
        /// Bytes received but not yet parsed; a message split across reads waits here.
        /// </summary>
        private byte[] pending = new byte[ProtocolConstants.STREAM_READ_ARRAY_SIZE];
        /// <summary>
        /// Count of valid bytes at the start of pending. ParsePending moves any unparsed tail down
        /// to index 0.
        /// </summary>
        private int pendingLength;
        /// <summary>
        /// The EID from the server's AUTH| reply. A spawned entity with this EID becomes the local
        /// player.
        /// </summary>
        private string localEid;
        /// <summary>
        /// Incremented before each telemetry send, so the first frame carries 1. It wraps from
        /// 65535 to 0.
        /// </summary>
        private ushort telemetrySeq;
        private float nextHeartbeatTime;
        /// <summary>
        /// Stays at -1 until the first pong, so jitter starts updating only from the second sample.
        /// </summary>
        private float lastRoundTripMs = -1f;
        /// <summary>
        /// One monotonic clock for ping stamps, so the echoed send time and the receive time come
        /// from the same source.
        /// </summary>
        private static readonly Stopwatch wireClock = Stopwatch.StartNew();

        private void Awake()
        {
            // A second manager replaces the first as Instance.
            Instance = this;
            if (EngineConfig == null)
            {
                // Used only when the scene assigned no config.
                EngineConfig = Resources.Load<NORBELOREngineConfig>("NORBELOREngineConfig");
            }
        }

        private void OnDestroy()
        {
            CloseSocket();
        }

        /// <summary>
        /// Keeps A-Z, a-z, 0-9, space, _ and -, at most 14 characters, so "P_" plus the name fits
        /// the 16-byte EID.
        /// </summary>
        public static string SanitizePlayerName(string rawName)
        {
            StringBuilder clean = new StringBuilder(14);
            foreach (char c in rawName ?? string.Empty)
            {
                bool allowed = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == ' ' || c == '_' || c == '-';
                // Disallowed characters are dropped, not replaced, and the limit counts only kept
                // characters: "a!b" gives "ab", and null gives an empty string.
                if (allowed && clean.Length < 14)
                {
                    clean.Append(c);
                }
            }
            return clean.ToString();
        }

        public NORBELORNetworkIdentity GetIdentityByNetId(ushort netId)
        {
            return netIdToIdentity.TryGetValue(netId, out NORBELORNetworkIdentity identity) ? identity : null;
        }

        /// <summary>
        /// Starts the login: connects without blocking, and Update carries on from there.
        /// </summary>
        public void IgniteBootSequence()
        {
            // A session that is open or still connecting turns a second call into a no-op.
            if (socket != null)
            {
                return;
            }
            // Trimming after sanitizing removes edge spaces, so "  " becomes empty and is refused
            // below.
            requestedPlayerName = SanitizePlayerName(requestedPlayerName).Trim();
            if (requestedPlayerName.Length == 0)
            {
                SetState(EngineConnectionState.Disconnected, "Enter a player handle before connecting.");
                return;
            }

            string host = (EngineConfig.defaultServerIP ?? string.Empty).Trim();
            SetState(EngineConnectionState.Stage1_Config, $"Connecting to {host}:{EngineConfig.serverPort}...");
            try
            {
                socket = new Socket(SocketType.Stream, ProtocolType.Tcp)
                {
                    NoDelay = true,
                    ReceiveBufferSize = ProtocolConstants.TCP_OS_WINDOW_SIZE,
                    SendBufferSize = ProtocolConstants.TCP_OS_WINDOW_SIZE
                };
                // ConnectAsync returns at once. Update polls the task each frame and sends the
                // login line once it succeeds.
                connectTask = socket.ConnectAsync(host, EngineConfig.serverPort);
            }
            catch (Exception e)
            {
                // Catches errors thrown at once, while the socket is set up. Failures inside the
                // connect task surface in Update instead.
                Teardown($"Connection failed: {e.Message}");
            }
        }

        public void DisconnectAndCleanup(bool connectionLost)
        {
            // A deliberate disconnect reports Disconnected with an empty message.
            Teardown(connectionLost ? "Connection to the server was lost." : string.Empty);
        }

        private void Update()
        {
            // Without a socket there is no session, so there is nothing to poll or send.
            if (socket == null)
            {
                return;
            }
            if (connectTask != null)
            {
                if (!connectTask.IsCompleted)
                {
                    // Still connecting, so reading and heartbeats wait for a later frame.
                    return;
                }
                if (!connectTask.IsCompletedSuccessfully)
                {
                    Teardown($"Connection failed: {connectTask.Exception?.GetBaseException().Message ?? "cancelled"}");
                    return;
                }
                // Cleared only on success, which also lets SendGameEvent send from here on.
                connectTask = null;
                // The protocol CRC rides on the login line as eight uppercase hex digits; a CRC of
                // 0xABCD is sent as "0000ABCD".
                string crc = ProtocolConstants.ComputeProtocolCRC32().ToString("X8");
                SendText(requestAdminLogin
                    ? $"{ProtocolConstants.HEADER_ADMIN}|{requestedPlayerName}|{requestedAdminToken}|{crc}\n"
                    : $"{ProtocolConstants.HEADER_AUTH}|{requestedPlayerName}|{crc}\n");
            }

            try
            {
                // socket is checked again on each pass because a handled message can tear the
                // session down inside the loop.
                while (socket != null && socket.Available > 0)
                {
                    int read = socket.Receive(readBuffer);
                    // pending grows to at least twice its size and never shrinks. For example,
                    // 8000 pending bytes plus a 500-byte read in an 8192-byte array grows it to
                    // 16384.
                    if (pendingLength + read > pending.Length)
                    {
                        Array.Resize(ref pending, Math.Max(pending.Length * 2, pendingLength + read));
                    }
                    Buffer.BlockCopy(readBuffer, 0, pending, pendingLength, read);
                    pendingLength += read;
                    // Parsing after every read keeps pending small when messages arrive in many
                    // small pieces.
                    ParsePending();
                }
                // Readable with nothing to read means the server closed the stream.
                if (socket != null && socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0)
                {
                    // Passing true gives the "connection lost" message.
                    DisconnectAndCleanup(true);
                    return;
                }
            }
            catch (SocketException)
            {
                // A socket error while reading is reported the same way as a closed stream.
                DisconnectAndCleanup(true);
                return;
            }

            // Uses unscaled time, so a changed timescale does not alter the one-second cadence.
            // nextHeartbeatTime is 0 after a teardown, so the first beat of a session fires at
            // once.
            if (socket != null && currentState == EngineConnectionState.ActiveGameplay && Time.unscaledTime >= nextHeartbeatTime)
            {
                nextHeartbeatTime = Time.unscaledTime + 1f;
                // The ping carries the wire clock's milliseconds; HandlePong subtracts the echoed
                // value from the current clock.
                SendStruct(new ProtocolConstants.WirePingPacket5 { opcode = ProtocolConstants.OP_PING, clientTimestampMs = WireClockMs() });
                SendText(ProtocolConstants.REQ_ADMIN_TELEMETRY);
            }
        }

        private void ParsePending()
        {
            int offset = 0;
            while (socket != null && offset < pendingLength)
            {
                ReadOnlySpan<byte> rest = new ReadOnlySpan<byte>(pending, offset, pendingLength - offset);
                // 0 means the message at offset is not all here yet, so its bytes wait for the
                // next read.
                int size = MessageLength(rest);
                if (size == 0)
                {
                    break;
                }
                if (size < 0)
                {
                    // An unknown opcode leaves no way to find where the next message starts, so
                    // the session ends.
                    Teardown($"Unknown opcode 0x{rest[0]:X2} from the server.");
                    return;
                }
                // The slice holds exactly one message, so handlers can read fixed offsets from its
                // start.
                HandleMessage(rest.Slice(0, size));
                offset += size;
            }
            // Skipped after a handler tears down, because CloseSocket has already reset
            // pendingLength to 0.
            if (socket != null)
            {
                // Moves the unparsed tail to the front; 30 bytes pending with 22 parsed leaves 8
                // bytes starting at 0.
                Buffer.BlockCopy(pending, offset, pending, 0, pendingLength - offset);
                pendingLength -= offset;
            }
        }

        /// <summary>
        /// Text starts with a letter or '{'. A binary opcode inside these byte ranges would be read
        /// as text.
        /// </summary>
        private static bool IsTextStart(byte b) => (b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || b == '{';

        /// <summary>
        /// The whole length of the message at the start of data, 0 while it is incomplete, -1 for
        /// an opcode whose length cannot be known.
        /// </summary>
        private static int MessageLength(ReadOnlySpan<byte> data)
        {
            if (IsTextStart(data[0]))
            {
                // IndexOf gives -1 when no newline has arrived, so adding 1 yields 0, meaning
                // incomplete. "OK\n" gives 3, the newline included.
                return data.IndexOf((byte)'\n') + 1;
            }
            switch (data[0])
            {
                case ProtocolConstants.OP_BROADCAST: return Counted(data, ProtocolConstants.BROADCAST_HEADER_SIZE, ProtocolConstants.BROADCAST_STRIDE_SIZE);
                case ProtocolConstants.OP_BUNDLE: return Counted(data, ProtocolConstants.BUNDLE_HEADER_SIZE, ProtocolConstants.BUNDLE_STRIDE_SIZE);
                case ProtocolConstants.OP_VITALS: return Counted(data, ProtocolConstants.VITALS_HEADER_SIZE, ProtocolConstants.VITALS_STRIDE_SIZE);
                case ProtocolConstants.OP_FLASH_DAMAGE: return Counted(data, ProtocolConstants.FLASH_HEADER_SIZE, ProtocolConstants.FLASH_STRIDE_SIZE);
                case ProtocolConstants.OP_MAP_GEOMETRY: return Counted(data, ProtocolConstants.MAP_GEOMETRY_HEADER_SIZE, ProtocolConstants.MAP_GEOMETRY_STRIDE_SIZE);
                case ProtocolConstants.OP_SET_POS: return Fixed(data, ProtocolConstants.SET_POS_PACKET_SIZE);
                case ProtocolConstants.OP_REMOVE: return Fixed(data, ProtocolConstants.REMOVE_PACKET_SIZE);
                case ProtocolConstants.OP_ZONE_EVENT: return Fixed(data, ProtocolConstants.EVENT_PACKET_SIZE);
                case ProtocolConstants.OP_PING: return Fixed(data, ProtocolConstants.PING_PACKET_SIZE);
                case ProtocolConstants.OP_CLIENT_ACTION: return Fixed(data, ProtocolConstants.CLIENT_ACTION_PACKET_SIZE);
                case ProtocolConstants.OP_TELEMETRY: return Fixed(data, ProtocolConstants.TELEMETRY_PACKET_SIZE);
                // The header must be complete before its length field can be read. The message is
                // then the header plus that length.
                case ProtocolConstants.OP_GAME_EVENT: return data.Length < ProtocolConstants.GAME_EVENT_HEADER_SIZE ? 0 : Fixed(data, ProtocolConstants.GAME_EVENT_HEADER_SIZE + BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(1)));
                default: return -1;
            }
        }

        /// <summary>
        /// Returns the size only once that many bytes are buffered, and 0 otherwise so the caller
        /// waits.
        /// </summary>
        private static int Fixed(ReadOnlySpan<byte> data, int size) => data.Length >= size ? size : 0;

        /// <summary>
        /// A header whose bytes 1-2 count the strides that follow it.
        /// </summary>
        private static int Counted(ReadOnlySpan<byte> data, int header, int stride)
        {
            // With a 3-byte header, a count of 2 and a 10-byte stride, the message is 3 + 2 × 10 =
            // 23 bytes.
            return data.Length < header ? 0 : Fixed(data, header + BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(1)) * stride);
        }

        private void HandleMessage(ReadOnlySpan<byte> data)
        {
            if (IsTextStart(data[0]))
            {
                // TrimEnd drops the newline and any carriage return before it.
                HandleLine(Encoding.UTF8.GetString(data).TrimEnd('\n', '\r'));
                return;
            }
            switch (data[0])
            {
                case ProtocolConstants.OP_BUNDLE:
                    // Each bundle entry is a spawn request. MessageLength has already ensured
                    // every stride is present.
                    int bundled = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(1));
                    for (int i = 0; i < bundled; i++)
                    {
                        // MemoryMarshal.Read reinterprets the bytes at the slice start, so the
                        // struct layout must match the wire byte for byte.
                        Spawn(MemoryMarshal.Read<ProtocolConstants.WireBundleStride64>(data.Slice(ProtocolConstants.BUNDLE_HEADER_SIZE + i * ProtocolConstants.BUNDLE_STRIDE_SIZE)));
                    }
                    break;
                case ProtocolConstants.OP_BROADCAST:
                    HandleBroadcast(data);
                    break;
                case ProtocolConstants.OP_SET_POS:
                    HandleSetPos(MemoryMarshal.Read<ProtocolConstants.WireSetPosPacket32>(data));
                    break;
                case ProtocolConstants.OP_REMOVE:
                    HandleRemove(MemoryMarshal.Read<ProtocolConstants.WireRemovePacket4>(data));
                    break;
                case ProtocolConstants.OP_ZONE_EVENT:
                    HandleZoneEvent(MemoryMarshal.Read<ProtocolConstants.WireZoneEventPacket22>(data));
                    break;
                case ProtocolConstants.OP_VITALS:
                    HandleVitals(data);
                    break;
                case ProtocolConstants.OP_PING:
                    HandlePong(MemoryMarshal.Read<ProtocolConstants.WirePingPacket5>(data).clientTimestampMs);
                    break;
                case ProtocolConstants.OP_GAME_EVENT:
                    // [op][len u16][serviceId][subOpcode][requestId u16][status] + payload, len = 5 + payload.
                    NORBELOREngineAPI.RaiseGameEventReceived(data[3], data[4], BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(5)), data[7], data.Slice(8));
                    break;
            }
        }

        private void HandleLine(string line)
        {
            // Any line starting with ERR ends the session, and its text becomes the disconnect
            // message.
            if (line.StartsWith("ERR"))
            {
                Teardown(line);
            }
            else if (line.StartsWith(ProtocolConstants.HEADER_QUEUE))
            {
                // The rest of the queue line after its header becomes the state message.
                SetState(EngineConnectionState.InQueue, line.Substring(ProtocolConstants.HEADER_QUEUE.Length));
            }
            else if (line.StartsWith(ProtocolConstants.HEADER_AUTH + "|"))
            {
                // Only AUTH followed by '|' is the EID reply, and the rest of the line is stored
                // as it stands.
                localEid = line.Substring(ProtocolConstants.HEADER_AUTH.Length + 1);
            }
            else if (line.StartsWith(ProtocolConstants.HEADER_CONFIG))
            {
                // FromJsonOverwrite writes only the fields named in the JSON, so the scene-set
                // catalog and any field the server omits keep their values.
                JsonUtility.FromJsonOverwrite(line.Substring(ProtocolConstants.HEADER_CONFIG.Length), EngineConfig);
                SetState(EngineConnectionState.Stage2_Hydrating, "World configuration received.");
                // Ready is sent only after the config is applied, so every message parsed after
                // this line uses the server's values.
                SendText(ProtocolConstants.HEADER_CLIENT_READY + "\n");
                // Syncing lasts until the first SET_POS for the local player switches the state to
                // ActiveGameplay.
                SetState(EngineConnectionState.Stage3_Syncing, "Synchronizing world state...");
            }
            else if (line.StartsWith("{"))
            {
                // Any other line starting with '{' is read as server vitals JSON. Other
                // unrecognised lines are ignored.
                NORBELOREngineAPI.RaiseServerVitalsUpdated(JsonUtility.FromJson<EngineVitalsData>(line));
            }
        }

        /// <summary>
        /// A new netId is instantiated from the catalog (prefab id 0 takes the first prefix route
        /// matching its EID); a known one only takes its new mount parent.
        /// </summary>
        private unsafe void Spawn(ProtocolConstants.WireBundleStride64 entry)
        {
            NORBELORNetworkIdentity known = GetIdentityByNetId(entry.netId);
            if (known != null)
            {
                // A repeated entry for a known netId only updates its mount. Its position and
                // prefab are left alone.
                known.SetMountParent(entry.parentNetId);
                return;
            }

            string eid = ReadFixedString(entry.eid, ProtocolConstants.EID_BYTE_LENGTH);
            ushort prefabId = entry.prefabId;
            if (prefabId == 0)
            {
                // Routes are tried in array order, so the first matching prefix wins.
                foreach (PrefabPrefixRoute route in EngineConfig.prefixRoutes)
                {
                    if (eid.StartsWith(route.prefix))
                    {
                        prefabId = route.prefabId;
                        break;
                    }
                }
            }
            GameObject[] catalog = EngineConfig.prefabCatalog;
            // An id past the end of the catalog, or an empty slot, skips the entity, and neither
            // map records it.
            if (catalog == null || prefabId >= catalog.Length || catalog[prefabId] == null)
            {
                Debug.LogWarning($"[NORBELOR NET] No prefab {prefabId} in the catalog for {eid}; entity skipped.");
                return;
            }

            // No entity counts as local unless the AUTH| line arrived before this spawn.
            bool isLocal = eid == localEid;
            GameObject proxy = Instantiate(catalog[prefabId]);
            proxy.name = eid;
            // yawScaled is in tenths of a degree: 900 becomes 90° on the server, and ToUnityYaw
            // turns that into (180 − 90) = 90° in Unity.
            proxy.transform.SetPositionAndRotation(ToUnityPosition(entry.posX, entry.posY, entry.posZ), Quaternion.Euler(0f, ToUnityYaw(entry.yawScaled * 0.1f), 0f));
            // The catalog prefab must carry a NORBELORNetworkIdentity, because Setup is called on
            // it directly.
            NORBELORNetworkIdentity identity = proxy.GetComponent<NORBELORNetworkIdentity>();
            identity.Setup(eid, entry.netId, isLocal, prefabId, entry.parentNetId);
            identity.DisplayName = ReadFixedString(entry.name, ProtocolConstants.EID_BYTE_LENGTH);
            // The indexer overwrites any netId already mapped to this EID.
            eidToNetIdLookup[eid] = entry.netId;
            netIdToIdentity[entry.netId] = identity;
            NORBELOREngineAPI.RaiseEntitySpawned(eid, proxy, isLocal);
        }

        private void HandleBroadcast(ReadOnlySpan<byte> data)
        {
            int count = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(1));
            // The tick in bytes 3-6 applies to every stride in the message.
            uint serverTick = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(3));
            for (int i = 0; i < count; i++)
            {
                var stride = MemoryMarshal.Read<ProtocolConstants.WireBroadcastStride10>(data.Slice(ProtocolConstants.BROADCAST_HEADER_SIZE + i * ProtocolConstants.BROADCAST_STRIDE_SIZE));
                NORBELORNetworkIdentity identity = GetIdentityByNetId(stride.netId);
                // Broadcasts never move the local player; only SET_POS does.
                if (identity == null || identity.IsLocalPlayer)
                {
                    continue;
                }
                NORBELORBitPacker.Unpack64Bit(stride.packed64, out float x, out float y, out float z, out float yaw, out byte flags, out byte epoch);
                identity.SetNetworkTransform(ToUnityPosition(x, y, z), yaw, flags, serverTick: serverTick);
            }
        }

        private void HandleSetPos(ProtocolConstants.WireSetPosPacket32 packet)
        {
            NORBELORNetworkIdentity identity = GetIdentityByNetId(packet.netId);
            if (identity == null)
            {
                return;
            }
            Vector3 position = ToUnityPosition(packet.posX, packet.posY, packet.posZ);
            if (!identity.IsLocalPlayer)
            {
                // Remote entities jump straight to the new position.
                identity.HardSnapToPosition(position);
                return;
            }
            // The local prefab must carry NORBELORPlayerController. It takes the server position,
            // and the zone epoch is resynced.
            identity.GetComponent<NORBELORPlayerController>().ApplyServerPositionOverride(position);
            identity.SyncInitialEpoch(packet.zoneEpoch);
            // The first SET_POS for the local player completes the login.
            if (currentState != EngineConnectionState.ActiveGameplay)
            {
                SetState(EngineConnectionState.ActiveGameplay, string.Empty);
            }
        }

        private void HandleRemove(ProtocolConstants.WireRemovePacket4 packet)
        {
            NORBELORNetworkIdentity identity = GetIdentityByNetId(packet.targetNetId);
            if (identity == null)
            {
                return;
            }
            if (identity.IsLocalPlayer)
            {
                // Removing the local player ends the whole session, with the reason code shown in
                // hex, such as 0x03.
                Teardown($"Removed by the server (reason 0x{packet.reasonCode:X2}).");
                return;
            }
            // Both maps drop the entity before its object is destroyed, so lookups stop finding it
            // at once.
            netIdToIdentity.Remove(packet.targetNetId);
            eidToNetIdLookup.Remove(identity.EID);
            Destroy(identity.gameObject);
        }

        private unsafe void HandleZoneEvent(ProtocolConstants.WireZoneEventPacket22 packet)
        {
            string eid = ReadFixedString(packet.eid, ProtocolConstants.EID_BYTE_LENGTH);
            // The lookup goes EID to netId to identity. An unknown EID at either step drops the
            // event.
            NORBELORNetworkIdentity identity = eidToNetIdLookup.TryGetValue(eid, out ushort netId) ? GetIdentityByNetId(netId) : null;
            if (identity == null)
            {
                return;
            }
            // Zone ids count row by row over gridCols columns; the anchor is the zone's lower corner.
            int cols = Math.Max(1, EngineConfig.gridCols);
            float size = EngineConfig.zoneSize;
            // With zoneId 10, 8 columns and size 64, the zone sits at column 2, row 1, so the
            // anchor is (128, 64). A gridCols of 0 becomes 1 to avoid dividing by zero.
            identity.SetZoneAnchor(packet.zoneId % cols * size, packet.zoneId / cols * size, size, packet.subType);
        }

        private void HandleVitals(ReadOnlySpan<byte> data)
        {
            int count = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(1));
            for (int i = 0; i < count; i++)
            {
                var stride = MemoryMarshal.Read<ProtocolConstants.VitalsStride16>(data.Slice(ProtocolConstants.VITALS_HEADER_SIZE + i * ProtocolConstants.VITALS_STRIDE_SIZE));
                NORBELORNetworkIdentity identity = GetIdentityByNetId(stride.netId);
                if (identity == null)
                {
                    continue;
                }
                // A targetNetId of 0 means no target. Both that and an unknown target give an
                // empty TargetEID.
                NORBELORNetworkIdentity target = stride.targetNetId != 0 ? GetIdentityByNetId(stride.targetNetId) : null;
                VitalsUpdatePayload payload = new VitalsUpdatePayload
                {
                    EID = identity.EID,
                    Health = stride.health,
                    Resource1 = stride.resource1,
                    Shield = stride.resource2,
                    TargetEID = target != null ? target.EID : string.Empty,
                    StanceCode = stride.stanceActionCode,
                    StatusBitmask = stride.statusEffectBitmask
                };
                // The identity applies the vitals before listeners are told about them.
                identity.ApplyVitals(payload);
                NORBELOREngineAPI.RaiseVitalsUpdated(payload);
            }
        }

        /// <summary>
        /// Jitter is the change between consecutive round trips, smoothed by 1/16 per sample.
        /// </summary>
        private void HandlePong(uint sentMs)
        {
            // Unsigned subtraction: sent at 1000 and received at 1042 gives 42 ms.
            float roundTripMs = WireClockMs() - sentMs;
            if (lastRoundTripMs >= 0f)
            {
                // With jitter at 0 and round trips of 40 then 56, jitter becomes 0 + (16 − 0) / 16
                // = 1 ms.
                NORBELOREngineAPI.CurrentJitterMs += (Math.Abs(roundTripMs - lastRoundTripMs) - NORBELOREngineAPI.CurrentJitterMs) / 16f;
            }
            lastRoundTripMs = roundTripMs;
            NORBELOREngineAPI.CurrentPingMs = roundTripMs;
        }

        /// <summary>
        /// Sends the local player's tick in server space, each figure x10 (speed x100), the zone
        /// epoch in the top two flag bits.
        /// </summary>
        public void TransmitTelemetryFrame(Vector3 unityPos, float yaw, float pitch, float speed, byte flags, byte epoch)
        {
            // Telemetry goes out only during ActiveGameplay.
            if (socket == null || currentState != EngineConnectionState.ActiveGameplay)
            {
                return;
            }
            // Converts back to server axes: Unity z 900 with worldMaxZ 1000 gives server y 100,
            // sent as 1000. Figures beyond ±3276.7 (±327.67 for speed) clamp to the short range.
            // The epoch shifted into bits 6-7 is ORed over any flags already there.
            SendStruct(new ProtocolConstants.WireTelemetryPacket16
            {
                opcode = ProtocolConstants.OP_TELEMETRY,
                qX = Quantize(unityPos.x, 10f),
                qY = Quantize(EngineConfig.worldMaxZ - unityPos.z, 10f),
                qZ = Quantize(unityPos.y + EngineConfig.zAxisBias - EngineConfig.playerPivotOffset, 10f),
                qYaw = Quantize(yaw, 10f),
                qPitch = Quantize(pitch, 10f),
                qSpeed = Quantize(speed, 100f),
                clientSeq = ++telemetrySeq,
                flags = (byte)(flags | (epoch << 6))
            });
        }

        internal void SendGameEvent(byte serviceId, byte subOpcode, ushort requestId, ReadOnlySpan<byte> payload)
        {
            // Nothing is sent before the connect completes or after teardown. The event is
            // dropped, not queued.
            if (socket == null || connectTask != null)
            {
                return;
            }
            // A new array for each event holds the header followed by the payload.
            byte[] packet = new byte[ProtocolConstants.GAME_EVENT_WIRE_HEADER_SIZE + payload.Length];
            ProtocolConstants.WireGameEventHeader header = new ProtocolConstants.WireGameEventHeader
            {
                opcode = ProtocolConstants.OP_GAME_EVENT,
                payloadLen = (ushort)(ProtocolConstants.SIDECAR_CLIENT_HEADER_SIZE + payload.Length),
                serviceId = serviceId,
                subOpcode = subOpcode,
                requestId = requestId
            };
            // MemoryMarshal.Write places the header struct at the start of the array in its
            // in-memory layout.
            MemoryMarshal.Write(packet, in header);
            payload.CopyTo(packet.AsSpan(ProtocolConstants.GAME_EVENT_WIRE_HEADER_SIZE));
            Send(packet);
        }

        private void SetState(EngineConnectionState state, string message)
        {
            // Every call raises the event, even when the state does not change.
            currentState = state;
            NORBELOREngineAPI.RaiseNetworkStateChanged(state, message);
        }

        /// <summary>
        /// Closes the stream, destroys every proxy and clears what the session held, then reports
        /// Disconnected with the message.
        /// </summary>
        private void Teardown(string message)
        {
            // The socket closes first, so Update stops reading at once.
            CloseSocket();
            foreach (NORBELORNetworkIdentity identity in netIdToIdentity.Values)
            {
                // A proxy already destroyed elsewhere compares equal to null under Unity's rules
                // and is skipped.
                if (identity != null)
                {
                    Destroy(identity.gameObject);
                }
            }
            netIdToIdentity.Clear();
            eidToNetIdLookup.Clear();
            localEid = null;
            lastRoundTripMs = -1f;
            nextHeartbeatTime = 0f;
            NORBELOREngineAPI.CurrentPingMs = 0f;
            NORBELOREngineAPI.CurrentJitterMs = 0f;
            // Input suspension is lifted so the next session starts with input live.
            NORBELOREngineAPI.IsInputSuspended = false;
            SetState(EngineConnectionState.Disconnected, message);
        }

        private void CloseSocket()
        {
            // Also drops any unparsed bytes, so a new session starts from an empty stream.
            connectTask = null;
            pendingLength = 0;
            socket?.Close();
            socket = null;
        }

        private void SendText(string text) => Send(Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// Sends the struct's raw bytes, with the length taken from sizeof(T).
        /// </summary>
        private unsafe void SendStruct<T>(T packet) where T : unmanaged => Send(new ReadOnlySpan<byte>(&packet, sizeof(T)));

        private void Send(ReadOnlySpan<byte> data)
        {
            try
            {
                socket.Send(data);
            }
            catch (SocketException)
            {
                // A failed send ends the session as lost, and socket is null afterwards.
                DisconnectAndCleanup(true);
            }
        }

        /// <summary>
        /// The cast to uint wraps after about 49.7 days. The unsigned subtraction in HandlePong
        /// stays correct across one wrap.
        /// </summary>
        private static uint WireClockMs() => (uint)wireClock.ElapsedMilliseconds;

        /// <summary>
        /// Rounds to the nearest integer, then clamps: 12.34 at scale 10 gives 123, and 4000 at
        /// scale 10 gives 32767.
        /// </summary>
        private static short Quantize(float value, float scale) => (short)Mathf.Clamp(Mathf.RoundToInt(value * scale), short.MinValue, short.MaxValue);

        private static unsafe string ReadFixedString(byte* bytes, int length)
        {
            // Stops at the first zero byte or at length, so a field that fills its full width
            // needs no terminator.
            int end = 0;
            while (end < length && bytes[end] != 0)
            {
                end++;
            }
            return Encoding.UTF8.GetString(bytes, end);
        }

        /// <summary>
        /// The inverse of the HUD's mapping: x = sx, y = sz - zAxisBias + playerPivotOffset,
        /// z = worldMaxZ - sy.
        /// </summary>
        private Vector3 ToUnityPosition(float serverX, float serverY, float serverZ)
        {
            // Server (10, 100, 502) with zAxisBias 500, pivot offset 0 and worldMaxZ 1000 gives
            // Unity (10, 2, 900).
            return new Vector3(serverX, serverZ - EngineConfig.zAxisBias + EngineConfig.playerPivotOffset, EngineConfig.worldMaxZ - serverY);
        }

        /// <summary>
        /// The same heading conversion as NORBELORNetworkIdentity.SetNetworkTransform.
        /// </summary>
        private static float ToUnityYaw(float serverYaw)
        {
            // Server 270 gives −90 % 360 = −90, which becomes 270. Server 0 gives 180.
            float yaw = (180f - serverYaw) % 360f;
            return yaw < 0f ? yaw + 360f : yaw;
        }
    }
}
