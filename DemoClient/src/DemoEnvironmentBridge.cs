/*
 * While enabled, this handles each engine entity-spawn event. A local entity becomes the spectator
 * camera's target, and any nameplate under the spawned proxy gets its id and display name.
 */
using UnityEngine;
using BraneVia.SDK;

public class DemoEnvironmentBridge : MonoBehaviour
{
    private void OnEnable()
    {
        NORBELOREngineAPI.OnEntitySpawned += HandleEntitySpawned;
    }

    private void OnDisable()
    {
        NORBELOREngineAPI.OnEntitySpawned -= HandleEntitySpawned;
    }

    private void HandleEntitySpawned(string eid, GameObject proxy, bool isLocal)
    {
        if (isLocal)
        {
            SpectatorCamera cam = Camera.main?.GetComponent<SpectatorCamera>();
            if (cam != null)
            {
                cam.SetTargetPlayer(proxy.transform);
            }
        }

        // The search includes inactive children, so a nameplate on a disabled child still gets set
        // up.
        EntityNameplate nameplate = proxy.GetComponentInChildren<EntityNameplate>(true);
        if (nameplate != null)
        {
            NORBELORNetworkIdentity id = proxy.GetComponent<NORBELORNetworkIdentity>();
            if (id != null)
            {
                nameplate.Setup(eid, id.DisplayName);
            }
        }
    }
}
