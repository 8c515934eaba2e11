// Stand-in for Unity UI, its events and TextMesh Pro (UnityEngine.UI, UnityEngine.Events,
// UnityEngine.EventSystems, TMPro): components that hold what LoadoutUI sets, Buttons and
// EventTriggers whose listeners can be invoked. No layout or rendering. Not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> calls = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            calls.Add(call);
        }

        public void Invoke()
        {
            foreach (UnityAction call in calls.ToArray())
            {
                call();
            }
        }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call)
        {
            calls.Add(call);
        }

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in calls.ToArray())
            {
                call(arg0);
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
    }

    public enum EventTriggerType
    {
        PointerEnter
    }

    public class EventSystem : MonoBehaviour
    {
    }

    public class EventTrigger : MonoBehaviour
    {
        /// <summary>
        /// No pointer event reaches these entries here, so a callback runs only when invoked
        /// directly; Unity's EventTrigger calls the entries whose eventID matches each event it
        /// receives.
        /// </summary>
        public List<Entry> triggers = new List<Entry>();

        public class TriggerEvent : Events.UnityEvent<BaseEventData>
        {
        }

        public class Entry
        {
            public EventTriggerType eventID;
            public TriggerEvent callback = new TriggerEvent();
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class Button : Behaviour
    {
        public Graphic targetGraphic;
        /// <summary>
        /// Nothing here raises onClick from input, so it fires only when Invoke is called; Unity's
        /// Button raises it on a pointer click.
        /// </summary>
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public class ButtonClickedEvent : Events.UnityEvent
        {
        }
    }

    public class GraphicRaycaster : Behaviour
    {
    }

    public class RectMask2D : Behaviour
    {
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode
        {
            ScaleWithScreenSize
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight
        }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public ScreenMatchMode screenMatchMode;
        public float matchWidthOrHeight;
    }

    public class ScrollRect : Behaviour
    {
        public enum MovementType
        {
            Clamped
        }

        public enum ScrollbarVisibility
        {
            Permanent
        }

        public bool horizontal;
        public bool vertical;
        public MovementType movementType;
        public float scrollSensitivity;
        public ScrollbarVisibility verticalScrollbarVisibility;
        public RectTransform viewport;
        public RectTransform content;
    }

    public class ContentSizeFitter : Behaviour
    {
        public enum FitMode
        {
            PreferredSize
        }

        public FitMode verticalFit;
    }

    public class LayoutElement : Behaviour
    {
        public float preferredWidth;
        public float preferredHeight;
        public float minWidth;
        public float minHeight;
    }

    public class LayoutGroup : Behaviour
    {
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public TextAnchor childAlignment;
    }

    public class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childControlWidth;
        public bool childControlHeight;
        public bool childForceExpandWidth;
        public bool childForceExpandHeight;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint
        {
            FixedColumnCount
        }

        public Vector2 cellSize;
        public Vector2 spacing;
        public Constraint constraint;
        public int constraintCount;
    }
}

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2
    }

    public enum TextAlignmentOptions
    {
        Left,
        Center,
        Right
    }

    public enum TextOverflowModes
    {
        Ellipsis
    }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text;
        public float fontSize;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public bool enableAutoSizing;
        public float fontSizeMin;
        public float fontSizeMax;
        public TextOverflowModes overflowMode;
    }
}
