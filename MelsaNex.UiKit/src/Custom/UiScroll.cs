/*
 * Builds a vertical scroll view as a hierarchy: the root carries a clear Image, a ScrollRect and a
 * LayoutElement; a masked viewport sits under it, and a content rectangle sits under the viewport
 * with a VerticalLayoutGroup and a ContentSizeFitter. A scrollbar, native or built here, is added
 * to the root before the viewport's right inset is fixed. The caller's build callback fills a
 * UiContainer wrapped around the content. Wheel input arrives through a PointerTracker entry
 * registered at creation and removed in Dispose. Position exposes the scroll as 0 at the top and 1
 * at the bottom.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace MelsaNex.UiKit.Custom
{
    /// <summary>
    /// Scrollable vertical region. Content flows and measures on its own: the content
    /// rectangle keeps no declared size, and <c>ContentSizeFitter</c> reports one height
    /// that spans every child once the group has laid them out. The mouse wheel travels by
    /// a fixed line height instead of the scroll rectangle's own sensitivity.
    /// </summary>
    public sealed class UiScroll : UiElement
    {
        private readonly ScrollRect _scroll;
        private readonly UiContainer _content;
        /// <summary>
        /// The PointerTracker registration for the wheel. Dispose removes it.
        /// </summary>
        private PointerTracker.Entry _wheel;

        internal UiScroll(RectTransform root, ScrollRect scroll, UiContainer content)
            : base(root)
        {
            _scroll = scroll;
            _content = content;
        }

        /// <summary>
        /// Returns null and destroys the partly built root when the layout is missing, when the
        /// build leaves the container dead, or when any step throws.
        /// </summary>
        internal static UiScroll Create(UiContainer parent, Action<UiContainer> build)
        {
            UiTheme theme = parent.Theme;
            RectTransform root = UiFactory.NewRect("DM ScrollView", parent.Root);
            try
            {
                LayoutElement layout = UiFactory.Layout(root);
                if (layout == null)
                {
                    UiFactory.Destroy(root.gameObject);
                    return null;
                }

                layout.minHeight = 60f;
                layout.flexibleWidth = 1f;
                layout.flexibleHeight = 1f;

                // A clear Image with raycastTarget on gives empty areas a raycast hit, so drags
                // there reach the ScrollRect.
                Image background = root.gameObject.AddComponent<UnityEngine.UI.Image>();
                background.color = Color.clear;
                background.raycastTarget = true;

                ScrollRect scroll = root.gameObject.AddComponent<ScrollRect>();
                scroll.horizontal = false;
                scroll.vertical = true;
                // Clamped stops the content at its bounds with no elastic overshoot.
                scroll.movementType = ScrollRect.MovementType.Clamped;
                scroll.inertia = true;
                // The wheel is handled by BindWheel instead of the built-in sensitivity.
                scroll.scrollSensitivity = 0f;

                RectTransform viewport = UiFactory.NewRect("DM Viewport", root);
                UiFactory.Stretch(viewport);
                // A provisional 14-pixel right inset for the scrollbar lane. It is replaced below
                // when a bar exists.
                viewport.offsetMax = new Vector2(-14f, 0f);
                viewport.gameObject.AddComponent<RectMask2D>();

                Image viewportGraphic = viewport.gameObject.AddComponent<UnityEngine.UI.Image>();
                viewportGraphic.color = Color.clear;
                viewportGraphic.raycastTarget = true;

                RectTransform content = UiFactory.NewRect("DM Content", viewport);
                // Anchored across the top with a top pivot, so the content grows downward from the
                // viewport's top edge and its width follows the viewport.
                content.anchorMin = new Vector2(0f, 1f);
                content.anchorMax = new Vector2(1f, 1f);
                content.pivot = new Vector2(0.5f, 1f);
                content.offsetMin = Vector2.zero;
                content.offsetMax = Vector2.zero;

                VerticalLayoutGroup group = content.gameObject.AddComponent<VerticalLayoutGroup>();
                group.spacing = 6f;
                group.padding = new RectOffset(0, 0, 0, 0);
                group.childAlignment = TextAnchor.UpperLeft;
                // Children are stretched to the content width and each gets its preferred height,
                // because force-expand is off for height.
                group.childControlWidth = true;
                group.childControlHeight = true;
                group.childForceExpandWidth = true;
                group.childForceExpandHeight = false;

                ContentSizeFitter fitter = content.gameObject.AddComponent<ContentSizeFitter>();
                // Only the vertical fit is set, so the width stays governed by the anchors.
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

                scroll.viewport = viewport;
                scroll.content = content;

                // Scrollbar first, viewport second: the viewport's trailing edge must inset by
                // the bar's ACTUAL width (track rect width or its explicit size delta,
                // whichever is larger), not a hardcoded guess.
                Scrollbar bar = BuildScrollbar(root, parent.Runtime);
                // A null bar means the native bar was unavailable and the fallback was not
                // permitted. The view then has no scrollbar and keeps the 14-pixel inset.
                if (bar != null)
                {
                    scroll.verticalScrollbar = bar;
                    scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
                    scroll.verticalScrollbarSpacing = 4f;

                    RectTransform barRect = bar.GetComponent<RectTransform>();
                    // Before layout has run, the rect width can still read 0, so the sizeDelta is
                    // also checked. For example, the 10-wide fallback bar gives max(14, 10 + 4) =
                    // 14, and a bar 20 wide gives an inset of 24.
                    float actual = barRect != null
                        ? Mathf.Max(barRect.rect.width, barRect.sizeDelta.x)
                        : 14f;
                    viewport.offsetMax = new Vector2(
                        -Mathf.Max(14f, actual + 4f),
                        0f);
                }

                content.gameObject.AddComponent<ScrollPin>().Bind(scroll);

                UiContainer inner = new UiContainer(content, group, theme, parent.Runtime, false);
                if (build != null)
                {
                    build(inner);
                }

                // If the build callback left the container dead, the whole view is discarded.
                if (!inner.IsAlive)
                {
                    UiFactory.Destroy(root.gameObject);
                    return null;
                }

                UiScroll result = new UiScroll(root, scroll, inner);
                // The wheel is bound only after construction, because OnWheel reads instance
                // fields.
                result.BindWheel(viewport);
                return result;
            }
            catch (System.Exception ex)
            {
                UiGuard.Report("scroll.create", ex);
                UiFactory.Destroy(root.gameObject);
                return null;
            }
        }

        private void BindWheel(RectTransform viewport)
        {
            // The predicate claims a screen position only while the viewport is active in the
            // hierarchy and contains that point, tested with the camera that PointerTracker picks
            // for the viewport.
            _wheel = PointerTracker.Add(
                Root,
                position =>
                {
                    return viewport != null
                        && viewport.gameObject.activeInHierarchy
                        && RectTransformUtility.RectangleContainsScreenPoint(
                            viewport, position, PointerTracker.CameraFor(viewport));
                },
                OnWheel, null, 1);
        }

        /// <summary>
        /// Returns true when the wheel moved the view. It returns false when parts are missing or
        /// the content fits, so the input is not taken.
        /// </summary>
        private bool OnWheel(float notches)
        {
            if (_scroll == null || _scroll.content == null || _scroll.viewport == null)
            {
                return false;
            }

            // Guarding at 1 pixel also keeps the division below away from tiny or negative values.
            float scrollable = _scroll.content.rect.height - _scroll.viewport.rect.height;
            if (scrollable <= 1f)
            {
                return false;
            }

            // verticalNormalizedPosition runs from 1 (top) to 0 (bottom), so a positive
            // notch raises it. A line is 30 pixels.
            float position = _scroll.verticalNormalizedPosition + notches * 30f / scrollable;
            _scroll.verticalNormalizedPosition = Mathf.Clamp01(position);
            return true;
        }

        public override void Dispose()
        {
            // The tracker entry is removed before base disposal, so the wheel handler cannot run
            // on a disposed view.
            PointerTracker.Remove(_wheel);
            _wheel = null;
            base.Dispose();
        }

        /// <summary>
        /// The native scrollbar when skinning allows it; otherwise, or when the native one is
        /// missing and that is permitted, a plain bar built here.
        /// </summary>
        private static Scrollbar BuildScrollbar(RectTransform root, UiKitRuntime runtime)
        {
            // When native bars are allowed and creation fails, SkinPolicy.MissingNative decides
            // between no bar and the fallback. When native bars are not allowed, the fallback is
            // always built.
            if (SkinPolicy.AllowNative(runtime))
            {
                Scrollbar skinned = SkinPolicy.TryNative(
                    "scrollbar",
                    () => MelsaNex.UiKit.Native.NativeScrollbar.Create(runtime.Templates, root));
                if (skinned != null)
                {
                    return skinned;
                }

                if (!SkinPolicy.MissingNative(runtime, "scrollbar"))
                {
                    return null;
                }
            }

            // The fallback bar is anchored to the root's right edge at full height, 10 pixels wide
            // and moved 2 pixels inward.
            RectTransform barTransform = UiFactory.NewRect("DM Scrollbar", root);
            barTransform.anchorMin = new Vector2(1f, 0f);
            barTransform.anchorMax = new Vector2(1f, 1f);
            barTransform.pivot = new Vector2(1f, 0.5f);
            barTransform.sizeDelta = new Vector2(10f, 0f);
            barTransform.anchoredPosition = new Vector2(-2f, 0f);

            Image track = barTransform.gameObject.AddComponent<UnityEngine.UI.Image>();
            track.color = new Color(0.12f, 0.10f, 0.08f, 0.8f);
            track.raycastTarget = true;

            RectTransform area = UiFactory.NewRect("DM Slide Area", barTransform);
            UiFactory.Stretch(area);
            // The slide area is inset by 1 pixel on every side, so the knob stays inside the
            // track.
            area.offsetMin = new Vector2(1f, 1f);
            area.offsetMax = new Vector2(-1f, -1f);

            RectTransform handle = UiFactory.NewRect("DM Handle", area);
            UiFactory.Stretch(handle);
            Image knob = handle.gameObject.AddComponent<UnityEngine.UI.Image>();
            knob.color = new Color(0.65f, 0.58f, 0.45f, 1f);
            knob.raycastTarget = false;

            Scrollbar bar = barTransform.gameObject.AddComponent<Scrollbar>();
            bar.handleRect = handle;
            bar.targetGraphic = track;
            // BottomToTop matches verticalNormalizedPosition, where 1 is the top. The 0.2 size is
            // only a start, because ScrollRect resets it from the content-to-viewport ratio.
            bar.direction = Scrollbar.Direction.BottomToTop;
            bar.size = 0.2f;
            return bar;
        }

        /// <summary>The element's children.</summary>
        public UiContainer Content => _content;

        public float Position
        {
            // The value is inverted so that 0 is the top and 1 is the bottom. Setting 0.25 stores
            // a normalized position of 0.75, and the getter reads 0 when there is no ScrollRect.
            get => _scroll != null ? 1f - _scroll.verticalNormalizedPosition : 0f;
            set
            {
                if (_scroll == null)
                {
                    return;
                }

                UiGuard.Run("scroll.position", () =>
                {
                    _scroll.verticalNormalizedPosition = 1f - Mathf.Clamp01(value);
                });
            }
        }

        /// <summary>
        /// Unlike ToBottom, this does not force a canvas update, because the top position does not
        /// depend on the content height.
        /// </summary>
        public UiScroll ToTop()
        {
            Position = 0f;
            return this;
        }

        public UiScroll ToBottom()
        {
            UiGuard.Run("scroll.to-bottom", () =>
            {
                // The item group relays out on the frame after its children are added,
                // so settle the layout before reading the content height.
                Canvas.ForceUpdateCanvases();
                // With layout settled, the bottom position is set against the content's real
                // height.
                Position = 1f;
            });
            return this;
        }
    }
}
