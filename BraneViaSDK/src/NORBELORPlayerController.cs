/*
 * Moves a locally controlled character on a fixed step of 1/telemetrySendRate seconds. Update
 * captures cursor state and jump presses each render frame, then DispatchLocalTelemetryTick drains
 * a time accumulator, running StepMovementTick once per step. While the network manager is in
 * active gameplay, each step also sends position, yaw, pitch, measured speed and flag bits through
 * TransmitTelemetryFrame. A child pivot holds the visible model and is interpolated between the
 * previous and current step positions, since the root moves in discrete steps.
 * ApplyServerPositionOverride places the root at a server position, and nothing moves or transmits
 * until it has been called once.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using System;
using System.Collections.Generic;

namespace BraneVia.SDK
{
    /// <summary>
    /// With this order, the pivot position written in Update is already set before default-order
    /// scripts read VisualPivot in their own Update.
    /// </summary>
    [DefaultExecutionOrder(-100)] // Run before standard scripts to process Deterministic Tick state
    [RequireComponent(typeof(CharacterController))]
    public class NORBELORPlayerController : MonoBehaviour
    {
        [Header("Movement Metrics")]
        public float walkSpeed = 6f;
        public float runSpeed = 12f;
        public float jumpForce = 8f;
        public float gravity = 24f;
        public float mouseSensitivity = 0.15f;
        /// <summary>
        /// This also sets the movement step: dt is 1/telemetrySendRate, so changing it changes how
        /// finely gravity and motion are integrated. With zero, dt is infinite and no step ever
        /// runs.
        /// </summary>
        public float telemetrySendRate = 30f; // 30Hz Telemetry Broadcast Frequency
        /// <summary>
        /// Used as a per-second lerp rate while airborne: at 2.5 with dt 1/30, each step closes
        /// about 8.3% of the gap to the target velocity.
        /// </summary>
        [Range(0f, 10f)]
        public float airControl = 2.5f;

        [Header("Physics & Grounding")]
        public float groundingForce = -24f;
        private Vector3 horizontalVelocity = Vector3.zero;
        /// <summary>
        /// World-space offset added to the pivot so a small server correction shows as a glide. It
        /// accumulates across corrections and decays in Update.
        /// </summary>
        private Vector3 rollbackVisualOffset = Vector3.zero;

        private CharacterController controller;
        private NORBELORNetworkIdentity identity;
        private float verticalVelocity;
        private float telemetryAccumulator;
        /// <summary>
        /// Measured horizontal displacement per step divided by dt, not the commanded speed, so
        /// walls and slopes lower it.
        /// </summary>
        private float currentStepSpeed = 0f;
        private bool wasMouseDragging = false;
        private bool hasReceivedInitialServerPos = false;
        private Transform visualPivot;
        private Vector3 lastDispatchedPos;
        /// <summary>
        /// Together with currTickWorldPos, this brackets the latest step for pivot interpolation.
        /// Every teleport sets both to the same point so the pivot does not streak across the jump.
        /// </summary>
        private Vector3 prevTickWorldPos;
        private Vector3 currTickWorldPos;

        // --- DETERMINISTIC JUMP BUFFERING ---
        private float jumpBufferTimer = 0f;
        /// <summary>
        /// A press arms this timer, and each step decrements it before the ground check. At dt 1/30
        /// it reads 0.117, 0.083, 0.05, 0.017, then goes negative, so landing within four steps
        /// still jumps.
        /// </summary>
        private const float JUMP_BUFFER_DURATION = 0.15f;

        // --- SMART ROLLBACK BLENDING CONSTANTS ---
        private const float ROLLBACK_BLEND_THRESHOLD = 0.15f;
        private const float ROLLBACK_HARD_SNAP_THRESHOLD = 2.0f;

        /// <summary>
        /// Exposes the interpolated child that carries the visible model, as opposed to the
        /// discretely stepped root.
        /// </summary>
        public Transform VisualPivot => visualPivot;

        /// <summary>
        /// Calculates and returns the local player's effective horizontal kinematic speed.
        /// </summary>
        public float GetCurrentSpeed()
        {
            // Reports zero while the controller is disabled, for example during a teleport.
            if (controller == null || !controller.enabled) return 0f;
            // Caps the measured value: with runSpeed 12, a step that measured 15 is reported as
            // 13.
            return Mathf.Min(currentStepSpeed, runSpeed + 1.0f);
        }

        /// <summary>
        /// Returns the local player's current true world yaw rotation.
        /// </summary>
        public float GetCurrentYaw()
        {
            // eulerAngles.y already lies in 0 to 360; the add and modulo keep it there. The
            // pivot's local rotation is reset to identity every frame, so this matches the root's
            // yaw.
            if (visualPivot != null) return (visualPivot.eulerAngles.y + 360f) % 360f;
            return (transform.eulerAngles.y + 360f) % 360f;
        }

        public bool HasReceivedInitialPos() => hasReceivedInitialServerPos;

        void Awake()
        {
            // identity may be absent; the epoch byte then falls back to zero.
            controller = GetComponent<CharacterController>();
            identity = GetComponent<NORBELORNetworkIdentity>();

            Transform existingPivot = transform.Find("VisualPivot");
            if (existingPivot != null)
            {
                visualPivot = existingPivot;
            }
            else
            {
                // When the pivot is created, every direct child except cameras, canvases and names
                // containing "Nameplate" moves under it. Those exceptions stay on the root and
                // ignore the interpolation offset.
                GameObject pivotGo = new GameObject("VisualPivot");
                visualPivot = pivotGo.transform;
                visualPivot.SetParent(transform);
                visualPivot.localPosition = Vector3.zero;
                visualPivot.localRotation = Quaternion.identity;

                // Children are collected first because reparenting during the index loop would
                // shift childCount and skip children.
                List<Transform> childrenToReparent = new List<Transform>();
                for (int i = 0; i < transform.childCount; i++)
                {
                    Transform child = transform.GetChild(i);
                    if (child == visualPivot) continue;
                    if (child.GetComponent<Camera>() != null) continue;
                    if (child.name.Contains("Nameplate")) continue;
                    if (child.GetComponent<Canvas>() != null) continue;
                    childrenToReparent.Add(child);
                }
                foreach (Transform child in childrenToReparent)
                {
                    child.SetParent(visualPivot);
                }
            }

            // Seeding all three positions from the spawn point keeps the first interpolation from
            // lerping from the origin.
            prevTickWorldPos = transform.position;
            currTickWorldPos = transform.position;
            lastDispatchedPos = transform.position;
        }

        void Start()
        {
            if (NORBELORNetworkManager.Instance != null && NORBELORNetworkManager.Instance.EngineConfig != null)
            {
                // This only ever lowers runSpeed; walkSpeed is left as set.
                float serverMaxGroundedSpeed = NORBELORNetworkManager.Instance.EngineConfig.maxGroundedSpeed;
                if (runSpeed > serverMaxGroundedSpeed)
                {
                    runSpeed = serverMaxGroundedSpeed; // Clamp local run speed to server threshold to prevent rubberbanding
                }
            }
        }

        /// <summary>
        /// Vehicle State Machine hook to override player transform state with server-derived coordinate state.
        /// </summary>
        public void ApplyServerPositionOverride(Vector3 unityPos)

        {
            // The controller is disabled around each teleport so the direct transform write
            // stands. Physics.SyncTransforms then pushes it into the physics scene before the
            // controller resumes.
            if (controller == null) controller = GetComponent<CharacterController>();
            if (controller != null && enabled)
            {
                if (hasReceivedInitialServerPos)
                {
                    float drift = Vector3.Distance(transform.position, unityPos);
                    // Drift of 0.01 or less is ignored entirely, and velocities carry on
                    // unchanged.
                    if (drift > 0.01f)
                    {
                        controller.enabled = false;
                        verticalVelocity = 0f;
                        horizontalVelocity = Vector3.zero;

                        // For drift of 0.1, the root jumps while the offset gains old minus new
                        // position, so the model stays put visually and then glides in. For drift
                        // of 0.15 or more, the offset is cleared and the model snaps. Momentum is
                        // lost in both cases.
                        if (drift < ROLLBACK_BLEND_THRESHOLD)
                        {
                            rollbackVisualOffset += (transform.position - unityPos);
                            transform.position = unityPos;
                        }
                        else
                        {
                            transform.position = unityPos;
                            rollbackVisualOffset = Vector3.zero;
                        }

                        prevTickWorldPos = transform.position;
                        currTickWorldPos = transform.position;
                        lastDispatchedPos = transform.position;

                        Physics.SyncTransforms();
                        controller.enabled = true;
                    }
                }
                else
                {
                    // On the first placement, the root is lifted 0.1 above the server height and
                    // all step state is reset, so nothing from before the spawn carries over.
                    controller.enabled = false;
                    transform.position = new Vector3(unityPos.x, unityPos.y + 0.1f, unityPos.z);

                    prevTickWorldPos = transform.position;
                    currTickWorldPos = transform.position;
                    lastDispatchedPos = transform.position;
                    rollbackVisualOffset = Vector3.zero;
                    verticalVelocity = 0f;
                    horizontalVelocity = Vector3.zero;
                    currentStepSpeed = 0f;
                    telemetryAccumulator = 0f;
                    jumpBufferTimer = 0f;

                    Physics.SyncTransforms();
                    controller.enabled = true;
                }
            }
            else
            {
                // Without an enabled component or controller, only the position and tick brackets
                // move. The flag below is still set, so later calls take the drift path with no
                // 0.1 lift.
                transform.position = new Vector3(unityPos.x, unityPos.y + 0.1f, unityPos.z);
                prevTickWorldPos = transform.position;
                currTickWorldPos = transform.position;
            }
            hasReceivedInitialServerPos = true;
        }

        void Update()
        {
            if (!hasReceivedInitialServerPos) return;

            if (rollbackVisualOffset.sqrMagnitude > 0.00001f)
            {
                // The lerp factor is deltaTime times 15: at 60 fps a quarter of the offset goes
                // each frame, and at 15 fps or slower it clears in one frame. Once its squared
                // length falls under 0.00001 (about 0.003 units), it is zeroed.
                rollbackVisualOffset = Vector3.Lerp(rollbackVisualOffset, Vector3.zero, Time.deltaTime * 15f);
            }
            else
            {
                rollbackVisualOffset = Vector3.zero;
            }

            // While input is suspended, the cursor is released and no jump is captured. Steps
            // still run, but skip movement, so the root stays put.
            if (NORBELOREngineAPI.IsInputSuspended)
            {
                // Yield left cursor mouse locking rights instantly to chat/overlays
                if (wasMouseDragging)
                {
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                    wasMouseDragging = false;
                }
            }
            else
            {
                var keyboard = Keyboard.current;
                if (keyboard != null)
                {
                    // This only locks the cursor while either mouse button is held and unlocks it
                    // on release.
                    HandleRotation();

                    // CAPTURE JUMP INPUT events (Edge Trigger)
                    if (keyboard.spaceKey.wasPressedThisFrame)
                    {
                        // wasPressedThisFrame is true only in the frame of the press, and a frame
                        // may run no step, so the timer carries the press to the next step.
                        jumpBufferTimer = JUMP_BUFFER_DURATION;
                    }
                }
            }

            // This runs after input capture, so a press made this frame can be consumed by a step
            // in the same frame.
            DispatchLocalTelemetryTick();
        }

        private void HandleRotation()
        {
            var mouse = Mouse.current;
            if (mouse == null) return;

            // Re-lock mouse on ANY CLICK inside viewport, even with right-click held
            if ((mouse.rightButton.isPressed || mouse.leftButton.isPressed))
            {
                // Cursor state is only written on transitions, tracked by wasMouseDragging.
                if (!wasMouseDragging)
                {
                    Cursor.lockState = CursorLockMode.Locked;
                    Cursor.visible = false;
                    wasMouseDragging = true;
                }
            }
            else if (wasMouseDragging)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                wasMouseDragging = false;
            }
        }

        private void StepMovementTick(float fixedDt)
        {
            if (!hasReceivedInitialServerPos) return;

            var keyboard = Keyboard.current;
            // Without a keyboard or enabled controller, velocity is cleared, Move is skipped and
            // the jump timer does not decay.
            if (keyboard == null || controller == null || !controller.enabled)
            {
                horizontalVelocity = Vector3.zero;
                currentStepSpeed = 0f;
                return;
            }

            float activeSpeed = keyboard.leftShiftKey.isPressed ? runSpeed : walkSpeed;

            Vector3 inputDir = Vector3.zero;
            if (keyboard.wKey.isPressed) inputDir += Vector3.forward;
            if (keyboard.sKey.isPressed) inputDir += Vector3.back;
            if (keyboard.aKey.isPressed) inputDir += Vector3.left;
            if (keyboard.dKey.isPressed) inputDir += Vector3.right;

            // Normalizing keeps diagonals at the same speed: W plus D gives length 1, not 1.41.
            // Opposite keys cancel to zero, which stays zero.
            inputDir = inputDir.normalized;
            // TransformDirection uses the root's rotation, so input is relative to facing.
            Vector3 targetVelocity = transform.TransformDirection(inputDir) * activeSpeed;

            // PROCESS ACTIVE JUMP BUFFER DECAY
            if (jumpBufferTimer > 0)
            {
                jumpBufferTimer -= fixedDt;
            }

            if (controller.isGrounded)
            {
                // Snap grounded horizontal velocity to precise target (responsive ground friction)
                // Honoring speed caps locally; server authoritative watchdog clamps will catch any hacks.
                horizontalVelocity = targetVelocity;

                // Only a falling velocity is replaced, so a positive jump velocity still in effect
                // is not overwritten.
                if (verticalVelocity < 0)
                {
                    verticalVelocity = groundingForce;
                }

                // DETERMINISTIC INDEPENDENT JUMP SCHEMA
                // If a jump is buffered (spacebar press within duration), execute instantly
                if (jumpBufferTimer > 0)
                {
                    verticalVelocity = jumpForce;
                    jumpBufferTimer = 0f;
                }
            }
            else
            {
                // Apply dynamic mid-air directional control steering
                if (inputDir.sqrMagnitude > 0.001f)
                {
                    // Without input, airborne horizontal velocity is kept as is, with no drag.
                    // Steering is clamped to runSpeed.
                    horizontalVelocity = Vector3.Lerp(horizontalVelocity, targetVelocity, Mathf.Clamp01(airControl * fixedDt));
                    horizontalVelocity = Vector3.ClampMagnitude(horizontalVelocity, runSpeed);
                }

                // Apply aerial gravity accumulation independently of rigidbody body state
                verticalVelocity -= gravity * fixedDt;
            }

            Vector3 finalVelocity = horizontalVelocity;
            finalVelocity.y = verticalVelocity;

            // The isGrounded read on the next step reflects this Move.
            controller.Move(finalVelocity * fixedDt);
        }

        /// <summary>
        /// ACCUMULATOR RENDER INTERPOLATION CORE: 
        /// </summary>
        private void DispatchLocalTelemetryTick()
        {
            if (!hasReceivedInitialServerPos) return;

            float dt = 1f / telemetrySendRate; // Locked constant 1 / 30 = 0.03333s
            bool canTransmit = (NORBELORNetworkManager.Instance != null && NORBELORNetworkManager.Instance.currentState == EngineConnectionState.ActiveGameplay);
            // A long frame adds at most 0.1 s. The cap below then limits the backlog to three
            // steps, and time beyond that is dropped, so the simulation runs slow during hitches.
            float frameDelta = Mathf.Min(Time.deltaTime, 0.1f); // Runaway snap clamp guard
            telemetryAccumulator += frameDelta;

            // ANTI-RUNAWAY DEADLOCK SHIELD: Clamp maximum accumulation to three ticks
            // to prevent execution backlog runaways during physics layer blocks.
            if (telemetryAccumulator > dt * 3.0f)
            {
                telemetryAccumulator = dt * 3.0f;
            }

            while (telemetryAccumulator >= dt)
            {
                telemetryAccumulator -= dt;

                prevTickWorldPos = transform.position;
                if (!NORBELOREngineAPI.IsInputSuspended)
                {
                    StepMovementTick(dt);
                }
                else
                {
                    horizontalVelocity = Vector3.zero;
                    currentStepSpeed = 0f;
                }
                currTickWorldPos = transform.position;

                Vector3 flatDisp = new Vector3(
                    currTickWorldPos.x - prevTickWorldPos.x,
                    0f,
                    currTickWorldPos.z - prevTickWorldPos.z
                );
                // For example, moving 0.2 units in a 1/30 s step gives 6 units per second.
                currentStepSpeed = flatDisp.magnitude / dt;

                // Without an active session, steps still simulate but nothing is sent.
                if (!canTransmit)
                {
                    lastDispatchedPos = currTickWorldPos;
                    continue;
                }

                // Compute strict host left-handed yaw inversion parameters
                float yawDeg = (180f - transform.eulerAngles.y) % 360f;
                if (yawDeg < 0) yawDeg += 360f;

                // Pitch above 180 is remapped to negative, so 350 becomes -10, then it is clamped
                // to ±90.
                float pitchDeg = Camera.main != null ? Camera.main.transform.eulerAngles.x : transform.eulerAngles.x;
                if (pitchDeg > 180f) pitchDeg -= 360f;
                pitchDeg = Mathf.Clamp(pitchDeg, -90f, 90f);

                if (float.IsNaN(currTickWorldPos.x) || float.IsNaN(currTickWorldPos.y) || float.IsNaN(currTickWorldPos.z) ||
                    float.IsNaN(yawDeg) || float.IsNaN(pitchDeg) || float.IsNaN(currentStepSpeed) ||
                    float.IsInfinity(currTickWorldPos.x) || float.IsInfinity(currTickWorldPos.y) || float.IsInfinity(currTickWorldPos.z) ||
                    float.IsInfinity(yawDeg) || float.IsInfinity(pitchDeg) || float.IsInfinity(currentStepSpeed))
                {
                    Debug.LogWarning("[NORBELOR CORE SECURITY] Malformed IEEE 754 local kinematics detected. Dropping tick to prevent server anti-cheat strike.");
                    verticalVelocity = 0f;
                    currentStepSpeed = 0f;
                    // Returning leaves the whole method, so any remaining steps and this frame's
                    // pivot update are skipped. The accumulator keeps its remainder.
                    return;
                }

                // Compile kinematic flags: bit 0 (isGrounded), bit 1 (isRunning), bit 3 (jump key held)
                byte moveFlags = 0;
                // Taken from the Move in the step just run. Bit 2 is never set here.
                if (controller != null && controller.isGrounded) moveFlags |= 0x01;

                var keyboard = Keyboard.current;
                if (keyboard != null && !NORBELOREngineAPI.IsInputSuspended)
                {
                    if (keyboard.leftShiftKey.isPressed) moveFlags |= 0x02;
                    // Flag bit 3 set softly based on immediate key press state
                    if (keyboard.spaceKey.isPressed) moveFlags |= 0x08;
                }

                byte epochByte = identity != null ? identity.CurrentZoneEpoch : (byte)0;
                NORBELORNetworkManager.Instance.TransmitTelemetryFrame(
                    currTickWorldPos,
                    yawDeg,
                    pitchDeg,
                    currentStepSpeed,
                    moveFlags,
                    epochByte
                );
                lastDispatchedPos = currTickWorldPos;
            }

            // RENDER-FRAME VERLET LERP INTERPOLATION
            if (visualPivot != null)
            {
                // alpha is the leftover fraction of a step: 0.02 s left of 0.0333 gives 0.6. The
                // pivot then sits 60% of the way from the previous to the current step, up to one
                // step behind the root.
                if (controller != null && controller.enabled)
                {
                    float alpha = Mathf.Clamp01(telemetryAccumulator / dt);
                    Vector3 interpolatedPos = Vector3.Lerp(prevTickWorldPos, currTickWorldPos, alpha);
                    visualPivot.position = interpolatedPos + rollbackVisualOffset;
                    visualPivot.localRotation = Quaternion.identity;
                }
                else
                {
                    // While the controller is disabled, both brackets collapse onto the root, so
                    // re-enabling does not lerp from a stale point.
                    prevTickWorldPos = transform.position;
                    currTickWorldPos = transform.position;
                    visualPivot.localPosition = Vector3.zero;
                    visualPivot.localRotation = Quaternion.identity;
                }
            }
        }
    }
}
