// Stand-in for the Unity engine's Input. The host presses keys and scrolls for one frame (PressKey, Scroll)
// and holds or releases mouse buttons (SetMouseButton); StubEngine.Step clears the frame's presses at its end.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { None = 0, E = 101, Alpha1 = 49, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Mouse3 = 326 }

    public static class Input
    {
        static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        static readonly bool[] held = new bool[3], pressed = new bool[3];

        public static Vector2 mouseScrollDelta { get; private set; }

        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
        public static bool GetMouseButton(int button) => held[button];
        public static bool GetMouseButtonDown(int button) => pressed[button];
        public static bool GetButton(string name) => name == "Fire1" ? held[0] : name == "Fire2" && held[1];

        public static void PressKey(KeyCode key) => keysDown.Add(key);
        public static void Scroll(float y) => mouseScrollDelta = new Vector2(0, y);

        public static void SetMouseButton(int button, bool down)
        {
            if (down && !held[button]) pressed[button] = true;
            held[button] = down;
        }

        internal static void EndFrame()
        {
            keysDown.Clear();
            pressed[0] = pressed[1] = pressed[2] = false;
            mouseScrollDelta = new Vector2(0, 0);
        }

        internal static void Reset()
        {
            EndFrame();
            held[0] = held[1] = held[2] = false;
        }
    }
}
