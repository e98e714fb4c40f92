/*
 * Attaches itself to every HUD through a hook on HUD.Awake, which Hook installs, and builds a
 * small bar with a label above it in Start. Each Update reads the PatronController on the body the
 * HUD is following. While the Patron buff is present, the bar shows that buff's remaining time
 * over its total with a pulsing colour. Otherwise it shows Favor from the favor buff's stack
 * count. The bar hides whenever that body has no controller.
 */
using RoR2;
using RoR2.UI;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HexcasterMod.Survivors.Hexcaster.Components
{
    // The Patron's only HUD. It shows your Favor as a slim bar before the Patron arrives, then
    // becomes a countdown of the Patron's remaining time.
    public class PatronFavorHud : MonoBehaviour
    {
        static readonly Color favorColor = new Color(0.2f, 0.85f, 0.3f, 1f);
        static readonly Color fullColor = new Color(0.6f, 1f, 0.55f, 1f);

        HUD hud;
        GameObject root;
        RectTransform fill;
        Image fillImage;
        HGTextMeshProUGUI label;

        internal static void Hook()
        {
            On.RoR2.UI.HUD.Awake += (orig, self) =>
            {
                orig.Invoke(self);
                // Skips a HUD that already carries the component, so it is never added twice.
                if (!self.GetComponent<PatronFavorHud>()) self.gameObject.AddComponent<PatronFavorHud>();
            };
        }

        void Start()
        {
            hud = GetComponent<HUD>();
            // If Build throws before root is made, root stays null and Update returns at once, so
            // the bar never shows.
            try { Build(); } catch (Exception e) { Log.Warning("Patron HUD failed to build: " + e.Message); }
        }

        void Build()
        {
            // Prefers the main UI panel, falling back to the HUD's own transform.
            var parent = hud && hud.mainUIPanel ? hud.mainUIPanel.transform : hud ? hud.transform : null;
            if (!parent) return;

            root = new GameObject("HexcasterFavorBar", typeof(RectTransform));
            var rootRect = (RectTransform)root.transform;
            rootRect.SetParent(parent, false);
            rootRect.anchorMin = rootRect.anchorMax = new Vector2(0.5f, 0f);
            rootRect.pivot = new Vector2(0.5f, 0f);
            rootRect.sizeDelta = new Vector2(320f, 12f);
            // Anchored and pivoted at the bottom centre, so the bar sits 150 units above the
            // screen's bottom edge.
            rootRect.anchoredPosition = new Vector2(0f, 150f);
            var backdrop = root.AddComponent<Image>();
            backdrop.color = new Color(0f, 0f, 0f, 0.6f);
            backdrop.raycastTarget = false;

            var fillObject = new GameObject("Fill", typeof(RectTransform));
            fill = (RectTransform)fillObject.transform;
            fill.SetParent(rootRect, false);
            fill.anchorMin = new Vector2(0f, 0f);
            fill.anchorMax = new Vector2(0f, 1f);
            fill.offsetMin = new Vector2(2f, 2f);
            // The 2-unit insets leave a border of the dark backdrop around the fill.
            fill.offsetMax = new Vector2(-2f, -2f);
            fillImage = fillObject.AddComponent<Image>();
            fillImage.color = favorColor;
            fillImage.raycastTarget = false;

            try
            {
                var textObject = new GameObject("Label", typeof(RectTransform));
                var textRect = (RectTransform)textObject.transform;
                textRect.SetParent(rootRect, false);
                textRect.anchorMin = new Vector2(0f, 1f);
                textRect.anchorMax = new Vector2(1f, 1f);
                textRect.pivot = new Vector2(0.5f, 0f);
                textRect.sizeDelta = new Vector2(0f, 22f);
                textRect.anchoredPosition = new Vector2(0f, 2f);
                label = textObject.AddComponent<HGTextMeshProUGUI>();
                label.fontSize = 16f;
                label.alignment = TextAlignmentOptions.Bottom;
                label.color = new Color(0.75f, 1f, 0.75f);
                label.raycastTarget = false;
            }
            catch (Exception e) { Log.Warning("Patron HUD label failed: " + e.Message); }

            // Hidden until Update finds a controller.
            root.SetActive(false);
        }

        void Update()
        {
            if (!root) return;
            var body = hud && hud.targetBodyObject ? hud.targetBodyObject.GetComponent<CharacterBody>() : null;
            var controller = body ? body.GetComponent<PatronController>() : null;
            if (!controller) { if (root.activeSelf) root.SetActive(false); return; }
            if (!root.activeSelf) root.SetActive(true);

            float fraction;
            string text;
            if (controller.PatronActive)
            {
                float timer = 0f, total = 1f;
                // If several entries match, the last one wins; total is floored at 0.1 to keep the
                // division finite.
                foreach (var buff in body.timedBuffs)
                    if (buff.buffIndex == HexcasterBuffs.patronBuff.buffIndex) { timer = buff.timer; total = Mathf.Max(0.1f, buff.totalDuration); }
                // With no running timer, for example when no timed entry matched, the bar shows
                // full.
                bool forever = timer <= 0f;
                fraction = forever ? 1f : Mathf.Clamp01(timer / total);
                // unscaledTime keeps it pulsing at 8 rad/s, about 1.3 cycles a second, even when
                // game time is scaled.
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 8f);
                fillImage.color = Color.Lerp(favorColor, fullColor, pulse);
                // Rounds up, so 2.3 s left reads "3s".
                text = forever ? "PATRON" : "PATRON  " + Mathf.CeilToInt(timer) + "s";
            }
            else
            {
                fraction = controller.FavorFraction;
                fillImage.color = favorColor;
                text = "PATRON'S FAVOR  " + Mathf.FloorToInt(fraction * 100f);
            }

            // Only the right anchor moves: a fraction of 0.5 spans the left half, less the insets.
            fill.anchorMax = new Vector2(fraction, 1f);
            if (label) label.text = text;
        }
    }
}
