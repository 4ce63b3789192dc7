// Stand-in for Android (Mono.Android), the host this app runs on, which can't be had here: only
// the members that the Droid code and MainActivity call. Broadcasts reach the registered
// receivers whose filter matches, on the main thread of AndroidStandIn.Host.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Android.Content
{
    public class Context
    {
        public string PackageName => AndroidStandIn.Host.PackageName;
        public PM.PackageManager PackageManager { get; } = new PM.PackageManager();

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (AndroidStandIn.Host.Receivers)
                AndroidStandIn.Host.Receivers.Add((receiver, filter, this));
            return null;
        }

        /// <summary>
        /// As on Android, a receiver that is not registered can't be unregistered.
        /// </summary>
        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (AndroidStandIn.Host.Receivers)
                if (AndroidStandIn.Host.Receivers.RemoveAll(r => r.Receiver == receiver) == 0)
                    throw new ArgumentException("Receiver not registered: " + receiver);
        }

        /// <summary>
        /// The intent is parcelled as it is now: later changes of its bundles don't travel.
        /// </summary>
        public void SendBroadcast(Intent intent)
        {
            var copy = new Intent().SetAction(intent.Action);
            foreach (var extra in intent.Extras.Values)
                copy.Extras.Values[extra.Key] = OS.Bundle.Parcel(extra.Value);
            AndroidStandIn.Host.Broadcast(copy);
        }
    }

    public abstract class BroadcastReceiver
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class IntentFilter
    {
        public List<string> Actions { get; } = new List<string>();
        public List<string> Categories { get; } = new List<string>();

        public IntentFilter(string action)
        {
            Actions.Add(action);
        }

        public void AddAction(string action) => Actions.Add(action);
        public void AddCategory(string category) => Categories.Add(category);
    }

    public class Intent
    {
        public string Action { get; private set; }
        public OS.Bundle Extras { get; } = new OS.Bundle();

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent PutExtra(string name, OS.Bundle value) => Put(name, value);
        public Intent PutExtra(string name, bool value) => Put(name, value);
        public Intent PutExtra(string name, string value) => Put(name, value);

        private Intent Put(string name, object value)
        {
            Extras.Values[name] = value;
            return this;
        }

        public bool HasExtra(string name) => Extras.Values.ContainsKey(name);
        public string GetStringExtra(string name) => Extras.GetString(name);
        public OS.Bundle GetBundleExtra(string name) => Extras.Get(name) as OS.Bundle;
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum PackageInfoFlags
    {
        Activities = 1
    }

    public class PackageInfo
    {
        public string PackageName { get; set; }
        public int VersionCode { get; set; }
    }

    public class PackageManager
    {
        /// <summary>
        /// Answers from the device's installed packages; an unknown one throws, as on Android.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            if (!AndroidStandIn.Host.InstalledPackages.TryGetValue(packageName, out var versionCode))
                throw new NameNotFoundException(packageName);
            return new PackageInfo { PackageName = packageName, VersionCode = versionCode };
        }

        public class NameNotFoundException : Exception
        {
            public NameNotFoundException(string name) : base(name) { }
        }
    }
}

namespace Android.OS
{
    public interface IParcelable
    {
    }

    public class Bundle : IParcelable
    {
        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>();

        public void PutString(string key, string value) => Values[key] = value;
        public void PutBundle(string key, Bundle value) => Values[key] = value;
        public void PutStringArray(string key, string[] value) => Values[key] = value;
        public void PutParcelableArray(string key, IParcelable[] value) => Values[key] = value;
        public void Remove(string key) => Values.Remove(key);
        public object Get(string key) => Values.TryGetValue(key, out var value) ? value : null;
        public string GetString(string key) => Get(key) as string;
        public Bundle GetBundle(string key) => Get(key) as Bundle;
        public ICollection<string> KeySet() => Values.Keys;

        internal static object Parcel(object value)
        {
            if (value is Bundle bundle)
            {
                var copy = new Bundle();
                foreach (var item in bundle.Values)
                    copy.Values[item.Key] = Parcel(item.Value);
                return copy;
            }
            return value is IParcelable[] array ? array.Select(item => (IParcelable)Parcel(item)).ToArray() : value;
        }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
    }

