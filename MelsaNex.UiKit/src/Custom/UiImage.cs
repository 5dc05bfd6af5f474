using System;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime;

namespace MelsaNex.UiKit.Custom
{
    /// <summary>
    /// Picture element, non-skinned. No native template is copied, so there is no
    /// chrome and nothing the theme could recolor: the element carries a
    /// <c>RawImage</c> directly.
    /// </summary>
    public sealed class UiImage : UiElement
    {
        private readonly RawImage _image;
        private readonly AspectRatioFitter _fitter;
        private readonly PointerReceiver _receiver;

        /// <summary>
        /// Parts are passed in already built by Create; any of them may be destroyed later by
        /// Unity, so every member checks them again before use.
        /// </summary>
        internal UiImage(RectTransform root, RawImage image, AspectRatioFitter fitter, PointerReceiver receiver)
            : base(root)
        {
            _image = image;
            _fitter = fitter;
            _receiver = receiver;
        }

        /// <summary>
        /// Returns null on failure. The half-built item is destroyed first so that no empty row is
        /// left in the parent.
        /// </summary>
        internal static UiImage Create(UiContainer parent, Texture texture)
        {
            RectTransform item = UiFactory.NewRect("DM Image", parent.Root);
            try
            {
                // The picture sits on a child that fills the item, so the fitter can shrink it
                // inside the row without changing the row's own layout size.
                RectTransform visual = UiFactory.NewRect("DM Picture", item);
                UiFactory.Stretch(visual);

                RawImage image = visual.gameObject.AddComponent<RawImage>();
                image.texture = texture;
                // Raycasts have to land on this graphic, or the PointerReceiver on the same object
                // gets no events.
                image.raycastTarget = true;

                AspectRatioFitter fitter = visual.gameObject.AddComponent<AspectRatioFitter>();
                // FitInParent keeps the whole picture visible inside the item and letterboxes
                // whichever side is left over.
                fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
                fitter.aspectRatio = AspectOf(texture);

                PointerReceiver receiver = visual.gameObject.AddComponent<PointerReceiver>();
                // The receiver reports pointer UVs over this rectangle, the drawn picture, not
                // over the outer item.
                receiver.Bind(visual);

                LayoutElement layout = UiFactory.Layout(item);
                if (layout != null)
                {
                    // Default row: 120 high and stretching across the width. The layout sizing
                    // helpers can override both.
                    layout.preferredHeight = 120f;
                    layout.flexibleWidth = 1f;
                    layout.flexibleHeight = 0f;
                }

                return new UiImage(item, image, fitter, receiver);
            }
            catch (Exception ex)
            {
                UiGuard.Report("image.create", ex);
                UiFactory.Destroy(item.gameObject);
                return null;
            }
        }

        /// <summary>
        /// Falls back to 1 (square) for a missing texture or a zero height, which avoids dividing
        /// by zero. A 256x128 texture gives 2.
        /// </summary>
        private static float AspectOf(Texture texture)
        {
            if (texture == null || texture.height <= 0)
            {
                return 1f;
            }

            return (float)texture.width / texture.height;
        }

        /// <summary>The shown texture. May be null.</summary>
        public Texture Texture => _image != null ? _image.texture : null;

        /// <summary>The drawn pixel size.</summary>
        public Vector2 Size => _image != null ? _image.rectTransform.rect.size : Vector2.zero;

        /// <summary>Uv sub-region shown.</summary>
        public UiImage UvRect(Rect rect)
        {
            if (IsAlive && _image != null)
            {
                // The rect is in normalized texture coordinates: (0,0,1,1) shows the whole
                // texture, and (0,0,0.5,1) shows its left half.
                UiGuard.Run("image.uv", () => _image.uvRect = rect);
            }

            return this;
        }

        /// <summary>
        /// Tint the picture. This darkens what was drawn: it does not lighten it above its own
        /// colour, so a light tint cannot undo a dark original.
        /// </summary>
        public UiImage Tint(Color color)
        {
            if (IsAlive && _image != null)
            {
                // The colour multiplies the texture, so white shows the picture unchanged.
                UiGuard.Run("image.tint", () => _image.color = color);
            }

            return this;
        }

        /// <summary>
        /// Swap the shown texture and update the kept aspect ratio to match it.
        /// No-op on a destroyed element.
        /// </summary>
        public UiImage SetTexture(Texture texture)
        {
            if (IsAlive && _image != null)
            {
                UiGuard.Run("image.texture", () =>
                {
                    _image.texture = texture;
                    if (_fitter != null)
                    {
                        // The ratio must follow the new texture, or the picture keeps the old
                        // proportions and looks stretched.
                        _fitter.aspectRatio = AspectOf(texture);
                    }
                });
            }

            return this;
        }

        /// <summary>
        /// Set the filter mode of the SHOWN texture. This mutates the texture's own filter.
        /// No-op when no texture is shown.
        /// </summary>
        public UiImage Filter(FilterMode mode)
        {
            if (IsAlive)
            {
                UiGuard.Run("image.filter", () =>
                {
                    if (_image != null && _image.texture != null)
                    {
                        // Textures can be shared, so the change applies everywhere the same
                        // texture is drawn.
                        _image.texture.filterMode = mode;
                    }
                });
            }

            return this;
        }

        /// <summary>
        /// Force a re-upload of the shown texture's pixels, without updating its mipmaps.
        /// No-op when no texture is shown or it is not a Texture2D.
        /// </summary>
        public UiImage Refresh()
        {
            if (IsAlive && _image != null && _image.texture != null)
            {
                UiGuard.Run("image.refresh", () =>
                {
                    // Apply exists only on Texture2D. Other kinds of texture, such as render
                    // textures, are skipped.
                    Texture2D texture = _image.texture.TryCast<Texture2D>();
                    if (texture != null)
                    {
                        // Passing false leaves the mipmaps as they were, so smaller mip levels can
                        // go on showing the old pixels.
                        texture.Apply(false);
                    }
                });
            }

            return this;
        }

        /// <summary>
        /// Turning this off stretches the picture to fill the item and ignores its proportions.
        /// Turning it back on takes the ratio from the texture shown at that moment.
        /// </summary>
        public UiImage KeepAspect(bool on = true)
        {
            if (!IsAlive || _fitter == null || _image == null)
            {
                return this;
            }

            UiGuard.Run("image.keep-aspect", () =>
            {
                _fitter.enabled = on;
                if (on)
                {
                    _fitter.aspectRatio = AspectOf(_image.texture);
                }
                else
                {
                    // The fitter has been moving this rect while it was enabled, so it is reset to
                    // fill the parent again.
                    UiFactory.Stretch(_image.rectTransform);
                }
            });
            return this;
        }

        /// <summary>
        /// Handlers are stored in PointerRegistry under the receiver, so a new call replaces what
        /// was set before.
        /// </summary>
        public UiImage OnPointer(Action<UiPointerEvent> handler)
        {
            if (IsAlive)
            {
                UiGuard.Run("image.pointer", () => PointerRegistry.SetPointer(_receiver, handler));
            }

            return this;
        }

        public UiImage OnScroll(Action<float> handler)
        {
            if (IsAlive)
            {
                UiGuard.Run("image.scroll", () => PointerRegistry.SetScroll(_receiver, handler));
            }

            return this;
        }
    }
}
