// Stand-in for UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems and TMPro: buttons whose onClick runs when clicked, layout and text components that hold what they are given.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new();
        public void AddListener(UnityAction a) => _calls.Add(a);
        public void RemoveListener(UnityAction a) => _calls.Remove(a);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke() { foreach (var a in _calls.ToArray()) a(); }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour { public static EventSystem current; }
    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// Graphic and the text classes below only hold their values: in Unity a Graphic draws to its
    /// canvas and blocks raycasts, and TextMeshPro rebuilds its mesh when text, font or size is
    /// set, while here nothing is drawn or rebuilt.
    /// </summary>
    public class Graphic : EventSystems.UIBehaviour { public Color color = Color.white; public bool raycastTarget = true; }
    public class Selectable : EventSystems.UIBehaviour { public bool interactable = true; }
    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        /// <summary>A person clicks the button.</summary>
        public void Click() { if (interactable && isActiveAndEnabled) onClick.Invoke(); }
    }
    public class LayoutElement : EventSystems.UIBehaviour { public bool ignoreLayout; public float preferredWidth = -1, preferredHeight = -1; }
    public class Image : Graphic { }
    public class Text : Graphic { public string text = ""; }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, Left, Center, MidlineLeft, Midline, Right }
    public class TMP_FontAsset : UnityEngine.Object { }
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public UnityEngine.Material fontSharedMaterial;
        public float fontSize = 36;
        public bool enableWordWrapping = true;
        public TextAlignmentOptions alignment;
    }
    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}

namespace UnityEngine
{
    public class Material : Object { }
}
