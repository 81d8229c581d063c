// Stand-in for TextMeshPro (TMPro): not TextMeshPro, only the members HudText and OdinLine set and the
// example reads. Nothing is drawn; the example prints the visible texts.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { Center }

    public enum TextWrappingModes { Normal }

    public class TMP_FontAsset : Object { }

    public class TMP_Text : MonoBehaviour
    {
        public string text;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public Color color = new Color(1f, 1f, 1f);
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
        public bool raycastTarget = true;
        public float outlineWidth;
        public Color32 outlineColor;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
