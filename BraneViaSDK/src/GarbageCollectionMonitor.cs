using System;
using UnityEngine;
using UnityEngine.Profiling;

namespace BraneVia.SDK
{
    /// <summary>
    /// Monitors allocation metrics and .NET Garbage Collector generational frequency to pre-empt sweep pauses.
    /// Keep on a persistent management runtime instance to gather operational references.
    /// </summary>
    public class GarbageCollectionMonitor : MonoBehaviour
    {
        /// <summary>
        /// Multiplying by this converts a byte count to mebibytes, so 10,485,760 bytes reads as
        /// 10.0.
        /// </summary>
        private const float BYTES_TO_MB = 1f / (1024f * 1024f);

        [Header("Telemetry Settings")]
        [SerializeField, Tooltip("Time interval between memory snapshots in seconds.")]
        private float reportInterval = 5.0f; 
        
        /// <summary>
        /// Seconds gathered since the last audit; reset to zero, not reduced by the interval, so
        /// leftover time past the threshold is dropped.
        /// </summary>
        private float timer = 0f;

        // Internal tracking states for differential calculations
        private int lastGen0Count = 0;
        private int lastGen1Count = 0;
        private int lastGen2Count = 0;

        // Runtime metrics (Read-only public telemetry properties)
        public int LastDeltaGen0 { get; private set; } = 0;
        public int LastDeltaGen1 { get; private set; } = 0;
        public int LastDeltaGen2 { get; private set; } = 0;
        
        public float ManagedHeapMB { get; private set; } = 0f;
        public float AllocatedOSMB { get; private set; } = 0f;
        public float ReservedOSMB { get; private set; } = 0f;

        /// <summary>
        /// Baselines are taken here so the first audit reports only collections that happened after
        /// this component started, not the whole process history.
        /// </summary>
        private void Start()
        {
            // Initialize tracking baselines upon activation
            lastGen0Count = GC.CollectionCount(0);
            lastGen1Count = GC.CollectionCount(1);
            lastGen2Count = GC.CollectionCount(2);
        }

        private void Update()
        {
            timer += Time.deltaTime;
            // At most one audit runs per frame, and a frame longer than the interval still
            // triggers only one.
            if (timer >= reportInterval)
            {
                timer = 0f;
                ExecuteMemoryAudit();
            }
        }

        /// <summary>
        /// Deltas count collections per generation since the previous audit; a collection of a
        /// higher generation also counts toward the lower ones, so Gen0 is usually at least Gen2.
        /// </summary>
        private void ExecuteMemoryAudit()
        {
            int currentGen0 = GC.CollectionCount(0);
            int currentGen1 = GC.CollectionCount(1);
            int currentGen2 = GC.CollectionCount(2);

            // Calculate deltas over the reporting window
            LastDeltaGen0 = currentGen0 - lastGen0Count;
            LastDeltaGen1 = currentGen1 - lastGen1Count;
            LastDeltaGen2 = currentGen2 - lastGen2Count;

            // Fetch raw memory baselines
            ManagedHeapMB = GC.GetTotalMemory(false) * BYTES_TO_MB;
            // These two report Unity's native allocator figures, separate from the managed heap
            // value above.
            AllocatedOSMB = Profiler.GetTotalAllocatedMemoryLong() * BYTES_TO_MB;
            ReservedOSMB = Profiler.GetTotalReservedMemoryLong() * BYTES_TO_MB;

            // Shift state markers forward
            lastGen0Count = currentGen0;
            lastGen1Count = currentGen1;
            lastGen2Count = currentGen2;
        }
    }
}
