// Stand-in for PoV's UI builders (PassiveTree.UI.UiKit): plain GameObjects with the stand-in widgets.
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public static class UiKit
    {
        public static Sprite ArtPanel { get; } = new Sprite { name = "ArtPanel" };

        public static GameObject Go(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        public static RectTransform Rect(GameObject go, Vector2 anchor, Vector2 position, Vector2 size, Vector2? pivot = null)
        {
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = pivot ?? new Vector2(.5f, .5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        public static RectTransform Stretch(GameObject go, float left = 0, float right = 0, float top = 0, float bottom = 0)
        {
            var rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.anchoredPosition = new Vector2((left - right) / 2, (bottom - top) / 2);
            rect.sizeDelta = new Vector2(-(left + right), -(top + bottom));
            return rect;
        }

        public static TextMeshProUGUI Text(Transform parent, string name, string text, float size, Color color, TextAlignmentOptions alignment, bool wrap = true)
        {
            var label = Go(name, parent).AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = size;
            label.color = color;
            label.alignment = alignment;
            label.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            return label;
        }

        public static Button Button(Transform parent, string label, Vector2 anchor, Vector2 position, Vector2 size, UnityAction onClick,
            float fontSize = 18, bool primary = false, Color? tint = null)
        {
            GameObject go = Go("Button", parent);
            Rect(go, anchor, position, size);
            var image = go.AddComponent<Image>();
            image.color = tint ?? (primary ? new Color(.55f, .4f, .15f) : new Color(.2f, .2f, .22f));
            var button = go.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(onClick);
            Stretch(Text(go.transform, "Label", label, fontSize, Color.white, TextAlignmentOptions.Center).gameObject);
            return button;
        }
    }
}
