using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace DRAVOLIN
{
    // One music-volume row (label, slider, percentage) shared by the pages that show it.
    public sealed class MusicVolumeRow
    {
        public readonly VisualElement Root;
        private readonly Label _label;
        private readonly Label _value;

        // Changes write straight through to MusicDirector.Volume.
        private readonly Slider _slider;

        public MusicVolumeRow()
        {
            Root = new VisualElement();
            Root.AddToClassList("row");

            _label = new Label();
            _label.AddToClassList("label");

            _slider = new Slider(0f, 1f, SliderDirection.Horizontal);
            // Set before the callback is registered, so this initial value is not written back.
            _slider.value = MusicDirector.Volume;
            _slider.AddToClassList("volume-slider");
            _slider.RegisterValueChangedCallback(e => {
                MusicDirector.Volume = e.newValue;
                ShowValue();
            });

            _value = new Label();
            _value.AddToClassList("volume-value");

            Root.Add(_label);
            Root.Add(_slider);
            Root.Add(_value);
            ShowValue();
        }

        /// <summary>
        /// Rounds to whole percent, e.g. 0.456 shows "46 %".
        /// </summary>
        private void ShowValue() => _value.text = $"{Mathf.RoundToInt(_slider.value * 100)} %";

        // Re-reads the label text and the current volume, without raising a change event.
        public void Refresh()
        {
            _label.text = Loc.T("Music");
            // Changes under 0.001 are skipped, and the silent set keeps the value from being
            // written back to MusicDirector.Volume.
            if (Mathf.Abs(_slider.value - MusicDirector.Volume) > 0.001f)
                _slider.SetValueWithoutNotify(MusicDirector.Volume);
            // The silent set raises no callback, so the text is updated here.
            ShowValue();
        }
    }
}
