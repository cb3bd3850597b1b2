// Stand-in for TextMesh Pro: text components and font assets keep their settings (nothing is drawn), and the
// input field holds its text, raises onValueChanged on changes and takes focus with the event system's selection.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Left = 4097, Center = 4098 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool richText { get; set; } = true;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class OnChangeEvent : UnityEvent<string> { }

        private string m_Text = "";
        private TMP_FontAsset m_fontAsset;
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public bool isFocused { get; private set; }
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public bool richText { get; set; } = true;
        public float pointSize { get; set; }
        public Color caretColor { get; set; }
        public bool customCaretColor { get; set; }

        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);

        // The field's font is also the font of its text component.
        public TMP_FontAsset fontAsset
        {
            get => m_fontAsset;
            set { m_fontAsset = value; if (textComponent != null) textComponent.font = value; }
        }

        // The text is cut to characterLimit (0: none) and shown in the text component; a change raises onValueChanged.
        private void SetText(string value, bool sendCallback)
        {
            value ??= "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (value == m_Text) return;
            m_Text = value;
            if (textComponent != null) textComponent.text = value;
            if (sendCallback) onValueChanged.Invoke(value);
        }

        // Focus comes with the selection: activating selects the field, losing the selection unfocuses it.
        public void ActivateInputField()
        {
            if (!isActiveAndEnabled || !IsInteractable()) return;
            isFocused = true;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public void DeactivateInputField() => isFocused = false;

        internal override void OnSelect() => ActivateInputField();
        internal override void OnDeselect() => DeactivateInputField();
        private void OnDisable() => DeactivateInputField();
    }
}
