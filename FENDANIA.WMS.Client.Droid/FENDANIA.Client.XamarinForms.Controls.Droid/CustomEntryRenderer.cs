/*
 * Android renderer for CustomEntry controls. After the base renderer builds the native edit text,
 * it attaches a focus handler that selects all text whenever the element's SelectAllOnFocus flag
 * is set. When the element is a NumberEntry, it also limits typed characters to digits and the
 * current culture's decimal separator.
 */
using Android.Content;
using Android.Graphics;
using Android.Text.Method;
using Android.Views;
using Android.Widget;
using FENDANIA.Client.XamarinForms.Controls;
using FENDANIA.Client.XamarinForms.Controls.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Color = Android.Graphics.Color;
using System.Globalization;

[assembly: ExportRenderer(typeof(CustomEntry), typeof(CustomEntryRenderer))]
namespace FENDANIA.Client.XamarinForms.Controls.Droid
{
    public class CustomEntryRenderer : EntryRenderer
    {
        public CustomEntryRenderer(Context context)
            : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);

            // Control is the native view the base call creates; the handlers below are only wired
            // when it exists.
            if (Control != null)
            {
                Control.FocusChange += (sender, focusArgs) =>
                {
                    // The flag is read on each focus gain, so changing it later still takes
                    // effect.
                    if (focusArgs.HasFocus && (Element as CustomEntry).SelectAllOnFocus)
                    {
                        Control.SetSelectAllOnFocus(true);
                        Control.SelectAll();
                    }

                };

                if (Element is NumberEntry)
                {
                    // With a culture whose decimal separator is ",", the allowed characters are
                    // 0–9 and ",". No minus sign is included, so negative numbers cannot be typed.
                    Control.KeyListener = DigitsKeyListener.GetInstance("1234567890" + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                    // The raw input type only makes the soft keyboard show the numeric layout with
                    // a decimal key; setting InputType would replace the key listener above.
                    Control.SetRawInputType(Android.Text.InputTypes.NumberFlagDecimal | Android.Text.InputTypes.ClassNumber);
                }


            }
        }
    }

}
