using Xamarin.Forms;

namespace FENDANIA.Client.XamarinForms.Controls
{
    /// <summary>
    /// Entry whose text can be selected whole when it takes the focus (CustomEntryRenderer).
    /// </summary>
    public class CustomEntry : Entry
    {
        public static readonly BindableProperty SelectAllOnFocusProperty =
            BindableProperty.Create(nameof(SelectAllOnFocus), typeof(bool), typeof(CustomEntry), false);

        public bool SelectAllOnFocus
        {
            get => (bool)GetValue(SelectAllOnFocusProperty);
            set => SetValue(SelectAllOnFocusProperty, value);
        }
    }
}
