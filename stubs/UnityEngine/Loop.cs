// Stand-in for Unity: the scene and its player loop (Awake, OnEnable, Start, Update, LateUpdate,
// OnGUI, OnDisable, OnDestroy), paced at 60 frames a second in real time and driven by the typed
// commands of the README.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using TMPro;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    internal static class Scene
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static bool building;

        internal static void Register(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                mb.Bind();
                int last = behaviours.FindLastIndex(b => b.executionOrder <= mb.executionOrder);
                behaviours.Insert(last + 1, mb);
            }
        }

        /// <summary>
        /// An exception in a script is logged and the frame goes on, as in Unity.
        /// </summary>
        internal static void Call(Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e is TargetInvocationException t ? t.InnerException : e);
            }
        }

        internal static void Wake(Component c)
        {
            if (c is not Behaviour b || c.destroyed)
            {
                return;
            }
            MonoBehaviour mb = c as MonoBehaviour;
            if (!b.awoken)
            {
                b.awoken = true;
                Call(mb?.awake);
            }
            if (mb != null && !mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy)
            {
                Call(mb.onEnable);
            }
        }

        internal static void Activate(GameObject go)
        {
            if (!go.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in go.components.ToArray())
            {
                Wake(c);
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                Activate(child.gameObject);
            }
        }

        internal static void Deactivate(GameObject go)
        {
            if (!go.activeInHierarchy)
            {
                return;
            }
            foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().ToArray())
            {
                if (mb.awoken && mb.enabled)
                {
                    Call(mb.onDisable);
                }
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                Deactivate(child.gameObject);
            }
        }

        internal static void FlushDestroy()
        {
            while (pendingDestroy.Count > 0)
            {
                Object[] batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object o in batch)
                {
                    DestroyNow(o);
                }
            }
        }

        private static void DestroyNow(Object o)
        {
            if (o.destroyed)
            {
                return;
            }
            if (o is GameObject go)
            {
                Deactivate(go);
                go.transform.parent?.children.Remove(go.transform);
                DestroyTree(go);
            }
            else if (o is Component c)
            {
                if (c is MonoBehaviour mb && mb.awoken)
                {
                    if (mb.enabled && c.gameObject.activeInHierarchy)
                    {
                        Call(mb.onDisable);
                    }
                    Call(mb.onDestroy);
                    behaviours.Remove(mb);
                }
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else
            {
                o.destroyed = true;
            }
        }

        private static void DestroyTree(GameObject go)
        {
            foreach (Transform child in go.transform.children.ToArray())
            {
                DestroyTree(child.gameObject);
            }
            foreach (Component c in go.components)
            {
                if (c is MonoBehaviour mb)
                {
                    if (mb.awoken)
                    {
                        Call(mb.onDestroy);
                    }
                    behaviours.Remove(mb);
                }
                c.destroyed = true;
            }
            go.destroyed = true;
            objects.Remove(go);
        }

        internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            bool wasBuilding = building;
            building = true;
            Type[] types = source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes;
            GameObject copy = new GameObject(source.name, types) { layer = source.layer };
            copy.active = source.activeSelf;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component c in source.components.Where(c => c is not Transform))
            {
                map[c] = copy.AddComponent(c.GetType());
            }
            foreach (Transform child in source.transform.children)
            {
                CloneTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            }
            building = wasBuilding;
            return copy;
        }

        internal static void CopySerializedFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Transform)
            {
                return;
            }
            if (from is Behaviour b)
            {
                ((Behaviour)to).enabled = b.enabled;
            }
            for (Type t = from.GetType(); t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Any public or [SerializeField] field that is not readonly is copied as is.
                    // Only references into the cloned tree are remapped, and arrays get a new
                    // shallow copy. Unity also skips [NonSerialized] fields and fields of types it
                    // cannot serialize, such as dictionaries. It also gives the clone its own deep
                    // copies of serialized lists and nested serializable objects.
                    bool serialized = (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly;
                    if (!serialized)
                    {
                        continue;
                    }
                    object value = f.GetValue(from);
                    if (value is Object o && map.TryGetValue(o, out Object mapped))
                    {
                        value = mapped;
                    }
                    else if (value is Array array)
                    {
                        value = array.Clone();
                    }
                    f.SetValue(to, value);
                }
            }
        }
    }

    /// <summary>
    /// The player loop and the typed commands that drive it.
    /// </summary>
    public static class EngineLoop
    {
        private const double FRAME_SECONDS = 1.0 / 60.0;
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static double lastFrameAt = -1.0;
        private static bool booted;

        private static readonly Dictionary<string, string> keyNames = new[]
        {
            "Enter", "Escape", "Backspace", "F3", "F4", "F8", "C", "Y", "N", "Space", "W", "A", "S", "D", "Q", "E", "LeftShift"
        }.ToDictionary(k => k, StringComparer.OrdinalIgnoreCase);

        internal static double Now => clock.Elapsed.TotalSeconds;

        /// <summary>
        /// Runs every [RuntimeInitializeOnLoadMethod] static of the program and the assemblies it
        /// references, once, before the scene is built.
        /// </summary>
        public static void Boot(Assembly program)
        {
            if (booted)
            {
                return;
            }
            booted = true;
            var assemblies = new List<Assembly> { program };
            assemblies.AddRange(program.GetReferencedAssemblies().Select(Assembly.Load));
            foreach (Type type in assemblies.SelectMany(a => a.GetTypes()))
            {
                foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // Every marked method runs here, before the scene is built, whatever load type
                    // it asks for. In Unity, methods with the default load type run only after the
                    // first scene has loaded and its objects have had Awake.
                    if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)))
                    {
                        Scene.Call(() => m.Invoke(null, null));
                    }
                }
            }
        }

        private static bool Runnable(MonoBehaviour mb) => !mb.destroyed && mb.awoken && mb.enabled && mb.gameObject.activeInHierarchy;

        public static void RunFrame()
        {
            double now = Now;
            if (lastFrameAt >= 0.0 && now < lastFrameAt + FRAME_SECONDS)
            {
                Thread.Sleep(TimeSpan.FromSeconds(lastFrameAt + FRAME_SECONDS - now));
                now = Now;
            }
            Time.Advance(lastFrameAt < 0.0 ? (float)FRAME_SECONDS : (float)Math.Min(now - lastFrameAt, 1.0 / 3.0));
            lastFrameAt = now;

            foreach (MonoBehaviour mb in Scene.behaviours.ToArray())
            {
                if (Runnable(mb) && !mb.started)
                {
                    mb.started = true;
                    Scene.Call(mb.start);
                }
            }
            RunPhase(mb => mb.update);
            Scene.FlushDestroy();
            RunPhase(mb => mb.lateUpdate);
            Scene.FlushDestroy();
            // Unity calls OnGUI at least twice a frame, for layout and repaint, plus once for each
            // input event. Here it runs once, or twice when the frame has a click, typed text or
            // Backspace.
            if (GUI.HasInput)
            {
                RunOnGUI();
                GUI.EndInput();
            }
            RunOnGUI();
            GUI.EndFrame();
            Scene.FlushDestroy();
            InputState.EndFrame();
        }

        /// <summary>
        /// Runs one message on every started, enabled and active script, in execution order.
        /// </summary>
        private static void RunPhase(Func<MonoBehaviour, Action> message)
        {
            foreach (MonoBehaviour mb in Scene.behaviours.ToArray())
            {
                if (Runnable(mb) && mb.started && message(mb) != null)
                {
                    Scene.Call(message(mb));
                }
            }
        }

        private static void RunOnGUI() => RunPhase(mb => mb.onGUI == null ? null : () =>
        {
            GUI.ResetState(mb);
            mb.onGUI();
        });

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                RunFrame();
            }
        }

        /// <summary>
        /// Destroys every object of the scene now, as closing the program or loading an empty
        /// scene would.
        /// </summary>
        public static void UnloadScene()
        {
            foreach (GameObject go in Scene.objects.Where(o => o.transform.parent == null).ToArray())
            {
                Object.Destroy(go);
            }
            Scene.FlushDestroy();
            GUI.FocusControl(null);
        }

        /// <summary>
        /// Reads one command a line and runs frames in between, until quit or the end of input.
        /// </summary>
        public static void Run(TextReader input, TextWriter output)
        {
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    lines.Add(line);
                }
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            RunFrame();
            while (true)
            {
                if (lines.TryTake(out string line))
                {
                    if (!Execute(line, output))
                    {
                        return;
                    }
                }
                else if (lines.IsCompleted && Execute("quit", output))
                {
                    RunFrame();
                }
                else if (!lines.IsCompleted)
                {
                    RunFrame();
                }
                else
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Runs one typed command; false once the program has quit.
        /// </summary>
        public static bool Execute(string line, TextWriter output)
        {
            string[] p = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0)
            {
                return true;
            }
            float Arg(int i, float fallback) => p.Length > i && float.TryParse(p[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : fallback;
            switch (p[0].ToLowerInvariant())
            {
                case "wait":
                    RunFrames((int)Arg(1, 1));
                    break;
                case "click":
                    InputState.pointer = new Vector2(Arg(1, 0), Screen.height - Arg(2, 0));
                    GUI.click = new Vector2(Arg(1, 0), Arg(2, 0));
                    InputState.leftDown = true;
                    RunFrame();
                    InputState.leftDown = false;
                    break;
                case "type":
                    string rest = line.TrimStart().Substring(p[0].Length);
                    GUI.typed = rest.StartsWith(" ") ? rest.Substring(1) : rest;
                    RunFrame();
                    break;
                case "key":
                    if (!TryKeys(p, output, out string[] pressed))
                    {
                        break;
                    }
                    for (int i = 0; i < (int)Arg(2, 1); i++)
                    {
                        Hold(pressed, 1);
                        RunFrame();
                    }
                    break;
                case "hold":
                    if (TryKeys(p, output, out string[] held))
                    {
                        Hold(held, (int)Arg(2, 1));
                    }
                    break;
                case "drag":
                    bool right = p.Length > 1 && p[1] == "right";
                    InputState.leftDown = !right;
                    InputState.rightDown = right;
                    for (int i = 0; i < (int)Arg(4, 1); i++)
                    {
                        InputState.delta = new Vector2(Arg(2, 0), Arg(3, 0));
                        RunFrame();
                    }
                    InputState.leftDown = InputState.rightDown = false;
                    break;
                case "scroll":
                    InputState.scroll = new Vector2(0f, Arg(1, 0));
                    RunFrame();
                    break;
                case "screen":
                    PrintScreen(output);
                    break;
                case "quit":
                    if (Application.RequestQuit())
                    {
                        UnloadScene();
                        return false;
                    }
                    break;
                default:
                    output.WriteLine($"unknown command: {line}");
                    break;
            }
            return true;
        }

        private static bool TryKeys(string[] p, TextWriter output, out string[] keys)
        {
            keys = (p.Length > 1 ? p[1] : "").Split('+').Select(k => keyNames.TryGetValue(k, out string name) ? name : null).ToArray();
            if (keys.Contains(null))
            {
                output.WriteLine($"unknown key: {(p.Length > 1 ? p[1] : "")}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Keys go down on the first frame, stay down for the given frames, then come up.
        /// </summary>
        private static void Hold(string[] keys, int frames)
        {
            foreach (string k in keys)
            {
                InputState.held.Add(k);
                InputState.pressed.Add(k);
                if (k == "Backspace")
                {
                    GUI.backspaces++;
                }
            }
            RunFrames(frames);
            InputState.held.ExceptWith(keys);
        }

        private static void PrintScreen(TextWriter output)
        {
            foreach (string draw in GUI.lastFrame)
            {
                output.WriteLine(draw);
            }
            foreach (GameObject go in Scene.objects.Where(o => o.activeInHierarchy).ToArray())
            {
                TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>();
                if (text != null && text.enabled)
                {
                    Vector3 pos = go.transform.position;
                    output.WriteLine($"Nameplate \"{GUI.Escape(text.text)}\" at ({pos.x:F0}, {pos.y:F0}) scale {go.transform.lossyScale.x:F2}");
                }
            }
            output.Flush();
        }
    }
}
