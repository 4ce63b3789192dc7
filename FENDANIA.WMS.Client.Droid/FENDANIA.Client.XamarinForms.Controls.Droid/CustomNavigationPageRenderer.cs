/*
 * Android renderer for every NavigationPage that handles toolbar navigation-icon clicks itself. It
 * remembers the toolbar when that view is added as a child and registers itself as the toolbar's
 * navigation listener. On a click, it goes back through the activity when pages are stacked;
 * otherwise it toggles a parent MasterDetailPage's flyout.
 */
using Android.Content;
using Android.Runtime;
using Android.Support.V4.Widget;
using Android.Views;
using FENDANIA.Client.XamarinForms.Controls.Droid;
using Xamarin.Forms;


using MasterDetailPage = Xamarin.Forms.MasterDetailPage;


using Xamarin.Forms.Platform.Android.AppCompat;

[assembly: ExportRenderer(typeof(NavigationPage), typeof(CustomNavigationPageRenderer))]
namespace FENDANIA.Client.XamarinForms.Controls.Droid
{
    public class CustomNavigationPageRenderer : NavigationPageRenderer, Android.Views.View.IOnClickListener
    {
        /// <summary>
        /// Kept so OnClick can cast it to the FormsAppCompatActivity and call its back handling.
        /// </summary>
        private readonly Context _context;
        private Android.Support.V7.Widget.Toolbar _toolbar;

        public CustomNavigationPageRenderer(Context context) : base(context)
        {
            _context = context;
        }

        protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<NavigationPage> e)
        {
            base.OnElementChanged(e);
            // Both this and OnViewAdded register the listener, so it is attached whichever runs
            // once the toolbar is known.
            _toolbar?.SetNavigationOnClickListener(this);
        }

        public override void OnViewAdded(Android.Views.View child)
        {
            base.OnViewAdded(child);

            if (child is Android.Support.V7.Widget.Toolbar)
            {
                _toolbar = (Android.Support.V7.Widget.Toolbar)child;
            }

            _toolbar?.SetNavigationOnClickListener(this);
        }

        public void OnClick(Android.Views.View v)
        {
            // A stack of two pages or more triggers back navigation. On a single root page, the
            // icon instead opens or closes the master pane.
            if (Element.Navigation.NavigationStack.Count > 1)
            {
                ((Xamarin.Forms.Platform.Android.FormsAppCompatActivity)_context).OnBackPressed();
            }
            else
            {
                if (Element?.Parent is MasterDetailPage m)
                {
                    m.IsPresented = !m.IsPresented;
                }
            }
        }
    }
}
