// Stand-in for UnityEngine.EventSystems event data (BaseEventData, PointerEventData, RaycastResult); Unity is not available here.
namespace UnityEngine.EventSystems
{
    public class BaseEventData : Il2CppSystem.Object
    {
        /// <summary>
        /// The event system argument is dropped here, unlike Unity's BaseEventData, which keeps it
        /// for currentInputModule and selectedObject.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public GameObject pointerEnter { get; set; }
        public GameObject lastPress { get; private set; }
        public GameObject pointerDrag { get; set; }
        public GameObject pointerClick { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public System.Collections.Generic.List<GameObject> hovered = new();
        public bool eligibleForClick { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public int clickCount { get; set; }
        public Vector2 scrollDelta { get; set; }
        public bool dragging { get; set; }
        public InputButton button { get; set; }

        private GameObject _press;
        public GameObject pointerPress
        {
            get => _press;
            set { if (_press != value) { lastPress = _press; _press = value; } }
        }
    }
}
