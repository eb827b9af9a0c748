/*
 * Draws the client's immediate-mode overlay and handles its keyboard shortcuts. The overlay has
 * three screens: a login form, a queue banner and an in-game dashboard with chat and a bug-report
 * form. Engine API events push data in: connection state, server vitals, the local player's spawn,
 * sidecar replies and Unity log lines. Handlers and Update write that data into cached GUIContent
 * objects and ring buffers, and OnGUI only draws those caches under a 1.5x scale matrix. Outbound
 * chat and bug reports go out through SendGameEvent with their own rising request ids, and replies
 * come back through HandleGameEventReceived. SyncHudInputSuspension ties the engine's
 * IsInputSuspended flag to whichever HUD modal is open or hovered.
 */
using System;
using System.Text;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using BraneVia.SDK;

/// <summary>
/// Interactive controller connection UI and client telemetry dashboard overlay.
/// Listens for connection lifecycle events and server vitals to manage screens, and reads ECS-magnetized data safely.
/// </summary>
public class NORBELORDemoHUD : MonoBehaviour {
    // --- UI Styles ---
    private GUIStyle guiBoxStyle;
    /// <summary>
    /// Every style stays null until the first OnGUI call runs InitializeStyles, which uses
    /// guiBoxStyle alone as its built flag, because GUI.skin can only be read inside OnGUI.
    /// </summary>
    private GUIStyle guiLabelStyle;
    private GUIStyle guiFieldStyle;
    private GUIStyle guiToggleStyle;
    private GUIStyle guiButtonStyle;
    private GUIStyle telemetryBoxStyle;
    private GUIStyle telemetryLabelStyle;
    private GUIStyle promptBoxStyle;
    private GUIStyle subtitleStyle;
    private GUIStyle queueStyle;
    private GUIStyle errorStyle;
    private GUIStyle centerLabelStyle;
    private GUIStyle highlightLabelStyle;

    // --- Keyboard Keys Legend GUIContents (Zero-Alloc) ---
    private readonly GUIContent gcControlsBox  = new GUIContent("NORBELOR CORE - DEMO CONTROLS");
    /// <summary>
    /// Fixed captions are built once and drawn by reference, so OnGUI creates no strings for them.
    /// </summary>
    private readonly GUIContent gcVitalsBox    = new GUIContent("NORBELOR CORE - SERVER TELEMETRY");
    private readonly GUIContent gcVitalsSubtitle = new GUIContent("FULL BROADCAST: Players and Bots");
    private readonly GUIContent gcTelemetryBox = new GUIContent("NORBELOR Telemetry");
    private readonly GUIContent gcDisconnectBox = new GUIContent("SYSTEM DISCONNECT");
    private readonly GUIContent gcDisconnectPrompt1 = new GUIContent("Terminate session and return to Login?");
    private readonly GUIContent gcDisconnectPrompt2 = new GUIContent("Press [ Y ] to Confirm   |   Press [ N ] to Cancel");

    // --- Vitals Label GUIContents ---
    private readonly GUIContent gcLblTickRate = new GUIContent("SERVER Tick Rate:");
    private readonly GUIContent gcLblUptime = new GUIContent("SERVER UPTIME:");
    private readonly GUIContent gcLblTotalEnts = new GUIContent("Active Entities Total:");
    private readonly GUIContent gcLblHumanEnts = new GUIContent("Active Player Entities:");
    private readonly GUIContent gcLblBotEnts = new GUIContent("Active Bot Entities:");
    private readonly GUIContent gcLblRam = new GUIContent("SERVER RAM Footprint:");
    private readonly GUIContent gcLblCpu = new GUIContent("SERVER CPU Load:");
    private readonly GUIContent gcLblMetabolic = new GUIContent("Metabolic Pulse:");

    // --- Vitals Value GUIContents ---
    private readonly GUIContent gcValTickRate = new GUIContent("--");
    /// <summary>
    /// The "--" placeholders stay until Update handles the first vitals update and rewrites each
    /// text in place.
    /// </summary>
    private readonly GUIContent gcValUptime = new GUIContent("--");
    private readonly GUIContent gcValTotalEnts = new GUIContent("--");
    private readonly GUIContent gcValHumanEnts = new GUIContent("--");
    private readonly GUIContent gcValBotEnts = new GUIContent("--");
    private readonly GUIContent gcValRam = new GUIContent("--");
    private readonly GUIContent gcValCpu = new GUIContent("--");
    private readonly GUIContent gcValMetabolic = new GUIContent("--");

    // --- Telemetry Labels GUIContents ---
    private readonly GUIContent gcLblServer2D = new GUIContent("Server [2D]:");
    private readonly GUIContent gcLblKinematics = new GUIContent("Kinematics:");
    private readonly GUIContent gcLblSpeed = new GUIContent("Speed:");

    // --- Telemetry Values GUIContents ---
    private readonly GUIContent gcValPingJitter = new GUIContent("PING: 0 ms   |   JITTER: 0.0 ms");
    private readonly GUIContent gcValUX = new GUIContent("X:0.0");
    private readonly GUIContent gcValUY = new GUIContent("Y:0.0");
    private readonly GUIContent gcValUZ = new GUIContent("Z:0.0");
    private readonly GUIContent gcValSX = new GUIContent("X:0.0");
    private readonly GUIContent gcValSY = new GUIContent("Y:0.0");
    private readonly GUIContent gcValSZ = new GUIContent("Z:0.0");
    private readonly GUIContent gcValYaw = new GUIContent("Yaw: 0.0°");
    private readonly GUIContent gcValSpeed = new GUIContent("0.0 u/s");

    // --- Control Keys GUIContents ---
    private readonly GUIContent gcKeyWSAD   = new GUIContent("W S A D");
    private readonly GUIContent gcActWSAD   = new GUIContent("Movement");
    private readonly GUIContent gcKeyShift  = new GUIContent("Shift");
    private readonly GUIContent gcActShift  = new GUIContent("Run");
    private readonly GUIContent gcKeySpace  = new GUIContent("Space");
    private readonly GUIContent gcActSpace  = new GUIContent("Jump");
    private readonly GUIContent gcKeyC      = new GUIContent("C");
    private readonly GUIContent gcActC      = new GUIContent("Spectator Camera Mode");
    private readonly GUIContent gcKeyEsc    = new GUIContent("ESC");
    private readonly GUIContent gcActEsc    = new GUIContent("Logout");
    private readonly GUIContent gcKeyScroll = new GUIContent("Mouse Scroll");
    private readonly GUIContent gcActScroll = new GUIContent("Zoom In / Out");
    private readonly GUIContent gcKeyLMB    = new GUIContent("Left Mouse");
    private readonly GUIContent gcActLMB    = new GUIContent("Directional Viewing");
    private readonly GUIContent gcKeyRMB    = new GUIContent("Right Mouse");
    private readonly GUIContent gcActRMB    = new GUIContent("Movement Direction");
    /// <summary>
    /// Filled only by HandleStateChanged when the state becomes Queued; DrawQueueScreen draws it
    /// unchanged.
    /// </summary>
    private readonly GUIContent gcQueueBanner = new GUIContent("");

    // --- State & Cached Data ---
    private string currentIP = "";
    /// <summary>
    /// Chooses the screen OnGUI draws and gates all of Update; starting at Offline makes the login
    /// screen the first thing drawn.
    /// </summary>
    private EngineConnectionState appState = EngineConnectionState.Offline;
    private string appMessage = "";
    /// <summary>
    /// Set by the local spawn event or by Update's scene search, and cleared on Offline or
    /// Disconnected so a new session looks up its own player.
    /// </summary>
    private NORBELORPlayerController cachedLocalPlayer;
    private NORBELORNetworkIdentity cachedLocalIdentity;
    private bool showDisconnectPrompt = false;

    // Event-driven Vitals & Telemetry caches
    private EngineVitalsData latestVitals;
    /// <summary>
    /// Once set, this stays true; HandleStateChanged does not clear it, so the last vitals stay
    /// visible and keep feeding bug reports across a reconnect.
    /// </summary>
    private bool hasReceivedVitals = false;
    /// <summary>
    /// Raised by the vitals event and consumed by Update, so the texts are formatted once per
    /// update rather than once per frame.
    /// </summary>
    private bool vitalsDirty = false;
    /// <summary>
    /// Compared against unscaled time, so the 0.25 s refresh pace holds even when Time.timeScale is
    /// changed.
    /// </summary>
    private float nextTelemetryRefreshTime = 0f;

    // Cached change-detection metrics
    private int lastPingInt = -1, lastJitterInt = -1;
    private int lastUX = int.MinValue, lastUY = int.MinValue, lastUZ = int.MinValue;
    private int lastSX = int.MinValue, lastSY = int.MinValue, lastSZ = int.MinValue;
    private int lastYawInt = int.MinValue, lastSpeedInt = int.MinValue;

    // Pre-computed cached Colors to prevent per-frame allocations
    private Color cachedPingColor = Color.green;

    // --- Sidecar HUD & Chat Console State ---
    private const byte SERVICE_CHAT = 0x01;
    /// <summary>
    /// The selected sub-opcode is sent as-is with each chat message, and on receipt it picks the
    /// line colour.
    /// </summary>
    private const byte SUB_CHAT_GLOBAL = 0x01;
    private const byte SUB_CHAT_WHISPER = 0x03;
    private const byte SUB_CHAT_SYSTEM = 0x04;

    /// <summary>
    /// Changed only by the three tab buttons in DrawChatPanel; Global is the default tab.
    /// </summary>
    private byte selectedChatSubOpcode = SUB_CHAT_GLOBAL;
    private string chatInputText = "";
    /// <summary>
    /// Raw name typed in the To: field; ResolveWhisperTargetEid turns it into an entity id only at
    /// send time.
    /// </summary>
    private string whisperTargetText = "";
    private readonly GUIContent gcWhisperTo = new GUIContent("To:");
    /// <summary>
    /// SendCurrentChatMessage shortens outgoing text until its UTF-8 form fits these 512 bytes.
    /// </summary>
    private readonly byte[] chatTxBuffer = new byte[512];

