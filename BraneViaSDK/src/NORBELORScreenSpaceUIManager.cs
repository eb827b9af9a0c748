/*
 * Keeps one scene-wide instance that owns a screen-space canvas and a stack-based pool of
 * nameplate objects, and draws an IMGUI diagnostics panel in the top-right corner. Awake sets up
 * the canvas and strips its raycaster, subscribes to GUI suppression and fills the pool from the
 * engine config. Callers pop nameplates with GetPooledNameplate and push them back with
 * ReturnPooledNameplate, and the HUD derives its active count from the difference between
 * instances created and instances free. Update smooths the frame time and rebuilds the HUD strings
 * at most four times a second, and OnGUI only draws those cached strings. F3 toggles the panel,
 * and GUI suppression disables the whole component.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace BraneVia.SDK
{
    /// <summary>
    /// Client-sided manager that maintains a background object pool for 3D overhead nameplates,
    /// and overlays an optional OnGUI diagnostic hardware dashboard.
    /// </summary>
    [DefaultExecutionOrder(10)]
    public class NORBELORScreenSpaceUIManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to run Awake, and any later instance destroys its own
        /// GameObject.
        /// </summary>
        public static NORBELORScreenSpaceUIManager Instance { get; private set; }

        private Stack<GameObject> nameplatePool;
        private Canvas mainCanvas;
        /// <summary>
        /// Counts every nameplate this manager has created, both prewarmed and made on demand.
        /// Pooled objects destroyed elsewhere are never subtracted.
        /// </summary>
        private int totalPrewarmedCount;

        // Diagnostic HUD state
        private bool showDiagnosticOverlay = true;
        private GUIStyle diagBoxStyle;
        private GUIStyle diagLabelStyle;
        private GUIStyle titleLabelStyle;
        /// <summary>
        /// Exponential moving average of frame time in ms, starting at about one 60 FPS frame.
        /// </summary>
        private float smoothedFrameTimeMs = 16.6f;
        
        // String allocation guards
        private float nextHudRefreshTime;
        private string cachedFpsText = "Client FPS / Frame: --";
        private string cachedRttText = "Wire RTT / Jitter : --";
        private string cachedBufferText = "Adaptive Buffer   : --";
        private string cachedPoolText = "Nameplate Pool    : --";
        private string cachedHeapText = "Mono Heap Memory  : --";
        private string cachedGcText = "Gen 0 GC Sweeps   : --";
        private string cachedResText = "Screen Resolution : --";

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            // Turning off GUILayout lets IMGUI skip the layout pass, which OnGUI does not need
            // because it places everything with explicit Rects.
            useGUILayout = false;

            mainCanvas = GetComponent<Canvas>();
            if (mainCanvas == null)
            {
                mainCanvas = gameObject.AddComponent<Canvas>();
                mainCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Negative sorting order draws this overlay canvas beneath canvases at the default
                // order of 0.
                mainCanvas.sortingOrder = -10;
                gameObject.AddComponent<CanvasScaler>();
            }
            else
            {
                // A canvas that already exists keeps its settings, but its raycaster is removed so
                // that nameplates take no UI pointer events.
                GraphicRaycaster gr = GetComponent<GraphicRaycaster>();
                if (gr != null)
                {
                    Destroy(gr);
                }
            }

            NORBELOREngineAPI.OnGuiSuppressionChanged += HandleGuiSuppressionChanged;
            PrewarmNameplatePool();
        }

        private void OnDestroy()
        {
            NORBELOREngineAPI.OnGuiSuppressionChanged -= HandleGuiSuppressionChanged;
        }

        private void HandleGuiSuppressionChanged(bool suppressed)
        {
            // Disabling the component stops both Update and OnGUI while suppression is on.
            enabled = !suppressed;
        }

        /// <summary>
        /// Gives each nameplate its own nested Canvas, which inherits the parent's sorting, and
        /// removes any GraphicRaycaster the prefab carries.
        /// </summary>
        private static void ConfigureSubCanvasIsolation(GameObject uiObj)
        {
            if (!uiObj.TryGetComponent<Canvas>(out Canvas nestedCanvas))
            {
                nestedCanvas = uiObj.AddComponent<Canvas>();
            }

            nestedCanvas.overrideSorting = false;
            nestedCanvas.pixelPerfect = false;

            if (uiObj.TryGetComponent<GraphicRaycaster>(out GraphicRaycaster gr))
            {
                Destroy(gr);
            }
        }

        private void PrewarmNameplatePool()
        {
            NORBELORNetworkManager net = NORBELORNetworkManager.Instance;
            // Falls back to loading the config from Resources when the network manager does not
            // exist yet.
            NORBELOREngineConfig config = net != null ? net.EngineConfig : Resources.Load<NORBELOREngineConfig>("NORBELOREngineConfig");

            // Without a config, the code uses 525 as the capacity and has no prefab, so the pool
            // stays empty.
            int cap = config != null ? config.TotalPoolCapacity : 525;
            GameObject prefab = config != null ? config.nameplateUIPrefab : null;

            nameplatePool = new Stack<GameObject>(cap);
            totalPrewarmedCount = 0;

            if (prefab != null)
            {
                for (int i = 0; i < cap; i++)
                {
                    GameObject uiObj = Instantiate(prefab, mainCanvas.transform);
                    uiObj.name = $"Pooled_Nameplate_{i}";
                    ConfigureSubCanvasIsolation(uiObj);
                    uiObj.SetActive(false);
                    nameplatePool.Push(uiObj);
                    totalPrewarmedCount++;
                }
            }
        }

        /// <summary>
        /// Returns a free pooled object when one exists. Otherwise it creates a new inactive
        /// nameplate from the live network manager's config, and it returns null when no prefab is
        /// reachable. Callers must activate the result themselves.
        /// </summary>
        public GameObject GetPooledNameplate()
        {
            if (nameplatePool != null && nameplatePool.Count > 0)
            {
                return nameplatePool.Pop();
            }

            if (NORBELORNetworkManager.Instance != null && NORBELORNetworkManager.Instance.EngineConfig != null && NORBELORNetworkManager.Instance.EngineConfig.nameplateUIPrefab != null)
            {
                GameObject uiObj = Instantiate(NORBELORNetworkManager.Instance.EngineConfig.nameplateUIPrefab, mainCanvas.transform);
                ConfigureSubCanvasIsolation(uiObj);
                uiObj.SetActive(false);
                totalPrewarmedCount++;
                return uiObj;
            }

            return null;
        }

        /// <summary>
        /// Returns do not check membership. Each object must be returned once, or it sits in the
        /// stack twice and inflates the Free count.
        /// </summary>
        public void ReturnPooledNameplate(GameObject uiObj)
        {
            if (uiObj != null && nameplatePool != null)
            {
                uiObj.SetActive(false);
                nameplatePool.Push(uiObj);
            }
        }

        private void Update()
        {
            // Moves 10% of the way toward the latest frame each update. For example, 16.6 ms
            // smoothed with a 33.3 ms frame gives 18.27 ms.
            smoothedFrameTimeMs = Mathf.Lerp(smoothedFrameTimeMs, Time.unscaledDeltaTime * 1000f, 0.1f);

            if (Keyboard.current != null && Keyboard.current.f3Key.wasPressedThisFrame)
            {
                showDiagnosticOverlay = !showDiagnosticOverlay;
            }

            // Refresh HUD strings only every 0.25s to keep per-frame allocations down
            if (showDiagnosticOverlay && Time.unscaledTime >= nextHudRefreshTime)
            {
                // Uses unscaled time so the refresh keeps running when timeScale is 0.
                nextHudRefreshTime = Time.unscaledTime + 0.25f;

                float currentPing = NORBELOREngineAPI.CurrentPingMs;
                float currentJitter = NORBELOREngineAPI.CurrentJitterMs;
                // HUD buffer estimate is ping plus 2.5 times jitter, with a 185 ms floor. For
                // example, 100 ms ping with 40 ms jitter gives 200 ms.
                float adaptiveBuffer = Mathf.Max(185f, currentPing + (currentJitter * 2.5f));

                int currentPooledAvailable = nameplatePool != null ? nameplatePool.Count : 0;
                // Active equals created minus free. It counts objects handed out and not yet
                // returned.
                int currentActiveNameplates = totalPrewarmedCount - currentPooledAvailable;

                float fps = smoothedFrameTimeMs > 0.001f ? (1000f / smoothedFrameTimeMs) : 0f;
                cachedFpsText = $"Client FPS / Frame: {fps:F1} FPS ({smoothedFrameTimeMs:F2} ms)";
                cachedRttText = $"Wire RTT / Jitter : {currentPing:F1} ms / ±{currentJitter:F1} ms";
                cachedBufferText = $"Adaptive Buffer   : {adaptiveBuffer:F1} ms";
                cachedPoolText = $"Nameplate Pool    : {currentActiveNameplates} Active / {currentPooledAvailable} Free";
                cachedHeapText = $"Mono Heap Memory  : {(System.GC.GetTotalMemory(false) / (1024f * 1024f)):F2} MB";
                cachedGcText = $"Gen 0 GC Sweeps   : {System.GC.CollectionCount(0)}";
                cachedResText = $"Screen Resolution : {Screen.width} x {Screen.height}";
            }
        }

        private void OnGUI()
        {
            // Both checks run on every IMGUI event, so the panel can disappear without waiting for
            // the next string refresh.
            if (!showDiagnosticOverlay) return;
            if (NORBELOREngineAPI.IsGuiSuppressed) return;

            // GUI.skin is only available inside OnGUI, so the styles are built lazily on the first
            // draw and then reused.
            if (diagBoxStyle == null)
            {
                diagBoxStyle = new GUIStyle(GUI.skin.box);
                titleLabelStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, normal = { textColor = Color.white } };
                diagLabelStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.2f, 1f, 0.4f) } };
            }

            const float panelWidth = 390f;
            const float panelHeight = 235f;
            const float horizontalPadding = 20f;
            const float verticalPadding = 20f;

            // Anchors the 390 x 235 panel 20 px from the right and top edges, recomputed on each
            // call so it follows resolution changes.
            float x = Screen.width - panelWidth - horizontalPadding;
            float y = verticalPadding;

            GUI.Box(new Rect(x, y, panelWidth, panelHeight), GUIContent.none, diagBoxStyle);

            float contentX = x + 15f;
            float contentWidth = panelWidth - 30f;
            // Rows advance by 25 px beneath a 32 px title band. Seven text rows end near 212 px
            // inside the 235 px box.
            float cursorY = y + 12f;

            GUI.Label(new Rect(contentX, cursorY, contentWidth, 24f), "[NORBELOR CORE - HARDWARE DIAGNOSTICS]", titleLabelStyle);
            cursorY += 32f;

            GUI.Label(new Rect(contentX, cursorY, contentWidth, 22f), cachedFpsText, diagLabelStyle);
            cursorY += 25f;

            GUI.Label(new Rect(contentX, cursorY, contentWidth, 22f), cachedRttText, diagLabelStyle);
            cursorY += 25f;

            GUI.Label(new Rect(contentX, cursorY, contentWidth, 22f), cachedBufferText, diagLabelStyle);
            cursorY += 25f;

            GUI.Label(new Rect(contentX, cursorY, contentWidth, 22f), cachedPoolText, diagLabelStyle);
            cursorY += 25f;

            GUI.Label(new Rect(contentX, cursorY, contentWidth, 22f), cachedHeapText, diagLabelStyle);
            cursorY += 25f;

            GUI.Label(new Rect(contentX, cursorY, contentWidth, 22f), cachedGcText, diagLabelStyle);
            cursorY += 25f;

            GUI.Label(new Rect(contentX, cursorY, contentWidth, 22f), cachedResText, diagLabelStyle);
        }
    }
}
