/*
 * Builds on-screen text labels that borrow the game's message HUD font and material, and hangs
 * them on one shared overlay canvas that is created lazily under the first caller's transform.
 * Create returns null until MessageHud exists and has a font, so callers have to try again later.
 * A Scale component on the canvas recomputes the scaler factor every frame from the screen size,
 * the game's GUI scale (read by reflection) and the TextScale setting.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace OdinsNudge
{
    internal static class HudText
    {
        /// <summary>
        /// Shared by every label. Once it exists, later owners' transforms are ignored. If the
        /// first owner is destroyed, Unity's == null reports the canvas as gone and EnsureCanvas
        /// builds a new one.
        /// </summary>
        private static Canvas _canvas;

        // A UGUI label under a screen-fitted canvas, set up like the game's own message text:
        // HUD font, outline, centred.
        public static TMP_Text Create(string name, Transform owner)
        {
            // Before the HUD has loaded, source is null and Create gives null. OdinLine.EnsureText
            // then tries again on its next Show.
            TMP_Text source = MessageHud.instance != null ? MessageHud.instance.m_messageCenterText : null;
            // EnsureCanvas runs last, so no canvas is built while the font is still unavailable.
            if (source == null || source.font == null || !EnsureCanvas(owner))
            {
                return null;
            }
            GameObject go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the new label's local layout values rather than its world
            // position.
            go.transform.SetParent(_canvas.transform, false);
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            text.font = source.font;
            text.fontSharedMaterial = source.fontSharedMaterial;
            text.alignment = TextAlignmentOptions.Center;
            text.textWrappingMode = TextWrappingModes.Normal;
            // The label never takes pointer hits, so it can't block clicks on UI beneath it.
            text.raycastTarget = false;
            text.outlineWidth = 0.15f;
            text.outlineColor = new Color32(0, 0, 0, 200);

            RectTransform r = text.rectTransform;
            r.pivot = new Vector2(0.5f, 0.5f);
            // Anchors keep their default centre here; callers set their own anchors and size, as
            // OdinLine does with y = 0.72.
            r.anchoredPosition = Vector2.zero;

            return text;
        }

        private static bool EnsureCanvas(Transform owner)
        {
            if (_canvas != null)
            {
                return true;
            }
            GameObject go = new GameObject("OdinsNudge_Canvas");
            go.transform.SetParent(owner, false);
            _canvas = go.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above overlay canvases with a lower order.
            _canvas.sortingOrder = 5000;

            CanvasScaler scaler = go.AddComponent<CanvasScaler>();
            // ConstantPixelSize applies scaleFactor directly, which is the value Scale writes each
            // frame.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            go.AddComponent<Scale>().Scaler = scaler;

            Plugin.Log.LogInfo("On-screen text layer created.");
            return true;
        }

        // Keeps the canvas fitted to the screen (1920x1080 = 1.0), times the game's GUI scale
        // setting and TextScale. Recomputed every frame, cheap for one canvas.
        private sealed class Scale : MonoBehaviour
        {
            private const float ReferenceWidth = 1920f;
            private const float ReferenceHeight = 1080f;

            /// <summary>
            /// Resolved once, when the class is first used; it is null when the field can't be
            /// found.
            /// </summary>
            private static readonly AccessTools.FieldRef<float> GameGuiScale = TryFindGuiScale();

            internal CanvasScaler Scaler;
            private float _logged = -1f;

            private void Update()
            {
                if (Scaler == null)
                {
                    return;
                }
                float guiScale = GameGuiScale != null ? GameGuiScale() : 1f;
                if (guiScale <= 0f)
                {
                    guiScale = 1f;
                }
                // The smaller axis wins. At 3440x1440 that is min(1.79, 1.33) = 1.33. With a GUI
                // scale of 1.1 and TextScale 1, the factor is 1.33 × 1.1 ≈ 1.47.
                float fit = Mathf.Min(Screen.width / ReferenceWidth, Screen.height / ReferenceHeight);
                float factor = fit * guiScale * Plugin.TextScale.Value;
                // The assignment is skipped while the factor is unchanged.
                if (Mathf.Abs(Scaler.scaleFactor - factor) > 0.0001f)
                {
                    Scaler.scaleFactor = factor;
                }
                // Because _logged starts at -1, the first frame always logs; after that, only a
                // changed factor does.
                if (Plugin.DebugLog.Value && Mathf.Abs(_logged - factor) > 0.0001f)
                {
                    _logged = factor;
                    Plugin.Log.LogInfo($"Text scale {factor:0.###}: screen {Screen.width}x{Screen.height}, " +
                        $"game GUI scale {guiScale:0.##}, TextScale {Plugin.TextScale.Value:0.##}.");
                }
            }

            private static AccessTools.FieldRef<float> TryFindGuiScale()
            {
                var field = AccessTools.Field(typeof(GuiScaler), "m_largeGuiScale");
                // Checking the type and that the field is static first means
                // StaticFieldRefAccess<float> is only given a compatible field.
                if (field == null || field.FieldType != typeof(float) || !field.IsStatic)
                {
                    Plugin.Log.LogWarning("Couldn't find the game's GUI scale; text follows the screen size only.");
                    return null;
                }
                return AccessTools.StaticFieldRefAccess<float>(field);
            }
        }
    }
}
