// Stand-in for the game's ZInput: the host presses a button or key, which reads as down for the rest of this frame and the next one, and holds buttons.
using System.Collections.Generic;
using UnityEngine;

public partial class ZInput
{
    private static readonly Dictionary<object, int> s_pressed = new Dictionary<object, int>();
    private static readonly HashSet<string> s_held = new HashSet<string>();

    public static void Press(string button) => s_pressed[button] = Time.frameCount;
    public static void Press(KeyCode key) => s_pressed[key] = Time.frameCount;

    public static void Hold(string button, bool held)
    {
        if (held) s_held.Add(button);
        else s_held.Remove(button);
    }

    public static bool GetButtonDown(string name) => Down(name);
    public static bool GetButton(string name) => s_held.Contains(name) || Down(name);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Down(key);

    private static bool Down(object input) => s_pressed.TryGetValue(input, out var frame) && Time.frameCount - frame <= 1;
}
