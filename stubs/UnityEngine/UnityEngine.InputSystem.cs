// Stand-in for the Input System package: actions, maps, PlayerInput, Keyboard/Mouse (Airmen build without Unity).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public struct CallbackContext { public InputAction action { get; } }

        readonly List<(KeyCode key, float value)> bindings = new List<(KeyCode, float)>();
        object value;
        int performedFrame = int.MinValue;

        public InputAction(string name = null) { this.name = name; }
        public string name { get; }
        public bool enabled { get; private set; }

        public void Enable() => enabled = true;
        public void Disable() { enabled = false; value = null; }

        // Held bound keys give the sum of their values; otherwise the value the host last set.
        public T ReadValue<T>()
        {
            if (!enabled) return default;
            object v = value;
            bool any = false; float sum = 0f;
            foreach (var b in bindings) if (Input.GetKey(b.key)) { any = true; sum += b.value; }
            if (any) v = sum;
            if (v is T t) return t;
            if (typeof(T) == typeof(float) && v is IConvertible c) return (T)(object)Convert.ToSingle(c);
            return default;
        }

        // Performed in the current frame (a bound key went down, or the host set a non-zero value).
        public bool triggered
        {
            get
            {
                if (!enabled) return false;
                if (Input.ThisFrame(performedFrame)) return true;
                foreach (var b in bindings) if (Input.PressedThisFrame(b.key)) return true;
                return false;
            }
        }

        // Host side (not Unity API).
        public InputAction Bind(KeyCode key, float value = 1f) { bindings.Add((key, value)); return this; }

        public void SetValue(object value)
        {
            this.value = value;
            bool actuated = value switch { null => false, float f => f != 0f, bool b => b, Vector2 v => v != Vector2.zero, _ => true };
            if (actuated && enabled) performedFrame = Input.ChangeFrame;
        }
    }

    public class InputActionMap
    {
        readonly List<InputAction> list = new List<InputAction>();

        public InputActionMap(string name = null) { this.name = name; }
        public string name { get; }
        public IReadOnlyList<InputAction> actions => list;
        public bool enabled { get; private set; }

        public InputAction AddAction(string name)
        {
            var a = new InputAction(name);
            if (enabled) a.Enable();
            list.Add(a);
            return a;
        }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            foreach (InputAction a in list)
                if (string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase)) return a;
            if (throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in map '" + name + "'");
            return null;
        }

        public void Enable() { enabled = true; foreach (InputAction a in list) a.Enable(); }
        public void Disable() { enabled = false; foreach (InputAction a in list) a.Disable(); }
    }

    public class InputActionAsset : IEnumerable<InputAction>
    {
        public List<InputActionMap> actionMaps { get; } = new List<InputActionMap>();

        public InputActionMap AddActionMap(string name) { var m = new InputActionMap(name); actionMaps.Add(m); return m; }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            foreach (InputActionMap m in actionMaps) { InputAction a = m.FindAction(actionNameOrId); if (a != null) return a; }
            if (throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "'");
            return null;
        }

        public IEnumerator<InputAction> GetEnumerator()
        {
            foreach (InputActionMap m in actionMaps) foreach (InputAction a in m.actions) yield return a;
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // The current map (the first one unless switched) is enabled while the component is.
    public class PlayerInput : MonoBehaviour
    {
        InputActionAsset asset;
        InputActionMap map;

        public InputActionAsset actions
        {
            get => asset;
            set { map?.Disable(); asset = value; map = null; if (isActiveAndEnabled) currentActionMap?.Enable(); }
        }

        public InputActionMap currentActionMap
        {
            get => map ?? (asset != null && asset.actionMaps.Count > 0 ? map = asset.actionMaps[0] : null);
            set { map?.Disable(); map = value; if (isActiveAndEnabled) map?.Enable(); }
        }

        void OnEnable() => currentActionMap?.Enable();
        void OnDisable() => map?.Disable();
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl enterKey { get; } = new KeyControl(KeyCode.Return);
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl rightButton { get; } = new ButtonControl(KeyCode.Mouse1);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    // Reads the shared key state that the host sets through Input.SetKey / Input.SetMouseButton.
    public class ButtonControl
    {
        readonly KeyCode key;
        internal ButtonControl(KeyCode key) { this.key = key; }
        public bool isPressed => Input.GetKey(key);
        public bool wasPressedThisFrame => Input.PressedThisFrame(key);
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(KeyCode key) : base(key) { }
    }
}

namespace UnityEngine.InputSystem.UI
{
    // Named by a using directive in Menu.cs; the host sends UI events through UnityEngine.EventSystems.UIHost.
    public class InputSystemUIInputModule : MonoBehaviour { }
}
