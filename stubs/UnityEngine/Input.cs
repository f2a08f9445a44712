// Stands in for Unity's Input System devices: a keyboard and a mouse that a run presses and releases.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        int pressFrame = -1;
        public bool isPressed { get; private set; }
        /// <summary>In the frame after the press only.</summary>
        public bool wasPressedThisFrame => pressFrame == Time.frameCount;
        /// <summary>Stand-in only: holds the button down from the next frame on.</summary>
        public void Press() { isPressed = true; pressFrame = Time.frameCount + 1; }
        public void Release() => isPressed = false;
    }

    public class KeyControl : ButtonControl { }
}

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl wKey { get; } = new KeyControl();
        public KeyControl aKey { get; } = new KeyControl();
        public KeyControl sKey { get; } = new KeyControl();
        public KeyControl dKey { get; } = new KeyControl();
        public KeyControl rKey { get; } = new KeyControl();
        public KeyControl spaceKey { get; } = new KeyControl();
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
    }
}
