// Stand-in for TextMesh Pro (TMPro): text components hold their text and settings; the input field
// raises onValueChanged, onSubmit and onSelect as the real one does when text is typed or it gains focus.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right }
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum TextWrappingModes { NoWrap, Normal }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4 }

    public sealed class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = string.Empty;
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 14f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public FontStyles fontStyle { get; set; }
        public Vector4 margin { get; set; }
    }

    public sealed class TextMeshProUGUI : TMP_Text { }

    public sealed class TMP_InputField : Selectable
    {
        private string _text = string.Empty;
        public UnityEvent<string> onValueChanged { get; } = new UnityEvent<string>();
        public UnityEvent<string> onSubmit { get; } = new UnityEvent<string>();
        public UnityEvent<string> onSelect { get; } = new UnityEvent<string>();
        public Graphic placeholder { get; set; }
        public TMP_Text textComponent { get; set; }
        public int characterLimit { get; set; }
        public float pointSize { get; set; }
        public bool isFocused { get; private set; }

        public string text
        {
            get => _text;
            set
            {
                string limited = characterLimit > 0 && value != null && value.Length > characterLimit ? value.Substring(0, characterLimit) : value ?? string.Empty;
                if (limited == _text) return;
                SetTextWithoutNotify(limited);
                onValueChanged.Invoke(_text);
            }
        }

        public void SetTextWithoutNotify(string value)
        {
            _text = value ?? string.Empty;
            if (textComponent != null) textComponent.text = _text;
        }

        /// <summary>
        /// isFocused turns true at once in this stub; in TextMesh Pro, ActivateInputField only
        /// schedules activation, so the field becomes focused on its next update.
        /// </summary>
        public void ActivateInputField()
        {
            if (isFocused) return;
            isFocused = true;
            onSelect.Invoke(_text);
        }

        public void DeactivateInputField() => isFocused = false;
    }
}
