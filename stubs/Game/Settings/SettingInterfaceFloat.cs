// Stand-in for the game's settings screen types: the slider of a number setting row, with its value label.
using System.Globalization;
using DiceKingdoms.Interface;
using UnityEngine;
using UnityEngine.UI;

namespace DiceKingdoms.Meta
{
    public class SettingInterfaceFloat : MonoBehaviour
    {
        public Slider slider;
        public Label label;
        private SettingDefinition _setting;

        internal void Bind(SettingDefinition setting)
        {
            if (slider == null) return;
            _setting = setting;
            slider.minValue = setting.min;
            slider.maxValue = setting.max;
            slider.wholeNumbers = setting.wholeNumbers;
            slider.SetValueWithoutNotify(SettingValues.Get<float>(setting));
            slider.onValueChanged.AddListener(OnValueChanged);
            ShowValue();
        }

        private void OnValueChanged(float value)
        {
            SettingValues.Set(_setting, value);
            ShowValue();
        }

        private void ShowValue()
        {
            if (label != null)
                label.Text = new StructuredText(slider.value.ToString(_setting.format, CultureInfo.InvariantCulture));
        }
    }
}
