/*
 * Puts a Switch under a LabeledView label. IsToggled is the control's own bindable property, bound
 * two-way to the switch with the control as source. A page binds IsToggled on the control, and a
 * tap on the switch writes back through it. The default of false matches a new Switch.
 */
using Xamarin.Forms;

namespace FENDANIA.Client.XamarinForms.Controls
{
    /// <summary>
    /// A labelled Switch; IsToggled is two-way with the switch.
    /// </summary>
    public class LabeledSwitch : LabeledView
    {
        public static readonly BindableProperty IsToggledProperty =
            BindableProperty.Create(nameof(IsToggled), typeof(bool), typeof(LabeledSwitch), false, BindingMode.TwoWay);

        private readonly Switch Switch;

        public bool IsToggled
        {
            get => (bool)GetValue(IsToggledProperty);
            set => SetValue(IsToggledProperty, value);
        }

        public LabeledSwitch() : this(new Switch())
        {
        }

        private LabeledSwitch(Switch toggle) : base(toggle)
        {
            Switch = toggle;
            Switch.SetBinding(Switch.IsToggledProperty, new Binding(nameof(IsToggled), BindingMode.TwoWay, source: this));
        }
    }
}
