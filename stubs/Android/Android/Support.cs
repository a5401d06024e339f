// Part of the Android stand-in: the Android support libraries TAC Mobile uses — fragments and
// dialog fragments, the AppCompat action bar with its tabs, preference screens from
// Resources/xml, runtime permissions, notifications and the FileProvider.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using StandIn;

namespace Android.Support.V4.App
{
    public class Fragment : Java.Lang.Object
    {
        public FragmentActivity Activity { get; internal set; }

        public Context Context => this.Activity;

        public View View { get; internal set; }

        public FragmentManager FragmentManager => this.Activity?.SupportFragmentManager;

        public Bundle Arguments { get; set; }

        public Fragment TargetFragment { get; private set; }

        public int TargetRequestCode { get; private set; }

        internal int ContainerId { get; set; }

        internal bool Resumed { get; set; }

        public void SetTargetFragment(Fragment fragment, int requestCode)
        {
            this.TargetFragment = fragment;
            this.TargetRequestCode = requestCode;
        }

        public void RegisterForContextMenu(View view)
        {
            view.ContextMenuOwner = this;
        }

        public void StartActivity(Intent intent)
        {
            Device.Current.StartActivity(intent, this.Activity, -1);
        }

        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return null;
        }

        public virtual void OnResume()
        {
        }

        public virtual void OnPause()
        {
        }

        public virtual void OnDestroy()
        {
        }

