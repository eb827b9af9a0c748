using UnityEngine;

namespace BraneVia.SDK
{
    /// <summary>
    /// World and connection settings, loaded from Resources/NORBELOREngineConfig and overwritten
    /// by the server's CFG line at login. The prefab catalog and nameplate prefab are handed in by
    /// the scene.
    /// </summary>
    public class NORBELOREngineConfig : ScriptableObject
    {
        [Header("World Grid")]
        public float zoneSize = 64f;
        public int gridCols = 8;
        public int gridRows = 8;
        public float worldMaxZ = 1000f;
        public float maxFlightCeiling = 400f;

        [Header("Kinematics")]
        public float maxGroundedSpeed = 12f;
        public float playerPivotOffset = 0f;
        public float zAxisBias = 500f;

        [Header("Connection")]
        public int serverPort = 7777;
        public string defaultServerIP = "127.0.0.1";

        [Header("Prefabs")]
        public GameObject nameplateUIPrefab;
        [Tooltip("Indexed by prefab id.")]
        public GameObject[] prefabCatalog = new GameObject[0];
        public PrefabPrefixRoute[] prefixRoutes = new PrefabPrefixRoute[0];

        /// <summary>
        /// Nameplates prewarmed by the screen-space UI manager.
        /// </summary>
        public int TotalPoolCapacity { get; set; } = 525;
    }
}
