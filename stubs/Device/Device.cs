// Stand-in for the handheld: a plain device with a text screen. It starts the app's launcher
// activity, prints the page on top and any dialog, and takes the user's commands (type, enter,
// tap, menu, pull, back, up, scan, yes/no/ok, sleep, resume).
using System;
using System.Collections;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using AndroidStandIn;
using FENDANIA.Client.XamarinForms.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using NavigationPageRenderer = Xamarin.Forms.Platform.Android.AppCompat.NavigationPageRenderer;

namespace FENDANIA.Stubs.Device
{
    public class Device
    {
        private readonly List<object> controls = new List<object>();
        private List<ToolbarItem> menu = new List<ToolbarItem>();
        private string shown;

        public DataWedge DataWedge { get; } = new DataWedge();
        public FormsAppCompatActivity Activity { get; private set; }

        /// <summary>
        /// Starts the activity that [Activity(MainLauncher = true)] marks, DataWedge installed or not.
        /// </summary>
        public string Start(bool dataWedge = true)
        {
            Host.Reset();
            if (dataWedge)
                DataWedge.Install();
            var launcher = Assembly.Load("FENDANIA.WMS.Client.Droid").GetTypes()
                .First(t => t.GetCustomAttribute<Android.App.ActivityAttribute>()?.MainLauncher == true);
            Activity = Host.Run(() =>
            {
                var activity = (FormsAppCompatActivity)Activator.CreateInstance(launcher);
                activity.Create();
                return activity;
            });
            return Screen();
        }

        public Page TopPage => Host.Run(() => Activity.TopPage);

        /// <summary>
        /// Waits (bounded) until a dialog is up or the page on top is enabled and stays so a moment.
        /// </summary>
        public void WaitIdle()
        {
            var watch = Stopwatch.StartNew();
            var stableSince = TimeSpan.Zero;
            while (watch.Elapsed < TimeSpan.FromSeconds(15))
            {
                Thread.Sleep(25);
                var idle = Host.Run(() => Host.Dialog != null || (Activity.TopPage?.IsEnabled ?? true));
                if (!idle || Host.IsBusy)
                    stableSince = watch.Elapsed;
                else if (watch.Elapsed - stableSince > TimeSpan.FromMilliseconds(Host.Dialog != null ? 50 : 300))
                    return;
            }
        }

        public string Screen()
        {
            WaitIdle();
            return shown = Host.Run(() =>
            {
                var text = new StringBuilder();
                var page = Activity.TopPage;
                controls.Clear();
                text.AppendLine("== " + page?.Title);
                if (page != null)
                    Draw(page, text);
                menu = page?.ToolbarItems.ToList() ?? new List<ToolbarItem>();
                for (int i = 0; i < menu.Count; i++)
                    text.AppendLine("menu " + (i + 1) + ": " + menu[i].Text + (menu[i].IsEnabled ? "" : " (disabled)"));
                var dialog = Host.Dialog;
                if (dialog != null)
                    text.AppendLine("## " + dialog.Title + ": " + dialog.Message + " [" + string.Join(" / ", new[] { dialog.Accept, dialog.Cancel }.Where(b => b != null)) + "]");
                return text.ToString();
            });
        }

        private void Draw(Element element, StringBuilder text)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            switch (element)
            {
                case LabeledView labeled:
                    var inner = Descendants(labeled).ToList();
                    var label = inner.OfType<Label>().FirstOrDefault()?.Text;
                    var entry = inner.OfType<Entry>().FirstOrDefault();
                    var toggle = inner.OfType<Switch>().FirstOrDefault();
                    controls.Add((object)entry ?? toggle);
                    text.AppendLine("[" + controls.Count + "] " + label + ": " + (entry != null ? (entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text) : toggle.IsToggled ? "on" : "off")
                        + (labeled.IsEnabled ? "" : " (disabled)"));
                    return;
                case Button button:
                    controls.Add(button);
                    text.AppendLine("[" + controls.Count + "] (" + button.Text + ")");
                    return;
                case Label line:
                    if (!string.IsNullOrEmpty(line.Text))
                        text.AppendLine("  " + line.Text);
                    return;
                case CollectionView list:
                    // A CollectionView on a device creates cells only for the items in view, but
                    // here a cell is built from the template for every item each time the screen
                    // is drawn.
                    foreach (var item in (list.ItemsSource as IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>())
                    {
                        var cell = (View)list.ItemTemplate.CreateContent();
                        cell.BindingContext = item;
                        controls.Add(cell);
                        text.AppendLine("[" + controls.Count + "]" + (item == list.SelectedItem ? "*" : " ") + string.Join(" ", Descendants(cell).OfType<Label>().Select(l => l.Text)));
                    }
                    return;
            }
            foreach (var child in ((IElementController)element).LogicalChildren)
                Draw(child, text);
        }

        private static IEnumerable<Element> Descendants(Element element)
        {
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                yield return child;
                foreach (var descendant in Descendants(child))
                    yield return descendant;
            }
        }

        /// <summary>
        /// Runs one command as the user gives it and answers the screen after it: the first one that
        /// differs from the screen before, or after a second the one that stays.
        /// </summary>
        public string Execute(string command)
        {
            var before = shown;
            var parts = command.Trim().Split(new[] { ' ' }, 3);
            var n = parts.Length > 1 && int.TryParse(parts[1], out var number) ? number - 1 : -1;
            Host.Run(() =>
            {
                switch (parts[0])
                {
                    case "type":
                        var entry = (Entry)controls[n];
                        entry.Focus();
                        ((EntryRenderer)Activity.GetRenderer(entry)).Control.Type(parts.Length > 2 ? parts[2] : string.Empty);
                        break;
                    case "enter":
                        ((Entry)controls[n]).SendCompleted();
                        break;
                    case "tap":
                        if (controls[n] is Button button)
                            ((IButtonController)button).SendClicked();
                        else if (controls[n] is Switch toggle)
                            toggle.IsToggled = !toggle.IsToggled;
                        else
                            ((View)controls[n]).GestureRecognizers.OfType<TapGestureRecognizer>().First().SendTapped((View)controls[n]);
                        break;
                    case "menu":
                        ((IMenuItemController)menu[n]).Activate();
                        break;
                    case "pull":
                        Descendants(Activity.TopPage).OfType<RefreshView>().First().IsRefreshing = true;
                        break;
                    case "back":
                        // A dialog on screen takes the back key and is cancelled, as Android's are.
                        if (Host.Dialog != null)
                            Host.Dialog.Answer(false);
                        else
                            Activity.OnBackPressed();
                        break;
                    case "up":
                        var toolbar = ((NavigationPageRenderer)Activity.GetRenderer(Activity.Application.MainPage)).Toolbar;
                        toolbar.NavigationOnClickListener?.OnClick(toolbar);
                        break;
                    case "scan":
                        DataWedge.Scan(command.Trim().Substring(5));
                        break;
                    case "yes":
                    case "ok":
                        Host.Dialog?.Answer(true);
                        break;
                    case "no":
                        Host.Dialog?.Answer(false);
                        break;
                    case "sleep":
                        Activity.OnPause();
                        break;
                    case "resume":
                        Activity.OnResume();
                        break;
                    default:
                        throw new ArgumentException("Unknown command: " + command);
                }
            });
            var watch = Stopwatch.StartNew();
            while (Screen() == before && watch.ElapsedMilliseconds < 1000)
                Thread.Sleep(50);
            return shown;
        }
    }
}
