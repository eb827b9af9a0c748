/*
 * Draws a screen-space label for one networked entity using a nameplate object borrowed from a
 * shared UI pool. The object is held only while the entity is within cull distance and in front of
 * the main camera; otherwise, and on disable, it goes back to the pool. Setup decides whether the
 * entity counts as a player. Players subscribe to engine vitals events, and a change in health,
 * resource or shield marks the text dirty. Each LateUpdate tracks zone changes, rebuilds the text
 * only when it is dirty, and places and scales the pooled rect by camera depth. Nothing is drawn
 * until Setup has run.
 */
using UnityEngine;
using TMPro;
using BraneVia.SDK;
using System.Collections.Generic;

/// <summary>
/// Order 200 runs this LateUpdate after SpectatorCamera's (order 100), so projection uses the
/// camera's final pose for the frame.
/// </summary>
[DefaultExecutionOrder(200)]
public class EntityNameplate : MonoBehaviour
{
    private struct CachedUIComponents
    {
        public TextMeshProUGUI Text;
        public RectTransform Rect;
    }

    /// <summary>
    /// Shared by every nameplate. A pooled object's text and rect are looked up once and reused
    /// each time any nameplate borrows that object again.
    /// </summary>
    private static readonly Dictionary<GameObject, CachedUIComponents> uiComponentCache = 
        new Dictionary<GameObject, CachedUIComponents>(550);

    private string myEid = string.Empty;
    private string entityName = "Unknown";
    private int hp = 100;
    private int mp = 100;
    private int zone = -1;
    /// <summary>
    /// RefreshText clamps the zone to 0 or more, so this sentinel never matches and forces the
    /// first bot label to be built.
    /// </summary>
    private int lastFormattedZone = -999;
    private string cachedBotLabel = string.Empty;
    private string targetEid = string.Empty;
    
    private GameObject pooledUI;
    private TextMeshProUGUI uiText;
    private RectTransform uiRect;
    
    private bool textDirty = true;
    /// <summary>
    /// An off-screen sentinel, so the first LateUpdate after acquiring always writes the rect
    /// position.
    /// </summary>
    private Vector3 lastScreenPos = new Vector3(-9999f, -9999f, 0f);
    /// <summary>
    /// A negative sentinel, so the first computed scale (at least minScale) always differs by more
    /// than the threshold and gets applied.
    /// </summary>
    private float lastAppliedScale = -1f;
    
    private Camera cachedMainCamera;
    private NORBELORNetworkIdentity cachedIdentity;
    private Transform visualAnchor;
    /// <summary>
    /// Gates LateUpdate. It is cleared on disable; hasBeenSetUp survives so OnEnable can restore
    /// it.
    /// </summary>
    private bool isInitialized;
    private bool hasBeenSetUp;
    private bool isPlayer;
    private bool isSubscribedToVitals;

    [Header("True Perspective Scaling")]
    public float referenceDistance = 8f;
    public float maxScale = 1.0f;
    public float minScale = 0.35f;
    public float cullDistance = 45f;
    public float heightOffset = 2.4f;

    private int shield;
    private ushort stance;
    private uint statusBitmask;

    private void Awake()
    {
        cachedIdentity = GetComponentInParent<NORBELORNetworkIdentity>();
    }

    /// <summary>
    /// Repeats the identity and anchor lookup so Setup works whether or not Awake and OnEnable
    /// found them. It can be called again to relabel.
    /// </summary>
    public void Setup(string eid, string displayName)
    {
        if (cachedIdentity == null)
        {
            cachedIdentity = GetComponentInParent<NORBELORNetworkIdentity>();
        }

        // TryGetComponent checks only this GameObject. When its controller exposes a VisualPivot,
        // the label follows that pivot instead of the root transform.
        if (TryGetComponent<NORBELORPlayerController>(out NORBELORPlayerController player) && player.VisualPivot != null)
        {
            visualAnchor = player.VisualPivot;
        }
        else
        {
            visualAnchor = transform;
        }

        myEid = eid ?? string.Empty;
        // An empty or null display name falls back to the id. For example, Setup("X1", null)
        // labels the entity "X1".
        entityName = string.IsNullOrEmpty(displayName) ? myEid : displayName;
        
        // Clears the cached bot label so a new name shows even when the zone has not changed.
        lastFormattedZone = -999;
        cachedBotLabel = string.Empty;

        // An identity with a nonzero prefab id decides the player flag: local player, or prefab id
        // 4. Otherwise the id prefix decides, case-insensitively. For example, "p_12" counts as a
        // player, while "" and "B_3" do not.
        if (cachedIdentity != null && cachedIdentity.AssignedPrefabId != 0)
        {
            isPlayer = cachedIdentity.IsLocalPlayer || cachedIdentity.AssignedPrefabId == 4;
            zone = cachedIdentity.CurrentZoneID;
        }
        else
        {
            isPlayer = !string.IsNullOrEmpty(myEid) && (myEid.StartsWith("P_", System.StringComparison.OrdinalIgnoreCase) || myEid.StartsWith("A_", System.StringComparison.OrdinalIgnoreCase));
        }

        // Must follow the isPlayer assignment, because the subscription depends on it.
        UpdateVitalsSubscription();
        isInitialized = true;
        hasBeenSetUp = true;

        textDirty = true;
        // With no pooled UI yet, textDirty stays set and the text is built once LateUpdate
        // acquires one.
        if (pooledUI != null) RefreshText();
    }