        public virtual void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
        }

        public virtual void OnCreateContextMenu(IContextMenu menu, View v, IContextMenuContextMenuInfo menuInfo)
        {
        }

        public virtual bool OnContextItemSelected(IMenuItem item)
        {
            return false;
        }
    }

    public class DialogFragment : Fragment
    {
        /// <summary>Set on the dialog when it is shown, over what its builder said, as Android does.</summary>
        public bool Cancelable { get; set; } = true;

        public virtual Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            return null;
        }

        /// <summary>Adds the fragment and shows its dialog; closing the dialog removes the fragment.</summary>
        public void Show(FragmentTransaction transaction, string tag)
        {
            // The tag is ignored here; the real DialogFragment adds the fragment under it so it
            // can later be found by tag.
            transaction.AddDialog(this);
            transaction.Commit();
        }
    }

    public class FragmentActivity : Android.App.Activity
    {
        public FragmentActivity()
        {
            this.SupportFragmentManager = new FragmentManager(this);
        }

        public FragmentManager SupportFragmentManager { get; }

        internal override void PerformResume()
        {
            base.PerformResume();
            this.SupportFragmentManager.Each(f => !f.Resumed, f =>
            {
                f.Resumed = true;
                f.OnResume();
            });
        }

        internal override void PerformPause()
        {
            this.SupportFragmentManager.Each(f => f.Resumed, f =>
            {
                f.Resumed = false;
                f.OnPause();
            });
            base.PerformPause();
        }

        internal override void PerformDestroy()
        {
            this.SupportFragmentManager.Each(f => true, this.SupportFragmentManager.Remove);
            base.PerformDestroy();
        }
    }

    /// <summary>The fragments of one activity; transactions run when committed.</summary>
    public sealed class FragmentManager : Java.Lang.Object
    {
        private readonly FragmentActivity activity;
        private readonly List<Fragment> added = new List<Fragment>();

        internal FragmentManager(FragmentActivity activity)
        {
            this.activity = activity;
        }

        public FragmentTransaction BeginTransaction()
        {
            return new FragmentTransaction(this);
        }

        internal void Each(Func<Fragment, bool> filter, Action<Fragment> action)
        {
            foreach (Fragment fragment in this.added.Where(filter).ToList())
            {
                action(fragment);
            }
        }

        /// <summary>Attaches the fragment, creates its view in the container, resumes it with a resumed activity.</summary>
        internal void Add(Fragment fragment, int containerId)
        {
            fragment.Activity = this.activity;
            fragment.ContainerId = containerId;
            this.added.Add(fragment);
            if (fragment is DialogFragment dialogFragment)
            {
                Dialog dialog = dialogFragment.OnCreateDialog(null);
                dialog.Cancelable = dialogFragment.Cancelable;
                dialog.Dismissed = () => this.Remove(fragment);
                dialog.Show();
            }
            else
            {
                var container = (ViewGroup)this.activity.FindViewById(containerId);
                fragment.View = fragment.OnCreateView(LayoutInflater.From(this.activity), container, null);
                if (fragment.View != null)
                {
                    container.AddView(fragment.View);
                }
            }

            if (this.activity.Record?.Resumed == true)
            {
                fragment.Resumed = true;
                fragment.OnResume();
            }
        }

        internal void Remove(Fragment fragment)
        {
            if (!this.added.Remove(fragment))
            {
                return;
            }

            if (fragment.Resumed)
            {
                fragment.Resumed = false;
                fragment.OnPause();
            }

            fragment.OnDestroy();
            fragment.View?.Parent?.RemoveView(fragment.View);
            fragment.View = null;
            fragment.Activity = null;
        }

        internal void Replace(int containerId, Fragment fragment)
        {
            this.Each(f => f.ContainerId == containerId && f != fragment, this.Remove);
            if (!this.added.Contains(fragment))
            {
                this.Add(fragment, containerId);
            }
        }
    }

    public sealed class FragmentTransaction : Java.Lang.Object
    {
        private readonly FragmentManager manager;
        private readonly List<Action> operations = new List<Action>();

        internal FragmentTransaction(FragmentManager manager)
        {
            this.manager = manager;
        }

        public FragmentTransaction Replace(int containerViewId, Fragment fragment)
        {
            this.operations.Add(() => this.manager.Replace(containerViewId, fragment));
            return this;
        }

        public FragmentTransaction Remove(Fragment fragment)
        {
            this.operations.Add(() => this.manager.Remove(fragment));
            return this;
        }

        internal void AddDialog(DialogFragment fragment)
        {
            this.operations.Add(() => this.manager.Add(fragment, 0));
        }

        /// <summary>Runs the operations on the main thread, at once when called there.</summary>
        public int Commit()
        {
            // Android runs a committed transaction later on the main thread and throws if the same
            // transaction is committed twice, but this runs it at once on the main thread and
            // allows a second commit, which reruns the operations.
            List<Action> operations = this.operations.ToList();
            Device.Current.RunOnMain(() => operations.ForEach(o => o()));
            // Always 0 here; the real Commit gives a back stack id, or a negative number when the
            // transaction was not added to the back stack.
            return 0;
        }
    }

    public static class ActivityCompat
    {
        public static void RequestPermissions(Android.App.Activity activity, string[] permissions, int requestCode)
        {
            Device.Current.RequestPermissions(activity, permissions, requestCode);
        }
    }

    public static class NotificationCompat
    {
        public sealed class Builder : Java.Lang.Object
        {
            private readonly Notification notification = new Notification();

            public Builder(Context context, string channelId)
            {
                this.notification.ChannelId = channelId;
            }

            public Builder SetSmallIcon(int icon)
            {
                // Only checks that the drawable exists; the icon is not stored on the
                // notification.
                Device.Current.App.CheckDrawable(icon);
                return this;
            }

            public Builder SetContentTitle(string title)
            {
                this.notification.Title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                this.notification.Text = text;
                return this;
            }

            public Builder SetAutoCancel(bool autoCancel)
            {
                this.notification.AutoCancel = autoCancel;
                return this;
            }

            public Builder SetContentIntent(PendingIntent intent)
            {
                this.notification.ContentIntent = intent;
                return this;
            }

            public Notification Build()
            {
                return this.notification;
            }
        }
    }
}

