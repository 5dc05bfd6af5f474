// Stand-in for the game's Dropdown (a TMP_Dropdown whose options carry game values) (the game is not available here).
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;

namespace DiceKingdoms.Interface
{
    public class Dropdown : MonoBehaviour
    {
        public TMP_Dropdown dropdown;
        public Il2CppReferenceArray<Il2CppSystem.Object> values;
        public Il2CppSystem.Action<Il2CppSystem.Object> onChange;

        private void Awake()
        {
            if (dropdown == null) dropdown = GetComponent<TMP_Dropdown>();
            if (dropdown != null) dropdown.onValueChanged.AddListener(new UnityEngine.Events.UnityAction<int>(Changed));
        }

        private void Changed(int index) => onChange?.Invoke(ValueAt(index));

        private Il2CppSystem.Object ValueAt(int index) =>
            values != null && index >= 0 && index < values.Length ? values[index] : null;
    }
}
