// Part of the Android stand-in: Android.Views — views as a plain tree (no rendering), menus read
// from Resources/menu, the window and the display.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics;
using StandIn;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8,
    }

    public class View : Java.Lang.Object
    {
        public View(Context context)
        {
            this.Context = context;
        }

        public event EventHandler Click;

        public event EventHandler<LongClickEventArgs> LongClick;

        public Context Context { get; }

        public int Id { get; set; }

        public ViewStates Visibility { get; set; }

        public bool Enabled { get; set; } = true;

        public object Tag { get; set; }

        public bool Clickable { get; set; }

        public bool LongClickable { get; set; }

        public bool Focusable { get; set; }

        public bool FocusableInTouchMode { get; set; }

        public ViewGroup.LayoutParams LayoutParameters { get; set; }

        internal ViewGroup Parent { get; set; }

        internal Android.Support.V4.App.Fragment ContextMenuOwner { get; set; }

        /// <summary>What the screen shows of this view; null for a plain container.</summary>
        internal virtual string ScreenText => null;

        /// <summary>
        /// Ignores the colour in this stub, unlike Android, which sets it as the background.
        /// </summary>
        public void SetBackgroundColor(Color color)
        {
        }

        /// <summary>
        /// Only checks that a drawable file for the id ships with the app and draws nothing,
        /// whereas Android also sets it as the view's background; a missing id throws
        /// Resources.NotFoundException in both.
        /// </summary>
        public void SetBackgroundResource(int resid)
        {
            Device.Current.App.CheckDrawable(resid);
        }

        public void SetMinimumHeight(int minHeight)
        {
        }

        /// <summary>
        /// Ignores all four values in this stub, unlike Android, which sets the view's padding.
        /// </summary>
        public void SetPadding(int left, int top, int right, int bottom)
        {
        }

        public T FindViewById<T>(int id) where T : View
        {
            return this.FindViewById(id) as T;
        }

        public View FindViewById(int id)
        {
            return this.All().FirstOrDefault(v => v.Id == id);
        }

        /// <summary>Asks the fragment that registered this view for its context menu, and shows it.</summary>
        public bool ShowContextMenu()
        {
            var owner = this.ContextMenuOwner;
            if (owner == null)
            {
                return false;
            }

            var menu = new Menu();
            owner.OnCreateContextMenu(menu, this, null);
            if (menu.Items.Count > 0)
            {
                Device.Current.ContextMenu = new Device.ContextMenuRecord { Owner = owner, Menu = menu };
            }

            return true;
        }

        internal bool PerformClick()
        {
            if (this.Click == null)
            {
                return false;
            }

            this.Click(this, EventArgs.Empty);
            return true;
        }

        internal bool PerformLongClick()
        {
            if (this.LongClick == null)
            {
                return false;
            }

            this.LongClick(this, new LongClickEventArgs(true));
            return true;
        }

        internal IEnumerable<View> All()
        {
            yield return this;
            if (this is ViewGroup group)
            {
                foreach (View view in group.Children.ToList().SelectMany(c => c.All()))
                {
                    yield return view;
                }
            }
        }

        public class LongClickEventArgs : EventArgs
        {
            public LongClickEventArgs(bool handled)
            {
                this.Handled = handled;
            }

            internal bool Handled { get; }
        }
    }

    public class ViewGroup : View
    {
        public ViewGroup(Context context) : base(context)
        {
        }

        internal List<View> Children { get; } = new List<View>();

        /// <summary>
        /// Never checks whether the child already has a parent, unlike Android, which throws
        /// IllegalStateException for such a child.
        /// </summary>
        public void AddView(View child)
        {
            child.Parent = this;
            this.Children.Add(child);
        }

        public void AddView(View child, LayoutParams layoutParams)
        {
            child.LayoutParameters = layoutParams;
            this.AddView(child);
        }

        public void RemoveAllViews()
        {
            // Leaves each removed child's Parent set in this stub, unlike Android, where a removed
            // child has no parent.
            this.Children.Clear();
        }

        internal void RemoveView(View child)
        {
            this.Children.Remove(child);
        }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height)
            {
            }
        }
    }

    public sealed class LayoutInflater : Java.Lang.Object
    {
        private readonly Context context;

        private LayoutInflater(Context context)
        {
            this.context = context;
        }

        public static LayoutInflater From(Context context)
        {
            return new LayoutInflater(context);
        }

        /// <summary>Creates the views of Resources/layout/NAME.xml; attached to root when one is given.</summary>
        public View Inflate(int resource, ViewGroup root)
        {
            View view = Device.Current.App.Inflate(resource, this.context);
            if (root == null)
            {
                return view;
            }

            root.AddView(view);
            return root;
        }
    }

    public interface IMenuItem
    {
        int ItemId { get; }

        IMenuItem SetVisible(bool visible);
    }

    public interface IMenu
    {
        IMenuItem FindItem(int id);
    }

    public interface IContextMenu : IMenu
    {
    }

    public interface IContextMenuContextMenuInfo
    {
    }

    internal sealed class MenuItem : Java.Lang.Object, IMenuItem
    {
        public MenuItem(int id, string title)
        {
            this.ItemId = id;
            this.Title = title;
        }

        public int ItemId { get; }

        public string Title { get; }

        public bool Visible { get; private set; } = true;

        public IMenuItem SetVisible(bool visible)
        {
            this.Visible = visible;
            return this;
        }
    }

    internal sealed class Menu : Java.Lang.Object, IContextMenu
    {
        public List<MenuItem> Items { get; } = new List<MenuItem>();

        public IMenuItem FindItem(int id)
        {
            return this.Items.FirstOrDefault(i => i.ItemId == id);
        }
    }

    public sealed class MenuInflater : Java.Lang.Object
    {
        public MenuInflater(Context context)
        {
        }

        /// <summary>Adds the items of Resources/menu/NAME.xml.</summary>
        public void Inflate(int menuRes, IMenu menu)
        {
            AppPackage app = Device.Current.App;
            foreach (XElement item in app.Xml(menuRes).Elements("item"))
            {
                var menuItem = new MenuItem(app.IdOf((string)item.Attribute(AppPackage.AndroidNs + "id")), app.Text((string)item.Attribute(AppPackage.AndroidNs + "title")));
                menuItem.SetVisible((string)item.Attribute(AppPackage.AndroidNs + "visible") != "false");
                ((Menu)menu).Items.Add(menuItem);
            }
        }
    }

    public enum WindowFeatures
    {
        NoTitle = 1,
    }

    [Flags]
    public enum WindowManagerFlags
    {
        ShowWhenLocked = 0x80000,
        TurnScreenOn = 0x200000,
    }

    public sealed class Window : Java.Lang.Object
    {
        internal Window(Context owner)
        {
        }

        internal WindowManagerFlags Flags { get; private set; }

        public void AddFlags(WindowManagerFlags flags)
        {
            this.Flags |= flags;
        }
    }

    public interface IWindowManager
    {
        Display DefaultDisplay { get; }
    }

    internal sealed class WindowManager : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay => new Display();
    }

    /// <summary>The stand-in phone's screen: 1080 x 1920 pixels at density 2.625.</summary>
    public sealed class Display : Java.Lang.Object
    {
        public void GetMetrics(Android.Util.DisplayMetrics outMetrics)
        {
            Android.Util.DisplayMetrics metrics = Metrics();
            outMetrics.WidthPixels = metrics.WidthPixels;
            outMetrics.HeightPixels = metrics.HeightPixels;
            outMetrics.Density = metrics.Density;
        }

        internal static Android.Util.DisplayMetrics Metrics()
        {
            return new Android.Util.DisplayMetrics { WidthPixels = 1080, HeightPixels = 1920, Density = 2.625f };
        }
    }
}
