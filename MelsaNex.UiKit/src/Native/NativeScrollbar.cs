/*
 * Clones the game's vertical scrollbar template and pins it along the right edge of a parent
 * RectTransform. It returns null when there is no template, when the clone lacks a Scrollbar,
 * handle or RectTransform, or when setup throws.
 */
using UnityEngine;
using UnityEngine.UI;
namespace MelsaNex.UiKit.Native;

internal static class NativeScrollbar
{
    public static UnityEngine.UI.Scrollbar Create(TemplateCatalog templates, RectTransform parent)
    {
        UnityEngine.UI.Scrollbar template = templates?.VerticalScrollbar();
        if (template == null) return null;

        try
        {
            GameObject go = Object.Instantiate(template.gameObject, Staging.Root);
            go.name = "DM Scrollbar";
            NativeButton.StripForeign(go);
            NativeButton.RepairBaseButtons(go);

            UnityEngine.UI.Scrollbar scrollbar = go.GetComponent<UnityEngine.UI.Scrollbar>();
            if (scrollbar == null || scrollbar.handleRect == null)
            {
                Object.Destroy(go);
                return null;
            }
            // A fresh event drops the template's listeners, and the direction is forced to
            // BottomToTop.
            scrollbar.onValueChanged = new UnityEngine.UI.Scrollbar.ScrollEvent();
            scrollbar.direction = UnityEngine.UI.Scrollbar.Direction.BottomToTop;

            RectTransform rt = go.GetComponent<RectTransform>();
            if (rt == null) { Object.Destroy(go); return null; }
            // Uses the template width, or 10 when it has none, clamped to 8–24; a template 30 wide
            // gives 24.
            float width = Mathf.Clamp(rt.rect.width > 1f ? rt.rect.width : 10f, 8f, 24f);

            go.transform.SetParent(parent, false);
            // The anchors stretch vertically along the right edge, so a zero height delta fills
            // the parent's full height.
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.sizeDelta = new Vector2(width, 0f);
            rt.anchoredPosition = Vector2.zero;
            go.SetActive(true);

            return scrollbar;
        }
        catch (System.Exception ex)
        {
            UiLog.Once("native:scrollbar", "native scrollbar failed: " + ex.Message);
            return null;
        }
    }
}
