// Stand-in for the engine's keyboard input, both the legacy Input class and the input system's
// Keyboard. A host presses a key for one frame with Input.PressKey; both read that press.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public enum KeyCode { None = 0, F8 = 289, F9 = 290 }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => InputState.Down(key.ToString());

        // Host hook: the key counts as pressed down in the coming frame, for both input APIs.
        public static void PressKey(KeyCode key) => InputState.Press(key.ToString());
    }

    // Keys pressed this frame, by name (KeyCode.F8 and Key.F8 are both "F8").
    internal static class InputState
    {
        static readonly HashSet<string> down = new HashSet<string>();

        internal static void Press(string key) => down.Add(key);
        internal static bool Down(string key) => down.Contains(key);

        // Called at the end of each frame: the presses are over.
        internal static void NextFrame() => down.Clear();
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key { None = 0, F8 = 101, F9 = 102 }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl this[Key key] => new KeyControl(key);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        readonly Key key;
        internal KeyControl(Key key) { this.key = key; }
        public bool wasPressedThisFrame => InputState.Down(key.ToString());
    }
}
