/*
 * Gives game code one static place to follow the session and to send game events. The network
 * manager calls the internal Raise methods while it parses the stream, and each of them invokes
 * its event only when a handler is attached. SendGameEvent goes the other way, through the
 * manager's socket. The manager writes ping and jitter, and game code only reads them. GUI
 * suppression changes only through SetGuiSuppressed, so the flag and its event stay in step.
 */
using System;
using UnityEngine;

namespace BraneVia.SDK
{
    /// <summary>
    /// The engine's static surface for game code: connection and world events, input and GUI
    /// suspension, link quality, and game events sent through the network manager's socket.
    /// Events are raised on the frame loop.
    /// </summary>
    public static class NORBELOREngineAPI
    {
        /// <summary>
        /// The payload span is only valid during the call.
        /// </summary>
        public delegate void GameEventHandler(byte serviceId, byte subOpcode, ushort requestId, byte status, ReadOnlySpan<byte> payload);

        public static event Action<EngineConnectionState, string> OnNetworkStateChanged;
        public static event Action<string, GameObject, bool> OnEntitySpawned;
        public static event Action<EngineVitalsData> OnServerVitalsUpdated;
        public static event Action<VitalsUpdatePayload> OnVitalsUpdated;
        public static event GameEventHandler OnGameEventReceived;
        public static event Action<bool> OnGuiSuppressionChanged;
        public static event Action<string, int, byte> OnZoneDebugUpdate;

        /// <summary>
        /// Game code sets this, and the manager's teardown clears it to false.
        /// </summary>
        public static bool IsInputSuspended { get; set; }
        public static bool IsGuiSuppressed { get; private set; }
        /// <summary>
        /// Round trip of the latest pong in milliseconds. It is 0 after a teardown.
        /// </summary>
        public static float CurrentPingMs { get; internal set; }
        public static float CurrentJitterMs { get; internal set; }

        public static void SetGuiSuppressed(bool suppressed)
        {
            IsGuiSuppressed = suppressed;
            // Raised on every call, even when the value has not changed.
            OnGuiSuppressionChanged?.Invoke(suppressed);
        }

        public static void SendGameEvent(byte serviceId, byte subOpcode, ushort requestId, ReadOnlySpan<byte> payload)
        {
            // When no manager has woken, the event is dropped without error.
            if (NORBELORNetworkManager.Instance != null)
            {
                NORBELORNetworkManager.Instance.SendGameEvent(serviceId, subOpcode, requestId, payload);
            }
        }

        public static void DispatchZoneDebugUpdate(string eid, int zoneId, byte epoch)
        {
            OnZoneDebugUpdate?.Invoke(eid, zoneId, epoch);
        }

        internal static void RaiseNetworkStateChanged(EngineConnectionState state, string message) => OnNetworkStateChanged?.Invoke(state, message);
        internal static void RaiseEntitySpawned(string eid, GameObject proxy, bool isLocal) => OnEntitySpawned?.Invoke(eid, proxy, isLocal);
        internal static void RaiseServerVitalsUpdated(EngineVitalsData data) => OnServerVitalsUpdated?.Invoke(data);
        internal static void RaiseVitalsUpdated(VitalsUpdatePayload payload) => OnVitalsUpdated?.Invoke(payload);
        /// <summary>
        /// The payload span points into the manager's receive buffer, so a handler must copy any
        /// bytes it keeps.
        /// </summary>
        internal static void RaiseGameEventReceived(byte serviceId, byte subOpcode, ushort requestId, byte status, ReadOnlySpan<byte> payload) => OnGameEventReceived?.Invoke(serviceId, subOpcode, requestId, status, payload);
    }
}
