// Stand-in for the game's BaseButton and ButtonIcon components (button states, sounds, click) (the game is not available here).
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DiceKingdoms.Interface
{
    public class BaseButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        public enum State { Enabled, Hovered, Pressed, Disabled }

        public Button unityButton;
        public AudioSources audioSources;
        public AudioClip hoverSound;
        public AudioClip clickSound;
        public Il2CppSystem.Action onClick;
        public Il2CppSystem.Action<State, State> onStateChange;

        private State _state = State.Enabled;
        private bool _hovered;

        public bool Interactable
        {
            get => unityButton == null || unityButton.interactable;
            set
            {
                if (unityButton != null) unityButton.interactable = value;
                SetState(value ? (_hovered ? State.Hovered : State.Enabled) : State.Disabled);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            if (unityButton == null) unityButton = GetComponent<Button>();
            if (audioSources == null) audioSources = AudioSources.instance;
            if (unityButton != null) unityButton.onClick.AddListener(new UnityEngine.Events.UnityAction(Clicked));
            if (!Interactable) _state = State.Disabled;
        }

        private void Clicked()
        {
            if (!Interactable) return;
            if (audioSources != null) audioSources.PlayInterface(clickSound);
            onClick?.Invoke();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _hovered = true;
            if (!Interactable) return;
            if (audioSources != null) audioSources.PlayInterface(hoverSound);
            SetState(State.Hovered);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _hovered = false;
            if (Interactable) SetState(State.Enabled);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (Interactable) SetState(State.Pressed);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (Interactable) SetState(_hovered ? State.Hovered : State.Enabled);
        }

        private void SetState(State next)
        {
            if (next == _state) return;
            var previous = _state;
            _state = next;
            onStateChange?.Invoke(previous, next);
        }
    }

    public class ButtonIcon : MonoBehaviour
    {
        public Image image;

        public Sprite Icon
        {
            get => image != null ? image.sprite : null;
            set { if (image != null) image.sprite = value; }
        }
    }
}
