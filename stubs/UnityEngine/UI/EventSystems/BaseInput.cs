// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
namespace UnityEngine.EventSystems
{
    /// <summary>
    /// What an input module reads: the mouse, buttons and axes, from UnityEngine.Input. A module's
    /// inputOverride replaces it with another (e.g. a simulated device).
    /// </summary>
    public class BaseInput : UIBehaviour
    {
        public virtual bool mousePresent => Input.mousePresent;
        public virtual Vector2 mousePosition => Input.mousePosition;
        public virtual Vector2 mouseScrollDelta => Input.mouseScrollDelta;
        public virtual bool touchSupported => false;
        public virtual int touchCount => 0;

        public virtual bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
        public virtual bool GetMouseButtonUp(int button) => Input.GetMouseButtonUp(button);
        public virtual bool GetMouseButton(int button) => Input.GetMouseButton(button);

        public virtual float GetAxisRaw(string axisName) => Input.GetAxisRaw(axisName);

        /// <summary>
        /// A virtual button of the default input settings went down this frame: Submit is Return,
        /// keypad Enter, Space or the pad's first button; Cancel is Escape or the second; the two
        /// axes are the arrows and WASD.
        /// </summary>
        public virtual bool GetButtonDown(string buttonName)
        {
            switch (buttonName)
            {
                case "Submit":
                    return Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)
                        || Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.JoystickButton0);
                case "Cancel":
                    return Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.JoystickButton1);
                case "Horizontal":
                    return Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.RightArrow)
                        || Input.GetKeyDown(KeyCode.A) || Input.GetKeyDown(KeyCode.D);
                case "Vertical":
                    return Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.DownArrow)
                        || Input.GetKeyDown(KeyCode.W) || Input.GetKeyDown(KeyCode.S);
                default:
                    return false;
            }
        }
    }
}
