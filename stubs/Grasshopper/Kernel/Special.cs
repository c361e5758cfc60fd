// Stand-in for Grasshopper (inside Rhino 8): the number slider and the panel, written for this project's callers.
using GH_IO.Serialization;
using Grasshopper.GUI.Base;
using Grasshopper.Kernel.Types;

namespace Grasshopper.GUI.Base
{
    /// <summary>The slider's range and value; the value stays inside the range, rounded to the decimal places.</summary>
    public class GH_SliderBase
    {
        private decimal _minimum;
        private decimal _maximum = 1m;
        private decimal _value = 0.25m;
        private int _decimalPlaces = 3;

        internal event Action Changed;

        public decimal Minimum
        {
            get => _minimum;
            set
            {
                _minimum = value;
                if (_maximum < value) _maximum = value;
                Value = _value;
            }
        }

        public decimal Maximum
        {
            get => _maximum;
            set
            {
                _maximum = value;
                if (_minimum > value) _minimum = value;
                Value = _value;
            }
        }

        public int DecimalPlaces
        {
            get => _decimalPlaces;
            set
            {
                _decimalPlaces = Math.Clamp(value, 0, 12);
                Value = _value;
            }
        }

        public decimal Value
        {
            get => _value;
            set
            {
                decimal v = Math.Round(Math.Clamp(value, _minimum, _maximum), _decimalPlaces, MidpointRounding.AwayFromZero);
                bool changed = v != _value;
                _value = v;
                if (changed) Changed?.Invoke();
            }
        }
    }
}

namespace Grasshopper.Kernel.Special
{
    /// <summary>A parameter whose one value is set by its slider; it takes no inputs.</summary>
    public class GH_NumberSlider : GH_Param<GH_Number>
    {
        public GH_NumberSlider()
            : base("Number Slider", "Slider", "Numeric slider for single values", "Params", "Input", GH_ParamAccess.item)
        {
            Slider.Changed += () => ExpireSolution(false);
        }

        public override Guid ComponentGuid => new Guid("74cf6e60-b912-4804-b770-58fcc8ce2ab3");

        public GH_SliderBase Slider { get; } = new GH_SliderBase();

        public decimal CurrentValue => Slider.Value;

        internal override bool AcceptsSources => false;

        /// <summary>Sets the value (clamped to the range); the slider expires.</summary>
        public void SetSliderValue(decimal value) => Slider.Value = value;

        /// <summary>False, and nothing changes, when the value is outside the range.</summary>
        public bool TrySetSliderValue(decimal value)
        {
            if (value < Slider.Minimum || value > Slider.Maximum) return false;
            Slider.Value = value;
            return true;
        }

        protected override void CollectVolatileData_Custom() => m_data.Append(new GH_Number((double)Slider.Value));

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            var s = reader.FindChunk("Slider");
            if (s == null) return true;
            Slider.Minimum = s.GetDecimal("Min");
            Slider.Maximum = s.GetDecimal("Max");
            if (s.ItemExists("Digits")) Slider.DecimalPlaces = s.GetInt32("Digits");
            Slider.Value = s.GetDecimal("Value");
            return true;
        }
    }

    /// <summary>Shows what is wired into it as text; with nothing wired it passes on its own text.</summary>
    public class GH_Panel : GH_Param<GH_String>
    {
        public GH_Panel() : base("Panel", "Panel", "A panel for custom notes and text values", "Params", "Input", GH_ParamAccess.item)
        {
        }

        public override Guid ComponentGuid => new Guid("b0ba2e4e-8b9a-4008-ab97-70ea866132db");

        public string UserText { get; set; } = "";

        public void SetUserText(string text)
        {
            UserText = text ?? "";
            ExpireSolution(false);
        }

        protected override void CollectVolatileData_Custom()
        {
            if (!string.IsNullOrEmpty(UserText)) m_data.Append(new GH_String(UserText));
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            if (reader.ItemExists("UserText")) UserText = reader.GetString("UserText");
            return true;
        }
    }
}