    // Fixed-capacity chat log: 8 lines × ~78 bytes → ~640 B static (no amortization, no allocations).
    // Color rides alongside each line (Inspector colors are frozen at edit-time).
    private const int MAX_CHAT_LINES = 8;
    /// <summary>
    /// Awake fills each slot with its own GUIContent, so AppendChatLine and the draw loop only
    /// rewrite or read .text.
    /// </summary>
    private readonly GUIContent[] chatHistoryLines = new GUIContent[MAX_CHAT_LINES];
    private readonly Color[] chatHistoryColors = new Color[MAX_CHAT_LINES];
    /// <summary>
    /// Grows to MAX_CHAT_LINES and then stays there; slot 0 is always the oldest visible line.
    /// </summary>
    private int chatHistoryCount = 0;
    private readonly GUIContent gcChatBox          = new GUIContent("SIDECAR CHAT (0x01)  [ENTER to Type]");
    private readonly GUIContent gcNameHint         = new GUIContent("Allowed: A-Z, 0-9, space, _ or - (max 14 chars)");
    private bool isChatOpen = false;
    /// <summary>
    /// GUI.FocusControl only works inside OnGUI, so Update and the send path raise these flags and
    /// DrawChatPanel acts on them on its next draw.
    /// </summary>
    private bool focusChatFieldNextFrame = false;
    private bool clearChatFocusNextFrame = false;
    /// <summary>
    /// Records whether this HUD set IsInputSuspended, so SyncHudInputSuspension writes the engine
    /// flag only when the HUD state flips.
    /// </summary>
    private bool hudSuspendedInput = false;
    private GUIStyle hintStyle;
    private GUIStyle chatLogStyle;
    // Monotonic id; first sent value is 1 (decoder seeds its echo-check with 0)
    private ushort chatRequestId = 0;

    // Status palette
    private static readonly Color CHAT_COLOR_GLOBAL  = new Color(0.45f, 1f, 0.45f);
    /// <summary>
    /// The bug-report status line reuses this palette: the global colour for success, the system
    /// colour for pending or status 5, and the error colour for other rejections.
    /// </summary>
    private static readonly Color CHAT_COLOR_WHISPER = new Color(0.40f, 0.95f, 1f);
    private static readonly Color CHAT_COLOR_SYSTEM  = Color.yellow;
    private static readonly Color CHAT_COLOR_ERROR   = new Color(1f, 0.45f, 0.45f);

    // --- Bug Report Modal (SERVICE_BUG_REPORT 0x08 / SUB_BUG_SUBMIT 0x01) ---
    private const byte SERVICE_BUG_REPORT = 0x08;
    /// <summary>
    /// The sub-opcode sent with every bug submission; replies on this service go to
    /// HandleBugReportReply whatever their sub-opcode.
    /// </summary>
    private const byte SUB_BUG_SUBMIT = 0x01;

    // Frozen category taxonomy — index order is the wire value the backend validates against.
    private static readonly string[] BUG_CATEGORIES = { "Gameplay", "Network", "UI / HUD", "Visual", "Other" };

    /// <summary>
    /// JsonUtility writes each public field under its field name, so renaming a field here changes
    /// the JSON key sent to the backend.
    /// </summary>
    [Serializable]
    private struct BugReportPayload {
        public string cat;
        public string desc;

        public string pos;
        public string srv_pos;
        public int zone;
        public int epoch;
        public float yaw;
        public float speed;

        public int ping;
        public float jitter;
        public int fps;
        public string res;

        public string ver;
        public string plat;

        public int srv_ents;
        public int srv_humans;
        public int srv_bots;
        public int srv_fps;
        public float srv_met;
        public float srv_met_avg;
        public float srv_ram;
        public string srv_uptime;

        /// <summary>
        /// Up to five recent warning and error lines copied from the log ring, oldest first.
        /// </summary>
        public string[] errs;
    }

    /// <summary>
    /// Opened by F8 or the top-right button; Esc, the CLOSE button and a state drop to Offline or
    /// Disconnected close it.
    /// </summary>
    private bool isBugModalOpen = false;
    /// <summary>
    /// Consumed by DrawBugReportModal on its next draw, because focusing must happen inside OnGUI.
    /// </summary>
    private bool focusBugFieldNextFrame = false;
    /// <summary>
    /// Index into BUG_CATEGORIES; SendBugReport sends the category text at that index.
    /// </summary>
    private int selectedBugCatIndex = 0;
    /// <summary>
    /// Unscaled-time deadline, set only when a success reply arrives; the submit button stays
    /// disabled until it passes.
    /// </summary>
    private float bugCooldownUntil = 0f;
    private string bugDescription = "";
    /// <summary>
    /// Pre-incremented per submission like chatRequestId, and wraps the same way.
    /// </summary>
    private ushort bugRequestId = 0; // monotonic, seed=0 on consumer side
    private GUIStyle bugTextAreaStyle;

    // Static payload scratch
    private byte[] bugTxBuffer = new byte[2560];

    // Zero-Alloc GUIContents
    private readonly GUIContent gcBugBtn      = new GUIContent("REPORT BUG [F8]");
    private readonly GUIContent gcBugModalTitle = new GUIContent("REPORT BUG  (SIDECAR 0x08)");
    private readonly GUIContent gcBugStatus   = new GUIContent("");
    /// <summary>
    /// Applied as contentColor only while the status line is drawn, so one GUIContent can show any
    /// colour.
    /// </summary>
    private Color bugStatusColor = Color.white;

    // --- Lifecycle Management & Instance Registration ---
    private bool isEventsSubscribed = false;

    // --- Telemetry Trail Halos (report completeness) ---
    private readonly float[] metabolicHistory = new float[10];
    /// <summary>
    /// metabolicHistoryIndex is the next slot to write and metabolicHistoryCount saturates at the
    /// array length; both are reset when the session ends.
    /// </summary>
    private int metabolicHistoryIndex = 0;
    private int metabolicHistoryCount = 0;
    /// <summary>
    /// A five-slot ring of tagged, one-line log messages, written by HandleUnityLog and read
    /// oldest-first by SendBugReport.
    /// </summary>
    private readonly string[] recentUnityLogs = new string[5];
    private int recentLogIndex = 0;
    private int recentLogCount = 0;

    /// <summary>
    /// The suppression handler is attached here and removed in OnDestroy, not in OnEnable and
    /// OnDisable, because it disables this component; if it were dropped on disable, the event
    /// could never turn the component back on.
    /// </summary>
    private void Awake() {
        useGUILayout = false; // Zero-Allocation immediate mode GUI
        // Pre-allocating every slot lets the chat log run without new GUIContent objects later.
        for (int i = 0; i < MAX_CHAT_LINES; i++) {
            chatHistoryLines[i] = new GUIContent("");
            chatHistoryColors[i] = Color.white;
        }
        NORBELOREngineAPI.OnGuiSuppressionChanged += HandleGuiSuppressionChanged;
    }

    /// <summary>
    /// Reads the last IP saved on a successful CONNECT click, or the built-in default when none is
    /// stored.
    /// </summary>
    private void Start() {
        currentIP = PlayerPrefs.GetString("NORBELOR_SavedIP", "203.0.113.10");
    }

    /// <summary>
    /// The guard stops handlers from being added twice, since OnDisable leaves them attached while
    /// the GUI is suppressed.
    /// </summary>
    private void OnEnable() {
        if (!isEventsSubscribed) {
            NORBELOREngineAPI.OnNetworkStateChanged += HandleStateChanged;
            NORBELOREngineAPI.OnServerVitalsUpdated += HandleVitalsUpdated;
            NORBELOREngineAPI.OnEntitySpawned += HandleEntitySpawned;
            NORBELOREngineAPI.OnGameEventReceived += HandleGameEventReceived;
            Application.wantsToQuit += InterceptOSClose;
            Application.logMessageReceived += HandleUnityLog;
            isEventsSubscribed = true;
        }
    }

    /// <summary>
    /// When the disable comes from GUI suppression, the subscriptions stay, so state, vitals, chat
    /// and logs keep updating while the HUD is hidden; any other disable drops them.
    /// </summary>
    private void OnDisable() {
        if (!NORBELOREngineAPI.IsGuiSuppressed && isEventsSubscribed) {
            UnsubscribeEvents();
        }
    }

    /// <summary>
    /// Removes the suppression handler added in Awake, and any other handlers still attached after
    /// a suppressed disable.
    /// </summary>
    private void OnDestroy() {
        NORBELOREngineAPI.OnGuiSuppressionChanged -= HandleGuiSuppressionChanged;
        if (isEventsSubscribed) {
            UnsubscribeEvents();
        }
    }

    /// <summary>
    /// Mirrors OnEnable handler for handler and clears the flag so a later OnEnable can subscribe
    /// again.
    /// </summary>
    private void UnsubscribeEvents() {
        NORBELOREngineAPI.OnNetworkStateChanged -= HandleStateChanged;
        NORBELOREngineAPI.OnServerVitalsUpdated -= HandleVitalsUpdated;
        NORBELOREngineAPI.OnEntitySpawned -= HandleEntitySpawned;
        NORBELOREngineAPI.OnGameEventReceived -= HandleGameEventReceived;
        Application.wantsToQuit -= InterceptOSClose;
        Application.logMessageReceived -= HandleUnityLog;
        isEventsSubscribed = false;
    }

    /// <summary>
    /// Setting enabled fires OnEnable or OnDisable, and OnDisable reads IsGuiSuppressed to decide
    /// whether to keep the subscriptions.
    /// </summary>
    private void HandleGuiSuppressionChanged(bool suppressed) {
        enabled = !suppressed;
    }

