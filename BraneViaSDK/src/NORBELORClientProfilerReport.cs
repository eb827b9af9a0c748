/*
 * Measures steady-state client performance once after each login and writes a text report. A phase
 * machine in Update waits for ActiveGameplay, found by polling the network manager or through
 * OnNetworkStateChanged, and then counts down an unscaled warmup. BeginAudit then zeroes every
 * accumulator, and each Update records one frame until sampleFrameCount frames are stored.
 * FinishAudit then derives percentiles, allocation rates and network averages, logs the report and
 * can save it to disk. Server vitals arrive through an event and are cached for the report's last
 * section. GUI suppression is switched on for the sample and switched off on finish, disable or
 * disconnect, and pressing F4 restarts the sample at any moment.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.InputSystem;

namespace BraneVia.SDK
{
    /// <summary>
    /// High-fidelity finalized client metabolic report aggregator.
    /// Measures managed heap reclamation sweeps, gross GC-mallocs per tick,
    /// 1%/P95/P99 framerate percentiles, micro-stutter hitch distribution,
    /// and end-to-end Wire RTT/Jitter compared against authoritative server vitals.
    /// Includes a post-login warmup blockout before sampling begins.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public class NORBELORClientProfilerReport : MonoBehaviour
    {
        /// <summary>
        /// Phases advance WaitingForLogin, then PostLoginWarmup, then Recording, then Completed. A
        /// LoginPrompt or Disconnected state sends any phase, Completed included, back to
        /// WaitingForLogin, so each new login produces a fresh report.
        /// </summary>
        private enum AuditPhase : byte
        {
            WaitingForLogin,
            PostLoginWarmup,
            Recording,
            Completed
        }

        [Header("Capture & Blockout Settings")]
        [Tooltip("Number of steady-state frames to sample (600 frames = ~10s at 60 FPS).")]
        public int sampleFrameCount = 600;

        [Tooltip("Blockout duration (seconds) after entering ActiveGameplay before sampling begins.")]
        public float warmupDelaySeconds = 10.0f;

        [Tooltip("Suppress Unity OnGUI components during the 600-frame sample to eliminate Editor IMGUI event allocations.")]
        public bool suppressImGuiDuringAudit = true;

        [Tooltip("Force a clean GC collection right before the steady-state sample begins.")]
        public bool collectGcBeforeSample = false;

        [Tooltip("Write completed report to ClientMetabolicReport.txt in project root.")]
        public bool dumpToFileOnCompletion = true;

        /// <summary>
        /// Update reads this field before anything else, and it picks which branch runs each frame.
        /// </summary>
        private AuditPhase currentPhase = AuditPhase.WaitingForLogin;
        /// <summary>
        /// Seconds left in the blockout, counted down with unscaled time so that Time.timeScale
        /// does not stretch or shrink it.
        /// </summary>
        private float warmupTimeRemaining;
        private int framesRecorded;
        /// <summary>
        /// Holds one unscaled frame time in ms per recorded frame, indexed by framesRecorded. Its
        /// length must equal sampleFrameCount, and BeginAudit reallocates it when the two differ.
        /// </summary>
        private float[] frameTimeSamples;
        private float minFrameTimeMs = float.MaxValue;
        private float maxFrameTimeMs;
        /// <summary>
        /// Zero-based index, within the sample, of the slowest frame.
        /// </summary>
        private int maxFrameIndex;
        private double totalFrameTimeMs;
        /// <summary>
        /// Running sum of |frame - previous frame| in ms. The first frame adds nothing because
        /// there is no previous one yet.
        /// </summary>
        private double totalFrameDeltaDiffMs;
        private float prevFrameTimeMs;
        private int hitchesOver20Ms;
        private int hitchesOver33Ms;
        private int hitchesOver100Ms;

        // GC Metrics
        private int gcGen0Start;
        private int gcGen1Start;
        private int gcGen2Start;
        private long startMemoryBytes;
        /// <summary>
        /// Heap size read on the previous recorded frame, which the next frame uses as its baseline
        /// for the allocation delta.
        /// </summary>
        private long prevFrameMemoryBytes;
        /// <summary>
        /// Sums only the positive heap deltas. Frames where the heap shrinks, as after a
        /// collection, add nothing, so allocations made in a frame that also collects are hidden.
        /// </summary>
        private long accumulatedAllocBytes;
        private long maxSingleFrameAllocBytes;
        private int maxAllocFrameIndex;
        private int framesWithAllocations;

        // Login Stage Breakdown
        private float loginStartTimestamp;
        /// <summary>
        /// Heap size taken at Start or on entering Stage1_Config. It is compared with
        /// postWarmupMemoryBytes to estimate the login footprint.
        /// </summary>
        private long preLoginMemoryBytes;
        private long postWarmupMemoryBytes;

        // Jitter Buffer Accumulators
        private float pingSumMs;
        /// <summary>
        /// These accumulators sum and track the peak of the API's current ping and jitter once per
        /// recorded frame. FinishAudit divides the sums by framesRecorded.
        /// </summary>
        private float pingMaxMs;
        private float jitterSumMs;
        private float jitterMaxMs;

        // Server Correlated Vitals
        private EngineVitalsData latestServerVitals;
        /// <summary>
        /// Stays false until the first vitals event arrives, and while it is false the report
        /// leaves out the server lines.
        /// </summary>
        private bool hasServerVitals;

        private void Awake()
        {
            // Clamps the sample to at least 60 frames, so the percentile and 1%-low indexes in
            // FinishAudit always have data to work on.
            if (sampleFrameCount < 60) sampleFrameCount = 60;
            frameTimeSamples = new float[sampleFrameCount];
            collectGcBeforeSample = false; // Forensics: no synthetic stop-the-world latency spike
        }

        private void OnEnable()
        {
            NORBELOREngineAPI.OnNetworkStateChanged += HandleNetworkStateChanged;
            NORBELOREngineAPI.OnServerVitalsUpdated += HandleServerVitalsUpdated;
        }

        private void OnDisable()
        {
            NORBELOREngineAPI.OnNetworkStateChanged -= HandleNetworkStateChanged;
            NORBELOREngineAPI.OnServerVitalsUpdated -= HandleServerVitalsUpdated;
            // Suppression is global state in NORBELOREngineAPI. Releasing it here means disabling
            // the component mid-sample does not leave other GUI hidden.
            if (NORBELOREngineAPI.IsGuiSuppressed)
            {
                NORBELOREngineAPI.SetGuiSuppressed(false);
            }
        }

        private void Start()
        {
            // This baseline is overwritten when the state machine later reports Stage1_Config.
            preLoginMemoryBytes = GC.GetTotalMemory(false);
            loginStartTimestamp = Time.realtimeSinceStartup;

            // Covers the case where the component starts after login, when no ActiveGameplay event
            // will arrive.
            if (NORBELORNetworkManager.Instance != null && NORBELORNetworkManager.Instance.currentState == EngineConnectionState.ActiveGameplay)
            {
                EnterWarmupPhase();
            }
            else
            {
                currentPhase = AuditPhase.WaitingForLogin;
                Debug.Log($"[NORBELOR PROFILER] Armed. Waiting for ActiveGameplay + {warmupDelaySeconds:F1}s login blockout before sampling...");
            }
        }

        private void HandleServerVitalsUpdated(EngineVitalsData data)
        {
            latestServerVitals = data;
            hasServerVitals = true;
        }

        private void HandleNetworkStateChanged(EngineConnectionState state, string message)
        {
            // A new configuration stage restarts the login footprint baseline.
            if (state == EngineConnectionState.Stage1_Config)
            {
                preLoginMemoryBytes = GC.GetTotalMemory(false);
                loginStartTimestamp = Time.realtimeSinceStartup;
            }
            else if (state == EngineConnectionState.ActiveGameplay)
            {
                if (currentPhase == AuditPhase.WaitingForLogin)
                {
                    EnterWarmupPhase();
                }
            }
            else if (state == EngineConnectionState.LoginPrompt || state == EngineConnectionState.Disconnected)
            {
                // Suppression is released only if a sample was in progress. The progress counters
                // are cleared, but the other accumulators wait for BeginAudit to reset them.
                if (currentPhase == AuditPhase.Recording && NORBELOREngineAPI.IsGuiSuppressed)
                {
                    NORBELOREngineAPI.SetGuiSuppressed(false);
                }
                currentPhase = AuditPhase.WaitingForLogin;
                warmupTimeRemaining = 0f;
                framesRecorded = 0;
            }
        }

        private void EnterWarmupPhase()
        {
            currentPhase = AuditPhase.PostLoginWarmup;
            // Floors the countdown at 0.1 s, so a zero or negative setting still waits at least
            // one frame before sampling.
            warmupTimeRemaining = Mathf.Max(0.1f, warmupDelaySeconds);
            Debug.Log($"[NORBELOR PROFILER] ActiveGameplay detected. Blocking out initial {warmupTimeRemaining:F1}s for world/bundle stabilization...");
        }

        /// <summary>
        /// Public entry point that resets every accumulator and starts recording immediately. It is
        /// also reached from the F4 key, which restarts a sample in progress or runs a new one
        /// after completion.
        /// </summary>
        public void BeginAudit()
        {
            // Callers may change sampleFrameCount after Awake, so the buffer is resized here
            // before Update indexes it.
            if (frameTimeSamples == null || frameTimeSamples.Length != sampleFrameCount)
            {
                frameTimeSamples = new float[sampleFrameCount];
            }

            if (suppressImGuiDuringAudit)
            {
                NORBELOREngineAPI.SetGuiSuppressed(true);
            }

            // Taken before any optional collection, so that the onboarding footprint includes
            // garbage still live after warmup.
            postWarmupMemoryBytes = GC.GetTotalMemory(false);

            if (collectGcBeforeSample)
            {
                GC.Collect();
            }

            currentPhase = AuditPhase.Recording;
            framesRecorded = 0;
            minFrameTimeMs = float.MaxValue;
            maxFrameTimeMs = 0f;
            maxFrameIndex = 0;
            totalFrameTimeMs = 0.0;
            totalFrameDeltaDiffMs = 0.0;
            prevFrameTimeMs = 0f;

            hitchesOver20Ms = 0;
            hitchesOver33Ms = 0;
            hitchesOver100Ms = 0;

            // Collection counts are cumulative since process start, so they are stored here and
            // subtracted in FinishAudit.
            gcGen0Start = GetSafeGcCount(0);
            gcGen1Start = GetSafeGcCount(1);
            gcGen2Start = GetSafeGcCount(2);
            startMemoryBytes = GC.GetTotalMemory(false);
            // Seeding the previous value with the start value makes the first recorded frame's
            // delta measure only that frame.
            prevFrameMemoryBytes = startMemoryBytes;

            accumulatedAllocBytes = 0L;
            maxSingleFrameAllocBytes = 0L;
            maxAllocFrameIndex = 0;
            framesWithAllocations = 0;

            pingSumMs = 0f;
            pingMaxMs = 0f;
            jitterSumMs = 0f;
            jitterMaxMs = 0f;

            Debug.Log($"[NORBELOR PROFILER] 10s Login Blockout complete. Recording {sampleFrameCount} steady-state frames...");
        }

        /// <summary>
        /// Returns 0 for a generation above GC.MaxGeneration instead of querying it, so both the
        /// start and end counts for that generation are 0 and its reported delta is 0.
        /// </summary>
        private static int GetSafeGcCount(int generation)
        {
            if (generation > GC.MaxGeneration) return 0;
            return GC.CollectionCount(generation);
        }

        private void Update()
        {
            // F4 is checked before the phase logic, so it starts an audit from any phase,
            // including the wait for login.
            if (Keyboard.current != null && Keyboard.current.f4Key.wasPressedThisFrame)
            {
                BeginAudit();
                return;
            }

            if (currentPhase == AuditPhase.WaitingForLogin)
            {
                // Polling covers a missed or early state event.
                if (NORBELORNetworkManager.Instance != null && NORBELORNetworkManager.Instance.currentState == EngineConnectionState.ActiveGameplay)
                {
                    EnterWarmupPhase();
                }
                return;
            }

            if (currentPhase == AuditPhase.PostLoginWarmup)
            {
                // Leaving ActiveGameplay during the blockout abandons it. When login returns,
                // EnterWarmupPhase restarts the full delay.
                if (NORBELORNetworkManager.Instance != null && NORBELORNetworkManager.Instance.currentState != EngineConnectionState.ActiveGameplay)
                {
                    currentPhase = AuditPhase.WaitingForLogin;
                    return;
                }

                warmupTimeRemaining -= Time.unscaledDeltaTime;
                if (warmupTimeRemaining <= 0f)
                {
                    BeginAudit();
                }
                return;
            }

            if (currentPhase != AuditPhase.Recording) return;

            // Unscaled delta keeps frame times real even when the game is paused or slowed through
            // timeScale.
            float frameMs = Time.unscaledDeltaTime * 1000f;
            // The write stays within bounds because FinishAudit ends recording when framesRecorded
            // reaches the array length.
            frameTimeSamples[framesRecorded] = frameMs;

            if (frameMs < minFrameTimeMs) minFrameTimeMs = frameMs;
            if (frameMs > maxFrameTimeMs)
            {
                maxFrameTimeMs = frameMs;
                maxFrameIndex = framesRecorded;
            }

            if (framesRecorded > 0)
            {
                totalFrameDeltaDiffMs += Math.Abs(frameMs - prevFrameTimeMs);
            }
            prevFrameTimeMs = frameMs;

            totalFrameTimeMs += frameMs;

            // The thresholds nest, so a 120 ms frame increments all three counters.
            if (frameMs > 20.0f) hitchesOver20Ms++;
            if (frameMs > 33.33f) hitchesOver33Ms++;
            if (frameMs > 100.0f) hitchesOver100Ms++;

            // Example: heap readings 1000, 1500, 1200 and 1400 bytes give deltas of +500, -300 and
            // +200. That makes 700 bytes gross across 2 allocating frames, with the peak of 500 at
            // the first of them.
            long currentMemoryBytes = GC.GetTotalMemory(false);
            long allocDelta = currentMemoryBytes - prevFrameMemoryBytes;
            if (allocDelta > 0)
            {
                accumulatedAllocBytes += allocDelta;
                framesWithAllocations++;
                if (allocDelta > maxSingleFrameAllocBytes)
                {
                    maxSingleFrameAllocBytes = allocDelta;
                    maxAllocFrameIndex = framesRecorded;
                }
            }
            prevFrameMemoryBytes = currentMemoryBytes;

            // Ping and jitter are sampled once per frame, so slower frames weigh less per second
            // in the averages than faster ones.
            float currentPing = NORBELOREngineAPI.CurrentPingMs;
            float currentJitter = NORBELOREngineAPI.CurrentJitterMs;
            pingSumMs += currentPing;
            jitterSumMs += currentJitter;
            if (currentPing > pingMaxMs) pingMaxMs = currentPing;
            if (currentJitter > jitterMaxMs) jitterMaxMs = currentJitter;

            framesRecorded++;

            // Frames are counted after all of a frame's stats are stored, so recording stops after
            // exactly sampleFrameCount frames.
            if (framesRecorded >= sampleFrameCount)
            {
                FinishAudit();
            }
        }

        /// <summary>
        /// Called once per sample. Setting the phase first stops Update from adding more frames,
        /// and everything after that only reads the accumulators, sorts the buffer and builds the
        /// report.
        /// </summary>
        private void FinishAudit()
        {
            currentPhase = AuditPhase.Completed;

            int gen0Collections = GetSafeGcCount(0) - gcGen0Start;
            int gen1Collections = GetSafeGcCount(1) - gcGen1Start;
            int gen2Collections = GetSafeGcCount(2) - gcGen2Start;

            long endMemoryBytes = GC.GetTotalMemory(false);

            // GUI is restored before the report is built, so it comes back even if the file write
            // below throws.
            if (NORBELOREngineAPI.IsGuiSuppressed)
            {
                NORBELOREngineAPI.SetGuiSuppressed(false);
            }

            long netManagedDriftBytes = endMemoryBytes - startMemoryBytes;
            // Clamped at zero because a collection during warmup can make the heap smaller than it
            // was before login.
            long loginOnboardingBytes = Math.Max(0L, postWarmupMemoryBytes - preLoginMemoryBytes);
            float totalSampleTimeSeconds = (float)(totalFrameTimeMs * 0.001);
            float avgFrameTimeMs = (float)(totalFrameTimeMs / framesRecorded);
            float fps = avgFrameTimeMs > 0.0001f ? (1000f / avgFrameTimeMs) : 0f;
            // Mean absolute change between consecutive frames. For example, frames of 16, 18 and
            // 16 ms give diffs of 2 and 2 over 2 pairs, which is 2 ms.
            float jitterMs = framesRecorded > 1 ? (float)(totalFrameDeltaDiffMs / (framesRecorded - 1)) : 0f;

            // Sorts in place, so frameTimeSamples no longer holds frame order after this call.
            // maxFrameIndex was captured before the sort.
            Array.Sort(frameTimeSamples, 0, framesRecorded);
            float p50 = frameTimeSamples[framesRecorded / 2];
            // Nearest-rank percentiles on the ascending array. With 600 frames, P50 is index 300,
            // P95 index 570 and P99 index 594. The clamp keeps small samples in range.
            float p95 = frameTimeSamples[Mathf.Clamp((int)(framesRecorded * 0.95f), 0, framesRecorded - 1)];
            float p99 = frameTimeSamples[Mathf.Clamp((int)(framesRecorded * 0.99f), 0, framesRecorded - 1)];

            // The 1% low averages the slowest framesRecorded/100 frames, never fewer than one. For
            // 600 frames those are sorted indices 594 to 599, and an average of 40 ms reports 25
            // FPS.
            int p1Count = Mathf.Max(1, framesRecorded / 100);
            double p1Sum = 0.0;
            for (int i = framesRecorded - p1Count; i < framesRecorded; i++)
            {
                p1Sum += frameTimeSamples[i];
            }
            float p1AvgMs = (float)(p1Sum / p1Count);
            float p1LowFps = p1AvgMs > 0.0001f ? (1000f / p1AvgMs) : 0f;

            // Per-second rate uses the summed frame times, not wall-clock time, as the elapsed
            // duration.
            float allocKbPerFrame = (accumulatedAllocBytes / 1024f) / framesRecorded;
            float allocKbPerSecond = totalSampleTimeSeconds > 0.001f ? (accumulatedAllocBytes / 1024f) / totalSampleTimeSeconds : 0f;

            float avgPingMs = pingSumMs / framesRecorded;
            float avgJitterMs = jitterSumMs / framesRecorded;
            // Buffer estimate is average ping plus average jitter with a 133 ms floor. For
            // example, 100 ms and 20 ms give 133, while 150 ms and 20 ms give 170.
            float currentAdaptiveBufferMs = Mathf.Max(133f, avgPingMs + avgJitterMs);

            // Integer division truncates these to whole MB, so 1.9 MB reads as 1.
            long monoUsed = Profiler.GetMonoUsedSizeLong() / (1024 * 1024);
            long monoHeap = Profiler.GetMonoHeapSizeLong() / (1024 * 1024);
            long totalAlloc = Profiler.GetTotalAllocatedMemoryLong() / (1024 * 1024);
            long totalRes = Profiler.GetTotalReservedMemoryLong() / (1024 * 1024);
            long gpuDriver = Profiler.GetAllocatedMemoryForGraphicsDriver() / (1024 * 1024);

            StringBuilder report = new StringBuilder(2048);
            report.AppendLine("================================================================================");
            report.AppendLine("                 NORBELOR CORE CLIENT-SIDE METABOLIC REPORT (v2.0)                   ");
            report.AppendLine("================================================================================");
            report.AppendLine($"Audit Mode             : Steady-State Gameplay ({warmupDelaySeconds:F1}s Login Blockout Applied)");
            report.AppendLine($"Sample Window          : {framesRecorded} Frames ({totalSampleTimeSeconds:F2}s Elapsed) | Press [F4] to Re-Run");
            report.AppendLine("--------------------------------------------------------------------------------");
            report.AppendLine(" [1] FRAME PACING, PERCENTILES & HITCH DISTRIBUTION");
            report.AppendLine($"Average Frame Time     : {avgFrameTimeMs:F2} ms ({fps:F1} FPS)");
            report.AppendLine($"1% Low FPS (Smoothness): {p1LowFps:F1} FPS ({p1AvgMs:F2} ms avg worst 1%)");
            report.AppendLine($"Percentiles (P50/95/99): P50: {p50:F2} ms | P95: {p95:F2} ms | P99: {p99:F2} ms");
            report.AppendLine($"Min / Max Frame Time   : {minFrameTimeMs:F2} ms / {maxFrameTimeMs:F2} ms (Max at Frame #{maxFrameIndex})");
            report.AppendLine($"Frame-to-Frame Jitter  : ±{jitterMs:F2} ms");
            report.AppendLine($"Hitch Breakdown        : >20ms: {hitchesOver20Ms} | >33.3ms: {hitchesOver33Ms} | >100ms: {hitchesOver100Ms}");
            report.AppendLine("--------------------------------------------------------------------------------");
            report.AppendLine(" [2] GARBAGE COLLECTION & MANAGED HEAP FORENSICS");
            report.AppendLine($"GC Sweeps (Gen 0/1/2)  : Gen 0: {gen0Collections} | Gen 1: {gen1Collections} | Gen 2: {gen2Collections} (MaxGen: {GC.MaxGeneration})");
            report.AppendLine($"Net Managed Heap Drift : {netManagedDriftBytes / 1024f:F2} KB (Start: {startMemoryBytes / 1024f:F0} KB -> End: {endMemoryBytes / 1024f:F0} KB)");
            report.AppendLine($"Gross Steady Alloc     : {accumulatedAllocBytes / 1024f:F2} KB ({allocKbPerFrame:F2} KB/frame | {allocKbPerSecond:F2} KB/sec)");
            report.AppendLine($"Allocating Frames      : {framesWithAllocations} / {framesRecorded} Frames ({(framesWithAllocations * 100f / framesRecorded):F1}%)");
            report.AppendLine($"Peak Single-Frame Alloc: {maxSingleFrameAllocBytes / 1024f:F2} KB (at Frame #{maxAllocFrameIndex})");
            report.AppendLine($"Onboarding Heap Footprint (Pre-Blockout) : {loginOnboardingBytes / 1024f:F2} KB");
            report.AppendLine("--------------------------------------------------------------------------------");
            report.AppendLine(" [3] MEMORY TOPOGRAPHY (MONO / NATIVE / GPU)");
            report.AppendLine($"Mono Managed Memory    : {monoUsed} MB Used / {monoHeap} MB Reserved Heap");
            report.AppendLine($"Unity Native Memory    : {totalAlloc} MB Allocated / {totalRes} MB Reserved");
            report.AppendLine($"GPU Driver Memory      : {gpuDriver} MB");
            report.AppendLine("--------------------------------------------------------------------------------");
            report.AppendLine(" [4] NETWORK TRANSPORT & SERVER SSOT CORRELATION");
            report.AppendLine($"Wire RTT (Ping)        : Avg: {avgPingMs:F1} ms | Peak: {pingMaxMs:F1} ms");
            report.AppendLine($"Wire Jitter            : Avg: ±{avgJitterMs:F1} ms | Peak: ±{jitterMaxMs:F1} ms");
            report.AppendLine($"Adaptive Buffer Target : {currentAdaptiveBufferMs:F1} ms");
            // Uses the last vitals received, whenever they arrived, not values averaged over the
            // sample window.
            if (hasServerVitals)
            {
                report.AppendLine($"Server World Population: {latestServerVitals.entities} Total ({latestServerVitals.humans} Humans / {latestServerVitals.bots} Bots)");
                report.AppendLine($"Server Tick & Pulse    : {latestServerVitals.frames} Hz | Metabolic Pulse: {latestServerVitals.metabolic:F4} ms | RAM: {latestServerVitals.ram:F1} MB");
            }
            report.AppendLine("================================================================================");

            string finalReport = report.ToString();
            Debug.Log(finalReport);

            if (dumpToFileOnCompletion)
            {
                // The path resolves one directory above Application.dataPath, and each run
                // overwrites the previous report.
                string filepath = System.IO.Path.Combine(Application.dataPath, "../ClientMetabolicReport.txt");
                System.IO.File.WriteAllText(filepath, finalReport);
                Debug.Log($"[NORBELOR PROFILER] Saved report to {filepath}");
            }
        }
    }
}