    public class Activity : Content.Context
    {
    }

    public static class Application
    {
        public static Content.Context Context { get; } = new Content.Context();
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        /// <summary>
        /// The ids of Resource.Designer.cs keep the values written there.
        /// </summary>
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public byte R, G, B, A;
    }
}

namespace Android.Views
{
    public class View
    {
        public interface IOnClickListener
        {
            void OnClick(View v);
        }

        public class FocusChangeEventArgs : EventArgs
        {
            public bool HasFocus { get; }

            public FocusChangeEventArgs(bool hasFocus)
            {
                HasFocus = hasFocus;
            }
        }

        public event EventHandler<FocusChangeEventArgs> FocusChange;

        public void RaiseFocusChange(bool hasFocus) => FocusChange?.Invoke(this, new FocusChangeEventArgs(hasFocus));
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        ClassText = 1,
        ClassNumber = 2,
        NumberFlagDecimal = 8192
    }

    public interface IKeyListener
    {
        bool Accepts(char c);
    }
}

namespace Android.Text.Method
{
    public class DigitsKeyListener : IKeyListener
    {
        private readonly string accepted;

        private DigitsKeyListener(string accepted)
        {
            this.accepted = accepted;
        }

        public static DigitsKeyListener GetInstance(string accepted) => new DigitsKeyListener(accepted);

        public bool Accepts(char c) => accepted.IndexOf(c) >= 0;
    }
}

namespace Android.Widget
{
    /// <summary>
    /// The edit text of an entry: typed text goes through the key listener, then to TextChanged.
    /// </summary>
    /// <summary>
    /// The edit text of an entry.
    /// </summary>
    public class EditText : Views.View
    {
        private string text = string.Empty;

        private global::Android.Text.InputTypes inputType = global::Android.Text.InputTypes.ClassText;

        public global::Android.Text.IKeyListener KeyListener { get; set; }

        /// <summary>
        /// Setting the input type also sets the key listener that goes with it: for numbers, as on
        /// Android before 8.0, digits and a point (with NumberFlagDecimal) whatever the culture.
        /// </summary>
        public global::Android.Text.InputTypes InputType
        {
            get => inputType;
            set
            {
                inputType = value;
                KeyListener = value.HasFlag(global::Android.Text.InputTypes.ClassNumber)
                    ? global::Android.Text.Method.DigitsKeyListener.GetInstance("0123456789" + (value.HasFlag(global::Android.Text.InputTypes.NumberFlagDecimal) ? "." : ""))
                    : null;
            }
        }

        /// <summary>
        /// Only the input type that the soft keyboard follows; the key listener stays.
        /// </summary>
        public void SetRawInputType(global::Android.Text.InputTypes type) => inputType = type;
        public bool SelectAllOnFocus { get; private set; }
        public bool AllSelected { get; private set; }
        public event EventHandler TextChanged;

        public string Text => text;

        /// <summary>
        /// Text set by the program: no key listener, no TextChanged.
        /// </summary>
        public void SetText(string value)
        {
            text = value ?? string.Empty;
        }

        /// <summary>
        /// Text typed by the user: only what the key listener accepts gets in.
        /// </summary>
        public void Type(string value)
        {
            text = new string((value ?? string.Empty).Where(c => KeyListener == null || KeyListener.Accepts(c)).ToArray());
            AllSelected = false;
            TextChanged?.Invoke(this, EventArgs.Empty);
        }

        public void SetSelectAllOnFocus(bool selectAllOnFocus) => SelectAllOnFocus = selectAllOnFocus;
        public void SelectAll() => AllSelected = true;
    }
}

namespace Android.Support.V4.Widget
{
    // Only named by a using of CustomNavigationPageRenderer; a namespace needs a type to exist.
    internal static class NamespaceHolder
    {
    }
}

namespace Android.Support.V7.Widget
{
    public class Toolbar : Views.View
    {
        public IOnClickListener NavigationOnClickListener { get; private set; }

        public void SetNavigationOnClickListener(IOnClickListener listener) => NavigationOnClickListener = listener;
    }
}
