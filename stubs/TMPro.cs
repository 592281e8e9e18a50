// Stand-in for TextMeshPro (TMPro): text graphics and the input field.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Left = 513, Center = 514 }
    public enum TextWrappingModes { NoWrap, Normal }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public class TMP_FontAsset : UnityEngine.Object { }

    public partial class TMP_Text
    {
        [SerializeField] protected string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public float fontSize { get; set; } = 36;
        public float fontSizeMin { get; set; } = 18;
        public float fontSizeMax { get; set; } = 72;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public Vector4 margin { get; set; }
        public float lineSpacing { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public FontStyles fontStyle { get; set; }
    }
    public class TextMeshProUGUI : TMP_Text { }

    public partial class TMP_InputField
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [SerializeField] string m_Text = "";
        public SubmitEvent onEndEdit { get; set; } = new();
        public OnChangeEvent onValueChanged { get; set; } = new();
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public Color caretColor { get; set; } = new(50f / 255, 50f / 255, 50f / 255, 1);
        public bool customCaretColor { get; set; }
        public bool isFocused { get; private set; }
        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string value) => SetText(value, false);
        void SetText(string value, bool notify)
        {
            value ??= "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (lineType == LineType.SingleLine) value = value.Replace("\n", "").Replace("\r", "");
            if (m_Text == value) return;
            m_Text = value;
            if (textComponent) textComponent.text = value;
            if (notify) onValueChanged.Invoke(value);
        }
        void OnEnable() { if (textComponent) textComponent.text = m_Text; }
        /// <summary>
        /// Focus takes effect at once in this stub, so isFocused is true as soon as this returns.
        /// Unity's TMP_InputField only schedules activation for its next update, so isFocused stays
        /// false until then.
        /// </summary>
        public void ActivateInputField() { if (IsActive() && IsInteractable()) isFocused = true; }
        public void DeactivateInputField() => DeactivateInputField(false);
        public void DeactivateInputField(bool clearSelection)
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(m_Text);
        }
        public override void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField(); }
        public override void OnSubmit(BaseEventData eventData) { if (isFocused) DeactivateInputField(); else ActivateInputField(); }
    }
}
