// Stand-in for UnityEngine.UI.CanvasScaler and GraphicRaycaster (the scaler sets its Canvas's scaleFactor from the screen size); Unity is not available here.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
        public enum Unit { Centimeters, Millimeters, Inches, Points, Picas }

        public ScaleMode uiScaleMode { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;
        public float scaleFactor { get; set; } = 1f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public Unit physicalUnit { get; set; } = Unit.Points;
        public float fallbackScreenDPI { get; set; } = 96f;
        public float defaultSpriteDPI { get; set; } = 96f;

        protected override void OnEnable() => Handle();
        protected virtual void Update() => Handle();

        protected virtual void Handle()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isRootCanvas) return;
            float scale = scaleFactor;
            if (uiScaleMode == ScaleMode.ScaleWithScreenSize && referenceResolution.x > 0f && referenceResolution.y > 0f)
            {
                float w = Screen.width / referenceResolution.x, h = Screen.height / referenceResolution.y;
                scale = screenMatchMode switch
                {
                    ScreenMatchMode.Expand => Mathf.Min(w, h),
                    ScreenMatchMode.Shrink => Mathf.Max(w, h),
                    _ => Mathf.Pow(2f, Mathf.Lerp(Mathf.Log(w, 2f), Mathf.Log(h, 2f), matchWidthOrHeight)),
                };
            }
            else if (uiScaleMode == ScaleMode.ConstantPhysicalSize) scale = 1f;
            // ConstantPhysicalSize always gives a scale of 1 in this stub, where Unity derives it
            // from the screen DPI (or fallbackScreenDPI) and physicalUnit.
            if (canvas.scaleFactor != scale) canvas.scaleFactor = scale;
        }
    }

    public class GraphicRaycaster : BaseRaycaster { }
}
