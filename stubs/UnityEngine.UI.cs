// Stand-in for Unity's UI packages (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events) and
// for TextMeshPro (namespace TMPro). Layout and drawing are not rebuilt: the components hold what is
// set on them. EventSystem.Click is the host's pointer click; it is not Unity's.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }

    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button;
    }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current;
        public GameObject currentSelectedGameObject;

        /// <summary>Not Unity's: pointer-down, then pointer-click, to every component of the object that takes it.</summary>
        public static void Click(GameObject target, PointerEventData.InputButton button)
        {
            var data = new PointerEventData { button = button };
            // Handlers on inactive objects or disabled components are called too. Unity's event
            // dispatch skips components that are not active and enabled.
            foreach (var handler in target.GetComponents<IPointerDownHandler>()) handler.OnPointerDown(data);
            foreach (var handler in target.GetComponents<IPointerClickHandler>()) handler.OnPointerClick(data);
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class Button : MonoBehaviour, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
        public Graphic targetGraphic;

        /// <summary>
        /// Only the mouse button is checked here; Unity's Button also ignores the click when it is
        /// not active or not interactable.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) onClick.Invoke();
        }
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public ScreenMatchMode screenMatchMode;
        public float matchWidthOrHeight;
    }

    public class GraphicRaycaster : MonoBehaviour { }
    public class RectMask2D : MonoBehaviour { }

    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout;
        public float minHeight, preferredHeight;
    }

    public class HorizontalOrVerticalLayoutGroup : MonoBehaviour
    {
        public RectOffset padding;
        public float spacing;
        public bool childControlWidth, childControlHeight, childForceExpandWidth, childForceExpandHeight;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public bool horizontal, vertical;
        public MovementType movementType;
        public float scrollSensitivity;
        public RectTransform viewport, content;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode verticalFit;
    }

    public class InputField : MonoBehaviour
    {
        public bool isFocused;
    }
}

namespace TMPro
{
    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Strikethrough = 64 }
    public enum TextAlignmentOptions { TopLeft, Center, BottomLeft }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text;
        public float fontSize, fontSizeMin, fontSizeMax;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public bool enableAutoSizing, enableWordWrapping = true;
        public TextOverflowModes overflowMode;
    }

    public class TMP_InputField : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Settable here so the host can fake typing; in TextMeshPro, isFocused is a read-only
        /// property that the field sets itself.
        /// </summary>
        public bool isFocused;
    }
}
