using System;
using UnityEngine;
using TMPro;
using BraneVia.SDK;

/// <summary>
/// The demo's start, in place of the Unity scene: builds the objects the demo needs and runs the
/// player loop on the commands typed on standard input.
/// </summary>
public static class DemoStart
{
    public static void Main()
    {
        Launch();
        EngineLoop.Run(Console.In, Console.Out);
    }

    /// <summary>
    /// Runs the engine's load-time statics once, then builds the scene.
    /// </summary>
    public static void Launch()
    {
        EngineLoop.Boot(typeof(DemoStart).Assembly);

        // Prefabs sit under an inactive holder, so, like assets, they never wake themselves.
        Transform prefabs = new GameObject("Prefabs").transform;
        prefabs.gameObject.SetActive(false);

        // The player's own layer is Ignore Raycast, which the physics debugger's rays skip.
        GameObject player = Prefab("Player", prefabs, typeof(CharacterController), typeof(NORBELORNetworkIdentity), typeof(NORBELORPlayerController), typeof(NORBELORPhysicsDebugger), typeof(EntityNameplate));
        player.layer = 2;
        GameObject bot = Prefab("Bot", prefabs, typeof(NORBELORNetworkIdentity), typeof(EntityNameplate));
        GameObject vehicle = Prefab("Vehicle", prefabs, typeof(NORBELORNetworkIdentity));
        Prefab("Passenger Socket", vehicle.transform).transform.localPosition = new Vector3(0f, 1f, 0f);
        GameObject nameplateUI = Prefab("Nameplate UI", prefabs, typeof(RectTransform));
        Prefab("Label", nameplateUI.transform, typeof(RectTransform), typeof(TextMeshProUGUI));

        GameObject runtime = new GameObject("NORBELOR Runtime");
        NORBELOREngineConfig config = runtime.AddComponent<NORBELORNetworkManager>().EngineConfig;
        config.prefabCatalog = new[] { player, bot, vehicle };
        config.nameplateUIPrefab = nameplateUI;
        runtime.AddComponent<NORBELORScreenSpaceUIManager>();
        runtime.AddComponent<NORBELORDemoHUD>();
        runtime.AddComponent<DemoEnvironmentBridge>();
        runtime.AddComponent<NORBELORClientProfilerReport>();
        runtime.AddComponent<GarbageCollectionMonitor>();

        new GameObject("Main Camera", typeof(Camera), typeof(SpectatorCamera)).transform.position = new Vector3(256f, 20f, 700f);

        GameObject floor = new GameObject("Floor", typeof(BoxCollider));
        floor.transform.position = new Vector3(256f, -0.5f, 744f);
        floor.GetComponent<BoxCollider>().size = new Vector3(512f, 1f, 512f);
    }

    /// <summary>
    /// A blank placeholder object under parent, its components added once it is there.
    /// </summary>
    private static GameObject Prefab(string name, Transform parent, params Type[] components)
    {
        bool isRect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
        GameObject go = isRect ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
        go.transform.SetParent(parent, false);
        foreach (Type type in components)
        {
            if (type != typeof(RectTransform))
            {
                go.AddComponent(type);
            }
        }
        return go;
    }
}
