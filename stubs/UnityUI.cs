// Stand-in for Unity's UI, events and TextMeshPro (not on this machine): only the members that
// OdinsReclaim and the stand-in game call. Nothing is drawn; a click runs a button's listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    /// <summary>
    /// Imitates Unity's UI events, buttons and TextMeshPro text as plain fields. Listeners run at
    /// once, and nothing is drawn.
    /// </summary>
    public delegate void UnityAction();

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> m_listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_listeners.Add(call);
        public void Invoke()
        {
            foreach (UnityAction a in m_listeners.ToArray()) a();
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button;
        public Vector2 position;
        public Vector2 delta;
        public bool eligibleForClick = true;
    }

    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        /// <summary>
        /// Checks only this flag, whereas Unity's version also honours any CanvasGroup above that
        /// disables interaction.
        /// </summary>
        public bool IsInteractable() => interactable;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : Events.UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        /// A left click runs the listeners, unless the button is inactive or not interactable.
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !isActiveAndEnabled || !IsInteractable()) return;
            onClick.Invoke();
        }
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { TopLeft, Top, Left, Center, Right }

    public class TMP_FontAsset : Object { }

    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public bool enableAutoSizing;
        public float fontSizeMin, fontSizeMax;
        public TextAlignmentOptions alignment;
        public bool richText = true;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
