// Stand-in only (no Unity API): the pointer moves, clicks, drags and scrolls of the typed commands, sent the way the input module sends them.
using UnityEngine.InputSystem;

namespace UnityEngine.EventSystems
{
    public static class PointerInput
    {
        private static PointerEventData _data;
        private static float _lastClickTime = -10f;

        private static EventSystem System()
        {
            var es = EventSystem.current;
            if (es != null) return es;
            // A scene with UI and no EventSystem gets one, as the editor adds it next to a Canvas.
            var go = new GameObject("EventSystem");
            es = go.AddComponent<EventSystem>();
            go.AddComponent<StandaloneInputModule>();
            EventSystem.current = es;
            return es;
        }

        private static BaseInputModule Module(EventSystem es) =>
            es.currentInputModule != null ? es.currentInputModule : es.gameObject.AddComponent<StandaloneInputModule>();

        private static PointerEventData Data(EventSystem es)
        {
            if (_data == null) _data = new PointerEventData(es);
            _data.hovered.RemoveAll(g => g == null);
            return _data;
        }

        private static Vector2 CenterOf(GameObject go)
        {
            if (go.transform is RectTransform rt)
            {
                Vector3 p = rt.TransformPoint(rt.rect.center);
                return new Vector2(p.x, p.y);
            }
            return new Vector2(go.transform.position.x, go.transform.position.y);
        }

        private static void MoveMouse(Vector2 position, Vector2 scroll)
        {
            Mouse.current.position.Value = position;
            Mouse.current.scroll.Value = scroll;
            InputSystem.InputSystem.AfterUpdate();
            Mouse.current.scroll.Value = Vector2.zero;
        }

        // A raycast reaches go only when no CanvasGroup above it turns raycasts off.
        private static bool Hittable(GameObject go)
        {
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group == null || !group.enabled) continue;
                if (!group.blocksRaycasts) return false;
                if (group.ignoreParentGroups) break;
            }
            return true;
        }

        // Moves the pointer onto go: exit/enter sent along the parents; false when go is not active
        // or a CanvasGroup above it does not block raycasts.
        public static bool Enter(GameObject go)
        {
            if (go == null || !go.activeInHierarchy || !Hittable(go)) return false;
            var es = System();
            var data = Data(es);
            Vector2 position = CenterOf(go);
            data.delta = position - data.position;
            data.position = position;
            data.pointerCurrentRaycast = new RaycastResult { gameObject = go };
            Module(es).PointerEnterExit(data, go);
            MoveMouse(position, Vector2.zero);
            return true;
        }

        // Moves the pointer off go (onto nothing): exit sent to every hovered object.
        public static bool Exit(GameObject go)
        {
            var es = System();
            var data = Data(es);
            if (go != null && data.pointerEnter != go && !data.hovered.Contains(go)) return false;
            data.pointerCurrentRaycast = default;
            Module(es).PointerEnterExit(data, null);
            MoveMouse(new Vector2(-10000f, -10000f), Vector2.zero);
            return true;
        }

        private static PointerEventData Press(GameObject go)
        {
            var es = System();
            var data = Data(es);
            data.button = PointerEventData.InputButton.Left;
            data.eligibleForClick = true;
            data.delta = Vector2.zero;
            data.dragging = false;

            // Pressing somewhere that cannot be selected clears the selection.
            if (es.currentSelectedGameObject != null && ExecuteEvents.GetEventHandler<ISelectHandler>(go) != es.currentSelectedGameObject)
                es.SetSelectedGameObject(null, data);

            var pressed = ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerDownHandler);
            var clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(go);
            if (pressed == null) pressed = clickHandler;

            float now = Time.unscaledTime;
            data.clickCount = pressed == data.lastPress && now >= _lastClickTime && now - _lastClickTime < 0.3f ? data.clickCount + 1 : 1;
            _lastClickTime = now;
            data.pointerPress = pressed;
            data.pointerClick = clickHandler;
            data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(go);
            if (data.pointerDrag != null) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.initializePotentialDrag);
            return data;
        }

        private static void Release(GameObject go, PointerEventData data)
        {
            ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
            var clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(go);
            if (data.pointerClick == clickHandler && data.eligibleForClick && clickHandler != null)
                ExecuteEvents.Execute(clickHandler, data, ExecuteEvents.pointerClickHandler);
            if (data.pointerDrag != null && data.dragging)
            {
                ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.dropHandler);
                ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
            }
            data.eligibleForClick = false;
            data.pointerPress = null;
            data.pointerClick = null;
            data.dragging = false;
            data.pointerDrag = null;
        }

        // Left press and release on go: down and click go to the first handler up the parents.
        public static bool Click(GameObject go)
        {
            if (!Enter(go)) return false;
            var data = Press(go);
            Release(go, data);
            return true;
        }

        // Press on go, drag by delta (begin, one drag step, end), release.
        public static bool Drag(GameObject go, Vector2 delta)
        {
            if (!Enter(go)) return false;
            var data = Press(go);
            if (data.pointerDrag != null)
            {
                data.dragging = true;
                data.eligibleForClick = false;
                ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.beginDragHandler);
                data.delta = delta;
                data.position += delta;
                ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
                MoveMouse(data.position, Vector2.zero);
                data.delta = Vector2.zero;
            }
            Release(go, data);
            return true;
        }

        // The wheel over go: sent to the first scroll handler up the parents, and seen by the mouse device.
        public static bool Scroll(GameObject go, Vector2 delta)
        {
            if (!Enter(go)) return false;
            var data = Data(System());
            data.scrollDelta = delta;
            ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.scrollHandler);
            MoveMouse(data.position, delta);
            data.scrollDelta = Vector2.zero;
            return true;
        }
    }
}