namespace Android.Support.V4.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission)
        {
            return Device.Current.CheckPermission(permission);
        }
    }

    public static class FileProvider
    {
        /// <summary>
        /// A content URI for a file under a root of the provider's paths xml; another authority
        /// or a file outside every root throws IllegalArgumentException.
        /// </summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            AppPackage app = Device.Current.App;
            if (authority != app.ProviderAuthority)
            {
                throw new Java.Lang.IllegalArgumentException("Couldn't find meta-data for provider with authority " + authority);
            }

            foreach (XElement root in app.Xml(app.IdOf(app.ProviderPaths)).Elements())
            {
                // Only external-path and files-path roots are read; other kinds the real
                // FileProvider supports, such as cache-path, are skipped.
                string baseFolder = root.Name.LocalName == "external-path" ? Device.Current.ExternalStorage
                    : root.Name.LocalName == "files-path" ? Path.Combine(Device.Current.HomeFolder, "Documents") : null;
                if (baseFolder == null)
                {
                    continue;
                }

                string folder = Path.GetFullPath(Path.Combine(baseFolder, (string)root.Attribute("path") ?? string.Empty)).TrimEnd('/') + "/";
                // The first root in file order that contains the file wins, while the real
                // provider picks the most specific root; the file's path is not canonicalized
                // here.
                if (file.AbsolutePath.StartsWith(folder, StringComparison.Ordinal))
                {
                    // Name and path go into the URI as they are, whereas the real provider
                    // percent-encodes them.
                    return Android.Net.Uri.Parse("content://" + authority + "/" + (string)root.Attribute("name") + "/" + file.AbsolutePath.Substring(folder.Length));
                }
            }

            throw new Java.Lang.IllegalArgumentException("Failed to find configured root that contains " + file.AbsolutePath);
        }
    }
}

namespace Android.Support.V7.App
{
    using Android.Support.V4.App;

    public class AppCompatActivity : FragmentActivity
    {
        private ActionBar actionBar;

        public ActionBar SupportActionBar => this.actionBar ?? (this.actionBar = new ActionBar(this));

        internal ActionBar ActionBarOrNull => this.actionBar;
    }

    /// <summary>The action bar: Up, and tabs whose selection runs in a fragment transaction.</summary>
    public sealed class ActionBar : Java.Lang.Object
    {
        private readonly AppCompatActivity activity;
        private int navigationMode;
        private int savedPosition = -1;

        internal ActionBar(AppCompatActivity activity)
        {
            this.activity = activity;
        }

        public interface ITabListener
        {
            void OnTabSelected(Tab tab, FragmentTransaction ft);

            void OnTabUnselected(Tab tab, FragmentTransaction ft);

            void OnTabReselected(Tab tab, FragmentTransaction ft);
        }

        /// <summary>Leaving tab navigation unselects the tab; coming back reselects it.</summary>
        public int NavigationMode
        {
            get
            {
                return this.navigationMode;
            }

            set
            {
                if (value == this.navigationMode)
                {
                    return;
                }

                if (this.TabsShown)
                {
                    this.savedPosition = this.Selected?.Position ?? -1;
                    this.SelectTab(null);
                }

                this.navigationMode = value;
                if (this.TabsShown && this.savedPosition >= 0)
                {
                    this.SelectTab(this.Tabs[this.savedPosition]);
                }
            }
        }

        internal List<Tab> Tabs { get; } = new List<Tab>();

        internal Tab Selected { get; private set; }

        internal bool HomeAsUp { get; private set; }

        internal bool TabsShown => this.navigationMode == (int)Android.App.ActionBarNavigationMode.Tabs;

        /// <summary>
        /// Ignored here; the real action bar shows or hides the home icon.
        /// </summary>
        public void SetDisplayShowHomeEnabled(bool showHome)
        {
        }

        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp)
        {
            this.HomeAsUp = showHomeAsUp;
        }

        public void SetIcon(int resId)
        {
            // Only checks that the drawable exists; no icon is set.
            Device.Current.App.CheckDrawable(resId);
        }

        public Tab NewTab()
        {
            return new Tab();
        }