    /// <summary>
    /// Remote spawns are ignored; both components are read from the same proxy, so the player and
    /// its identity always belong to one object.
    /// </summary>
    private void HandleEntitySpawned(string eid, GameObject proxy, bool isLocal) {
        if (isLocal && proxy != null) {
            cachedLocalPlayer = proxy.GetComponent<NORBELORPlayerController>();
            cachedLocalIdentity = proxy.GetComponent<NORBELORNetworkIdentity>();
        }
    }

    /// <summary>
    /// A null message becomes empty, so string checks in OnGUI never see null.
    /// </summary>
    private void HandleStateChanged(EngineConnectionState state, string msg) {
        appState = state;
        appMessage = msg ?? string.Empty;
        // In the Queued state the message holds the queue position and is shown as the banner
        // text.
        if (state == EngineConnectionState.Queued) {
            gcQueueBanner.text = "Server Full. Estimated Position in Queue: " + appMessage;
        } else if (state == EngineConnectionState.Offline || state == EngineConnectionState.Disconnected) {
            // A dropped session closes every modal and clears draft text, and it releases input
            // suspension so the next session does not start with controls locked; the vitals
            // values themselves are kept.
            showDisconnectPrompt = false;
            isChatOpen = false;
            chatInputText = "";
            hudSuspendedInput = false;
            NORBELOREngineAPI.IsInputSuspended = false;
            cachedLocalPlayer = null;
            cachedLocalIdentity = null;
            isBugModalOpen = false;
            bugDescription = "";
            gcBugStatus.text = "";
            metabolicHistoryIndex = 0;
            metabolicHistoryCount = 0;
        }
    }

    /// <summary>
    /// Writes into the ring before advancing: after 12 updates the index is 2, the count is 10, and
    /// slots 0 and 1 hold the two newest samples.
    /// </summary>
    private void HandleVitalsUpdated(EngineVitalsData data) {
        latestVitals = data;
        hasReceivedVitals = true;
        vitalsDirty = true;
        metabolicHistory[metabolicHistoryIndex] = data.metabolic;
        metabolicHistoryIndex = (metabolicHistoryIndex + 1) % metabolicHistory.Length;
        if (metabolicHistoryCount < metabolicHistory.Length) metabolicHistoryCount++;
    }

    // --- Console Monitoring for Bug Report context (passive, ultra-short) ---
    private void HandleUnityLog(string condition, string stackTrace, LogType type) {
        // Info, Log and Assert messages are ignored, so only warnings, errors and exceptions reach
        // the bug-report context.
        if (type != LogType.Error && type != LogType.Exception && type != LogType.Warning) {
            return;
        }
        if (string.IsNullOrEmpty(condition)) {
            return;
        }

        // One-line, truncated to keep the 2 KB payload safe before JsonUtility serialization
        string clean = condition.Replace('\n', ' ').Replace('\r', ' ').Trim();
        if (clean.Length > 120) {
            clean = clean.Substring(0, 120);
        }
        // Exceptions share the [E] tag with errors; only warnings are tagged [W].
        string tag = (type == LogType.Warning) ? "[W] " : "[E] ";
        recentUnityLogs[recentLogIndex] = tag + clean;
        recentLogIndex = (recentLogIndex + 1) % recentUnityLogs.Length;
        if (recentLogCount < recentUnityLogs.Length) recentLogCount++;
    }

    // --- Sidecar Event Inbound Handler ---
    private void HandleGameEventReceived(byte serviceId, byte subOpcode, ushort requestId, byte statusCode, ReadOnlySpan<byte> payload) {
        // Bug-report replies are routed first, whatever their status; any service other than chat
        // or bug report is dropped silently.
        if (serviceId == SERVICE_BUG_REPORT) {
            HandleBugReportReply(statusCode, payload);
            return;
        }
        if (serviceId != SERVICE_CHAT) {
            return;
        }
        // An offline status is checked before decoding, so the fixed notice replaces any payload
        // the reply carries.
        if (statusCode == (byte)ProtocolConstants.SidecarStatusCode.ServiceOffline) {
            AppendChatLine("[SIDECAR] Chat Service (0x01) is OFFLINE.", CHAT_COLOR_ERROR);
            return;
        }
        // An empty payload gives an empty string, which chooses the generic texts below.
        string msg = payload.Length > 0 ? Encoding.UTF8.GetString(payload) : string.Empty;
        if (statusCode != 0) {
            // Backend rejections (invalid name, whisper target missing, etc.) surface here
            AppendChatLine(string.IsNullOrEmpty(msg) ? $"[CHAT ERR 0x{statusCode:X2}] Request rejected." : "[CHAT ERR] " + msg, CHAT_COLOR_ERROR);
            return;
        }
        // A successful reply with no text adds no line; unknown sub-opcodes are shown in white.
        if (!string.IsNullOrEmpty(msg)) {
            Color c = subOpcode switch {
                SUB_CHAT_GLOBAL  => CHAT_COLOR_GLOBAL,
                SUB_CHAT_WHISPER => CHAT_COLOR_WHISPER,
                SUB_CHAT_SYSTEM  => CHAT_COLOR_SYSTEM,
                _ => Color.white
            };
            AppendChatLine(msg, c);
        }
    }

    /// <summary>
    /// The first eight lines fill empty slots; from the ninth on, each line moves up one slot, slot
    /// 0 drops off, and the new line takes the last slot with its colour.
    /// </summary>
    private void AppendChatLine(string line, Color color) {
        if (chatHistoryCount < MAX_CHAT_LINES) {
            chatHistoryLines[chatHistoryCount].text = line;
            chatHistoryColors[chatHistoryCount] = color;
            chatHistoryCount++;
        } else {
            // Fixed-size FIFO shift — bounded 8 iterations, no allocations
            for (int i = 0; i < MAX_CHAT_LINES - 1; i++) {
                chatHistoryLines[i].text = chatHistoryLines[i + 1].text;
                chatHistoryColors[i] = chatHistoryColors[i + 1];
            }
            chatHistoryLines[MAX_CHAT_LINES - 1].text = line;
            chatHistoryColors[MAX_CHAT_LINES - 1] = color;
        }
    }

    /// <summary>
    /// Adds the P_ prefix unless the input already has P_ or ADM_; for example, "alice" becomes
    /// "P_alice". A live key such as "P_Alice" is matched case-insensitively and returned in its
    /// own casing. The raw input is also compared, so a key without a prefix can match too. With no
    /// manager or no match, the prefixed guess is returned.
    /// </summary>
    private static string ResolveWhisperTargetEid(string rawInput) {
        string raw = rawInput.Trim();
        string prefixed = (raw.StartsWith("P_", StringComparison.OrdinalIgnoreCase) || raw.StartsWith("ADM_", StringComparison.OrdinalIgnoreCase))
            ? raw
            : "P_" + raw;
        NORBELORNetworkManager mgr = NORBELORNetworkManager.Instance;
        if (mgr != null) {
            // Match the username part of live player EIDs (P_<Username>) case-insensitively
            foreach (string key in mgr.eidToNetIdLookup.Keys) {
                if (key.Equals(prefixed, StringComparison.OrdinalIgnoreCase) || key.Equals(raw, StringComparison.OrdinalIgnoreCase)) {
                    return key;
                }
            }
        }
        return prefixed;
    }

    /// <summary>
    /// An empty or whitespace-only message sends nothing but still closes chat and clears focus,
    /// which is what a second Enter on an empty field does.
    /// </summary>
    private void SendCurrentChatMessage() {
        string msg = chatInputText.Trim();
        if (!string.IsNullOrEmpty(msg)) {
            string outbound = msg;
            if (selectedChatSubOpcode == SUB_CHAT_WHISPER) {
                // The whisper target must be present before anything is sent; the early return
                // leaves chat open with the draft intact.
                if (string.IsNullOrWhiteSpace(whisperTargetText)) {
                    AppendChatLine("[CHAT] Enter a player name in the 'To:' field.", CHAT_COLOR_ERROR);
                    return;
                }
                // A whisper is sent as the target entity id, a pipe, then the message, all in one
                // payload.
                outbound = ResolveWhisperTargetEid(whisperTargetText) + "|" + msg;
            }
            // At most 256 characters are kept, then characters are dropped from the end until the
            // UTF-8 bytes fit in 512; for example, 256 three-byte characters (768 bytes) are cut
            // to 170 characters (510 bytes).
            int charCount = Math.Min(outbound.Length, 256);
            while (charCount > 0 && Encoding.UTF8.GetByteCount(outbound.Substring(0, charCount)) > chatTxBuffer.Length) {
                charCount--;
            }
            int bytesLen = Encoding.UTF8.GetBytes(outbound, 0, charCount, chatTxBuffer, 0);
            // The span covers only the bytes just written, so leftovers from a longer earlier
            // message are not sent.
            NORBELOREngineAPI.SendGameEvent(SERVICE_CHAT, selectedChatSubOpcode, ++chatRequestId, new ReadOnlySpan<byte>(chatTxBuffer, 0, bytesLen));
        }
        chatInputText = "";
        isChatOpen = false;
        clearChatFocusNextFrame = true;
        // Called here because a send from the SEND button happens inside OnGUI, and this releases
        // input suspension when nothing else holds it.
        SyncHudInputSuspension();
    }

