/*
 * Represents one networked entity on the client and turns authoritative transform samples into
 * smooth on-screen motion. Setup decides whether the entity is locally controlled, enabling or
 * disabling controller, camera and audio components. SetNetworkTransform stamps each sample with a
 * client-side time, derived from the server tick when one is sent, and stores it in an eight-slot
 * ring buffer. Each LateUpdate, remote entities are played back at a delayed render clock,
 * interpolating between bracketing samples or extrapolating past the newest. HardSnapToPosition
 * clears and reseeds the buffer and clocks and is called from Setup, mount changes and large
 * jumps; Update attaches or detaches the entity from a parent identity.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Linq;
namespace BraneVia.SDK
{
    [DefaultExecutionOrder(0)]
    public class NORBELORNetworkIdentity : MonoBehaviour
    {
        [field: Header("Identity Details")]
        public string EID { get; private set; }
        public ushort NetID { get; private set; }
        public bool IsLocalPlayer { get; private set; }
        public byte CurrentActionFlags { get; private set; }
        public uint CurrentCustomBits { get; private set; } = 0;
        public string DisplayName { get; internal set; }
        public ushort AssignedPrefabId { get; private set; }
        /// <summary>
        /// Zero means not mounted. Update compares this with isMounted each frame, so changing it
        /// only records intent and the reparenting happens on the next Update.
        /// </summary>
        public ushort ParentNetID { get; private set; } = 0;
        private bool isMounted = false;

        [Header("Smoothing Settings")]
        public float springDelay = 0.045f;
        public float maxLeashDistance = 0.5f;
        public float rotationalFilterSpeed = 20f;

        /// <summary>
        /// Timestamp of the last accepted sample; later stamps are pushed past it so buffer times
        /// keep rising.
        /// </summary>
        private float lastPacketTime;
        private Vector3 currentVisualVelocity = Vector3.zero;
        private uint lastServerTick = 0;
        private bool hasServerTick = false;
        /// <summary>
        /// Client arrival time minus tick time, so tick time plus this offset gives a client-clock
        /// timestamp.
        /// </summary>
        private float serverClockOffset = 0f;
        /// <summary>
        /// Seconds per server tick: tick 300 maps to 300 × 0.0333 ≈ 10 s of server time.
        /// </summary>
        private const float SERVER_BASE_TICK_DT = 0.033333333f;

        [field: Header("Zone Anchors")]
        public float ZoneOriginX { get; private set; } = 0f;
        public float ZoneOriginY { get; private set; } = 0f;
        public int CurrentZoneID { get; private set; } = -1;
        public byte CurrentZoneEpoch { get; private set; } = 0;
        public bool HasSyncedInitialEpoch { get; private set; } = false;

        /// <summary>
        /// Delayed playback time that LateUpdate samples the buffer at; it trails the newest sample
        /// by the latency window.
        /// </summary>
        private float renderClock;
        private bool renderClockInitialized;
        private float smoothedHorizontalSpeed;

        private struct NetworkSnapshot
        {
            public float ClientTimestamp;
            public Vector3 Position;
            public Quaternion Rotation;
        }

        /// <summary>
        /// Ring buffer: snapWriteIndex is the next slot to write, snapCount the number of valid
        /// entries (at most 8). The oldest sits at (snapWriteIndex − snapCount + 8) % 8; with index
        /// 3 and count 8 the oldest is slot 3 and the newest slot 2.
        /// </summary>
        private readonly NetworkSnapshot[] snapshotBuffer = new NetworkSnapshot[8];
        private int snapWriteIndex;
        private int snapCount;
        private bool hasReceivedFirstTransform = false;
        /// <summary>
        /// Spacing used to back-date seed snapshots and to space samples that arrive without a
        /// server tick.
        /// </summary>
        private const float EXPECTED_TICK_INTERVAL = 0.06666667f;
        /// <summary>
        /// Lower bound on the playback delay, so at least this much buffered history is kept behind
        /// the newest sample.
        /// </summary>
        private const float MIN_BUFFER_FLOOR_SECONDS = 0.133f;

        private Animator cachedAnimator;
        private static readonly int HashSpeed = Animator.StringToHash("Speed");
        private static readonly int HashStance = Animator.StringToHash("Stance");
        /// <summary>
        /// Starts at −1 so the first UpdateAnimatorSpeed call always writes: |0 − (−1)| = 1 exceeds
        /// the 0.05 threshold.
        /// </summary>
        private float lastReportedAnimatorSpeed = -1f;
        public void Setup(string eid, ushort netId, bool isLocal, ushort prefabId, ushort parentNetId = 0)
        {
            EID = eid;
            NetID = netId;
            IsLocalPlayer = isLocal;
            AssignedPrefabId = prefabId;
            ParentNetID = parentNetId;

            HasSyncedInitialEpoch = false;
            CurrentZoneEpoch = 0;

            // Controller, character controller, cameras and audio listeners stay active only on
            // the local player, so remote copies neither read input nor render or hear from their
            // own viewpoint.
            var ctrl = GetComponent<NORBELORPlayerController>();
            if (ctrl != null) ctrl.enabled = isLocal;

            var cc = GetComponent<CharacterController>();
            if (cc != null) cc.enabled = isLocal;

            Camera[] cameras = GetComponentsInChildren<Camera>();
            for (int i = 0; i < cameras.Length; i++) cameras[i].enabled = isLocal;

            AudioListener[] listeners = GetComponentsInChildren<AudioListener>();
            for (int i = 0; i < listeners.Length; i++) listeners[i].enabled = isLocal;

            cachedAnimator = GetComponentInChildren<Animator>();
            // Remote entities are positioned by network playback, so root motion is turned off to
            // keep the animator from moving them.
            if (!isLocal && cachedAnimator != null) cachedAnimator.applyRootMotion = false;

            // Seeds the buffer with two samples so LateUpdate's snapCount < 2 guard passes from
            // the first frame.
            HardSnapToPosition(transform.position);
        }

        /// <summary>
        /// Of these values only stanceCode is applied here, as the animator's Stance integer.
        /// </summary>
        public void ApplyVitals(ushort hp, ushort resource1, ushort shield, string targetEid, ushort stanceCode, uint statusBitmask)
        {
            if (cachedAnimator != null)
            {
                cachedAnimator.SetInteger(HashStance, stanceCode);
            }
        }

        /// <summary>
        /// Unpacks the payload, passed by readonly reference, into the field-by-field overload.
        /// </summary>
        public void ApplyVitals(in VitalsUpdatePayload payload)
        {
            ApplyVitals(payload.Health, payload.Resource1, payload.Shield, payload.TargetEID, payload.StanceCode, payload.StatusBitmask);
        }

        public void SetMountParent(ushort newParentId)
        {
            ParentNetID = newParentId;
        }

        private void Update()
        {
            // Mounting is retried every frame until both the manager and the parent identity can
            // be found.
            if (ParentNetID > 0 && !isMounted)
            {
                if (NORBELORNetworkManager.Instance != null)
                {
                    NORBELORNetworkIdentity vehicle = NORBELORNetworkManager.Instance.GetIdentityByNetId(ParentNetID);
                    if (vehicle != null)
                    {
                        // Uses a child named "Passenger Socket" as the seat when present,
                        // otherwise the parent's root.
                        Transform socket = vehicle.transform.Find("Passenger Socket");
                        Transform parentTransform = (socket != null) ? socket : vehicle.transform;

                        // worldPositionStays is false and local pose is zeroed, so the entity sits
                        // exactly on the socket.
                        transform.SetParent(parentTransform, false);
                        transform.localPosition = Vector3.zero;
                        transform.localRotation = Quaternion.identity;
                        isMounted = true;

                        // Resets the buffer so playback does not pull the entity back toward
                        // pre-mount samples; while mounted, LateUpdate returns early.
                        HardSnapToPosition(transform.position);

                        if (IsLocalPlayer)
                        {
                            // The local player's input and character controller are switched off
                            // while riding so they do not fight the parent transform.
                            NORBELOREngineAPI.IsInputSuspended = true;
                            CharacterController cc = GetComponent<CharacterController>();
                            if (cc != null) cc.enabled = false;
                        }
                    }
                }
            }
            else if (ParentNetID == 0 && isMounted)
            {
                // Detaches but keeps the current world pose, then reseeds the buffer there.
                transform.SetParent(null, true);
                isMounted = false;

                HardSnapToPosition(transform.position);

                if (IsLocalPlayer)
                {
                    NORBELOREngineAPI.IsInputSuspended = false;
                    CharacterController cc = GetComponent<CharacterController>();
                    if (cc != null) cc.enabled = true;
                }
            }
        }

        private void LateUpdate()
        {
            // Only remote, unmounted entities with at least two buffered samples are played back.
            if (IsLocalPlayer || isMounted || !hasReceivedFirstTransform || snapCount < 2) return;
            float deltaTime = Time.deltaTime;
            float safeSpringDelay = Mathf.Max(0.035f, springDelay);
            int oldestIndex = (snapWriteIndex - snapCount + 8) % 8;
            int latestIndex = (snapWriteIndex - 1 + 8) % 8;
            float latestSrvTimestamp = snapshotBuffer[latestIndex].ClientTimestamp;
            // Delay behind the newest sample is ping plus twice jitter, in seconds, but no less
            // than 0.133 s. Ping 80 ms and jitter 20 ms give 0.12 s, raised to 0.133; ping 150 and
            // jitter 30 give 0.21 s.
            float dynamicLatencyWindow = Mathf.Max(MIN_BUFFER_FLOOR_SECONDS, ((NORBELOREngineAPI.CurrentPingMs + (NORBELOREngineAPI.CurrentJitterMs * 2f)) * 0.001f));
            float targetRenderTimestamp = latestSrvTimestamp - dynamicLatencyWindow;
            // A first frame, or drift of more than 0.35 s, jumps the clock straight to the target
            // instead of easing it.
            if (!renderClockInitialized || Mathf.Abs(targetRenderTimestamp - renderClock) > 0.35f)
            {
                renderClock = targetRenderTimestamp;
                renderClockInitialized = true;
            }
            else
            {
                float clockError = targetRenderTimestamp - renderClock;
                // Small errors are absorbed by playing slightly faster or slower: an error of +0.1
                // s gives a rate of 1.025, always clamped to 0.95–1.05.
                float playbackRateCorrection = Mathf.Clamp(1.0f + (clockError * 0.25f), 0.95f, 1.05f);
                renderClock += deltaTime * playbackRateCorrection;
            }
            float renderTime = renderClock;
            // Render time before all history: hold the oldest pose and report zero speed.
            if (renderTime <= snapshotBuffer[oldestIndex].ClientTimestamp)
            {
                transform.position = snapshotBuffer[oldestIndex].Position;
                transform.rotation = snapshotBuffer[oldestIndex].Rotation;
                smoothedHorizontalSpeed = 0f;
                currentVisualVelocity = Vector3.zero;
                UpdateAnimatorSpeed(0f);
                return;
            }
            int foundOlder = -1;
            int foundNewer = -1;
            // Walks adjacent pairs from oldest to newest and takes the first pair whose timestamps
            // bracket renderTime.
            for (int i = 0; i < snapCount - 1; i++)
            {
                int idxOlder = (snapWriteIndex - snapCount + i + 8) % 8;
                int idxNewer = (idxOlder + 1) % 8;
                if (snapshotBuffer[idxOlder].ClientTimestamp <= renderTime && snapshotBuffer[idxNewer].ClientTimestamp >= renderTime)
                {
                    foundOlder = idxOlder;
                    foundNewer = idxNewer;
                    break;
                }
            }
            if (foundOlder != -1 && foundNewer != -1)
            {
                NetworkSnapshot frameOlder = snapshotBuffer[foundOlder];
                NetworkSnapshot frameNewer = snapshotBuffer[foundNewer];
                float segmentDt = frameNewer.ClientTimestamp - frameOlder.ClientTimestamp;
                // Fraction of the way through the segment; segments of 1 ms or less jump straight
                // to the newer sample.
                float lerpFactor = segmentDt > 0.001f ? Mathf.Clamp01((renderTime - frameOlder.ClientTimestamp) / segmentDt) : 1.0f;
                Vector3 globalDelta = frameNewer.Position - frameOlder.Position;
                Vector2 planarDelta = new Vector2(globalDelta.x, globalDelta.z);
                // Speed uses only X and Z, so vertical movement does not drive the run animation.
                float calculatedNetworkSpeed = segmentDt > 0.001f ? (planarDelta.magnitude / segmentDt) : 0f;
                Vector3 targetRenderPosition = Vector3.Lerp(frameOlder.Position, frameNewer.Position, lerpFactor);
                Quaternion targetRenderRotation = Quaternion.Slerp(frameOlder.Rotation, frameNewer.Rotation, lerpFactor);
                // Position eases toward the interpolated point (max speed 100) to hide small
                // corrections, while rotation is set directly.
                transform.position = Vector3.SmoothDamp(transform.position, targetRenderPosition, ref currentVisualVelocity, safeSpringDelay, 100.0f, deltaTime);
                transform.rotation = targetRenderRotation;
                smoothedHorizontalSpeed = Mathf.Lerp(smoothedHorizontalSpeed, calculatedNetworkSpeed, deltaTime * 12.0f);
                UpdateAnimatorSpeed(smoothedHorizontalSpeed);
                return;
            }
            // Render time past the newest sample: extrapolate. If no branch matched, the pose is
            // left unchanged this frame.
            if (renderTime > latestSrvTimestamp)
            {
                int prevIndex = (snapWriteIndex - 2 + 8) % 8;
                NetworkSnapshot fLatest = snapshotBuffer[latestIndex];
                NetworkSnapshot fPrev = snapshotBuffer[prevIndex];
                Vector3 rawVelocityVector = fLatest.Position - fPrev.Position;
                rawVelocityVector.y = 0;
                // Heading comes from the last two positions, or from the newest facing when they
                // differ by less than 1 cm.
                Vector3 momentumDirection = rawVelocityVector.sqrMagnitude > 0.0001f ? rawVelocityVector.normalized : (fLatest.Rotation * Vector3.forward);
                momentumDirection.y = 0;
                float unresolvedTimeDelta = renderTime - latestSrvTimestamp;
                float halfPingBuffer = (NORBELOREngineAPI.CurrentPingMs * 0.001f) * 0.5f;
                // Once the newest sample is older than half the ping plus 0.08 s, speed decays
                // toward zero so a silent entity glides to a stop.
                if (unresolvedTimeDelta > (halfPingBuffer + 0.08f)) smoothedHorizontalSpeed = Mathf.Lerp(smoothedHorizontalSpeed, 0f, deltaTime * 10.0f);
                // Projects forward by at most 0.15 s of motion and keeps the newest sample's
                // height.
                Vector3 dynamicPredictionBaseline = fLatest.Position + (momentumDirection * (smoothedHorizontalSpeed * Mathf.Min(unresolvedTimeDelta, 0.15f)));
                dynamicPredictionBaseline.y = fLatest.Position.y;
                transform.position = Vector3.SmoothDamp(transform.position, dynamicPredictionBaseline, ref currentVisualVelocity, safeSpringDelay, 100.0f, deltaTime);
                transform.rotation = Quaternion.Slerp(transform.rotation, fLatest.Rotation, deltaTime * 15.0f);
                UpdateAnimatorSpeed(smoothedHorizontalSpeed);
            }
        }

        private void UpdateAnimatorSpeed(float currentSpeed)
        {
            if (cachedAnimator == null) return;
            // Speeds up to 0.15 count as standing still; the animator is only written on a change
            // over 0.05 or a drop to zero, limiting SetFloat calls.
            float safeSpeedValue = currentSpeed > 0.15f ? currentSpeed : 0f;
            if (Mathf.Abs(safeSpeedValue - lastReportedAnimatorSpeed) > 0.05f || (safeSpeedValue == 0f && lastReportedAnimatorSpeed > 0f))
            {
                cachedAnimator.SetFloat(HashSpeed, safeSpeedValue);
                lastReportedAnimatorSpeed = safeSpeedValue;
            }
        }

        /// <summary>
        /// Teleports and discards all history: velocities and server-tick sync are reset, and two
        /// identical samples one interval apart are seeded ending at the current time.
        /// renderClockInitialized is false, so the next LateUpdate re-derives the render clock from
        /// the buffer.
        /// </summary>
        public void HardSnapToPosition(Vector3 newWorldPos)
        {
            transform.position = newWorldPos;
            currentVisualVelocity = Vector3.zero;
            smoothedHorizontalSpeed = 0f;
            lastPacketTime = Time.time;
            hasServerTick = false; renderClock = Time.time - MIN_BUFFER_FLOOR_SECONDS; renderClockInitialized = false;
            snapCount = 0; snapWriteIndex = 0;
            snapshotBuffer[0] = new NetworkSnapshot { ClientTimestamp = Time.time - EXPECTED_TICK_INTERVAL, Position = newWorldPos, Rotation = transform.rotation };
            snapshotBuffer[1] = new NetworkSnapshot { ClientTimestamp = Time.time, Position = newWorldPos, Rotation = transform.rotation };
            snapWriteIndex = 2; snapCount = 2;
            hasReceivedFirstTransform = true;
        }

        public void SetNetworkTransform(Vector3 authoritativePos, float authoritativeYaw, byte actionFlags, float pitch = 0f, float roll = 0f, uint customBits = 0, uint serverTick = 0)
        {
            // Samples with a NaN coordinate are dropped before any state changes.
            if (float.IsNaN(authoritativePos.x) || float.IsNaN(authoritativePos.y) || float.IsNaN(authoritativePos.z)) return;
            CurrentActionFlags = actionFlags;
            CurrentCustomBits = customBits;

            float clientArrivalTime = Time.time;

            float calculatedStamp = clientArrivalTime;

            // Newest buffered position before this sample; used to seed a resynced buffer and to
            // detect large jumps.
            Vector3 drReferencePosition = authoritativePos;

            if (snapCount > 0)
            {
                int dynamicLatestIndex = (snapWriteIndex - 1 + 8) % 8;
                drReferencePosition = snapshotBuffer[dynamicLatestIndex].Position;
            }

            // A tick of 0 is treated as absent and falls through to arrival-time stamping.
            if (serverTick > 0)
            {
                float serverLocalTickTimestamp = serverTick * SERVER_BASE_TICK_DT;
                if (!hasServerTick)
                {
                    // First tick fixes the offset. The previous newest sample is re-dated one
                    // interval earlier so the new sample follows it in order.
                    serverClockOffset = clientArrivalTime - serverLocalTickTimestamp;
                    calculatedStamp = clientArrivalTime;
                    lastServerTick = serverTick;
                    hasServerTick = true;

                    if (snapCount > 0)
                    {
                        int initLatestIdx = (snapWriteIndex - 1 + 8) % 8;
                        snapshotBuffer[initLatestIdx].ClientTimestamp = calculatedStamp - EXPECTED_TICK_INTERVAL;
                    }
                }
                else
                {
                    // Repeated or older ticks are discarded, though action flags and custom bits
                    // were already updated above.
                    if (serverTick <= lastServerTick) return;

                    uint tickGap = serverTick - lastServerTick;
                    lastServerTick = serverTick;

                    float rawOffsetCandidate = clientArrivalTime - serverLocalTickTimestamp;

                    // A gap of more than 15 ticks or an offset jump over 0.5 s resets timing: the
                    // buffer collapses to one seed at the previous position, one interval before
                    // the new sample.
                    if (tickGap > 15 || Mathf.Abs(rawOffsetCandidate - serverClockOffset) > 0.5f)
                    {
                        serverClockOffset = rawOffsetCandidate;
                        calculatedStamp = clientArrivalTime;

                        if (snapCount > 0)
                        {
                            int resetIdx = (snapWriteIndex - 1 + 8) % 8;
                            Quaternion lastRot = snapshotBuffer[resetIdx].Rotation;

                            snapCount = 0;
                            snapWriteIndex = 0;

                            snapshotBuffer[0] = new NetworkSnapshot
                            {
                                ClientTimestamp = calculatedStamp - EXPECTED_TICK_INTERVAL,
                                Position = drReferencePosition,
                                Rotation = lastRot
                            };
                            snapWriteIndex = 1;
                            snapCount = 1;
                        }
                    }
                    else
                    {
                        // Otherwise the offset moves only 0.5% toward each new measurement, so
                        // arrival jitter barely shifts timestamps.
                        serverClockOffset = Mathf.Lerp(serverClockOffset, rawOffsetCandidate, 0.005f);
                        calculatedStamp = serverLocalTickTimestamp + serverClockOffset;

                        // Keeps timestamps strictly increasing by nudging a stamp that lands at or
                        // before the previous one just past it.
                        if (calculatedStamp <= lastPacketTime)
                        {
                            calculatedStamp = lastPacketTime + 0.016666668f;
                        }
                    }
                }
            }
            else
            {
                // Without ticks, samples are spaced at least one expected interval apart, or at
                // arrival time if later.
                calculatedStamp = Mathf.Max(lastPacketTime + EXPECTED_TICK_INTERVAL, clientArrivalTime);
            }

            lastPacketTime = calculatedStamp;
            // Maps yaw to (180 − yaw) in [0, 360): yaw 90 gives 90, yaw 270 gives −90 then 270,
            // yaw −200 gives 380 % 360 = 20.
            float normalizedYaw = (180f - authoritativeYaw) % 360f;
            if (normalizedYaw < 0) normalizedYaw += 360f;
            Quaternion finalRotation = Quaternion.Euler(pitch, normalizedYaw, roll);
            
            if (snapCount > 0)
            {
                int stabilityLatestIdx = (snapWriteIndex - 1 + 8) % 8;
                float previousYaw = snapshotBuffer[stabilityLatestIdx].Rotation.eulerAngles.y;
                // Yaw changes under 0.3 degrees reuse the previous heading to avoid visible heading
                // jitter; pitch and roll still take the new sample.
                if (Mathf.Abs(Mathf.DeltaAngle(previousYaw, normalizedYaw)) < 0.3f)
                    finalRotation = Quaternion.Euler(pitch, previousYaw, roll);
            }
            // When the buffer is full, this write overwrites the oldest entry.
            snapshotBuffer[snapWriteIndex] = new NetworkSnapshot { ClientTimestamp = calculatedStamp, Position = authoritativePos, Rotation = finalRotation };
            snapWriteIndex = (snapWriteIndex + 1) % 8;
            snapCount = Mathf.Min(snapCount + 1, 8);

            // The first sample, or a move of more than 8 units from the previous newest position,
            // wipes the buffer, including the sample just written, and reseeds it at the new
            // position.
            if (!hasReceivedFirstTransform || Vector3.Distance(drReferencePosition, authoritativePos) > 8.0f)
            {
                HardSnapToPosition(authoritativePos);
            }
        }

        /// <summary>
        /// Snaps the coordinates down to the zone grid and numbers zones row-major. With zoneSize
        /// 100, X 250, Y 120 and 4 columns: origin (200, 100), ID 1 × 4 + 2 = 6. Columns default to
        /// 4 when no engine config is available.
        /// </summary>
        public void SetZoneAnchor(float absoluteServerX, float absoluteServerY, float zoneSize, byte targetEpoch)
        {
            ZoneOriginX = Mathf.FloorToInt(absoluteServerX / zoneSize) * zoneSize;
            ZoneOriginY = Mathf.FloorToInt(absoluteServerY / zoneSize) * zoneSize;

            int gridCols = (NORBELORNetworkManager.Instance != null && NORBELORNetworkManager.Instance.EngineConfig != null)
                           ? NORBELORNetworkManager.Instance.EngineConfig.gridCols : 4;

            CurrentZoneID = Mathf.FloorToInt(ZoneOriginY / zoneSize) * gridCols + Mathf.FloorToInt(ZoneOriginX / zoneSize);

            CurrentZoneEpoch = targetEpoch;
            HasSyncedInitialEpoch = true;
            // Also marks a first transform as received, which lets LateUpdate play back from the
            // buffer.
            hasReceivedFirstTransform = true;
            NORBELOREngineAPI.DispatchZoneDebugUpdate(EID, CurrentZoneID, CurrentZoneEpoch);
        }

        /// <summary>
        /// Records the epoch without changing the zone ID, then dispatches the same debug update as
        /// SetZoneAnchor.
        /// </summary>
        public void SyncInitialEpoch(byte epoch)
        {
            this.CurrentZoneEpoch = epoch;
            this.HasSyncedInitialEpoch = true;
            NORBELOREngineAPI.DispatchZoneDebugUpdate(EID, CurrentZoneID, CurrentZoneEpoch);
        }
    }
}
