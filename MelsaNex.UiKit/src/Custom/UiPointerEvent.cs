using UnityEngine;

namespace MelsaNex.UiKit.Custom
{
    /// <summary>
    /// One pointer event. <c>Uv</c> is normalized over the observed rectangle.
    /// </summary>
    public readonly struct UiPointerEvent
    {
        /// <summary>
        /// Kind, button and deltas are passed through unchanged; this record does no checking of
        /// its own.
        /// </summary>
        public UiPointerEvent(UiPointerKind kind, int button, Vector2 uv, Vector2 position, Vector2 delta)
        {
            Kind = kind;
            Button = button;
            Uv = uv;
            Position = position;
            Delta = delta;
        }

        public UiPointerKind Kind { get; }

        public int Button { get; }

        /// <summary>
        /// Example: a press at the middle of the observed rect gives (0.5, 0.5).
        /// </summary>
        public Vector2 Uv { get; }

        /// <summary>Pointer position.</summary>
        public Vector2 Position { get; }

        public Vector2 Delta { get; }
    }
}
