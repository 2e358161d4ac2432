// Stand-in for UnityEngine.EventSystems: selection and pointer events, sent by the host (Airmen build without Unity).
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button;
        public PointerEventData(EventSystem eventSystem) { }
    }

    public class EventSystem : MonoBehaviour
    {
        static EventSystem s_current;
        GameObject selected;

        public static EventSystem current { get => s_current ? s_current : null; set => s_current = value; }
        public GameObject currentSelectedGameObject => selected ? selected : null;
        public bool alreadySelecting { get; private set; }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (alreadySelecting) { Debug.LogError("Attempting to select " + selected + " while already selecting an object."); return; }
            alreadySelecting = true;
            this.selected = selected;
            alreadySelecting = false;
        }

        void OnEnable() { if (!s_current) s_current = this; }
        void OnDisable() { if (s_current == this) s_current = null; }
    }

    // Host side (not Unity API): the start and tests send pointer and typing events through this.
    public static class UIHost
    {
        // Pointer down (selects the Selectable under it) then click, as a mouse click on `target` does.
        public static bool Click(GameObject target, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            if (!target || !target.activeInHierarchy) return false;
            var e = new PointerEventData(EventSystem.current) { button = button };
            bool down = Send<IPointerDownHandler>(target, h => h.OnPointerDown(e));
            if (EventSystem.current && target)
            {
                Selectable s = target.GetComponentInParent<Selectable>();
                EventSystem.current.SetSelectedGameObject(s ? s.gameObject : null);
            }
            return Send<IPointerClickHandler>(target, h => h.OnPointerClick(e)) | down;
        }

        public static bool Enter(GameObject target) => Send<IPointerEnterHandler>(target, h => h.OnPointerEnter(new PointerEventData(EventSystem.current)));
        public static bool Exit(GameObject target) => Send<IPointerExitHandler>(target, h => h.OnPointerExit(new PointerEventData(EventSystem.current)));

        // Types into an InputField / TMP_InputField on `target`; with submit, presses Return and ends the edit.
        // A Slider takes the text as its value, a Dropdown picks the option shown as the text (each raising its onValueChanged).
        public static bool Type(GameObject target, string text, bool submit = true)
        {
            if (!target || !target.activeInHierarchy) return false;
            if (target.GetComponent<Slider>() is Slider s && s) { s.value = float.Parse(text, System.Globalization.CultureInfo.InvariantCulture); return true; }
            if (target.GetComponent<Dropdown>() is Dropdown d && d) { int i = d.options.FindIndex(o => o.text == text); if (i >= 0) d.value = i; return i >= 0; }
            InputField f = target.GetComponent<InputField>();
            TMP_InputField t = target.GetComponent<TMP_InputField>();
            if (!f && !t) return false;
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(target);
            if (f) f.text = text; else t.text = text;
            if (!submit) return true;
            Input.SetKey(KeyCode.Return, true);
            if (f) f.onEndEdit.Invoke(f.text);
            else { t.onSubmit.Invoke(t.text); t.onEndEdit.Invoke(t.text); }
            Input.SetKey(KeyCode.Return, false);
            return true;
        }

        // Like Unity's event routing: the first object from `target` up the hierarchy with an active handler gets it.
        static bool Send<T>(GameObject target, Action<T> call) where T : class, IEventSystemHandler
        {
            for (Transform t = target ? target.transform : null; t != null; t = t.parent)
            {
                var handlers = new List<T>();
                foreach (Component c in t.GetComponents<Component>())
                    if (c is T h && (!(c is Behaviour b) || b.isActiveAndEnabled)) handlers.Add(h);
                if (handlers.Count == 0) continue;
                foreach (T h in handlers) call(h);
                return true;
            }
            return false;
        }
    }
}
