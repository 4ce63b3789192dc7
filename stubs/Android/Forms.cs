// Stand-in for the Android platform of Xamarin.Forms (Xamarin.Forms.Platform.Android), which
// can't be had here: Forms.Init, ExportRenderer, FormsAppCompatActivity, EntryRenderer and the
// AppCompat NavigationPageRenderer, with only the members that the Droid code calls.
using System;
using System.Collections.Generic;
using System.Linq;
using AndroidStandIn;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }

    public static class Forms
    {
        /// <summary>
        /// Gives Xamarin.Forms its platform services and registers the ExportRenderer attributes.
        /// </summary>
        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            Device.PlatformServices = new PlatformServices();
            Device.Info = new StandInDeviceInfo();
            // The idiom is always Phone in this stub, while Xamarin.Forms picks Phone or Tablet
            // from the screen's smallest width.
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public TElement OldElement { get; }
        public TElement NewElement { get; }

        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }
    }

    /// <summary>
    /// Shows the application's pages: the MainPage, the page on top of its navigation, dialogs.
    /// </summary>
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        private readonly Dictionary<Element, object> renderers = new Dictionary<Element, object>();
        private Page shownPage;

        public Application Application { get; private set; }
        public bool IsFinished { get; private set; }

        public Page TopPage => (Application?.MainPage as NavigationPage)?.CurrentPage ?? Application?.MainPage;

        protected virtual void OnCreate(global::Android.OS.Bundle savedInstanceState)
        {
            Host.Activity = this;
        }

        /// <summary>
        /// Host side: starts the activity as Android does.
        /// </summary>
        public void Create(global::Android.OS.Bundle savedInstanceState = null) => OnCreate(savedInstanceState);

        protected void LoadApplication(Application application)
        {
            Application = application;
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, arguments) => Host.Dialog = new Dialog(arguments));
            application.SendStart();
            Update();
        }

        /// <summary>
        /// Host side, after each piece of work on the main thread: renders what is new and sends
        /// Appearing to the page that came on top.
        /// </summary>
        public void Update()
        {
            if (Application?.MainPage == null)
                return;
            Render(Application.MainPage);
            var top = TopPage;
            if (top != shownPage)
            {
                shownPage?.SendDisappearing();
                shownPage = top;
                top?.SendAppearing();
            }
        }

        private void Render(Element element)
        {
            // A page shown by the platform sends its alerts at once instead of keeping them pending.
            if (element is Page page)
                page.IsPlatformEnabled = true;
            // This stub creates renderers only for NavigationPage and Entry, while Xamarin.Forms
            // gives every visual element a renderer.
            if ((element is NavigationPage || element is Entry) && !renderers.ContainsKey(element))
            {
                var rendererType = Registrar.Registered.GetHandlerType(element.GetType())
                    ?? (element is Entry ? typeof(EntryRenderer) : typeof(AppCompat.NavigationPageRenderer));
                var renderer = Activator.CreateInstance(rendererType, this);
                renderers[element] = renderer;
                (renderer as EntryRenderer)?.SetElement((Entry)element);
                (renderer as AppCompat.NavigationPageRenderer)?.SetElement((NavigationPage)element);
            }
            var children = element is NavigationPage navigation ? new Element[] { navigation.CurrentPage }
                : ((IElementController)element).LogicalChildren.ToArray();
            foreach (var child in children.Where(c => c != null))
                Render(child);
        }

        public object GetRenderer(Element element) => renderers.TryGetValue(element, out var renderer) ? renderer : null;

        public virtual void OnBackPressed()
        {
            if (Application?.MainPage?.SendBackButtonPressed() != true)
                Finish();
        }

        /// <summary>
        /// Only sets IsFinished in this stub, while Android's Activity.Finish closes the activity.
        /// </summary>
        public void Finish()
        {
            IsFinished = true;
        }

        public void OnPause() => Application?.SendSleep();

        public void OnResume() => Application?.SendResume();
    }

    public class EntryRenderer : IRegisterable
    {
        /// <summary>
        /// The context is ignored in this stub, while the Xamarin.Forms renderer keeps it as its
        /// Context.
        /// </summary>
        public EntryRenderer(global::Android.Content.Context context)
        {
        }

        public global::Android.Widget.EditText Control { get; private set; }
        public Entry Element { get; private set; }

        /// <summary>
        /// Empty in this stub, and Control already exists before it runs. In Xamarin.Forms the base
        /// method creates the native EditText when Control is still null.
        /// </summary>
        protected virtual void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
        }

        public void SetElement(Entry element)
        {
            var oldElement = Element;
            Element = element;
            Control = new global::Android.Widget.EditText();
            Control.SetText(element.Text);
            Control.TextChanged += (sender, e) => ((IElementController)Element).SetValueFromRenderer(Entry.TextProperty, Control.Text);
            element.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(Entry.Text))
                    Control.SetText(Element.Text);
            };
            element.FocusChangeRequested += (sender, e) =>
            {
                e.Result = Host.Focus(this, e.Focus);
            };
            OnElementChanged(new ElementChangedEventArgs<Entry>(oldElement, element));
        }

        internal void SetFocus(bool focus)
        {
            ((IElementController)Element).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, focus);
            Control.RaiseFocusChange(focus);
        }
    }
}

namespace Xamarin.Forms.Platform.Android.AppCompat
{
    public class NavigationPageRenderer : global::Android.Views.View, IRegisterable
    {
        public NavigationPageRenderer(global::Android.Content.Context context)
        {
        }

        public NavigationPage Element { get; private set; }
        public global::Android.Support.V7.Widget.Toolbar Toolbar { get; private set; }

        protected virtual void OnElementChanged(ElementChangedEventArgs<NavigationPage> e)
        {
        }

        public virtual void OnViewAdded(global::Android.Views.View child)
        {
        }

        public void SetElement(NavigationPage element)
        {
            var oldElement = Element;
            Element = element;
            OnElementChanged(new ElementChangedEventArgs<NavigationPage>(oldElement, element));
            Toolbar = new global::Android.Support.V7.Widget.Toolbar();
            OnViewAdded(Toolbar);
        }
    }
}