    private void OnEnable()
    {
        // May be null here; LateUpdate looks up Camera.main again until it finds one.
        cachedMainCamera = Camera.main;
        
        if (cachedIdentity == null)
        {
            cachedIdentity = GetComponentInParent<NORBELORNetworkIdentity>();
        }

        if (TryGetComponent<NORBELORPlayerController>(out NORBELORPlayerController player) && player.VisualPivot != null)
        {
            visualAnchor = player.VisualPivot;
        }
        else
        {
            visualAnchor = transform;
        }

        UpdateVitalsSubscription();
        // A nameplate set up before it was disabled shows its label again.
        isInitialized = hasBeenSetUp;
    }

    private void OnDisable()
    {
        if (isSubscribedToVitals)
        {
            NORBELOREngineAPI.OnVitalsUpdated -= HandleVitalsUpdated;
            isSubscribedToVitals = false;
        }
        
        // Gives the pooled object back, so a disabled entity does not keep a nameplate out of the
        // pool.
        ReleasePooledUI();
        isInitialized = false;
    }
    /// <summary>
    /// Called from Setup and OnEnable. The flag keeps the handler from being added twice and lets a
    /// non-player drop a subscription left over from an earlier Setup.
    /// </summary>
    private void UpdateVitalsSubscription()
    {
        if (isPlayer && isActiveAndEnabled && !isSubscribedToVitals)
        {
            NORBELOREngineAPI.OnVitalsUpdated += HandleVitalsUpdated;
            isSubscribedToVitals = true;
        }
        else if (!isPlayer && isSubscribedToVitals)
        {
            NORBELOREngineAPI.OnVitalsUpdated -= HandleVitalsUpdated;
            isSubscribedToVitals = false;
        }
    }
    /// <summary>
    /// Does nothing if a UI is already held or there is no manager, and the pool itself may return
    /// null. The sentinels are reset because the previous holder left the rect with its own
    /// position, scale and text.
    /// </summary>
    private void AcquirePooledUI()
    {
        if (pooledUI != null || NORBELORScreenSpaceUIManager.Instance == null)
        {
            return;
        }

        pooledUI = NORBELORScreenSpaceUIManager.Instance.GetPooledNameplate();
        
        if (pooledUI == null)
        {
            return;
        }

        if (!uiComponentCache.TryGetValue(pooledUI, out CachedUIComponents cache))
        {
            cache = new CachedUIComponents
            {
                Text = pooledUI.GetComponentInChildren<TextMeshProUGUI>(true),
                Rect = pooledUI.GetComponent<RectTransform>()
            };
            uiComponentCache[pooledUI] = cache;
        }

        uiText = cache.Text;
        uiRect = cache.Rect;
        
        lastScreenPos = new Vector3(-9999f, -9999f, 0f);
        lastAppliedScale = -1f;
        textDirty = true;

        if (!pooledUI.activeSelf)
        {
            pooledUI.SetActive(true);
        }
    }

    /// <summary>
    /// Without a manager the object is only hidden. Clearing the references makes RefreshText a
    /// no-op and lets LateUpdate acquire again later.
    /// </summary>
    private void ReleasePooledUI()
    {
        if (pooledUI == null)
        {
            return;
        }

        if (NORBELORScreenSpaceUIManager.Instance != null)
        {
            NORBELORScreenSpaceUIManager.Instance.ReturnPooledNameplate(pooledUI);
        }
        else
        {
            pooledUI.SetActive(false);
        }

        pooledUI = null;
        uiText = null;
        uiRect = null;
    }

    /// <summary>
    /// Vitals for every entity arrive here, so updates whose id does not match exactly (ordinal
    /// compare) are dropped.
    /// </summary>
    private void HandleVitalsUpdated(VitalsUpdatePayload payload)
    {
        if (!string.Equals(payload.EID, myEid, System.StringComparison.Ordinal))
        {
            return;
        }

        // Compared before overwriting. Only health, Resource1 and shield appear in the label, so
        // target, stance and status are stored without dirtying the text.
        bool changed = (hp != payload.Health) || (mp != payload.Resource1) || (shield != payload.Shield);
        
        hp = payload.Health;
        mp = payload.Resource1;
        shield = payload.Shield;
        targetEid = payload.TargetEID;
        stance = payload.StanceCode;
        statusBitmask = payload.StatusBitmask;

        if (changed)
        {
            textDirty = true;
            // Without a pooled UI the dirty flag stays set, and LateUpdate refreshes after
            // acquiring.
            if (pooledUI != null) RefreshText();
        }
    }