        /// <summary>The first tab added is selected.</summary>
        public void AddTab(Tab tab)
        {
            // A tab without a listener is accepted here and fails only when selected, while the
            // real action bar throws IllegalStateException when such a tab is added.
            tab.Position = this.Tabs.Count;
            this.Tabs.Add(tab);
            if (tab.Position == 0)
            {
                if (this.TabsShown)
                {
                    this.SelectTab(tab);
                }
                else
                {
                    this.savedPosition = 0;
                }
            }
        }

        internal void SelectTab(Tab tab)
        {
            FragmentTransaction ft = this.activity.SupportFragmentManager.BeginTransaction();
            if (tab != null && tab == this.Selected)
            {
                tab.Listener.OnTabReselected(tab, ft);
            }
            else
            {
                this.Selected?.Listener.OnTabUnselected(this.Selected, ft);
                this.Selected = tab;
                tab?.Listener.OnTabSelected(tab, ft);
            }

            ft.Commit();
        }

        public sealed class Tab : Java.Lang.Object
        {
            public int Position { get; internal set; }

            internal string Text { get; private set; }

            internal ITabListener Listener { get; private set; }

            public Tab SetText(int resId)
            {
                this.Text = Device.Current.App.String(resId);
                return this;
            }

            public Tab SetIcon(int resId)
            {
                Device.Current.App.CheckDrawable(resId);
                return this;
            }

            public Tab SetTabListener(ITabListener listener)
            {
                this.Listener = listener;
                return this;
            }
        }
    }
}

namespace Android.Support.V7.Preferences
{
    using Android.Support.V4.App;

    public static class PreferenceManager
    {
        public static ISharedPreferences GetDefaultSharedPreferences(Context context)
        {
            return Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(context);
        }
    }

    /// <summary>Shows the switches of a preferences xml; a tap flips one and writes its key.</summary>
    public abstract class PreferenceFragmentCompat : Fragment
    {
        private XElement screen;

        public abstract void OnCreatePreferences(Bundle savedInstanceState, string rootKey);

        public void SetPreferencesFromResource(int preferencesResId, string key)
        {
            XElement root = Device.Current.App.Xml(preferencesResId);
            this.screen = key == null ? root : root.Descendants().First(e => (string)e.Attribute(AppPackage.AndroidNs + "key") == key);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            this.OnCreatePreferences(savedInstanceState, null);
            var list = new LinearLayout(this.Context);
            foreach (XElement preference in this.screen.Elements())
            {
                if (preference.Name.LocalName != "SwitchPreferenceCompat")
                {
                    throw new InvalidOperationException("The stand-in has no preference " + preference.Name.LocalName + ".");
                }

                list.AddView(new SwitchPreferenceView(this.Context, preference));
            }

            return list;
        }

        private sealed class SwitchPreferenceView : View
        {
            private readonly string key;
            private readonly string title;
            private readonly bool defaultValue;

            public SwitchPreferenceView(Context context, XElement preference) : base(context)
            {
                this.key = (string)preference.Attribute(AppPackage.AndroidNs + "key");
                this.title = Device.Current.App.Text((string)preference.Attribute(AppPackage.AndroidNs + "title"));
                this.defaultValue = (string)preference.Attribute(AppPackage.AndroidNs + "defaultValue") == "true";
                this.Click += (sender, e) =>
                {
                    var preferences = (SharedPreferences)PreferenceManager.GetDefaultSharedPreferences(this.Context);
                    preferences.PutBoolean(this.key, !this.Checked);
                    preferences.Commit();
                };
            }

            internal override string ScreenText => this.title + ": " + (this.Checked ? "on" : "off");

            private bool Checked => PreferenceManager.GetDefaultSharedPreferences(this.Context).GetBoolean(this.key, this.defaultValue);
        }
    }
}

namespace Android.Preferences
{
    public static class PreferenceManager
    {
        /// <summary>The app's default preferences file, PACKAGE_preferences.</summary>
        public static ISharedPreferences GetDefaultSharedPreferences(Context context)
        {
            return new SharedPreferences(Device.Current.App.PackageName + "_preferences");
        }
    }
}
