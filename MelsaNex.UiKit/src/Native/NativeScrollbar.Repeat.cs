/*
 * Clones the template's vertical scrollbar and fits it as a full-height strip on the parent's
 * right edge, with a bottom-to-top direction and a fresh value event. It returns null when there
 * is no template, when the clone lacks a Scrollbar, handle or RectTransform, or when any step
 * throws, in which case the message goes to UiLog.Once under a fixed key.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DKInterface = DiceKingdoms.Interface;

namespace MelsaNex.UiKit.Native
{
    internal static class NativeScrollbar
    {
        public static Scrollbar Create(TemplateCatalog templates, RectTransform parent)
        {
            Scrollbar stock = templates?.VerticalScrollbar();
            if (stock == null) return null;
            try
            {
                GameObject go = UnityEngine.Object.Instantiate(stock.gameObject, Staging.Root);
                go.name = "DM Scrollbar";
                NativeButton.StripForeign(go);
                NativeButton.RepairBaseButtons(go);
                Scrollbar scrollbar = go.GetComponent<Scrollbar>();
                // The clone is destroyed here so no half-built object stays under Staging.Root.
                if (scrollbar == null || scrollbar.handleRect == null) { UnityEngine.Object.Destroy(go); return null; }
                scrollbar.onValueChanged = new Scrollbar.ScrollEvent();
                scrollbar.direction = Scrollbar.Direction.BottomToTop;
                RectTransform rt = go.GetComponent<RectTransform>();
                if (rt == null) { UnityEngine.Object.Destroy(go); return null; }
                // A 30-wide template gives 24, and a zero width gives 10.
                float width = Mathf.Clamp(rt.rect.width > 1 ? rt.rect.width : 10f, 8f, 24f);
                go.transform.SetParent(parent, false);
                // X anchors at 1, a y range of 0–1 and a sizeDelta.y of 0 make it as tall as the
                // parent, and the top-right pivot with a zero position pins it to the right edge.
                rt.anchorMin = new Vector2(1f, 0f);
                rt.anchorMax = new Vector2(1f, 1f);
                rt.pivot = new Vector2(1f, 1f);
                rt.sizeDelta = new Vector2(width, 0f);
                rt.anchoredPosition = Vector2.zero;
                go.SetActive(true);
                return scrollbar;
            }
            catch (Exception ex)
            {
                UiLog.Once("native:scrollbar", "native scrollbar failed: " + ex.Message);
                return null;
            }
        }

    }
}