    // --- Bug Report Reply Handler (frozen status-code contract) ---
    private void HandleBugReportReply(byte statusCode, ReadOnlySpan<byte> payload) {
        if (statusCode == (byte)ProtocolConstants.SidecarStatusCode.ServiceOffline) {
            gcBugStatus.text = "Bug Report Service (0x08) is OFFLINE.";
            bugStatusColor = CHAT_COLOR_ERROR;
            return;
        }
        string msg = payload.Length > 0 ? Encoding.UTF8.GetString(payload) : string.Empty;
        if (statusCode == 0) {
            // On success the draft is cleared and a 60 s unscaled cooldown starts; a payload text
            // from the server replaces the default thanks.
            gcBugStatus.text = string.IsNullOrEmpty(msg) ? "Bug report logged. Thank you!" : msg;
            bugStatusColor = CHAT_COLOR_GLOBAL;
            bugDescription = "";
            bugCooldownUntil = Time.unscaledTime + 60f; // 60s client debounce
        } else {
            gcBugStatus.text = string.IsNullOrEmpty(msg) ? $"Report rejected (0x{statusCode:X2})." : msg;
            // Status 5 is shown in the system colour and every other nonzero status in the error
            // colour; a rejection neither clears the draft nor starts the cooldown.
            bugStatusColor = (statusCode == 5) ? CHAT_COLOR_SYSTEM : CHAT_COLOR_ERROR;
        }
    }

    private void SendBugReport() {
        string desc = (bugDescription ?? string.Empty).Trim();
        // The check runs on the trimmed text, so five spaces followed by "ab" still fails.
        if (desc.Length < 5) {
            gcBugStatus.text = "Please enter at least 5 characters.";
            bugStatusColor = CHAT_COLOR_ERROR;
            return;
        }

        NORBELORNetworkManager mgr = NORBELORNetworkManager.Instance;
        Vector3 pos = (cachedLocalPlayer != null) ? cachedLocalPlayer.transform.position : Vector3.zero;
        // When the manager or its config is missing, the fixed defaults are used, the same ones
        // RefreshTelemetryStrings uses.
        float worldMaxZ = (mgr != null && mgr.EngineConfig != null) ? mgr.EngineConfig.worldMaxZ : 4096f;
        float pivotOffset = (mgr != null && mgr.EngineConfig != null) ? mgr.EngineConfig.playerPivotOffset : 0f;
        float zAxisBias = (mgr != null && mgr.EngineConfig != null) ? mgr.EngineConfig.zAxisBias : 500f;

        // Canonical server-space mapping (2D ESM top-down): srvX = x, srvY = worldMaxZ - z, srvZ = y + zAxisBias - pivotOffset
        float srvX = pos.x;
        float srvY = worldMaxZ - pos.z;
        float srvZ = pos.y + zAxisBias - pivotOffset;

        // Covers a player found by Update's scene search instead of the spawn event, which leaves
        // the identity unset.
        if (cachedLocalIdentity == null && cachedLocalPlayer != null) {
            cachedLocalIdentity = cachedLocalPlayer.GetComponent<NORBELORNetworkIdentity>();
        }
        // -1 marks a zone or epoch that could not be read because no identity is known.
        int zone = (cachedLocalIdentity != null) ? cachedLocalIdentity.CurrentZoneID : -1;
        int epoch = (cachedLocalIdentity != null) ? cachedLocalIdentity.CurrentZoneEpoch : -1;
        float yaw = (cachedLocalPlayer != null) ? cachedLocalPlayer.GetCurrentYaw() : 0f;
        float speed = (cachedLocalPlayer != null) ? cachedLocalPlayer.GetCurrentSpeed() : 0f;
        // The Max guard avoids division by zero; for example, a smoothDeltaTime of 0.02 s reports
        // 50 fps.
        int fps = Mathf.RoundToInt(1.0f / Mathf.Max(0.0001f, Time.smoothDeltaTime));

        // Server metabolic average (10-sample history, intentionally burst-biased)
        float metAvg = 0f;
        if (metabolicHistoryCount > 0) {
            float sum = 0f;
            for (int i = 0; i < metabolicHistoryCount; i++) sum += metabolicHistory[i];
            metAvg = sum / metabolicHistoryCount;
        }

        // Unity log ring buffer as oldest → newest
        string[] errs = new string[recentLogCount];
        // Before the ring fills, the oldest entry is in slot 0; after it fills, the oldest is at
        // the write index. With seven logs written, the index is 2 and the read order is slots 2,
        // 3, 4, 0, 1.
        int logStart = (recentLogCount < recentUnityLogs.Length) ? 0 : recentLogIndex;
        for (int i = 0; i < recentLogCount; i++) {
            errs[i] = recentUnityLogs[(logStart + i) % recentUnityLogs.Length];
        }

        // Server fields are zero or "--" until the first vitals arrive, and a description over 500
        // characters is cut to 500.
        BugReportPayload report = new BugReportPayload {
            cat = BUG_CATEGORIES[selectedBugCatIndex],
            desc = (desc.Length > 500) ? desc.Substring(0, 500) : desc,
            pos = $"{pos.x:F1},{pos.y:F1},{pos.z:F1}",
            srv_pos = $"{srvX:F1},{srvY:F1},{srvZ:F1}",
            zone = zone,
            epoch = epoch,
            yaw = (float)Math.Round(yaw, 1),
            speed = (float)Math.Round(speed, 1),
            ping = Mathf.RoundToInt(NORBELOREngineAPI.CurrentPingMs),
            jitter = (float)Math.Round(NORBELOREngineAPI.CurrentJitterMs, 1),
            fps = fps,
            res = $"{Screen.width}x{Screen.height} {Screen.fullScreenMode}",
            ver = Application.version,
            plat = Application.platform.ToString(),
            srv_ents = hasReceivedVitals ? latestVitals.entities : 0,
            srv_humans = hasReceivedVitals ? latestVitals.humans : 0,
            srv_bots = hasReceivedVitals ? latestVitals.bots : 0,
            srv_fps = hasReceivedVitals ? latestVitals.frames : 0,
            srv_met = hasReceivedVitals ? (float)Math.Round(latestVitals.metabolic, 2) : 0f,
            srv_met_avg = (float)Math.Round(metAvg, 2),
            srv_ram = hasReceivedVitals ? (float)Math.Round(latestVitals.ram, 1) : 0f,
            srv_uptime = hasReceivedVitals ? latestVitals.uptime ?? "--" : "--",
            errs = errs
        };

        // Unlike the chat path, this builds a new string and array on each submit; it runs only on
        // a button click.
        string json = JsonUtility.ToJson(report);
        // Static buffer, zero per-frame allocation; grown only for a report that
        // does not fit, so the JSON is never cut.
        int jsonBytes = Encoding.UTF8.GetByteCount(json);
        // A grown buffer is kept, so later reports of that size reuse it.
        if (jsonBytes > bugTxBuffer.Length) bugTxBuffer = new byte[jsonBytes];
        int bytesLen = Encoding.UTF8.GetBytes(json, 0, json.Length, bugTxBuffer, 0);
        NORBELOREngineAPI.SendGameEvent(SERVICE_BUG_REPORT, SUB_BUG_SUBMIT, ++bugRequestId,
            new ReadOnlySpan<byte>(bugTxBuffer, 0, bytesLen));

        // The pending text and colour stay until HandleBugReportReply overwrites them.
        gcBugStatus.text = "Submitting report...";
        bugStatusColor = CHAT_COLOR_SYSTEM;
    }

    /// <summary>
    /// Wired to Application.wantsToQuit, where returning false cancels the quit. Only a connected
    /// session with no prompt showing is intercepted. A second close request while the prompt is
    /// up, or any request while not connected, quits normally.
    /// </summary>
    private bool InterceptOSClose() {
        if (!showDisconnectPrompt && appState == EngineConnectionState.Connected) {
            showDisconnectPrompt = true;
            NORBELOREngineAPI.IsInputSuspended = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return false; // Cancel quit, show confirmation prompt
        }
        return true; // Allow standard OS app close
    }

    /// <summary>
    /// Checks if the mouse (in inverse-scaled HUD virtual coordinates) is hovering over the active chat panel.
    /// </summary>
    private bool IsPointerOverChatPanel() {
        // A locked cursor means the player is steering, so the panel never counts as hovered then.
        if (Cursor.lockState == CursorLockMode.Locked) {
            return false;
        }
        Mouse mouse = Mouse.current;
        if (mouse == null) {
            return false;
        }

        Vector2 mousePos = mouse.position.ReadValue();
        // Dividing by 1.5 undoes the OnGUI scale matrix, and the Y flip turns the Input System's
        // bottom-left origin into GUI's top-left origin.
        float virtualMouseX = mousePos.x / 1.5f;
        float virtualMouseY = (Screen.height - mousePos.y) / 1.5f; // Flip Y-axis for GUI Top-Left coords

        // Replicate exact bounding box calculations from DrawChatPanel()
        float panelWidth = 430f;
        float panelHeight = 250f;
        // These numbers must match DrawChatPanel; on a 1920x1080 screen the panel spans x 840 to
        // 1270 and y 460 to 710 in HUD units.
        float panelX = (Screen.width / 1.5f) - panelWidth - 10f;
        float panelY = (Screen.height / 1.5f) - panelHeight - 10f;

        return virtualMouseX >= panelX && virtualMouseX <= (panelX + panelWidth) &&
               virtualMouseY >= panelY && virtualMouseY <= (panelY + panelHeight);
    }

    /// <summary>
    /// Checks if the mouse (in inverse-scaled HUD virtual coordinates) is hovering over the top-right bug report entry button.
    /// </summary>
    private bool IsPointerOverBugButton() {
        if (Cursor.lockState == CursorLockMode.Locked) {
            return false;
        }
        Mouse mouse = Mouse.current;
        if (mouse == null) {
            return false;
        }

        Vector2 mousePos = mouse.position.ReadValue();
        float virtualMouseX = mousePos.x / 1.5f;
        float virtualMouseY = (Screen.height - mousePos.y) / 1.5f;

        float btnW = 160f;
        float btnH = 30f;
        // These numbers must match DrawBugReportButton; on a 1920-pixel-wide screen the button
        // spans x 1110 to 1270 and y 10 to 40 in HUD units.
        float btnX = (Screen.width / 1.5f) - btnW - 10f;
        float btnY = 10f;

        return virtualMouseX >= btnX && virtualMouseX <= (btnX + btnW) &&
               virtualMouseY >= btnY && virtualMouseY <= (btnY + btnH);
    }

