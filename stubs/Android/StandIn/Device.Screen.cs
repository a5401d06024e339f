// Part of the Android stand-in: the screen as text — the top activity or external screen, its
// title, tabs, menu items and visible views, open dialogs, context menu and permission prompt,
// the notification tray, and what happened outside the app since the last look.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.App;
using Android.Views;

namespace StandIn
{
    public sealed partial class Device
    {
        /// <summary>Prints the screen; the events shown are cleared.</summary>
        public string Screen()
        {
            var text = new StringBuilder();
            this.Main.Invoke(() => this.Render(text));
            return text.ToString();
        }

        /// <summary>The text of a view on screen by id name or text, or null.</summary>
        public string TextOf(string name)
        {
            string text = null;
            this.Main.Invoke(() => text = this.FindView(name)?.ScreenText);
            return text;
        }

        private void Render(StringBuilder text)
        {
            Record top = this.Top;
            if (top == null || this.background)
            {
                text.AppendLine("[home screen]");
            }
            else if (top.Activity == null)
            {
                text.AppendLine("[" + top.Screen + "]" + (top.RequestCode >= 0 ? " waits for a result (result ok|cancel)" : string.Empty));
                text.AppendLine("  " + DescribeScreen(top.Screen, top.Intent));
                lock (this.events)
                {
                    this.events.Remove(DescribeScreen(top.Screen, top.Intent));
                }
            }
            else
            {
                this.RenderActivity(top.Activity, text);
            }

            foreach (TrayItem item in this.Tray)
            {
                text.AppendLine("tray: " + item.Title + ": " + item.Text);
            }

            lock (this.events)
            {
                foreach (string line in this.events)
                {
                    text.AppendLine("* " + line);
                }

                this.events.Clear();
            }
        }

        private void RenderActivity(Activity activity, StringBuilder text)
        {
            text.AppendLine(activity.GetType().Name + (activity.Title != null ? " \"" + activity.Title + "\"" : string.Empty) +
                            (activity.ShowsWhenLocked ? " (over the lock screen)" : string.Empty));
            var bar = (activity as Android.Support.V7.App.AppCompatActivity)?.ActionBarOrNull;
            if (bar?.TabsShown == true)
            {
                text.AppendLine("  tabs: " + string.Join(" | ", bar.Tabs.Select(t => t == bar.Selected ? "[" + t.Text + "]" : t.Text)));
            }

            if (bar?.HomeAsUp == true)
            {
                text.AppendLine("  (Up)");
            }

            List<string> menu = activity.OptionsMenu().Items.Where(i => i.Visible).Select(i => i.Title).ToList();
            if (menu.Count > 0)
            {
                text.AppendLine("  menu: " + string.Join(" | ", menu));
            }

            if (activity.ContentView != null)
            {
                this.RenderViews(activity.ContentView, "  ", text);
            }

            foreach (Dialog dialog in this.VisibleDialogs())
            {
                text.AppendLine("  dialog" + (dialog.Title != null ? " \"" + dialog.Title + "\"" : string.Empty) + ": " + dialog.Message +
                                string.Concat(dialog.Buttons.Select(b => " [" + b.Text + "]")));
                if (dialog.ContentView != null)
                {
                    this.RenderViews(dialog.ContentView, "    ", text);
                }
            }

            if (this.ContextMenu != null)
            {
                text.AppendLine("  context menu: " + string.Join(" | ", this.ContextMenu.Menu.Items.Where(i => i.Visible).Select(i => i.Title)));
            }

            if (this.Prompt?.Activity == activity)
            {
                // The prompt always names photos, media and files, whatever was asked. Android
                // words its prompt after the permission group being requested.
                text.AppendLine("  permission prompt: Allow " + this.App.Label + " to access photos, media and files on your device? [Deny] [Allow]");
            }
        }

        private void RenderViews(View root, string indent, StringBuilder text)
        {
            foreach (View view in Visible(root))
            {
                string shown = view.ScreenText;
                if (shown == null)
                {
                    continue;
                }

                string name = this.App.NameOf(view.Id);

                text.AppendLine(indent + (name != null ? name + ": " : string.Empty) + shown.Replace("\r", string.Empty).Replace("\n", " / ") +
                                (view.Enabled ? string.Empty : " (disabled)"));
            }
        }
    }
}
