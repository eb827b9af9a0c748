/*
 * Moves the camera around a target entity in one of two modes. Follow mode orbits the target with
 * mouse-drag look, recentering and scroll zoom. Fly mode, toggled with C, moves freely with
 * WASD/QE inside world bounds taken from the engine config. Nothing happens until a target is set;
 * Update handles the toggle only while the runtime is ready, and LateUpdate applies the current
 * mode. Entering fly mode suspends engine input, and leaving it by any path (toggle, new target,
 * disable, connection loss) restores input; connection loss also drops the target.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using BraneVia.SDK;

[DefaultExecutionOrder(100)]
public class SpectatorCamera : MonoBehaviour
{
    public bool IsFlyingMode => isFlyingMode;

    [Header("Free Fly Mode Settings")]
    public float flySpeed = 30.0f;
    public float sprintMultiplier = 2.5f;
    public float lookSensitivity = 0.15f;

    [Header("Entity Orbit & Inspection Settings")]
    public float targetHeight = 1.5f;
    public float distance = 6.0f;
    public float mouseSensitivity = 0.2f;
    public float minPitch = -80f;
    public float maxPitch = 80f;

    [Header("Recenter / Release Settings")]
    public float defaultPitch = 15.0f;
    public float recenterSpeed = 4.0f;

    [Header("Zoom Settings")]
    public float zoomSensitivity = 0.3f;
    public float minDistance = 2.0f;
    public float maxDistance = 25.0f;

    [Header("Smoothing")]
    public bool useSmoothing = false;
    public float smoothSpeed = 15f;

    [Header("World Boundaries (Invisible Fence)")]
    public float mapMinX = 0f;
    public float mapMaxX = 512f;
    public float mapMinZ = 488f;
    public float mapMaxZ = 1000f;
    public float minAltitude = 1f;
    public float maxAltitude = 1000f;

    private float yaw;
    /// <summary>
    /// Starts equal to the default defaultPitch of 15.
    /// </summary>
    private float pitch = 15f;
    private bool isFlyingMode;

    private Transform targetPlayer;
    private Transform targetFollowAnchor;
    /// <summary>
    /// Records that a drag locked the cursor, so it is unlocked exactly once on release. Both modes
    /// share it, so every mode change resets it.
    /// </summary>
    private bool wasMouseDragging;

    private void OnEnable()
    {
        NORBELOREngineAPI.OnNetworkStateChanged += HandleNetworkStateChanged;
    }

    /// <summary>
    /// Leaving fly mode here keeps engine input from staying suspended after this camera is
    /// disabled.
    /// </summary>
    private void OnDisable()
    {
        NORBELOREngineAPI.OnNetworkStateChanged -= HandleNetworkStateChanged;
        
        if (isFlyingMode)
        {
            isFlyingMode = false;
            NORBELOREngineAPI.IsInputSuspended = false;
        }
    }

    private void Start()
    {
        SyncWorldBoundariesFromConfig();
    }

    /// <summary>
    /// Bounds are synced again once the runtime is ready, since the config may be missing at Start.
    /// On offline, error or disconnect the target is dropped, so Update and LateUpdate stop until
    /// SetTargetPlayer is called again.
    /// </summary>
    private void HandleNetworkStateChanged(EngineConnectionState state, string message)
    {
        if (state == EngineConnectionState.RuntimeReady)
        {
            SyncWorldBoundariesFromConfig();
        }
        else if (state == EngineConnectionState.Offline || 
                 state == EngineConnectionState.Error || 
                 state == EngineConnectionState.InstanceDisconnected)
        {
            if (isFlyingMode)
            {
                isFlyingMode = false;
                NORBELOREngineAPI.IsInputSuspended = false;
            }
            wasMouseDragging = false;
            targetPlayer = null;
            targetFollowAnchor = null;
        }
    }

    /// <summary>
    /// Width is zoneSize times columns, and depth is zoneSize times rows, ending at worldMaxZ. For
    /// example, zone 64, 8 by 8, worldMaxZ 1000 gives X 0..512 and Z 488..1000. Without a config
    /// the current bounds stay unchanged.
    /// </summary>
    public void SyncWorldBoundariesFromConfig()
    {
        NORBELORNetworkManager manager = NORBELORNetworkManager.Instance;
        if (manager == null || manager.EngineConfig == null)
        {
            return;
        }

        NORBELOREngineConfig config = manager.EngineConfig;
        float maxX = config.zoneSize * config.gridCols;
        float maxZ = config.zoneSize * config.gridRows;

        if (maxX > 0 && maxZ > 0)
        {
            this.mapMinX = 0f;
            this.mapMaxX = maxX;
            this.mapMaxZ = config.worldMaxZ;
            this.mapMinZ = config.worldMaxZ - maxZ;
        }

        // The ceiling is used only when it is above minAltitude, and it is never lower than 250:
        // 100 becomes 250, while 400 stays 400.
        if (config.maxFlightCeiling > minAltitude)
        {
            this.maxAltitude = Mathf.Max(config.maxFlightCeiling, 250f);
        }
    }

    public void SetTarget(Transform targetTransform)
    {
        SetTargetPlayer(targetTransform);
    }

    public void SetTargetPlayer(Transform playerTransform)
    {
        targetPlayer = playerTransform;
        targetFollowAnchor = playerTransform;
        
        // Orbiting centres on the VisualPivot when present; targetPlayer still supplies facing and
        // takes rotation.
        if (playerTransform != null && playerTransform.TryGetComponent<NORBELORPlayerController>(out NORBELORPlayerController ctrl) && ctrl.VisualPivot != null)
        {
            targetFollowAnchor = ctrl.VisualPivot;
        }

        // A new target always leaves flight mode, restoring the input that flight suspended.
        if (isFlyingMode)
        {
            NORBELOREngineAPI.IsInputSuspended = false;
        }
        isFlyingMode = false;
        wasMouseDragging = false;
        SyncWorldBoundariesFromConfig();

        if (targetPlayer != null)
        {
            // Starts behind the target's facing at the default pitch and snaps there at once, so
            // the view does not drift over from the old position.
            yaw = targetPlayer.eulerAngles.y;
            pitch = defaultPitch;
            SnapToFollowTarget();
        }
    }

    private void Update()
    {
        if (targetPlayer == null)
        {
            return;
        }

        // The toggle, and therefore any change of mode, is only accepted while the runtime is
        // ready.
        if (NORBELORNetworkManager.Instance == null || 
            NORBELORNetworkManager.Instance.currentState != EngineConnectionState.RuntimeReady)
        {
            return;
        }

        var keyboard = Keyboard.current;
        if (keyboard == null)
        {
            return;
        }

        // If something else suspended engine input, C is ignored. While flying, the suspension is
        // this camera's own, so C still works.
        if (!isFlyingMode && NORBELOREngineAPI.IsInputSuspended)
        {
            return;
        }

        if (keyboard.cKey.wasPressedThisFrame)
        {
            isFlyingMode = !isFlyingMode;
            // Suspension follows fly mode, so engine input and camera flight never both act on
            // WASD.
            NORBELOREngineAPI.IsInputSuspended = isFlyingMode;
            wasMouseDragging = false;

            if (!isFlyingMode)
            {
                // Returning to follow mode jumps straight to the orbit pose without smoothing.
                SnapToFollowTarget();
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else
            {
                Vector3 euler = transform.eulerAngles;
                pitch = euler.x;
                // eulerAngles.x is in 0..360, so 350 becomes -10 and 300 becomes -60 before
                // clamping.
                if (pitch > 180f) pitch -= 360f;
                pitch = Mathf.Clamp(pitch, minPitch, maxPitch);
                yaw = euler.y;
                
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }
    }

    private void LateUpdate()
    {
        if (targetPlayer == null)
        {
            return;
        }

        if (isFlyingMode)
        {
            HandleFreeFlyMode();
        }
        else
        {
            HandleFollowMode();
        }
    }

    private void HandleFollowMode()
    {
        var mouse = Mouse.current;
        if (mouse == null)
        {
            return;
        }

        // While input is suspended, drags and zoom are ignored, so the view keeps recentering.
        bool inputEnabled = !NORBELOREngineAPI.IsInputSuspended;
        bool isRightDragging = inputEnabled && mouse.rightButton.isPressed;
        bool isLeftDragging = inputEnabled && mouse.leftButton.isPressed;

        if (isRightDragging || isLeftDragging)
        {
            if (!wasMouseDragging)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                wasMouseDragging = true;
            }

            Vector2 mouseDelta = mouse.delta.ReadValue();
            yaw += mouseDelta.x * mouseSensitivity;
            pitch -= mouseDelta.y * mouseSensitivity;
            pitch = Mathf.Clamp(pitch, minPitch, maxPitch);

            // A right drag also turns the target to the camera yaw; a left drag only orbits the
            // camera.
            if (isRightDragging)
            {
                targetPlayer.rotation = Quaternion.Euler(0f, yaw, 0f);
            }
        }
        else
        {
            if (wasMouseDragging)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                wasMouseDragging = false;
            }

            float targetYaw = targetPlayer.eulerAngles.y;
            // Eases toward the target's facing and the default pitch by a fraction per frame. With
            // recenterSpeed 4 at 60 fps, that fraction is about 0.067.
            yaw = Mathf.LerpAngle(yaw, targetYaw, Time.deltaTime * recenterSpeed);
            pitch = Mathf.Lerp(pitch, defaultPitch, Time.deltaTime * recenterSpeed);
        }

        if (inputEnabled)
        {
            float scrollVal = mouse.scroll.ReadValue().y;
            if (Mathf.Abs(scrollVal) > 0.01f)
            {
                // Positive scroll shortens the distance, and the result is clamped to
                // minDistance..maxDistance.
                distance -= scrollVal * zoomSensitivity;
                distance = Mathf.Clamp(distance, minDistance, maxDistance);
            }
        }

        Vector3 anchorPos = (targetFollowAnchor != null ? targetFollowAnchor : targetPlayer).position + Vector3.up * targetHeight;
        Quaternion rotation = Quaternion.Euler(pitch, yaw, 0f);
        // The camera sits distance units behind the anchor along its view direction, so it looks
        // at the anchor. With pitch 0, yaw 0 and distance 6, it sits at the anchor minus (0, 0,
        // 6).
        Vector3 position = anchorPos - (rotation * Vector3.forward * distance);

        if (useSmoothing)
        {
            transform.position = Vector3.Lerp(transform.position, position, Time.deltaTime * smoothSpeed);
            transform.rotation = Quaternion.Slerp(transform.rotation, rotation, Time.deltaTime * smoothSpeed);
        }
        else
        {
            transform.SetPositionAndRotation(position, rotation);
        }
    }

    private void HandleFreeFlyMode()
    {
        var mouse = Mouse.current;
        var keyboard = Keyboard.current;

        if (mouse == null || keyboard == null)
        {
            return;
        }

        // In fly mode only the right button looks around, and it is not gated by input suspension
        // because this mode caused the suspension.
        if (mouse.rightButton.isPressed)
        {
            if (!wasMouseDragging)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                wasMouseDragging = true;
            }

            Vector2 mouseDelta = mouse.delta.ReadValue();
            yaw += mouseDelta.x * lookSensitivity;
            pitch -= mouseDelta.y * lookSensitivity;
            pitch = Mathf.Clamp(pitch, minPitch, maxPitch);

            transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
        }
        else
        {
            if (wasMouseDragging)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                wasMouseDragging = false;
            }
        }

        // Shift sprints: 30 times 2.5 gives 75 units per second.
        float currentSpeed = keyboard.leftShiftKey.isPressed ? (flySpeed * sprintMultiplier) : flySpeed;
        Vector3 moveVec = Vector3.zero;

        if (keyboard.wKey.isPressed)
        {
            moveVec += transform.forward;
        }
        if (keyboard.sKey.isPressed)
        {
            moveVec -= transform.forward;
        }
        if (keyboard.aKey.isPressed)
        {
            moveVec -= transform.right;
        }
        if (keyboard.dKey.isPressed)
        {
            moveVec += transform.right;
        }
        if (keyboard.eKey.isPressed)
        {
            moveVec += Vector3.up;
        }
        if (keyboard.qKey.isPressed)
        {
            moveVec -= Vector3.up;
        }

        // Normalizing keeps diagonals at the same speed. Opposing keys, such as W with S, cancel
        // to zero and produce no move.
        if (moveVec.sqrMagnitude > 0.001f)
        {
            transform.position += moveVec.normalized * currentSpeed * Time.deltaTime;
        }

        // Clamped every frame even without movement, so bounds synced from config also pull the
        // camera back inside.
        float cx = Mathf.Clamp(transform.position.x, mapMinX, mapMaxX);
        float cy = Mathf.Clamp(transform.position.y, minAltitude, maxAltitude);
        float cz = Mathf.Clamp(transform.position.z, mapMinZ, mapMaxZ);
        transform.position = new Vector3(cx, cy, cz);
    }

    /// <summary>
    /// Same orbit pose as follow mode, without input, zoom or smoothing.
    /// </summary>
    private void SnapToFollowTarget()
    {
        if (targetPlayer == null)
        {
            return;
        }

        Vector3 anchorPos = (targetFollowAnchor != null ? targetFollowAnchor : targetPlayer).position + Vector3.up * targetHeight;
        Quaternion rotation = Quaternion.Euler(pitch, yaw, 0f);
        Vector3 position = anchorPos - (rotation * Vector3.forward * distance);
        transform.SetPositionAndRotation(position, rotation);
    }
}
