/*
 * Logs an error, for the local player during ActiveGameplay only, when two vertical raycasts find
 * no environment collider below or above it within 100 m. It checks at most 15 frames per enable,
 * because OnEnable resets the frame budget. The layer mask removes the object's own layer, so the
 * rays ignore the player's collider without disabling it.
 */
using UnityEngine;
using Collider = UnityEngine.Collider;
using CharacterController = UnityEngine.CharacterController;

namespace BraneVia.SDK
{
    [RequireComponent(typeof(CharacterController))]
    public class NORBELORPhysicsDebugger : MonoBehaviour
    {
        [Header("Diagnostic Raycast Settings")]
        [Tooltip("LayerMask used for floor detection. Exclude the local player layer to prevent self-collision without toggling colliders.")]
        [SerializeField] private LayerMask environmentLayerMask = ~(1 << 2);

        private CharacterController controller;
        private NORBELORNetworkIdentity cachedIdentity;
        private Vector3 lastPosition;

        private int frameCount;
        /// <summary>
        /// Caps the checks at 15 LateUpdate calls per enable, counted only once all the gates below
        /// have passed.
        /// </summary>
        private const int MAX_DIAGNOSTIC_FRAMES = 15;

        private void Awake()
        {
            controller = GetComponent<CharacterController>();
            cachedIdentity = GetComponent<NORBELORNetworkIdentity>();

            // Applied once in Awake, so moving the object to another layer afterward leaves its
            // old layer excluded and the new one included.
            environmentLayerMask = environmentLayerMask.value & ~(1 << gameObject.layer);
        }

        private void OnEnable()
        {
            frameCount = 0;
            lastPosition = transform.position;
        }

        private void Start()
        {
            lastPosition = transform.position;
        }

        private void LateUpdate()
        {
            if (NORBELORNetworkManager.Instance == null || NORBELORNetworkManager.Instance.currentState != EngineConnectionState.ActiveGameplay)
            {
                return;
            }

            // The identity is looked up again while missing, in case it is added after Awake.
            if (cachedIdentity == null)
            {
                cachedIdentity = GetComponent<NORBELORNetworkIdentity>();
            }

            if (cachedIdentity == null || !cachedIdentity.IsLocalPlayer)
            {
                return;
            }

            if (frameCount >= MAX_DIAGNOSTIC_FRAMES)
            {
                return;
            }

            frameCount++;

            Vector3 currentPos = transform.position;
            lastPosition = currentPos;

            // Starts 2 m above the position so that a floor the pivot sits slightly inside is
            // still hit, then casts 100 m downward and ignores triggers.
            bool hitFloor = Physics.Raycast(
                currentPos + (Vector3.up * 2.0f),
                Vector3.down,
                out RaycastHit floorHit,
                100.0f,
                environmentLayerMask,
                QueryTriggerInteraction.Ignore
            );

            // Starts 0.5 m below the position and casts 100 m upward. Its range overlaps the floor
            // ray.
            bool hitCeiling = Physics.Raycast(
                currentPos - (Vector3.up * 0.5f),
                Vector3.up,
                out RaycastHit ceilingHit,
                100.0f,
                environmentLayerMask,
                QueryTriggerInteraction.Ignore
            );

            // One hit in either direction is enough to stay silent. The error appears only when
            // both rays miss.
            if (!hitFloor && !hitCeiling)
            {
                Debug.LogError($"[NORBELORPhysicsDebugger] No environment collider detected within 100m vertical span at " +
                               $"({currentPos.x:F2}, {currentPos.y:F2}, {currentPos.z:F2}) [Layer: {LayerMask.LayerToName(gameObject.layer)}]."  );
            }
        }
    }
}
