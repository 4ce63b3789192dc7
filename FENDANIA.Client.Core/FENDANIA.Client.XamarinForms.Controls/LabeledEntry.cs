/*
 * Puts a CustomEntry under the label of LabeledView and forwards the entry's settings to it. Text
 * is a bindable property of the control, bound two-way to the entry, so a page that binds Text on
 * the control and a user typing in the entry update each other.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace FENDANIA.Client.XamarinForms.Controls
{
    /// <summary>
    /// A labelled CustomEntry; Text is two-way with the entry.
    /// </summary>
    public class LabeledEntry : LabeledView
    {
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(nameof(Text), typeof(string), typeof(LabeledEntry), null, BindingMode.TwoWay);

        private readonly CustomEntry Entry;

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public bool IsPassword
        {
            get => Entry.IsPassword;
            set => Entry.IsPassword = value;
        }

        public bool SelectAllOnFocus
        {
            get => Entry.SelectAllOnFocus;
            set => Entry.SelectAllOnFocus = value;
        }

        public ICommand ReturnCommand
        {
            get => Entry.ReturnCommand;
            set => Entry.ReturnCommand = value;
        }

        public bool IsTextPredictionEnabled
        {
            get => Entry.IsTextPredictionEnabled;
            set => Entry.IsTextPredictionEnabled = value;
        }

        /// <summary>
        /// The entry takes the focus each time the control becomes enabled.
        /// </summary>
        public bool FocusOnEnable { get; set; }

        public LabeledEntry() : this(new CustomEntry())
        {
        }

        private LabeledEntry(CustomEntry entry) : base(entry)
        {
            Entry = entry;
            // The explicit source binds the entry to this control's Text rather than to the
            // BindingContext the entry would inherit from the page.
            Entry.SetBinding(Xamarin.Forms.Entry.TextProperty, new Binding(nameof(Text), BindingMode.TwoWay, source: this));
            PropertyChanged += (sender, e) =>
            {
                // The handler sees every property change. Only a change that leaves IsEnabled true
                // while FocusOnEnable is set moves the focus; disabling the control does nothing.
                if (e.PropertyName == nameof(IsEnabled) && IsEnabled && FocusOnEnable)
                    Entry.Focus();
            };
        }

        /// <summary>
        /// The new keyword hides VisualElement.Focus, so the focus goes to the inner entry only
        /// when the call is made through a LabeledEntry reference.
        /// </summary>
        public new bool Focus()
        {
            return Entry.Focus();
        }
    }
}
