// Stand-in for Unity's Input System: the keyboard keys and mouse controls the project's scripts
// read, fed by the typed commands of the player loop.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    internal static class InputState
    {
        internal static readonly HashSet<string> held = new HashSet<string>();
        internal static readonly HashSet<string> pressed = new HashSet<string>();
        internal static bool leftDown, rightDown;
        internal static Vector2 pointer = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        internal static Vector2 delta, scroll;

        internal static void EndFrame()
        {
            pressed.Clear();
            delta = Vector2.zero;
            scroll = Vector2.zero;
        }
    }

    public class KeyControl
    {
        private readonly string key;
        internal KeyControl(string key) { this.key = key; }
        public bool isPressed => InputState.held.Contains(key);
        public bool wasPressedThisFrame => InputState.pressed.Contains(key);
    }

    public class ButtonControl
    {
        private readonly bool right;
        internal ButtonControl(bool right) { this.right = right; }
        public bool isPressed => right ? InputState.rightDown : InputState.leftDown;
    }

    public class Vector2Control
    {
        private readonly System.Func<Vector2> read;
        internal Vector2Control(System.Func<Vector2> read) { this.read = read; }
        public Vector2 ReadValue() => read();
    }

    public class Keyboard
    {
        /// <summary>
        /// There is always a keyboard here, and likewise always a mouse, whereas Unity's
        /// Keyboard.current and Mouse.current are null when no such device is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public readonly KeyControl spaceKey = new KeyControl("Space");
        public readonly KeyControl enterKey = new KeyControl("Enter");
        public readonly KeyControl numpadEnterKey = new KeyControl("NumpadEnter");
        public readonly KeyControl escapeKey = new KeyControl("Escape");
        public readonly KeyControl leftShiftKey = new KeyControl("LeftShift");
        public readonly KeyControl f3Key = new KeyControl("F3");
        public readonly KeyControl f4Key = new KeyControl("F4");
        public readonly KeyControl f8Key = new KeyControl("F8");
        public readonly KeyControl wKey = new KeyControl("W");
        public readonly KeyControl aKey = new KeyControl("A");
        public readonly KeyControl sKey = new KeyControl("S");
        public readonly KeyControl dKey = new KeyControl("D");
        public readonly KeyControl qKey = new KeyControl("Q");
        public readonly KeyControl eKey = new KeyControl("E");
        public readonly KeyControl cKey = new KeyControl("C");
        public readonly KeyControl yKey = new KeyControl("Y");
        public readonly KeyControl nKey = new KeyControl("N");
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public readonly ButtonControl leftButton = new ButtonControl(false);
        public readonly ButtonControl rightButton = new ButtonControl(true);
        public readonly Vector2Control delta = new Vector2Control(() => InputState.delta);
        public readonly Vector2Control scroll = new Vector2Control(() => InputState.scroll);
        /// <summary>
        /// Pixels from the bottom-left corner.
        /// </summary>
        public readonly Vector2Control position = new Vector2Control(() => InputState.pointer);
    }
}
