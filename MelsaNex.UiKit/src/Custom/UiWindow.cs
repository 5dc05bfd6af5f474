/*
 * Builds and runs a floating window on a layer canvas. The window has a root rect anchored to the
 * canvas's top-left corner, a background image, a padded body with a vertical layout, an ornament
 * overlay and a title strip that is built on first use for title text and buttons. The chained
 * setters store size and position in canvas pixels. ApplyNormalLayout then pushes them into the
 * root, and FitToScreen shrinks and clamps the root inside its parent, skipping the work while the
 * canvas size it last fitted to is unchanged. A static list of live windows lets FitAllToScreen
 * refit them all at once. Fullscreen saves the normal rect, stretches the root over its canvas and
 * blocks dragging, and Restore puts the saved rect back. Close runs the callback and then Dispose,
 * which detaches the sorting listener and drag handler and unregisters the window before the base
 * disposal.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MelsaNex.UiKit.Custom
{
    /// <summary>A draggable, fit-to-screen game window. Fitting shrinks and clamps the window to stay inside its canvas; double-clicking the title bar toggles fullscreen when allowed; the close button closes the window.</summary>
    public sealed class UiWindow : UiElement
    {
        /// <summary>
        /// The default size applies until Size is called, and it is passed to UiGuard.Finite as the
        /// fallback value there.
        /// </summary>
        public const float DefaultWidth = 400f;
        public const float DefaultHeight = 260f;
        /// <summary>
        /// Padding is the inset on all four sides of the body and the left and right inset of the
        /// title strip, and it is also handed to the drag handler's Bind.
        /// </summary>
        public const float Padding = 16f;
        /// <summary>
        /// Size applies these floors with Mathf.Max, so Size(50, 80) stores 160x100. FitToScreen
        /// can still shrink the rect below them when the canvas itself is smaller.
        /// </summary>
        public const float MinWidth = 160f;
        public const float MinHeight = 100f;
        /// <summary>
        /// Title geometry measured down from the window's top edge: the strip runs from 10 to 42
        /// px, and with padding and gap the body starts at 10 + 32 + 6 + 16 = 64 px.
        /// </summary>
        private const float TitleTop = 10f;
        private const float TitleHeight = 32f;
        private const float TitleGap = 6f;

        /// <summary>
        /// Shared by every window. The constructor adds an entry as its last step, Dispose removes
        /// it, and FitAllToScreen walks the list and prunes dead entries.
        /// </summary>
        private static readonly List<UiWindow> LiveWindows = new List<UiWindow>();

        private readonly UiScope _scope;
        private readonly UiContainer _body;
        private readonly Image _background;
        private readonly Image _ornament;

        private UiContainer _titleButtons;
        private RectTransform _titleStrip;
        private TextMeshProUGUI _titleText;
        private UiButton _closeButton;
        private UiButton _fullscreenButton;
        private WindowDragHandler _drag;
        private Action _onClose;

        /// <summary>
        /// This starts as the default layer because CreateRoot always parents the root to that
        /// layer's canvas. Layer changes it only after a reparent succeeds.
        /// </summary>
        private Layer _layer;
        /// <summary>
        /// This is the top-left offset in canvas pixels with y growing downward. ApplyNormalLayout
        /// negates y, so (60, 60) becomes anchoredPosition (60, -60).
        /// </summary>
        private Vector2 _position;
        private float _width = DefaultWidth;
        private float _height = DefaultHeight;
        private bool _draggable;
        private bool _fullscreenable;
        private bool _fullscreen;
        private bool _closed;
        /// <summary>
        /// Null means no sorting override, and ApplySorting then strips any nested Canvas and
        /// GraphicRaycaster from the root.
        /// </summary>
        private int? _sortingOrder;
        /// <summary>
        /// This flag keeps ApplySorting from being subscribed to OrdersChanged more than once and
        /// tells Dispose whether to unsubscribe.
        /// </summary>
        private bool _ordersListening;

        /// <summary>
        /// SaveNormal snapshots the root rect here on entering fullscreen. _hasNormal records that
        /// a snapshot exists, and Restore falls back to ApplyNormalLayout without one.
        /// </summary>
        private Vector2 _normalAnchorMin;
        private Vector2 _normalAnchorMax;
        private Vector2 _normalPivot;
        private Vector2 _normalPosition;
        private Vector2 _normalSize;
        private bool _hasNormal;
        /// <summary>
        /// This holds the canvas size at the last fit. Resetting it to default (0,0) forces the
        /// next FitToScreen to run, because canvases under 1 px are skipped before the comparison,
        /// so zero never matches a real size.
        /// </summary>
        private Vector2 _fittedTo;
        private OrnamentStyle _ornamentStyle = OrnamentStyle.Border;

        /// <summary>
        /// The base constructor takes the root built by CreateRoot, so Root is already parented and
        /// anchored when this body runs.
        /// </summary>
        internal UiWindow(UiScope scope) : base(CreateRoot(scope))
        {
            _scope = scope;
            _layer = scope.Runtime.Options.DefaultLayer;

            try
            {
                var theme = scope.Runtime.Theme;
                var root = Root ?? throw new InvalidOperationException("window root is unavailable");

                // The background sits on the root itself and is a raycast target, so clicks on
                // empty window areas land on the window rather than passing through.
                _background = root.gameObject.AddComponent<Image>();
                _background.sprite = theme.Panel;
                _background.type = _background.sprite != null ? Image.Type.Sliced : Image.Type.Simple;
                // Opaque solid fill needs no sprite, so a panel-less atlas still
                // reads as a window instead of floating content.
                _background.color = _background.sprite != null ? Color.white : new Color(0.12f, 0.10f, 0.08f, 0.98f);
                _background.raycastTarget = true;

                // The body is built before the ornament, so the ornament rect is the later sibling
                // and draws over the body content.
                _body = BuildBody(theme);
                _ornament = BuildOrnament(theme);

                var index = scope.Runtime.NextWindowIndex();
                // New windows cascade 28 px diagonally from (60, 60); an index of 2 gives (116,
                // 116).
                _position = new Vector2(60f + index * 28f, 60f + index * 28f);
                // The layout is applied before registering, so a failure here leaves no entry in
                // LiveWindows.
                ApplyNormalLayout();
                LiveWindows.Add(this);
            }
            catch (Exception error)
            {
                // On failure only the base Dispose runs, because the override would untrack from
                // LiveWindows and the scope although the window was never added. The exception is
                // then rethrown to the caller.
                UiGuard.Report("window.construct", error, scope.Id);
                base.Dispose();
                throw;
            }
        }

        /// <summary>
        /// This is static because it runs before the constructor body, as the base constructor's
        /// argument. With the top-left anchor and pivot, anchoredPosition is measured from the
        /// canvas's top-left corner. A partly built rect is destroyed before the exception is
        /// rethrown.
        /// </summary>
        private static RectTransform CreateRoot(UiScope scope)
        {
            RectTransform rect = null;
            try
            {
                var layer = scope.Runtime.Options.DefaultLayer;
                var canvas = scope.Runtime.Layers.Get(layer);
                if (canvas == null)
                {
                    throw new InvalidOperationException("window layer canvas is unavailable");
                }

                rect = UiFactory.NewRect("DM Window", canvas.transform);
                rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
                rect.pivot = new Vector2(0f, 1f);
                return rect;
            }
            catch
            {
                if (rect != null)
                {
                    UiFactory.Destroy(rect.gameObject);
                }
                throw;
            }
        }

        private UiContainer BuildBody(UiTheme theme)
        {
            // The body stretches over the root minus Padding on every side. SetBodyTop later moves
            // its top edge below the title strip.
            var bodyRect = UiFactory.NewRect("DM Body", Root);
            bodyRect.anchorMin = Vector2.zero;
            bodyRect.anchorMax = Vector2.one;
            bodyRect.offsetMin = new Vector2(Padding, Padding);
            bodyRect.offsetMax = new Vector2(-Padding, -Padding);
            // RectMask2D clips body children to the body rect, so content taller than the window
            // is cut off rather than drawn over the frame.
            bodyRect.gameObject.AddComponent<RectMask2D>();

            // Children stack top-down at full body width and their preferred heights, 6 px apart.
            var layout = bodyRect.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 6f;
            layout.padding = new RectOffset(0, 0, 0, 0);
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            return new UiContainer(bodyRect, layout, theme, _scope.Runtime, false);
        }

        private Image BuildOrnament(UiTheme theme)
        {
            // The ornament is stretched over the whole root, and raycastTarget is off so it never
            // swallows clicks meant for the body or title. It stays disabled when the theme has no
            // sprite for the style.
            var rect = UiFactory.NewRect("DM Ornament", Root);
            UiFactory.Stretch(rect);
            var image = rect.gameObject.AddComponent<Image>();
            image.type = Image.Type.Sliced;
            image.raycastTarget = false;
            image.sprite = theme.Ornament(_ornamentStyle);
            image.enabled = image.sprite != null;
            return image;
        }

        /// <summary>The window's body container.</summary>
        public UiContainer Body => _body;

        /// <summary>The layer this window is currently parented to.</summary>
        public Layer CurrentLayer => _layer;

        /// <summary>Whether the window is currently active/visible.</summary>
        public bool IsVisible => IsAlive && Root != null && Root.gameObject.activeSelf;

        /// <summary>Whether the window currently fills the canvas.</summary>
        public bool IsFullscreen => _fullscreen;

        /// <summary>Whether the window may enter fullscreen, e.g. after double-clicking the title bar.</summary>
        public bool CanFullscreen => _fullscreenable;

        /// <summary>Lazily builds the title strip and returns its button container.</summary>
        public UiContainer TitleBar
        {
            get
            {
                // A disposed window returns null. So does a live window whose title strip failed
                // to build, because EnsureTitle clears _titleButtons on failure.
                if (!IsAlive)
                {
                    return null;
                }

                EnsureTitle();
                return _titleButtons;
            }
        }

        /// <summary>Sets the window title, creating the title strip on first use.</summary>
        public UiWindow Title(string text)
        {
            if (!IsAlive)
            {
                return this;
            }

            EnsureTitle();

            if (_titleText != null)
            {
                // A null title is shown as empty text.
                _titleText.text = text ?? string.Empty;
            }

            return this;
        }

        /// <summary>Sets the window size in canvas pixels, clamping to a minimum so a caller's garbage falls back to a usable size.</summary>
        public UiWindow Size(float width, float height)
        {
            if (!IsAlive)
            {
                return this;
            }

            // The values are stored even while fullscreen, but Restore reapplies the rect saved on
            // entering fullscreen. Stored values set during fullscreen only take effect at the
            // next ApplyNormalLayout.
            _width = Mathf.Max(MinWidth, UiGuard.Finite(width, DefaultWidth));
            _height = Mathf.Max(MinHeight, UiGuard.Finite(height, DefaultHeight));

            if (!_fullscreen)
            {
                ApplyNormalLayout();
            }

            return this;
        }

        /// <summary>Sets the window's top-left position in canvas pixels, clamped on the next fit.</summary>
        public UiWindow Position(float x, float y)
        {
            if (!IsAlive)
            {
                return this;
            }

            // The position is not clamped here. ApplyNormalLayout calls FitToScreen, which pulls
            // it back inside the canvas.
            _position = new Vector2(UiGuard.Finite(x, 0f), UiGuard.Finite(y, 0f));

            if (!_fullscreen)
            {
                ApplyNormalLayout();
            }

            return this;
        }

        /// <summary>Centres the window in its parent canvas using the current size.</summary>
        public UiWindow Center()
        {
            if (!IsAlive || Root == null)
            {
                return this;
            }

            UiGuard.Run("window.center", () =>
            {
                // Use the canvas the window is parented to, not the default layer.
                var canvas = Root.parent != null ? Root.parent.TryCast<RectTransform>() : null;
                if (canvas == null)
                {
                    return;
                }

                // The position centres the stored size in the parent canvas: a 1920x1080 canvas
                // and a 400x260 window give (760, 410). A window larger than the canvas on an axis
                // gets 0 on that axis.
                _position = new Vector2(
                    Mathf.Max(0f, (canvas.rect.width - _width) * 0.5f),
                    Mathf.Max(0f, (canvas.rect.height - _height) * 0.5f));

                if (!_fullscreen)
                {
                    ApplyNormalLayout();
                }
            }, _scope.Id);

            return this;
        }

        /// <summary>Reparents the root to another layer canvas, preserving rect values, then refits (or refills if fullscreen).</summary>
        public UiWindow Layer(Layer layer)
        {
            // Asking for the current layer does nothing, so no reparent or refit happens.
            if (!IsAlive || Root == null || _layer == layer)
            {
                return this;
            }

            // The rect values are captured before reparenting and written back afterwards, so a
            // windowed window keeps the same offset from the new canvas's top-left corner.
            var anchoredPosition = Root.anchoredPosition;
            var sizeDelta = Root.sizeDelta;
            var anchorMin = Root.anchorMin;
            var anchorMax = Root.anchorMax;
            var pivot = Root.pivot;

            var canvas = UiGuard.Func("window.layer", () => _scope.Runtime.Layers.Get(layer)?.transform, _scope.Id);
            // If the layer has no canvas or the lookup fails, the window stays where it is and
            // _layer is left unchanged.
            if (canvas == null)
            {
                return this;
            }

            try
            {
                Root.SetParent(canvas, false);
                _layer = layer;

                if (_fullscreen)
                {
                    ApplyFullscreenLayout();
                }
                else
                {
                    Root.anchorMin = anchorMin;
                    Root.anchorMax = anchorMax;
                    Root.pivot = pivot;
                    Root.anchoredPosition = anchoredPosition;
                    Root.sizeDelta = sizeDelta;
                    // Re-fit against the new parent even if the cached size still
                    // lines up with it.
                    _fittedTo = default;
                    FitToScreen();
                }

                // Sorting is reapplied after every layer change because the effective order is the
                // new layer's order plus the override.
                ApplySorting();
            }
            catch (Exception error)
            {
                UiGuard.Report("window.layer", error, _scope.Id);
            }

            return this;
        }

        /// <summary>Sets an override sorting order layered on top of the target layer's own order.</summary>
        public UiWindow SortingOrder(int order)
        {
            if (!IsAlive)
            {
                return this;
            }

            // Setting an order also subscribes to layer order changes, so the sum in ApplySorting
            // is recomputed whenever the layers are reordered.
            _sortingOrder = order;
            ListenForLayerChanges();
            ApplySorting();
            return this;
        }

        /// <summary>Enables or disables dragging while not fullscreen.</summary>
        public UiWindow Draggable(bool on = true)
        {
            if (!IsAlive)
            {
                return this;
            }

            // ApplyDraggable adds the drag handler on first enable and only disables it on a later
            // disable.
            _draggable = on;
            ApplyDraggable();
            return this;
        }

        /// <summary>Enables or disables whether the window is allowed to enter fullscreen, e.g. via double-clicking the title bar.</summary>
        public UiWindow Fullscreenable(bool on = true)
        {
            if (!IsAlive)
            {
                return this;
            }

            // Turning this off while fullscreen does not restore the window. Double-clicks are
            // then ignored, but Restore still works when called directly.
            _fullscreenable = on;
            return this;
        }

        /// <summary>Adds, removes or restores the full screen/window title-bar button without changing the close button.</summary>
        public UiWindow FullscreenButton(bool on = true)
        {
            if (!IsAlive)
            {
                return this;
            }

            // Removing the button leaves _fullscreenable as it was, so a title double-click still
            // toggles fullscreen.
            if (!on)
            {
                _fullscreenButton?.Dispose();
                _fullscreenButton = null;
                return this;
            }

            // An existing live button is kept, so repeated calls add no duplicates.
            if (_fullscreenButton != null && _fullscreenButton.IsAlive)
            {
                return this;
            }

            // Showing the button also permits fullscreen, since the button goes through
            // HandleDoubleClick, which checks this flag.
            _fullscreenable = true;

            EnsureTitle();
            if (_titleButtons == null)
            {
                return this;
            }

            // The button shares the double-click toggle, and its label names the state the click
            // leads to, "window" while fullscreen and "fullscreen" otherwise.
            _fullscreenButton = _titleButtons.Button(UiTexts.Get(_fullscreen ? "window" : "fullscreen"), HandleDoubleClick);
            UpdateFullscreenButton();
            return this;
        }

        /// <summary>Adds or removes a close button in the title bar. Use <c>OnClose()</c> to add cleanup around the built-in disposal.</summary>
        public UiWindow Closable(bool on = true)
        {
            if (!IsAlive)
            {
                return this;
            }

            // The title strip is built even when removing the button, so calling Closable(false)
            // on a titleless window creates an empty strip.
            EnsureTitle();

            if (_titleButtons == null)
            {
                return this;
            }

            if (!on)
            {
                _closeButton?.Dispose();
                _closeButton = null;
                SetTitleInsets();
                return this;
            }

            // An existing close button is kept, so repeated calls add no duplicates.
            if (_closeButton != null)
            {
                return this;
            }

            // The theme's cross icon is used when present. Otherwise a text "×" button is made
            // square at the title height of 32 px.
            _closeButton = _scope.Runtime.Theme.Icon("Misc-Cross") != null
                ? _titleButtons.IconButton("Misc-Cross", Close, "Close")
                : _titleButtons.Button("×", Close)?.Width(TitleHeight);

            if (_closeButton == null)
            {
                SetTitleInsets();
                return this;
            }

            // This places the close button as the last, rightmost child. The container's
            // ChildAdded hook keeps it there when buttons are added later.
            EnsureCloseLast();
            SetTitleInsets();
            return this;
        }

        /// <summary>Sets the ornament overlay style and swaps its sprite from the theme.</summary>
        public UiWindow Ornament(OrnamentStyle style)
        {
            if (!IsAlive)
            {
                return this;
            }

            _ornamentStyle = style;

            if (_ornament == null)
            {
                return this;
            }

            // A theme lookup that fails or finds no sprite hides the overlay instead of showing a
            // blank image.
            var sprite = UiGuard.Func("window.ornament", () => _scope.Runtime.Theme.Ornament(style), _scope.Id);
            _ornament.sprite = sprite;
            _ornament.enabled = sprite != null;
            return this;
        }

        /// <summary>Registers a callback for when the user clicks the built-in close button (or <see cref="Close"/> is called), invoked before the window is disposed.</summary>
        public UiWindow OnClose(Action action)
        {
            // Each call replaces the previous callback rather than adding to it.
            _onClose = action;
            return this;
        }

        /// <summary>Activates the window, keeping it on its layer.</summary>
        public void Show()
        {
            if (!IsAlive || Root == null)
            {
                return;
            }

            UiGuard.Run("window.show", () => Root.gameObject.SetActive(true), _scope.Id);
        }

        /// <summary>Deactivates the window, keeping it alive for a later <see cref="Show"/>.</summary>
        public void Hide()
        {
            if (!IsAlive || Root == null)
            {
                return;
            }

            UiGuard.Run("window.hide", () => Root.gameObject.SetActive(false), _scope.Id);
        }

        /// <summary>Toggles the window active/inactive.</summary>
        public void Toggle()
        {
            if (!IsAlive || Root == null)
            {
                return;
            }

            UiGuard.Run("window.toggle", () => Root.gameObject.SetActive(!Root.gameObject.activeSelf), _scope.Id);
        }

        /// <summary>Moves the window to the last sibling so it renders above other siblings on the same canvas.</summary>
        public void BringToFront()
        {
            if (!IsAlive || Root == null)
            {
                return;
            }

            // Sibling order only decides drawing among windows on the same canvas. A window with a
            // sorting override is ordered by its own nested canvas.
            UiGuard.Run("window.bring-to-front", () => Root.SetAsLastSibling(), _scope.Id);
        }

        /// <summary>Stretches the window to fill its canvas and disables dragging until <see cref="Restore"/> is called.</summary>
        public void Fullscreen()
        {
            // Nothing happens unless fullscreen is permitted and the window is not already
            // fullscreen.
            if (!_fullscreenable || _fullscreen || !IsAlive)
            {
                return;
            }

            UiGuard.Run("window.fullscreen", () =>
            {
                // The snapshot must be taken before the fullscreen layout overwrites the anchors,
                // pivot and offsets, because Restore relies on it.
                SaveNormal();
                _fullscreen = true;
                _fittedTo = default;
                ApplyFullscreenLayout();
                UpdateFullscreenButton();
                _drag?.SetCanDrag(false);
                BringToFront();
            }, _scope.Id);
        }

        /// <summary>Returns from fullscreen to the size/position saved when <see cref="Fullscreen"/> was called, re-enabling dragging.</summary>
        public void Restore()
        {
            if (!_fullscreen || !IsAlive || Root == null)
            {
                return;
            }

            UiGuard.Run("window.restore", () =>
            {
                // Clearing the flag first lets ApplyNormalLayout and FitToScreen run, since both
                // return early while fullscreen.
                _fullscreen = false;
                _fittedTo = default;

                if (_hasNormal)
                {
                    // The saved rect may no longer fit the canvas, which is why FitToScreen runs
                    // afterwards to clamp it.
                    Root.anchorMin = _normalAnchorMin;
                    Root.anchorMax = _normalAnchorMax;
                    Root.pivot = _normalPivot;
                    Root.anchoredPosition = _normalPosition;
                    Root.sizeDelta = _normalSize;
                }
                else
                {
                    ApplyNormalLayout();
                }

                // The canvas may have changed while fullscreen, so refit
                // unconditionally.
                _fittedTo = default;
                FitToScreen();
                UpdateFullscreenButton();
                // Dragging returns only if the window is still marked draggable.
                _drag?.SetCanDrag(_draggable);
            }, _scope.Id);
        }

        /// <summary>Closes the window: runs the <see cref="OnClose"/> callback, then <see cref="UiElement.Dispose"/>s it. Idempotent.</summary>
        public void Close()
        {
            if (_closed)
            {
                return;
            }

            // The flag is set before the callback, so a callback that calls Close again returns at
            // once and the window is disposed only once.
            _closed = true;
            UiGuard.Callback("window.close", _onClose);
            Dispose();
        }

        /// <summary>Destroys the window and its GameObject, unregisters it from the global fit list and its owning scope. Safe to call more than once.</summary>
        public override void Dispose()
        {
            // Marking the window closed here means a later Close neither runs the callback nor
            // disposes again.
            _closed = true;
            // Unsubscribing comes first so a layer order change can no longer call ApplySorting on
            // a window being torn down.
            UnlistenFromLayerChanges();

            if (_drag != null)
            {
                UiGuard.Run("window.drag-cleanup", () => UiFactory.Destroy(_drag), _scope.Id);
                _drag = null;
            }

            _closeButton = null;
            _fullscreenButton = null;
            _titleButtons = null;
            _titleStrip = null;
            _titleText = null;
            _onClose = null;

            // Removing the entry here keeps FitAllToScreen from touching the window again. That
            // loop would also prune it once IsAlive is false.
            LiveWindows.Remove(this);
            UiGuard.Run("window.untrack", () => _scope.RemoveOwned(this), _scope.Id);
            base.Dispose();
        }

        internal void FinalizeBuild()
        {
            if (!IsAlive)
            {
                return;
            }

            UiGuard.Run("window.finalize", () =>
            {
                // After configuration the layout, drag handler and sorting are reapplied together,
                // so the final state reflects every setting regardless of the order the setters
                // ran in.
                ApplyNormalLayout();
                ApplyDraggable();
                ApplySorting();
            }, _scope.Id);
        }

        internal void HandleDoubleClick()
        {
            // Double-clicks do nothing unless fullscreen is permitted. Otherwise they toggle
            // between fullscreen and the restored rect.
            if (!_fullscreenable)
            {
                return;
            }

            if (_fullscreen)
            {
                Restore();
                return;
            }

            Fullscreen();
        }

        /// <summary>
        /// Dragging is allowed only while draggable and windowed, matching the SetCanDrag values
        /// that Fullscreen, Restore and ApplyDraggable push to the handler.
        /// </summary>
        internal bool CanDragNow => _draggable && !_fullscreen;

        private void EnsureTitle()
        {
            // The existing strip is reused, so the title is built at most once per successful
            // attempt.
            if (_titleStrip != null || !IsAlive)
            {
                return;
            }

            try
            {
                CreateTitle();
            }
            catch (Exception error)
            {
                UiGuard.Report("window.title", error, _scope.Id);
                // A failed build is torn down and every title reference cleared, so the next
                // EnsureTitle call tries again from scratch. The body top goes back to plain
                // padding.
                if (_titleStrip != null)
                {
                    UiGuard.Run("window.title-cleanup", () => UiFactory.Destroy(_titleStrip.gameObject), _scope.Id);
                }
                _titleStrip = null;
                _titleText = null;
                _titleButtons = null;
                _closeButton = null;
                SetBodyTop();
            }
        }

        private void CreateTitle()
        {
            if (Root == null)
            {
                return;
            }

            // The strip is anchored along the window's top edge across the full width, with a
            // top-centre pivot.
            _titleStrip = UiFactory.NewRect("DM Title Bar", Root);
            _titleStrip.anchorMin = new Vector2(0f, 1f);
            _titleStrip.anchorMax = new Vector2(1f, 1f);
            _titleStrip.pivot = new Vector2(0.5f, 1f);
            // Anchored to the full window width, so the strip never grows past
            // the window.
            SetTitleInsets();

            var layout = _titleStrip.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 8f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = true;

            // The title is height-constrained to its strip and would otherwise
            // claim its single-line preferred width, overflowing the canvas and
            // pushing the close button off-screen.
            _titleText = UiFactory.AddText(_titleStrip, "DM Title", string.Empty, 20f, TextAlignmentOptions.MidlineLeft, _scope.Runtime.Theme, false);
            // Ellipsis with no wrapping keeps the title on one line and cuts off long text
            // visibly.
            _titleText.enableWordWrapping = false;
            _titleText.overflowMode = TextOverflowModes.Ellipsis;
            var titleLayout = UiFactory.Layout(_titleText.rectTransform);
            if (titleLayout != null)
            {
                // Preferred width 0 with flexible width 1 lets the title take only the width left
                // after the buttons.
                titleLayout.minWidth = 0f;
                titleLayout.preferredWidth = 0f;
                titleLayout.flexibleWidth = 1f;
            }

            _titleText.gameObject.AddComponent<WidthWatcher>().Bind(_titleText);

            var buttonsRect = UiFactory.NewRect("DM Title Buttons", _titleStrip);
            var buttonLayout = buttonsRect.gameObject.AddComponent<HorizontalLayoutGroup>();
            buttonLayout.spacing = 6f;
            buttonLayout.childAlignment = TextAnchor.MiddleRight;
            buttonLayout.childControlWidth = true;
            buttonLayout.childControlHeight = true;
            buttonLayout.childForceExpandWidth = false;
            buttonLayout.childForceExpandHeight = true;
            var buttonElement = UiFactory.Layout(buttonsRect);
            if (buttonElement != null)
            {
                // A flexible width of 0 keeps the button group at its preferred width on the right
                // end of the strip.
                buttonElement.flexibleWidth = 0f;
            }

            _titleButtons = new UiContainer(buttonsRect, buttonLayout, _scope.Runtime.Theme, _scope.Runtime, true);
            // This hook puts the close button back at the end whenever a child is added.
            _titleButtons.ChildAdded = EnsureCloseLast;
            SetBodyTop();
        }

        private void EnsureCloseLast()
        {
            if (_closeButton != null && _closeButton.IsAlive && _closeButton.Root != null)
            {
                UiGuard.Run("window.close-order", () => _closeButton.Root.SetAsLastSibling(), _scope.Id);
            }
        }

        /// <summary>
        /// The strip spans from Padding to width minus Padding horizontally and sits 10 to 42 px
        /// below the top. The body top is then recomputed to match.
        /// </summary>
        private void SetTitleInsets()
        {
            if (_titleStrip == null)
            {
                return;
            }

            // Anchored to the window (not the canvas) so the title never grows
            // past the window when the canvas shrinks.
            _titleStrip.offsetMin = new Vector2(Padding, -(TitleTop + TitleHeight));
            _titleStrip.offsetMax = new Vector2(-Padding, -TitleTop);
            SetBodyTop();
        }

        // The body sits below the title strip; with no title it reclaims that
        // band, rather than leaving a dead gap at the top.
        private void SetBodyTop()
        {
            if (_body == null || !_body.IsAlive || _body.Root == null)
            {
                return;
            }

            // The body's top inset is 64 px with a title strip and 16 px without one.
            var top = _titleStrip != null ? TitleTop + TitleHeight + TitleGap + Padding : Padding;
            UiGuard.Run("window.body-top", () => _body.Root.offsetMax = new Vector2(-Padding, -top), _scope.Id);
        }

        /// <summary>
        /// Every live window is refitted in one pass. Each window's own check against its last
        /// fitted canvas size skips windows whose canvas has not changed.
        /// </summary>
        internal static void FitAllToScreen()
        {
            if (LiveWindows.Count == 0)
            {
                return;
            }

            // The loop runs backwards so RemoveAt on dead entries does not shift unvisited items
            // and skip them.
            for (int i = LiveWindows.Count - 1; i >= 0; i--)
            {
                var window = LiveWindows[i];
                if (window == null || !window.IsAlive)
                {
                    LiveWindows.RemoveAt(i);
                    continue;
                }

                window.FitToScreen();
            }
        }

        private void FitToScreen()
        {
            if (!IsAlive || _fullscreen || Root == null)
            {
                return;
            }

            // Fit against the canvas the window is parented to, not the default layer.
            var canvas = Root.parent != null ? Root.parent.TryCast<RectTransform>() : null;
            if (canvas == null)
            {
                return;
            }

            var canvasSize = canvas.rect.size;

            // Skip a degenerate canvas until it has a real layout.
            if (canvasSize.x < 1f || canvasSize.y < 1f)
            {
                return;
            }

            // Skip while the canvas is unchanged so we never reposition under the cursor mid-drag.
            if (_fittedTo == canvasSize)
            {
                return;
            }

            // The size is capped at the canvas size, and the top-left is then kept inside the
            // canvas. A 400x260 window at anchoredPosition (500, -100) on an 800x600 canvas gets x
            // clamped to 400 while y stays -100. The shrunken sizeDelta is kept, so a larger
            // canvas later does not enlarge the window until ApplyNormalLayout runs again.
            var size = Root.sizeDelta;
            size.x = Mathf.Min(size.x, canvasSize.x);
            size.y = Mathf.Min(size.y, canvasSize.y);

            var maxX = Mathf.Max(0f, canvasSize.x - size.x);
            var maxY = Mathf.Max(0f, canvasSize.y - size.y);
            var position = Root.anchoredPosition;
            position.x = Mathf.Clamp(position.x, 0f, maxX);
            // Y runs negative downward from the top-left anchor, so it is clamped between -maxY
            // and 0.
            position.y = Mathf.Clamp(position.y, -maxY, 0f);

            Root.sizeDelta = size;
            Root.anchoredPosition = position;
            _fittedTo = canvasSize;
        }

        private void UpdateFullscreenButton()
        {
            if (_fullscreenButton == null || !_fullscreenButton.IsAlive)
            {
                return;
            }

            // The label is refreshed so it always names the state the next click leads to.
            _fullscreenButton.Text(UiTexts.Get(_fullscreen ? "window" : "fullscreen"));
        }

        private void ApplyNormalLayout()
        {
            if (!IsAlive || _fullscreen || Root == null)
            {
                return;
            }

            // Root.anchorMin, anchorMax and pivot are reset to the top-left because Restore or
            // Layer may have left other values.
            _fittedTo = default; // Re-evaluate against the new size/position on the next fit.
            Root.anchorMin = Root.anchorMax = new Vector2(0f, 1f);
            Root.pivot = new Vector2(0f, 1f);
            Root.anchoredPosition = new Vector2(_position.x, -_position.y);
            Root.sizeDelta = new Vector2(_width, _height);
            FitToScreen();
        }

        private void ApplyFullscreenLayout()
        {
            if (!IsAlive || Root == null)
            {
                return;
            }

            // The zero offsets with full-stretch anchors make the root exactly cover its parent
            // canvas, whatever its size.
            Root.anchorMin = Vector2.zero;
            Root.anchorMax = Vector2.one;
            Root.pivot = new Vector2(0.5f, 0.5f);
            Root.offsetMin = Vector2.zero;
            Root.offsetMax = Vector2.zero;
        }

        private void SaveNormal()
        {
            if (Root == null)
            {
                return;
            }

            _normalAnchorMin = Root.anchorMin;
            _normalAnchorMax = Root.anchorMax;
            _normalPivot = Root.pivot;
            _normalPosition = Root.anchoredPosition;
            _normalSize = Root.sizeDelta;
            _hasNormal = true;
        }

        private void ApplyDraggable()
        {
            if (!IsAlive || Root == null)
            {
                return;
            }

            // The handler is created once and then only toggled. Its canDrag state follows
            // _fullscreen, so enabling drag while fullscreen still blocks dragging until Restore.
            UiGuard.Run("window.drag", () =>
            {
                if (_draggable)
                {
                    if (_drag == null)
                    {
                        _drag = Root.gameObject.AddComponent<WindowDragHandler>();
                        // The registry is handed BringToFront and HandleDoubleClick as this
                        // window's callbacks.
                        WindowDragRegistry.Bind(_drag, BringToFront, HandleDoubleClick);
                        _drag.Bind(Root, Padding);
                        _drag.SetCanDrag(!_fullscreen);
                    }
                    else
                    {
                        _drag.enabled = true;
                        _drag.SetCanDrag(!_fullscreen);
                    }
                }
                else if (_drag != null)
                {
                    _drag.SetCanDrag(false);
                    _drag.enabled = false;
                }
            }, _scope.Id);
        }

        private void ListenForLayerChanges()
        {
            if (_ordersListening || !_sortingOrder.HasValue)
            {
                return;
            }

            // The flag is set before subscribing and reset if subscription throws, so a later
            // SortingOrder call can try again.
            _ordersListening = true;
            try
            {
                _scope.Runtime.Layers.OrdersChanged += ApplySorting;
            }
            catch (Exception error)
            {
                _ordersListening = false;
                UiGuard.Report("window.sorting.listen", error, _scope.Id);
            }
        }

        private void UnlistenFromLayerChanges()
        {
            if (!_ordersListening)
            {
                return;
            }

            // The flag is cleared even if removing the handler throws, so Dispose never tries a
            // second time.
            _ordersListening = false;
            try
            {
                _scope.Runtime.Layers.OrdersChanged -= ApplySorting;
            }
            catch (Exception error)
            {
                UiGuard.Report("window.sorting.unlisten", error, _scope.Id);
            }
        }

        private void ApplySorting()
        {
            if (!IsAlive || Root == null)
            {
                return;
            }

            try
            {
                // The sorting override uses a nested Canvas on the root, and a GraphicRaycaster
                // must sit beside it for the window to keep receiving pointer input.
                var canvas = Root.gameObject.GetComponent<Canvas>();
                var raycaster = Root.gameObject.GetComponent<GraphicRaycaster>();

                if (!_sortingOrder.HasValue)
                {
                    if (canvas != null)
                    {
                        UiFactory.Destroy(canvas);
                    }

                    if (raycaster != null)
                    {
                        UiFactory.Destroy(raycaster);
                    }
                    return;
                }

                if (canvas == null)
                {
                    canvas = Root.gameObject.AddComponent<Canvas>();
                }

                canvas.overrideSorting = true;
                // The final order is the layer's order plus the override; a layer order of 100 and
                // an override of 5 give 105.
                canvas.sortingOrder = _scope.Runtime.Layers.OrderFor(_layer) + _sortingOrder.Value;
                if (raycaster == null)
                {
                    Root.gameObject.AddComponent<GraphicRaycaster>();
                }
            }
            catch (Exception error)
            {
                UiGuard.Report("window.sorting", error, _scope.Id);
            }
        }
    }
}
