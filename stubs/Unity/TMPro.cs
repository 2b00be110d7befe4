// Stand-in for TextMeshPro (TMPro): text labels and the input field, as state; nothing rendered.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Center, MidlineLeft }
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum TextWrappingModes { NoWrap, Normal }

    /// <summary>
    /// Empty in this stub, while TextMeshPro's font asset carries glyph and atlas data.
    /// </summary>
    public sealed class TMP_FontAsset : Object { }

    /// <summary>
    /// Concrete here and derived from Graphic; TextMeshPro's own TMP_Text is abstract and derives
    /// from MaskableGraphic.
    /// </summary>
    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableAutoSizing { get; set; }
        public bool richText { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public int maxVisibleLines { get; set; } = 99999;
        public TMP_FontAsset font { get; set; }
    }

    public sealed class TextMeshProUGUI : TMP_Text { }

    public sealed class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine }
        public sealed class OnChangeEvent : UnityEvent<string> { }

        private string value = "";
        public string text
        {
            get => value;
            set
            {
                if (this.value == (value ?? "")) return;
                this.value = value ?? "";
                onValueChanged.Invoke(this.value);
            }
        }
        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public void DeactivateInputField() { } // the stand-in has no keyboard focus to give up
    }
}
