// Stand-in for UnityEngine.UI (uGUI), UnityEngine.Events and UnityEngine.EventSystems: graphics, selectables, buttons, toggles, events and pointer data.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public abstract class UnityEventBase
    {
        protected readonly List<Delegate> m_calls = new();
        protected void Add(Delegate d) { if (d != null) m_calls.Add(d); }
        /// <summary>
        /// Only the last matching listener is removed in this stub. Unity's RemoveListener drops
        /// every registration of that delegate, so a listener added twice here must also be removed
        /// twice.
        /// </summary>
        protected void Remove(Delegate d) { int i = m_calls.LastIndexOf(d); if (i >= 0) m_calls.RemoveAt(i); }
    }
    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() { foreach (UnityAction call in m_calls.ToArray()) call(); }
    }
    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in m_calls.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }

    public partial class BaseEventData
    {
        public bool used { get; private set; }
        public void Use() => used = true;
    }

    public partial class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button { get; set; }
        public GameObject pointerPress { get; set; }
        public Vector2 position { get; set; }
        public Camera pressEventCamera { get; set; }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public partial class Graphic
    {
        [SerializeField] Color m_Color = Color.white;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
    }

    public partial class Image
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1;
    }

    public partial struct ColorBlock
    {
        public Color normalColor { get; set; }
        public float colorMultiplier { get; set; }
        /// <summary>
        /// Only normalColor and colorMultiplier are set in this stub. Unity's default block also
        /// fills the highlighted, pressed, selected and disabled colors and a fade duration of 0.1,
        /// which stay at zero values here.
        /// </summary>
        public static ColorBlock defaultColorBlock => new() { normalColor = Color.white, colorMultiplier = 1 };
    }

    public partial struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public static Navigation defaultNavigation => new() { mode = Mode.Automatic };
    }

    public partial class Selectable : IPointerClickHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        [SerializeField] bool m_Interactable = true;
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public SpriteState spriteState { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public bool IsActive() => isActiveAndEnabled;
        /// <summary>
        /// In this stub only the interactable flag counts. Unity also returns false when an
        /// enclosing CanvasGroup disallows interaction.
        /// </summary>
        public virtual bool IsInteractable() => m_Interactable;
        public virtual void OnSubmit(BaseEventData eventData) { }
        public virtual void OnPointerClick(PointerEventData eventData) { }
    }

    public partial class Button
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        [SerializeField] ButtonClickedEvent m_OnClick = new();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
        void Press() { if (IsActive() && IsInteractable()) m_OnClick.Invoke(); }
        public override void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Press(); }
        public override void OnSubmit(BaseEventData eventData) => Press();
    }

    public partial class Toggle
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        [SerializeField] bool m_IsOn;
        public ToggleEvent onValueChanged = new();
        public Graphic graphic;
        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);
        void Set(bool value, bool notify)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            // The checkmark alpha changes at once in this stub, and no toggle group is consulted.
            // Unity's Toggle cross-fades the graphic over a short time unless told to switch
            // instantly, and lets a group refuse the change or turn other toggles off.
            if (graphic) graphic.canvasRenderer.SetAlpha(value ? 1 : 0);
            if (notify) onValueChanged.Invoke(value);
        }
        void Start() { if (graphic) graphic.canvasRenderer.SetAlpha(m_IsOn ? 1 : 0); }
        void InternalToggle() { if (IsActive() && IsInteractable()) isOn = !isOn; }
        public override void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) InternalToggle(); }
        public override void OnSubmit(BaseEventData eventData) => InternalToggle();
    }

    public partial class ScrollRect
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
    }

    public partial class Scrollbar
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
    }
}
