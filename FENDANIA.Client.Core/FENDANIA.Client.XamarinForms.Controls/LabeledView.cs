/*
 * Lays out a Label above another view in a StackLayout with no spacing between them; the labelled
 * controls pass their inner view in. LabelText and LabelColor are bindable, and their change
 * callbacks copy each new value onto the private Label.
 */
using Xamarin.Forms;

namespace FENDANIA.Client.XamarinForms.Controls
{
    /// <summary>
    /// Shows a label above its content view.
    /// </summary>
    public class LabeledView : ContentView
    {
        public static readonly BindableProperty LabelTextProperty =
            BindableProperty.Create(nameof(LabelText), typeof(string), typeof(LabeledView), null,
                propertyChanged: (bindable, oldValue, newValue) => ((LabeledView)bindable).Label.Text = (string)newValue);

        public static readonly BindableProperty LabelColorProperty =
            BindableProperty.Create(nameof(LabelColor), typeof(Color), typeof(LabeledView), Color.Default,
                propertyChanged: (bindable, oldValue, newValue) => ((LabeledView)bindable).Label.TextColor = (Color)newValue);

        private readonly Label Label = new Label();

        public string LabelText
        {
            get => (string)GetValue(LabelTextProperty);
            set => SetValue(LabelTextProperty, value);
        }

        public Color LabelColor
        {
            get => (Color)GetValue(LabelColorProperty);
            set => SetValue(LabelColorProperty, value);
        }

        /// <summary>
        /// Protected, so only subclasses supply the view. The Label field initializer has already
        /// run when this constructor body runs, so the label is ready to be the first child.
        /// </summary>
        protected LabeledView(View view)
        {
            Content = new StackLayout { Spacing = 0, Children = { Label, view } };
        }
    }
}
