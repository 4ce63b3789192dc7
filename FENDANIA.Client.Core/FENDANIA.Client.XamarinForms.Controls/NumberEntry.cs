/*
 * Keeps the entry's text and the decimal Quantity in step. A change of Quantity rewrites the text
 * in the current culture, and typed text is parsed into Quantity when it keeps to the limits;
 * otherwise the text is reset. The typing flag breaks the loop between the two directions.
 */
using System.Globalization;
using Xamarin.Forms;

namespace FENDANIA.Client.XamarinForms.Controls
{
    /// <summary>
    /// Entry of a quantity, shown with the current culture's decimal separator. Typed text sets
    /// Quantity only within MaximumQuantity and, unless AllowedBiggerQuantity, InputQuantity (each
    /// when above 0); otherwise the text goes back to Quantity.
    /// </summary>
    public class NumberEntry : CustomEntry
    {
        public static readonly BindableProperty QuantityProperty =
            BindableProperty.Create(nameof(Quantity), typeof(decimal), typeof(NumberEntry), 0m, BindingMode.TwoWay,
                propertyChanged: (bindable, oldValue, newValue) => ((NumberEntry)bindable).ShowQuantity());

        public static readonly BindableProperty InputQuantityProperty =
            BindableProperty.Create(nameof(InputQuantity), typeof(decimal), typeof(NumberEntry), 0m);

        public static readonly BindableProperty MaximumQuantityProperty =
            BindableProperty.Create(nameof(MaximumQuantity), typeof(decimal), typeof(NumberEntry), 0m);

        public static readonly BindableProperty AllowedBiggerQuantityProperty =
            BindableProperty.Create(nameof(AllowedBiggerQuantity), typeof(bool), typeof(NumberEntry), false);

        /// <summary>
        /// True only while TakeText sets Quantity, so the change callback leaves the typed text
        /// alone. Otherwise typing "2," in a culture with a comma separator would parse to 2 and be
        /// rewritten to "2", losing the separator just typed.
        /// </summary>
        private bool typing;

        public decimal Quantity
        {
            get => (decimal)GetValue(QuantityProperty);
            set => SetValue(QuantityProperty, value);
        }

        public decimal InputQuantity
        {
            get => (decimal)GetValue(InputQuantityProperty);
            set => SetValue(InputQuantityProperty, value);
        }

        public decimal MaximumQuantity
        {
            get => (decimal)GetValue(MaximumQuantityProperty);
            set => SetValue(MaximumQuantityProperty, value);
        }

        public bool AllowedBiggerQuantity
        {
            get => (bool)GetValue(AllowedBiggerQuantityProperty);
            set => SetValue(AllowedBiggerQuantityProperty, value);
        }

        public NumberEntry()
        {
            ShowQuantity();
            TextChanged += (sender, e) => TakeText(e.NewTextValue);
        }

        private void ShowQuantity()
        {
            if (!typing)
                Text = Quantity.ToString(CultureInfo.CurrentCulture);
        }

        private void TakeText(string text)
        {
            if (typing)
                return;
            decimal value = 0;
            // Null or empty text counts as 0. Only digits and one decimal separator parse. Text
            // with a sign, spaces or a group separator is left as typed, and Quantity keeps its
            // value.
            if (!string.IsNullOrEmpty(text) && !decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out value))
                return;
            // A limit of 0 or below is off. Example: with MaximumQuantity 10 and InputQuantity 5,
            // typing 7 is refused and the text shows Quantity again, unless AllowedBiggerQuantity
            // is true. Typing 12 is refused either way.
            if ((MaximumQuantity > 0 && value > MaximumQuantity) || (InputQuantity > 0 && value > InputQuantity && !AllowedBiggerQuantity))
            {
                ShowQuantity();
                return;
            }
            typing = true;
            // The finally block clears the flag even if a handler of the Quantity change throws.
            try
            {
                Quantity = value;
            }
            finally
            {
                typing = false;
            }
        }
    }
}
