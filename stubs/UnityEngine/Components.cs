// Stand-in for Unity: camera, audio listener, animator, canvas and text, textures, and box physics
// with a CharacterController, written from the project's callers. Nothing is rendered: the camera
// only projects points to the 1920x1080 screen.
using System;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        /// <summary>
        /// The first enabled camera on an active object.
        /// </summary>
        public static Camera main => Scene.objects.Where(o => o.activeInHierarchy).Select(o => o.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);

        /// <summary>
        /// A 60 degree vertical perspective: pixels from the bottom-left, z the depth along the
        /// view axis.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = transform.rotation.Inverse() * (position - transform.position);
            float focal = Screen.height * 0.5f / (float)Math.Tan(30.0 * Math.PI / 180.0);
            return new Vector3(Screen.width * 0.5f + local.x * focal / local.z, Screen.height * 0.5f + local.y * focal / local.z, local.z);
        }
    }

    public class AudioListener : Behaviour
    {
    }

    /// <summary>
    /// Keeps the parameters it is given; there is no animation to drive.
    /// </summary>
    public class Animator : Behaviour
    {
        public bool applyRootMotion;
        private readonly System.Collections.Generic.Dictionary<int, float> parameters = new System.Collections.Generic.Dictionary<int, float>();

        public static int StringToHash(string name) => name.Aggregate(17, (h, c) => h * 31 + c);
        public void SetInteger(int id, int value) => parameters[id] = value;
        public void SetFloat(int id, float value) => parameters[id] = value;
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public bool overrideSorting;
        public bool pixelPerfect;
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }

    public struct LayerMask
    {
        private static readonly string[] builtInLayers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
        public static string LayerToName(int layer) => layer >= 0 && layer < builtInLayers.Length ? builtInLayers[layer] : "";
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    /// <summary>
    /// The callers only ask whether something was hit.
    /// </summary>
    public struct RaycastHit
    {
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    /// <summary>
    /// An axis-aligned box: its rotation is not taken into account.
    /// </summary>
    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        internal void GetBounds(out Vector3 min, out Vector3 max)
        {
            Vector3 mid = transform.position + center;
            Vector3 s = Vector3.Scale(size, transform.lossyScale);
            Vector3 half = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)) * 0.5f;
            min = mid - half;
            max = mid + half;
        }

        internal static BoxCollider[] Active() => Scene.objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<BoxCollider>()).Where(b => b.enabled).ToArray();
    }

    /// <summary>
    /// A point at the transform's position (the feet): moving down, it stops on the top of a box
    /// it is above and is then grounded.
    /// </summary>
    public class CharacterController : Collider
    {
        public bool isGrounded { get; private set; }

        public void Move(Vector3 motion)
        {
            if (!enabled)
            {
                return;
            }
            Vector3 from = transform.position;
            Vector3 to = from + motion;
            isGrounded = false;
            foreach (BoxCollider box in BoxCollider.Active())
            {
                box.GetBounds(out Vector3 min, out Vector3 max);
                bool above = to.x >= min.x && to.x <= max.x && to.z >= min.z && to.z <= max.z && from.y >= max.y - 0.01f;
                if (motion.y <= 0f && above && to.y <= max.y)
                {
                    to.y = max.y;
                    isGrounded = true;
                }
            }
            transform.position = to;
        }
    }

    public static class Physics
    {
        /// <summary>
        /// Transforms are read directly, so there is nothing to sync.
        /// </summary>
        public static void SyncTransforms()
        {
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            float[] o = { origin.x, origin.y, origin.z }, d = { dir.x, dir.y, dir.z };
            foreach (BoxCollider box in BoxCollider.Active().Where(b => (layerMask & (1 << b.gameObject.layer)) != 0))
            {
                box.GetBounds(out Vector3 min, out Vector3 max);
                float[] lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
                // Slab test: the ray is inside the box between the latest entry and earliest exit.
                float near = 0f, far = maxDistance;
                for (int axis = 0; axis < 3; axis++)
                {
                    if (Math.Abs(d[axis]) < 1e-8f)
                    {
                        far = o[axis] < lo[axis] || o[axis] > hi[axis] ? -1f : far;
                        continue;
                    }
                    float t1 = (lo[axis] - o[axis]) / d[axis], t2 = (hi[axis] - o[axis]) / d[axis];
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                if (near <= far)
                {
                    return true;
                }
            }
            return false;
        }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : Behaviour
    {
    }

    public class GraphicRaycaster : Behaviour
    {
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text = "";
    }
}