    /// <summary>
    /// Syncs NORBELOREngineAPI.IsInputSuspended with current HUD modal/focus state.
    /// Protects game controllers by only suspending inputs while modals are active or hovered over.
    /// </summary>
    private void SyncHudInputSuspension() {
        // Hovering counts as well as open modals, so a mouse over the chat panel or the bug button
        // also suspends game input.
        bool hudIsActive = showDisconnectPrompt || isChatOpen || isBugModalOpen || IsPointerOverChatPanel() || IsPointerOverBugButton();
        if (hudIsActive && !hudSuspendedInput) {
            hudSuspendedInput = true;
            NORBELOREngineAPI.IsInputSuspended = true;
        } else if (!hudIsActive && hudSuspendedInput) {
            hudSuspendedInput = false;
            NORBELOREngineAPI.IsInputSuspended = false;
        }
    }

    /// <summary>
    /// Nothing here runs unless connected, so the login and queue screens never handle these keys,
    /// refresh vitals or poll telemetry.
    /// </summary>
    private void Update() {
        if (appState != EngineConnectionState.Connected) {
            return;
        }

        Keyboard keyboard = Keyboard.current;
        if (keyboard != null) {
            // Esc closes the innermost layer first: the bug modal, then chat, and only then
            // toggles the disconnect prompt; the else-if chain keeps F8 and Enter from acting in
            // the same frame.
            if (keyboard.escapeKey.wasPressedThisFrame) {
                if (isBugModalOpen) {
                    isBugModalOpen = false;
                    clearChatFocusNextFrame = true;
                } else if (isChatOpen) {
                    isChatOpen = false;
                    chatInputText = "";
                    clearChatFocusNextFrame = true;
                } else {
                    showDisconnectPrompt = !showDisconnectPrompt;
                    if (showDisconnectPrompt) {
                        Cursor.lockState = CursorLockMode.None;
                        Cursor.visible = true;
                    } else {
                        Cursor.lockState = CursorLockMode.Locked;
                        Cursor.visible = false;
                    }
                }
            }
            // Bug Report Modal toggle (blocked while controlling modals are open)
            else if (!showDisconnectPrompt && !isChatOpen && keyboard.f8Key.wasPressedThisFrame) {
                // F8 is ignored while chat is open, so typing in chat cannot toggle the modal.
                isBugModalOpen = !isBugModalOpen;
                if (isBugModalOpen) {
                    gcBugStatus.text = "";
                    focusBugFieldNextFrame = true;
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                } else {
                    clearChatFocusNextFrame = true;
                }
            }
            // Toggle SERVICE_CHAT modal via ENTER (blocked while other modals are open)
            else if (!showDisconnectPrompt && !isBugModalOpen) {
                // Enter opens chat on the first press and sends on the second; numpad Enter
                // behaves the same.
                if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame) {
                    if (!isChatOpen) {
                        isChatOpen = true;
                        focusChatFieldNextFrame = true;
                        Cursor.lockState = CursorLockMode.None;
                        Cursor.visible = true;
                    } else {
                        SendCurrentChatMessage();
                    }
                }
            }

            // Disconnect prompt confirmation keys (Y / N)
            if (showDisconnectPrompt) {
                // Y clears every modal flag and the suspension before DisconnectAndCleanup, and it
                // leaves the cursor free for the login screen; N only hides the prompt and locks
                // the cursor again.
                if (keyboard.yKey.wasPressedThisFrame) {
                    showDisconnectPrompt = false;
                    isChatOpen = false;
                    isBugModalOpen = false;
                    hudSuspendedInput = false;
                    NORBELOREngineAPI.IsInputSuspended = false;
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                    if (NORBELORNetworkManager.Instance != null) {
                        NORBELORNetworkManager.Instance.DisconnectAndCleanup(false);
                    }
                } else if (keyboard.nKey.wasPressedThisFrame) {
                    showDisconnectPrompt = false;
                    Cursor.lockState = CursorLockMode.Locked;
                    Cursor.visible = false;
                }
            }
        }

        // Runs after key handling so modal changes made this frame are reflected at once.
        SyncHudInputSuspension();

        // Event-driven Diagnostics caching
        if (vitalsDirty) {
            // Clearing the flag first means a vitals event that arrives later is picked up on the
            // next frame.
            vitalsDirty = false;
            gcValTickRate.text = $"{latestVitals.frames} Hz / 33.3 ms Budget";
            gcValUptime.text = latestVitals.uptime ?? "--";
            gcValTotalEnts.text = latestVitals.entities.ToString();
            gcValHumanEnts.text = latestVitals.humans.ToString();
            gcValBotEnts.text = latestVitals.bots.ToString();
            gcValRam.text = $"{latestVitals.ram:F1} MB";
            gcValCpu.text = $"{latestVitals.proc_cpu:F1}% (Sys: {latestVitals.os_cpu:F1}%)";
            gcValMetabolic.text = $"{latestVitals.metabolic:F4} ms";
        }

