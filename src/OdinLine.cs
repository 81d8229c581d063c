using UnityEngine;
using TMPro;

namespace OdinsNudge
{
    // One line near the top of the screen: a written note from Odin, fading in, holding,
    // fading out. Pure Unity in one pooled text object: the game's HUD is never toggled or
    // rebuilt.
    internal class OdinLine : MonoBehaviour
    {
        /// <summary>
        /// Used as both anchors, so the line's centre sits at 72% of the screen height.
        /// </summary>
        private const float ScreenY = 0.72f;     // fraction up from the bottom
        private const float FadeIn = 0.2f;
        private const float Hold = 4.5f;
        private const float FadeOut = 0.8f;

        // Sized in the shared screen-fit canvas's units, which follow the game's GUI scale setting.
        private const float TextSize = 21f;

        private static readonly Color Tint = new Color(1f, 0.86f, 0.62f);

        private TMP_Text _text;
        private float _elapsed = -1f;

        public void Show(string line)
        {
            if (!EnsureText())
            {
                return;
            }
            _text.text = line;
            // Calling Show while a line is still up restarts the fade with the new text.
            _elapsed = 0f;
            SetAlpha(0f);
            _text.gameObject.SetActive(true);
        }

        private void Update()
        {
            if (_elapsed < 0f || _text == null)
            {
                return;
            }
            // Uses scaled time, unlike Nudge, which uses unscaled time.
            _elapsed += Time.deltaTime;
            float total = FadeIn + Hold + FadeOut;
            if (_elapsed >= total)
            {
                _elapsed = -1f;
                _text.gameObject.SetActive(false);
                return;
            }
            // Example: at 0.1 s alpha = min(0.5, 1) = 0.5; at 5.3 s, of a 5.5 s total, alpha =
            // min(1, 0.25) = 0.25.
            float alpha = Mathf.Min(Mathf.Clamp01(_elapsed / FadeIn), Mathf.Clamp01((total - _elapsed) / FadeOut));
            if (!HudVisible())
            {
                // The HUD is hidden: keep the line invisible. The clock still runs.
                alpha = 0f;
            }
            SetAlpha(Mathf.SmoothStep(0f, 1f, alpha));   // ease both ends
        }

        private void SetAlpha(float alpha)
        {
            Color color = Tint;
            color.a = alpha;
            _text.color = color;
        }

        private bool EnsureText()
        {
            if (_text != null)
            {
                return true;
            }
            // Can fail until the game's HUD exists; _text stays null and the next Show tries
            // again.
            _text = HudText.Create("OdinsNudge_Line", transform);
            if (_text == null)
            {
                return false;
            }
            RectTransform rect = _text.rectTransform;
            rect.anchorMin = new Vector2(0.5f, ScreenY);
            rect.anchorMax = new Vector2(0.5f, ScreenY);
            // Fixed width in canvas units, so long summaries wrap onto more lines instead of
            // running off screen.
            rect.sizeDelta = new Vector2(1400f, 160f);
            _text.fontSize = TextSize;
            return true;
        }

        private static bool HudVisible()
        {
            return Hud.instance != null && !Hud.IsUserHidden() && Hud.instance.IsVisible();
        }

        private void OnDestroy()
        {
            if (_text != null)
            {
                Destroy(_text.gameObject);
            }
        }
    }
}
