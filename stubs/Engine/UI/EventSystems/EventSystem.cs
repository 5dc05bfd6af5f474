// Stand-in for UnityEngine.EventSystems.EventSystem and the input modules; Unity is not available here.
using System.Runtime.CompilerServices;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        private static EventSystem _current;
        private GameObject _selected;
        private bool _selecting;

        public static EventSystem current
        {
            get
            {
                // This stub searches the scene for an EventSystem when none is held or the held
                // one is inactive; Unity instead keeps a list of enabled systems and returns its
                // first entry.
                if (_current == null || !_current.isActiveAndEnabled) _current = FindObjectOfType<EventSystem>();
                return _current;
            }
            set => _current = value;
        }

        public GameObject currentSelectedGameObject => _selected;

        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();

        protected override void OnEnable() { if (_current == null) _current = this; }
        protected override void OnDisable() { if (_current == this) _current = null; }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // A re-entrant call returns silently here, where Unity logs an error about selecting
            // while already selecting.
            if (_selecting || selected == _selected) return;
            _selecting = true;
            try
            {
                ExecuteEvents.Execute(_selected, pointer, ExecuteEvents.deselectHandler);
                _selected = selected;
                ExecuteEvents.Execute(_selected, pointer, ExecuteEvents.selectHandler);
            }
            finally { _selecting = false; }
        }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        // Sends exit to the objects left and enter to the objects entered, up to their common parent.
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void HandlePointerExitAndEnter(PointerEventData currentPointerData, GameObject newEnterTarget)
        {
            currentPointerData.hovered.RemoveAll(g => g == null);
            if (newEnterTarget == null || currentPointerData.pointerEnter == null)
            {
                foreach (var h in currentPointerData.hovered.ToArray())
                    ExecuteEvents.Execute(h, currentPointerData, ExecuteEvents.pointerExitHandler);
                currentPointerData.hovered.Clear();
                if (newEnterTarget == null)
                {
                    currentPointerData.pointerEnter = null;
                    return;
                }
            }
            if (currentPointerData.pointerEnter == newEnterTarget) return;

            GameObject commonRoot = FindCommonRoot(currentPointerData.pointerEnter, newEnterTarget);
            if (currentPointerData.pointerEnter != null)
            {
                for (Transform t = currentPointerData.pointerEnter.transform; t != null; t = t.parent)
                {
                    if (commonRoot != null && commonRoot.transform == t) break;
                    ExecuteEvents.Execute(t.gameObject, currentPointerData, ExecuteEvents.pointerExitHandler);
                    currentPointerData.hovered.Remove(t.gameObject);
                }
            }
            currentPointerData.pointerEnter = newEnterTarget;
            for (Transform t = newEnterTarget.transform; t != null && t.gameObject != commonRoot; t = t.parent)
            {
                ExecuteEvents.Execute(t.gameObject, currentPointerData, ExecuteEvents.pointerEnterHandler);
                currentPointerData.hovered.Add(t.gameObject);
            }
        }

        protected static GameObject FindCommonRoot(GameObject g1, GameObject g2)
        {
            if (g1 == null || g2 == null) return null;
            for (Transform a = g1.transform; a != null; a = a.parent)
                for (Transform b = g2.transform; b != null; b = b.parent)
                    if (a == b) return a.gameObject;
            return null;
        }

        internal void PointerEnterExit(PointerEventData data, GameObject target) => HandlePointerExitAndEnter(data, target);
    }

    public class StandaloneInputModule : BaseInputModule { }

    public abstract class BaseRaycaster : UIBehaviour { }
}