        // Compute strings at most four times per second (0.25s cap)
        if (Time.unscaledTime >= nextTelemetryRefreshTime) {
            // The deadline moves from the current time, so at least 0.25 s passes between
            // refreshes even after a long frame.
            nextTelemetryRefreshTime = Time.unscaledTime + 0.25f;

            // Falls back to a scene search when no spawn event has set the player or the cached
            // controller is disabled.
            if (cachedLocalPlayer == null || !cachedLocalPlayer.enabled) {
                cachedLocalPlayer = UnityEngine.Object.FindAnyObjectByType<NORBELORPlayerController>();
            }

            // Telemetry stays frozen until the controller reports its first server position, the
            // same gate OnGUI uses for the in-game panels.
            if (cachedLocalPlayer != null && cachedLocalPlayer.HasReceivedInitialPos()) {
                RefreshTelemetryStrings(cachedLocalPlayer, NORBELORNetworkManager.Instance);
            }
        }
    }

    /// <summary>
    /// Ping is red from 120 ms and yellow from 60 ms. Other values are stored in tenths and their
    /// text is rebuilt only when the rounded value changes; for example, a jitter of 1.23 ms is
    /// stored as 12 and shown as "1.2 ms".
    /// </summary>
    private void RefreshTelemetryStrings(NORBELORPlayerController player, NORBELORNetworkManager netManager) {
        float currentPing = NORBELOREngineAPI.CurrentPingMs;
        float currentJitter = NORBELOREngineAPI.CurrentJitterMs;

        // 1. Ping/Jitter Colors and Strings
        if (currentPing >= 120f) cachedPingColor = Color.red;
        else if (currentPing >= 60f) cachedPingColor = Color.yellow;
        else cachedPingColor = Color.green;

        int pingInt = Mathf.RoundToInt(currentPing);
        int jitterInt = Mathf.RoundToInt(currentJitter * 10f);
        if (pingInt != lastPingInt || jitterInt != lastJitterInt) {
            lastPingInt = pingInt;
            lastJitterInt = jitterInt;
            gcValPingJitter.text = $"PING: {pingInt} ms   |   JITTER: {jitterInt * 0.1f:F1} ms";
        }

        // 2. Client Rigidbody Transform [3D] & Proxied Server Space [2D]
        Vector3 unityPos = player.transform.position;
        float worldMaxZ = (netManager != null && netManager.EngineConfig != null) ? netManager.EngineConfig.worldMaxZ : 4096f;
        float pivotOffset = (netManager != null && netManager.EngineConfig != null) ? netManager.EngineConfig.playerPivotOffset : 0f;
        float zAxisBias = (netManager != null && netManager.EngineConfig != null) ? netManager.EngineConfig.zAxisBias : 500f;

        // Client Rigidbody Unity Coords
        int uX = Mathf.RoundToInt(unityPos.x * 10f);
        int uY = Mathf.RoundToInt(unityPos.y * 10f);
        int uZ = Mathf.RoundToInt(unityPos.z * 10f);
        // Working in tenths means movement under 0.05 units leaves the text untouched and builds
        // no new string.
        if (uX != lastUX) { lastUX = uX; gcValUX.text = $"X:{uX * 0.1f:F1}"; }
        if (uY != lastUY) { lastUY = uY; gcValUY.text = $"Y:{uY * 0.1f:F1}"; }
        if (uZ != lastUZ) { lastUZ = uZ; gcValUZ.text = $"Z:{uZ * 0.1f:F1}"; }

        // Server-Space 2D ESM Mapping
        // Map x_server = unityPos.x
        // Map y_server = worldMaxZ - unityPos.z
        // Map z_server = unityPos.y + zAxisBias - playerPivotOffset
        int srvX = uX; // Unity X is identical to Server X
        // Server Y is worldMaxZ minus Unity Z. Example: 4096 - 96 = 4000 gives 40000 tenths and
        // shows "Y:4000.0".
        int srvY = Mathf.RoundToInt((worldMaxZ - unityPos.z) * 10f);
        // With default config a Unity Y of 2 gives (2 + 500 - 0) x 10 = 5020 tenths, shown as
        // "Z:502.0".
        int srvZ = Mathf.RoundToInt((unityPos.y + zAxisBias - pivotOffset) * 10f);

        if (srvX != lastSX) { lastSX = srvX; gcValSX.text = $"X:{srvX * 0.1f:F1}"; }
        if (srvY != lastSY) { lastSY = srvY; gcValSY.text = $"Y:{srvY * 0.1f:F1}"; }
        if (srvZ != lastSZ) { lastSZ = srvZ; gcValSZ.text = $"Z:{srvZ * 0.1f:F1}"; }

        // 3. Active Kinematics
        int yawInt = Mathf.RoundToInt(player.GetCurrentYaw() * 10f);
        // Yaw uses the same tenths scheme; for example, 90.04 degrees stores 900 and shows "Yaw:
        // 90.0°".
        if (yawInt != lastYawInt) { lastYawInt = yawInt; gcValYaw.text = $"Yaw: {yawInt * 0.1f:F1}°"; }

        // Speed follows the same pattern, with the text built only when the value in tenths
        // changes.
        int speedInt = Mathf.RoundToInt(player.GetCurrentSpeed() * 10f);
        if (speedInt != lastSpeedInt) { lastSpeedInt = speedInt; gcValSpeed.text = $"{speedInt * 0.1f:F1} u/s"; }
    }

    /// <summary>
    /// Screen size is divided by the 1.5 GUI scale so the 580x150 window is centred in HUD units.
    /// </summary>
    private void DrawQueueScreen() {
        float screenW = Screen.width / 1.5f;
        float screenH = Screen.height / 1.5f;

        float windowWidth = 580f;
        float windowHeight = 150f;
        float windowX = (screenW - windowWidth) / 2f;
        float windowY = (screenH - windowHeight) / 2f;

        GUI.Box(new Rect(windowX, windowY, windowWidth, windowHeight), "NORBELOR CORE Engine - Waiting Room", guiBoxStyle);
        GUI.Label(new Rect(windowX, windowY + 50f, windowWidth, 30f), gcQueueBanner, queueStyle);
    }

    private void OnGUI() {
        // While suppressed nothing is drawn, even though subscriptions and caches may still be
        // updating.
        if (NORBELOREngineAPI.IsGuiSuppressed) return;

        NORBELORNetworkManager netManager = NORBELORNetworkManager.Instance;
        if (netManager == null) {
            return;
        }

        // The scale is set before anything is drawn, so every Rect in the draw methods is in HUD
        // units, which are real pixels divided by 1.5.
        GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1.5f, 1.5f, 1f));
        InitializeStyles();

        if (appState == EngineConnectionState.Offline || appState == EngineConnectionState.Disconnected) {
            DrawLoginScreen(netManager);
        } else if (appState == EngineConnectionState.Queued) {
            DrawQueueScreen();
        } else if (appState == EngineConnectionState.Connected) {
            // Panels are drawn in this order, so the bug modal and disconnect prompt drawn last
            // appear on top.
            DrawControls();

            if (hasReceivedVitals) {
                DrawVitals(latestVitals);
            }

            // Telemetry, chat, the bug button and both modals wait for the player's first
            // position, so a disconnect prompt opened before then is not drawn.
            if (cachedLocalPlayer != null && cachedLocalPlayer.HasReceivedInitialPos()) {
                DrawTelemetry();
                DrawChatPanel();
                DrawBugReportButton();
                if (isBugModalOpen) DrawBugReportModal();
                if (showDisconnectPrompt) DrawDisconnectPrompt();
            }
        }
    }

    private void InitializeStyles() {
        // Built once; later calls return at once.
        if (guiBoxStyle != null) return;

        guiBoxStyle = new GUIStyle(GUI.skin.box) { fontSize = 14, fontStyle = FontStyle.Bold };
        guiLabelStyle = new GUIStyle(GUI.skin.label) { fontSize = 14 };
        guiFieldStyle = new GUIStyle(GUI.skin.textField) { fontSize = 14 };
        guiToggleStyle = new GUIStyle(GUI.skin.toggle) { fontSize = 14 };
        guiButtonStyle = new GUIStyle(GUI.skin.button) { fontSize = 14, fontStyle = FontStyle.Bold };

        telemetryBoxStyle = new GUIStyle(GUI.skin.box) { fontSize = 14, fontStyle = FontStyle.Bold };
        telemetryLabelStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.MiddleLeft };

        promptBoxStyle = new GUIStyle(GUI.skin.box) { fontSize = 16, fontStyle = FontStyle.Bold };
        // Copying the normal look into hover stops the box from changing when the mouse moves over
        // it.
        promptBoxStyle.hover.textColor = promptBoxStyle.normal.textColor;
        promptBoxStyle.hover.background = promptBoxStyle.normal.background;

        subtitleStyle = new GUIStyle(guiLabelStyle) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
        queueStyle = new GUIStyle(guiLabelStyle) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        queueStyle.normal.textColor = Color.yellow;

        errorStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
        errorStyle.normal.textColor = new Color(1f, 0.4f, 0.4f);

        centerLabelStyle = new GUIStyle(telemetryLabelStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 15 };
        // Hover copies the normal colour so the prompt text does not change under the mouse.
        centerLabelStyle.hover.textColor = centerLabelStyle.normal.textColor;

        highlightLabelStyle = new GUIStyle(centerLabelStyle) { fontStyle = FontStyle.Bold };
        highlightLabelStyle.normal.textColor = Color.yellow;
        highlightLabelStyle.hover.textColor = Color.yellow;

        hintStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Italic };
        hintStyle.normal.textColor = new Color(0.75f, 0.75f, 0.75f);

        chatLogStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = false };
    }

    /// <summary>
    /// Admin login is offered only for a loopback target; for any other target the request flag is
    /// cleared every frame. The window height follows the visible rows: 365 for a remote target,
    /// 395 local, and 430 with the token field shown.
    /// </summary>
    private void DrawLoginScreen(NORBELORNetworkManager netManager) {
        string targetIp = (currentIP ?? string.Empty).Trim();
        bool isLocalTarget = targetIp.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                             targetIp.Equals("localhost", StringComparison.OrdinalIgnoreCase);

        if (!isLocalTarget) {
            // Admin voice is local-only by design — collapse any stale state for remote targets
            netManager.requestAdminLogin = false;
        }

        float screenW = Screen.width / 1.5f;
        float screenH = Screen.height / 1.5f;
        float windowWidth = 580f;
        float windowHeight = isLocalTarget ? (netManager.requestAdminLogin ? 430f : 395f) : 365f;
        float windowX = (screenW - windowWidth) / 2f;
        float windowY = (screenH - windowHeight) / 2f;

        GUI.Box(new Rect(windowX, windowY, windowWidth, windowHeight), "NORBELOR CORE Engine - Unity Client Admission", guiBoxStyle);

        GUI.Label(new Rect(windowX + 20f, windowY + 40f, 150f, 30f), "Target IP:", guiLabelStyle);
        currentIP = GUI.TextField(new Rect(windowX + 180f, windowY + 40f, 250f, 30f), currentIP, guiFieldStyle);
        // The port is read from config and shown but cannot be edited here.
        GUI.Label(new Rect(windowX + 440f, windowY + 40f, 100f, 30f), $":{netManager.EngineConfig.serverPort}", guiLabelStyle);

        GUI.Label(new Rect(windowX + 20f, windowY + 90f, 150f, 30f), "Player Handle:", guiLabelStyle);
        // The field caps input at 14 characters, and the manager's sanitizer rewrites the name on
        // every draw, so its rules apply as the user types.
        string rawName = GUI.TextField(new Rect(windowX + 180f, windowY + 90f, 360f, 30f), netManager.requestedPlayerName, 14, guiFieldStyle);
        netManager.requestedPlayerName = NORBELORNetworkManager.SanitizePlayerName(rawName);
        GUI.Label(new Rect(windowX + 180f, windowY + 122f, 360f, 18f), gcNameHint, hintStyle);

        float cursorY = windowY + 148f;

        if (isLocalTarget) {
            netManager.requestAdminLogin = GUI.Toggle(new Rect(windowX + 180f, cursorY, 260f, 24f), netManager.requestAdminLogin, " Local Admin Login (ADM_)", guiToggleStyle);
            cursorY += 28f;

            if (netManager.requestAdminLogin) {
                GUI.Label(new Rect(windowX + 20f, cursorY, 150f, 28f), "Admin Token:", guiLabelStyle);
                // The token is masked and capped at 64 characters, and it goes straight into the
                // manager's request field.
                netManager.requestedAdminToken = GUI.PasswordField(new Rect(windowX + 180f, cursorY, 360f, 28f), netManager.requestedAdminToken, '*', 64, guiFieldStyle);
                cursorY += 36f;
            }
        }

        // GUI.color is saved and restored so only the backdrop gets the dark tint, not the message
        // text drawn over it.
        if (!string.IsNullOrEmpty(appMessage)) {
            Color prevColor = GUI.color;
            GUI.color = new Color(0.1f, 0.1f, 0.1f, 0.85f);
            GUI.DrawTexture(new Rect(windowX + 20f, cursorY, windowWidth - 40f, 90f), Texture2D.whiteTexture); // Opaque error backdrop
            GUI.color = prevColor;
            GUI.Label(new Rect(windowX + 30f, cursorY, windowWidth - 60f, 90f), appMessage, errorStyle);
        }

        // The button is anchored 68 units above the window bottom, so it moves with the window
        // height.
        float buttonY = windowY + windowHeight - 68f;
        // The throttle uses scaled Time.time; a click at t = 10 disables the button until t = 13.
        float timeUntilAllowed = netManager.nextConnectTime - Time.time;
        if (timeUntilAllowed > 0f) {
            // The return also skips the CONNECT button below, so at most one button is drawn per
            // frame.
            GUI.enabled = false;
            GUI.Button(new Rect(windowX + 180f, buttonY, 220f, 50f), $"STANDBY ({timeUntilAllowed:F1}s)", guiButtonStyle);
            GUI.enabled = true;
            return;
        }

        // The IP is saved and copied into config before the boot sequence starts, so both this
        // session and the next launch use it.
        if (GUI.Button(new Rect(windowX + 180f, buttonY, 220f, 50f), "CONNECT TO WORLD", guiButtonStyle)) {
            appMessage = "";
            PlayerPrefs.SetString("NORBELOR_SavedIP", currentIP);
            netManager.EngineConfig.defaultServerIP = currentIP;
            netManager.nextConnectTime = Time.time + 3f;
            netManager.IgniteBootSequence();
        }
    }

    /// <summary>
    /// Fixed rows 22 units apart; the last row ends at 204 units within the 220-unit panel, which
    /// sits just under the 150-unit telemetry box.
    /// </summary>
    private void DrawControls() {
        float panelWidth = 380f;
        float panelHeight = 220f;
        float panelX = 10f;
        float panelY = 200f;

        GUI.Box(new Rect(panelX, panelY, panelWidth, panelHeight), gcControlsBox, guiBoxStyle);

        float textStartX = panelX + 15f;
        float actionStartX = panelX + 150f;
        float cursorY = panelY + 30f;
        float rowSpacing = 22f;

        GUI.Label(new Rect(textStartX, cursorY, 130f, 20f), gcKeyWSAD, guiLabelStyle);
        GUI.Label(new Rect(actionStartX, cursorY, 210f, 20f), gcActWSAD, guiLabelStyle);

        GUI.Label(new Rect(textStartX, cursorY + rowSpacing, 130f, 20f), gcKeyShift, guiLabelStyle);
        GUI.Label(new Rect(actionStartX, cursorY + rowSpacing, 210f, 20f), gcActShift, guiLabelStyle);

        GUI.Label(new Rect(textStartX, cursorY + rowSpacing * 2f, 130f, 20f), gcKeySpace, guiLabelStyle);
        GUI.Label(new Rect(actionStartX, cursorY + rowSpacing * 2f, 210f, 20f), gcActSpace, guiLabelStyle);

        GUI.Label(new Rect(textStartX, cursorY + rowSpacing * 3f, 130f, 20f), gcKeyC, guiLabelStyle);
        GUI.Label(new Rect(actionStartX, cursorY + rowSpacing * 3f, 210f, 20f), gcActC, guiLabelStyle);

        GUI.Label(new Rect(textStartX, cursorY + rowSpacing * 4f, 130f, 20f), gcKeyEsc, guiLabelStyle);
        GUI.Label(new Rect(actionStartX, cursorY + rowSpacing * 4f, 210f, 20f), gcActEsc, guiLabelStyle);

        GUI.Label(new Rect(textStartX, cursorY + rowSpacing * 5f, 130f, 20f), gcKeyScroll, guiLabelStyle);
        GUI.Label(new Rect(actionStartX, cursorY + rowSpacing * 5f, 210f, 20f), gcActScroll, guiLabelStyle);

        GUI.Label(new Rect(textStartX, cursorY + rowSpacing * 6f, 130f, 20f), gcKeyLMB, guiLabelStyle);
        GUI.Label(new Rect(actionStartX, cursorY + rowSpacing * 6f, 210f, 20f), gcActLMB, guiLabelStyle);

        GUI.Label(new Rect(textStartX, cursorY + rowSpacing * 7f, 130f, 20f), gcKeyRMB, guiLabelStyle);
        GUI.Label(new Rect(actionStartX, cursorY + rowSpacing * 7f, 210f, 20f), gcActRMB, guiLabelStyle);
    }

    /// <summary>
    /// Anchored 10 units above the bottom edge in HUD units. The first five rows use the default
    /// colour and RAM and CPU are green. Metabolic stays green up to 25 ms, turns orange above 25
    /// ms and red above 30 ms, and the saved colour is restored at the end.
    /// </summary>
    private void DrawVitals(EngineVitalsData vitals) {
        float panelWidth = 380f;
        float panelHeight = 250f;
        float panelX = 10f;
        float panelY = Screen.height / 1.5f - panelHeight - 10f;

        GUI.Box(new Rect(panelX, panelY, panelWidth, panelHeight), gcVitalsBox, guiBoxStyle);

        float textStartX = panelX + 15f;
        float valueStartX = panelX + 200f;
        float cursorY = panelY + 30f;
        float rowSpacing = 22f;

        Color prevColor = GUI.contentColor;
        Color highlightColor = new Color(0.2f, 1f, 0.2f);

        GUI.Label(new Rect(panelX, cursorY, panelWidth, 20f), gcVitalsSubtitle, subtitleStyle);
        cursorY += rowSpacing + 2f;

        GUI.Label(new Rect(textStartX, cursorY, 180f, 20f), gcLblTickRate, guiLabelStyle);
        GUI.Label(new Rect(valueStartX, cursorY, 160f, 20f), gcValTickRate, guiLabelStyle);

        GUI.Label(new Rect(textStartX, cursorY + rowSpacing, 180f, 20f), gcLblUptime, guiLabelStyle);
        GUI.Label(new Rect(valueStartX, cursorY + rowSpacing, 160f, 20f), gcValUptime, guiLabelStyle);

        GUI.Label(new Rect(textStartX, cursorY + rowSpacing * 2f, 180f, 20f), gcLblTotalEnts, guiLabelStyle);
        GUI.Label(new Rect(valueStartX, cursorY + rowSpacing * 2f, 160f, 20f), gcValTotalEnts, guiLabelStyle);

        GUI.Label(new Rect(textStartX, cursorY + rowSpacing * 3f, 180f, 20f), gcLblHumanEnts, guiLabelStyle);
        GUI.Label(new Rect(valueStartX, cursorY + rowSpacing * 3f, 160f, 20f), gcValHumanEnts, guiLabelStyle);

        GUI.Label(new Rect(textStartX, cursorY + rowSpacing * 4f, 180f, 20f), gcLblBotEnts, guiLabelStyle);
        GUI.Label(new Rect(valueStartX, cursorY + rowSpacing * 4f, 160f, 20f), gcValBotEnts, guiLabelStyle);

        GUI.contentColor = highlightColor;

        GUI.Label(new Rect(textStartX, cursorY + rowSpacing * 5f, 180f, 20f), gcLblRam, guiLabelStyle);
        GUI.Label(new Rect(valueStartX, cursorY + rowSpacing * 5f, 160f, 20f), gcValRam, guiLabelStyle);

        GUI.Label(new Rect(textStartX, cursorY + rowSpacing * 6f, 180f, 20f), gcLblCpu, guiLabelStyle);
        GUI.Label(new Rect(valueStartX, cursorY + rowSpacing * 6f, 160f, 20f), gcValCpu, guiLabelStyle);

        // The thresholds read the vitals passed in, not the cached text, so the colour matches the
        // latest data even before Update reformats it.
        if (vitals.metabolic > 30.0f) GUI.contentColor = Color.red;
        else if (vitals.metabolic > 25.0f) GUI.contentColor = new Color(1f, 0.6f, 0f);

        GUI.Label(new Rect(textStartX, cursorY + rowSpacing * 7f, 180f, 20f), gcLblMetabolic, guiLabelStyle);
        GUI.Label(new Rect(valueStartX, cursorY + rowSpacing * 7f, 160f, 20f), gcValMetabolic, guiLabelStyle);

        GUI.contentColor = prevColor;
    }

    /// <summary>
    /// The box sits at the top left and is 150 units tall; only the ping row takes cachedPingColor,
    /// and the other rows are forced to white.
    /// </summary>
    private void DrawTelemetry() {
        float boxWidth = 380f;
        float boxHeight = 150f;
        float boxX = 10f;
        float boxY = 10f;

        GUI.Box(new Rect(boxX, boxY, boxWidth, boxHeight), gcTelemetryBox, telemetryBoxStyle);

        float textStartX = boxX + 15f;
        float valX_offset = boxX + 130f;
        float yOffset = boxY + 30f;
        float rowSpacing = 22f;

        Color prevCol = GUI.contentColor;
        GUI.contentColor = cachedPingColor;
        GUI.Label(new Rect(textStartX, yOffset, 280f, 20f), gcValPingJitter, telemetryLabelStyle);
        GUI.contentColor = Color.white;

        GUI.Label(new Rect(valX_offset, yOffset + rowSpacing, 70f, 20f), gcValUX, telemetryLabelStyle);
        GUI.Label(new Rect(valX_offset + 80f, yOffset + rowSpacing, 70f, 20f), gcValUY, telemetryLabelStyle);
        GUI.Label(new Rect(valX_offset + 160f, yOffset + rowSpacing, 70f, 20f), gcValUZ, telemetryLabelStyle);

        GUI.Label(new Rect(textStartX, yOffset + rowSpacing * 2f, 110f, 20f), gcLblServer2D, telemetryLabelStyle);
        GUI.Label(new Rect(valX_offset, yOffset + rowSpacing * 2f, 70f, 20f), gcValSX, telemetryLabelStyle);
        GUI.Label(new Rect(valX_offset + 80f, yOffset + rowSpacing * 2f, 70f, 20f), gcValSY, telemetryLabelStyle);
        GUI.Label(new Rect(valX_offset + 160f, yOffset + rowSpacing * 2f, 70f, 20f), gcValSZ, telemetryLabelStyle);

        GUI.Label(new Rect(textStartX, yOffset + rowSpacing * 3f, 110f, 20f), gcLblKinematics, telemetryLabelStyle);
        GUI.Label(new Rect(valX_offset, yOffset + rowSpacing * 3f, 150f, 20f), gcValYaw, telemetryLabelStyle);

        GUI.Label(new Rect(textStartX, yOffset + rowSpacing * 4f, 110f, 20f), gcLblSpeed, telemetryLabelStyle);
        GUI.Label(new Rect(valX_offset, yOffset + rowSpacing * 4f, 150f, 20f), gcValSpeed, telemetryLabelStyle);

        GUI.contentColor = prevCol;
    }

    private void DrawDisconnectPrompt() {
        float panelWidth = 380f;
        float panelHeight = 120f;
        // Centred in HUD units, so it stays centred at any resolution.
        float panelX = (Screen.width / 1.5f - panelWidth) / 2.0f;
        float panelY = (Screen.height / 1.5f - panelHeight) / 2.0f;

        GUI.Box(new Rect(panelX, panelY, panelWidth, panelHeight), gcDisconnectBox, promptBoxStyle);

        GUI.Label(new Rect(panelX, panelY + 35f, panelWidth, 30f), gcDisconnectPrompt1, centerLabelStyle);
        GUI.Label(new Rect(panelX, panelY + 70f, panelWidth, 30f), gcDisconnectPrompt2, highlightLabelStyle);
    }

    /// <summary>
    /// The geometry here must match IsPointerOverChatPanel, or hovering will not suspend input over
    /// the panel.
    /// </summary>
    private void DrawChatPanel() {
        float panelWidth = 430f;
        float panelHeight = 250f;
        float panelX = (Screen.width / 1.5f) - panelWidth - 10f;
        float panelY = (Screen.height / 1.5f) - panelHeight - 10f;

        GUI.Box(new Rect(panelX, panelY, panelWidth, panelHeight), gcChatBox, guiBoxStyle);

        // Sub-command Tab Selectors
        float tabY = panelY + 28f;
        Color prevBg = GUI.backgroundColor;

        GUI.backgroundColor = (selectedChatSubOpcode == SUB_CHAT_GLOBAL) ? Color.green : Color.gray;
        if (GUI.Button(new Rect(panelX + 10f, tabY, 130f, 24f), "Global (0x01)")) {
            selectedChatSubOpcode = SUB_CHAT_GLOBAL;
        }

        GUI.backgroundColor = (selectedChatSubOpcode == SUB_CHAT_WHISPER) ? Color.cyan : Color.gray;
        if (GUI.Button(new Rect(panelX + 148f, tabY, 134f, 24f), "Whisper (0x03)")) {
            selectedChatSubOpcode = SUB_CHAT_WHISPER;
        }

        GUI.backgroundColor = (selectedChatSubOpcode == SUB_CHAT_SYSTEM) ? Color.yellow : Color.gray;
        if (GUI.Button(new Rect(panelX + 290f, tabY, 130f, 24f), "System (0x04)")) {
            selectedChatSubOpcode = SUB_CHAT_SYSTEM;
        }
        // The background colour is restored before the log and input are drawn, so only the tabs
        // are tinted.
        GUI.backgroundColor = prevBg;

        // Scrolling History Log (live queue rendered in fixed slots)
        float logStartY = panelY + 58f;
        Color prevContent = GUI.contentColor;
        for (int i = 0; i < chatHistoryCount; i++) {
            GUI.contentColor = chatHistoryColors[i];
            // Slots are 19 units apart from 58 units down, so eight lines end at 210, just above
            // the input row at 216.
            GUI.Label(new Rect(panelX + 12f, logStartY + (i * 19f), panelWidth - 24f, 19f), chatHistoryLines[i], chatLogStyle);
        }
        GUI.contentColor = prevContent;

        // Input TextField & Send Button
        float inputY = panelY + panelHeight - 34f;
        float inputX = panelX + 10f;
        float availWidth = panelWidth - 88f;

        // In whisper mode a To: field appears and the message field shifts right and narrows by
        // 140 units.
        if (selectedChatSubOpcode == SUB_CHAT_WHISPER) {
            GUI.Label(new Rect(panelX + 10f, inputY + 3f, 26f, 22f), gcWhisperTo, guiLabelStyle);
            GUI.SetNextControlName("NORBELORWhisperTarget");
            whisperTargetText = GUI.TextField(new Rect(panelX + 36f, inputY, 108f, 26f), whisperTargetText, 16, guiFieldStyle);
            inputX = panelX + 150f;
            availWidth = panelWidth - 228f;
        }

        // These control names must match the ones checked below and passed to FocusControl.
        GUI.SetNextControlName("NORBELORChatInput");
        chatInputText = GUI.TextField(new Rect(inputX, inputY, availWidth, 26f), chatInputText, 256, guiFieldStyle);

        // Focus Management
        if (focusChatFieldNextFrame) {
            GUI.FocusControl("NORBELORChatInput");
            focusChatFieldNextFrame = false;
        } else if (clearChatFocusNextFrame) {
            GUI.FocusControl(null);
            clearChatFocusNextFrame = false;
        } else {
            string focusedControl = GUI.GetNameOfFocusedControl();
            if (focusedControl == "NORBELORChatInput" || focusedControl == "NORBELORWhisperTarget") {
                isChatOpen = true;
            }
        }

        // The button sends whatever is in the field and closes chat, even when chat was not open.
        if (GUI.Button(new Rect(panelX + panelWidth - 72f, inputY, 62f, 26f), "SEND")) {
            SendCurrentChatMessage();
        }
    }

    // --- Report Bug entry button ---
    private void DrawBugReportButton() {
        // The geometry here must match IsPointerOverBugButton.
        float btnW = 160f;
        float btnH = 30f;
        float btnX = (Screen.width / 1.5f) - btnW - 10f;
        float btnY = 10f;

        Color prevBgCol = GUI.backgroundColor;
        GUI.backgroundColor = isBugModalOpen ? new Color(1f, 0.75f, 0.25f) : new Color(0.85f, 0.35f, 0.35f);
        if (GUI.Button(new Rect(btnX, btnY, btnW, btnH), gcBugBtn, guiButtonStyle)) {
            // Opening from the button closes chat and clears the last status; closing it this way
            // leaves focus as it is.
            isBugModalOpen = !isBugModalOpen;
            if (isBugModalOpen) {
                isChatOpen = false;
                gcBugStatus.text = "";
                focusBugFieldNextFrame = true;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }
        GUI.backgroundColor = prevBgCol;
    }

    // --- Report Bug modal (strict GUILayout-free, Allocation-Free immediate mode UI) ---
    private void DrawBugReportModal() {
        // Built on first draw because GUI.skin is only usable inside OnGUI.
        if (bugTextAreaStyle == null) {
            bugTextAreaStyle = new GUIStyle(GUI.skin.textArea) { fontSize = 13, wordWrap = true };
            bugTextAreaStyle.normal.textColor = Color.white;
            bugTextAreaStyle.focused.textColor = Color.white;
        }

        float modalW = 480f;
        float modalH = 296f;
        // Centred in HUD units like the disconnect prompt.
        float modalX = (Screen.width / 1.5f - modalW) / 2f;
        float modalY = (Screen.height / 1.5f - modalH) / 2f;

        // Manual opaque chrome: border + backdrop + bright header so the modal is readable
        // against arbitrarily bright scenes (the theme box background is ~7% alpha)
        Color prevCol = GUI.color;
        GUI.color = new Color(0.22f, 0.26f, 0.32f, 1f);
        GUI.DrawTexture(new Rect(modalX - 1f, modalY - 1f, modalW + 2f, modalH + 2f), Texture2D.whiteTexture);
        GUI.color = new Color(0.06f, 0.08f, 0.11f, 1f);
        GUI.DrawTexture(new Rect(modalX, modalY, modalW, modalH), Texture2D.whiteTexture);
        GUI.color = prevCol;
        GUI.Box(new Rect(modalX, modalY, modalW, modalH), gcBugModalTitle, guiBoxStyle);

        // Category selector row
        float catY = modalY + 34f;
        // With five categories, each slot is (480 - 40) / 5 = 88 units; buttons start 90 units
        // apart and are 86 wide.
        float catW = (modalW - 40f) / BUG_CATEGORIES.Length;
        Color prevBg = GUI.backgroundColor;
        for (int i = 0; i < BUG_CATEGORIES.Length; i++) {
            GUI.backgroundColor = (selectedBugCatIndex == i) ? Color.cyan : Color.gray;
            if (GUI.Button(new Rect(modalX + 16f + i * (catW + 2f), catY, catW - 2f, 24f), BUG_CATEGORIES[i])) {
                selectedBugCatIndex = i;
            }
        }
        GUI.backgroundColor = prevBg;

        // Description text area (opaque insert behind text for readability)
        GUI.Label(new Rect(modalX + 16f, modalY + 66f, modalW - 32f, 20f), "Describe what happened (world coordinates & ping attach automatically):", hintStyle);
        Rect areaRect = new Rect(modalX + 16f, modalY + 88f, modalW - 32f, 118f);
        GUI.color = new Color(0.03f, 0.04f, 0.06f, 1f);
        GUI.DrawTexture(areaRect, Texture2D.whiteTexture);
        GUI.color = prevCol;
        GUI.SetNextControlName("NORBELORBugDescInput");
        // The 500-character cap matches the cut in SendBugReport, and the null guard keeps
        // TextArea from getting null.
        bugDescription = GUI.TextArea(areaRect, bugDescription ?? string.Empty, 500, bugTextAreaStyle);
        // Focus is applied after the control is drawn, so the name set just before it is already
        // registered.
        if (focusBugFieldNextFrame) {
            GUI.FocusControl("NORBELORBugDescInput");
            focusBugFieldNextFrame = false;
        }

        // Status / error line (colors ride on contentColor at draw time — never baked)
        if (!string.IsNullOrEmpty(gcBugStatus.text)) {
            Color prevContent = GUI.contentColor;
            GUI.contentColor = bugStatusColor;
            GUI.Label(new Rect(modalX + 16f, modalY + 212f, modalW - 32f, 22f), gcBugStatus, chatLogStyle);
            GUI.contentColor = prevContent;
        }

        // Footer actions
        float footY = modalY + modalH - 42f;
        if (GUI.Button(new Rect(modalX + 16f, footY, 110f, 30f), "CLOSE [ESC]", guiButtonStyle)) {
            isBugModalOpen = false;
            clearChatFocusNextFrame = true;
        }
        // The label rounds up, so 12.3 s remaining shows "WAIT (13s)", and the submit button does
        // not appear until the cooldown ends.
        float bugCooldownRemaining = bugCooldownUntil - Time.unscaledTime;
        if (bugCooldownRemaining > 0f) {
            GUI.enabled = false;
            GUI.Button(new Rect(modalX + modalW - 176f, footY, 160f, 30f), $"WAIT ({Mathf.CeilToInt(bugCooldownRemaining)}s)", guiButtonStyle);
            GUI.enabled = true;
        } else if (GUI.Button(new Rect(modalX + modalW - 176f, footY, 160f, 30f), "SUBMIT REPORT", guiButtonStyle)) {
            SendBugReport();
        }
    }
}