    private void LateUpdate()
    {
        if (!isInitialized)
        {
            return;
        }

        if (cachedMainCamera == null)
        {
            cachedMainCamera = Camera.main;
            if (cachedMainCamera == null) return;
        }

        Vector3 anchorPos = visualAnchor != null ? visualAnchor.position : (transform.position);
        // The label sits heightOffset units above the anchor, 2.4 by default.
        anchorPos.y += heightOffset;

        Vector3 camPos = cachedMainCamera.transform.position;
        Vector3 diff = anchorPos - camPos;
        float sqrDist = diff.sqrMagnitude;

        // Squared distances avoid a square root. A cullDistance of 45 compares against 2025.
        float cullDistSqr = cullDistance * cullDistance;
        if (sqrDist > cullDistSqr)
        {
            if (pooledUI != null)
            {
                ReleasePooledUI();
            }
            return;
        }

        Vector3 screenPos = cachedMainCamera.WorldToScreenPoint(anchorPos);
        // z is the depth in front of the camera in world units. Zero or negative means the anchor
        // is behind the camera.
        if (screenPos.z <= 0f || screenPos.z > cullDistance)
        {
            if (pooledUI != null)
            {
                ReleasePooledUI();
            }
            return;
        }

        if (pooledUI == null)
        {
            AcquirePooledUI();
            // Acquiring can fail (no manager, empty pool, no RectTransform); the frame is skipped
            // and acquisition is retried next frame.
            if (pooledUI == null || uiRect == null)
            {
                return;
            }
        }

        // Zone has no event here, so it is polled each frame, and a change marks the label for
        // rebuilding.
        if (cachedIdentity != null && cachedIdentity.CurrentZoneID != zone)
        {
            zone = cachedIdentity.CurrentZoneID;
            textDirty = true;
        }

        if (textDirty)
        {
            RefreshText();
        }

        // Scale falls off with depth. With referenceDistance 8: depth 16 gives 0.5, depth 4 gives
        // 2 and clamps to 1.0, and depth 30 gives about 0.27 and clamps to 0.35.
        float safeZ = Mathf.Max(screenPos.z, 0.1f);
        float newScale = Mathf.Clamp(referenceDistance / safeZ, minScale, maxScale);
        
        if (Mathf.Abs(newScale - lastAppliedScale) > 0.005f)
        {
            uiRect.localScale = new Vector3(newScale, newScale, 1f);
            lastAppliedScale = newScale;
        }

        // Whole-pixel positions. Zeroing z means the stored position compares only x and y.
        screenPos.x = Mathf.Round(screenPos.x);
        screenPos.y = Mathf.Round(screenPos.y);
        screenPos.z = 0f;

        float sqrPosDiff = (screenPos - lastScreenPos).sqrMagnitude;
        // After rounding, any real move is at least one pixel, so this threshold only detects
        // change.
        if (sqrPosDiff >= 0.0001f)
        {
            uiRect.position = screenPos;
            lastScreenPos = screenPos;
        }
    }

    private void RefreshText()
    {
        // Returning before clearing textDirty keeps the rebuild pending until a UI is acquired.
        if (uiText == null) return;
        textDirty = false;

        // The default zone of -1 is shown as 0.
        int safeZone = zone >= 0 ? zone : 0;

        if (isPlayer)
        {
            // Res1 shows Resource1 and Res2 shows shield. For example, "E7", 80 HP, zone 3, 50 and
            // 10 give "E7\nHP: 80 | [Zone: 3]\nRes1: 50 | Res2: 10".
            uiText.text = string.Format("{0}\nHP: {1} | [Zone: {2}]\nRes1: {3} | Res2: {4}", entityName, hp, safeZone, mp, shield);
        }
        else
        {
            // Non-player labels are rebuilt only when the shown zone changes or the cache was
            // cleared by Setup.
            if (safeZone != lastFormattedZone || string.IsNullOrEmpty(cachedBotLabel))
            {
                lastFormattedZone = safeZone;
                cachedBotLabel = string.Format("{0}\n[Zone: {1}]", entityName, safeZone);
            }
            
            // Skips the assignment when the text already holds this exact cached string instance.
            if (!ReferenceEquals(uiText.text, cachedBotLabel))
            {
                uiText.text = cachedBotLabel;
            }
        }
    }
}
