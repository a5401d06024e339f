// Part of the Android stand-in: what the user does with the phone (the typed commands of
// stubs/Device, and what tests call): each runs on the main thread, then waits for the phone
// to go idle.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Views;

namespace StandIn
{
    public sealed partial class Device
    {
        /// <summary>Runs a user action on the main thread and waits until the phone is idle.</summary>
        public void Run(Action action)
        {
            int busy = MainThread.BusyWorkers();
            this.Main.Invoke(action);
            this.Main.WaitIdle(busy);
        }

        /// <summary>Taps the app icon: starts the launcher activity (its single instance comes to the front).</summary>
        public void Launch()
        {
            // Only a SingleInstance launcher activity is reused here; with any other launch mode,
            // tapping the icon while the app runs puts a new instance on top. A phone's launcher
            // instead brings the existing task forward as it was left.
            this.Run(() => this.StartActivity(new Intent(Intent.ActionMain).SetClass(this.BaseContext, this.App.LauncherActivity).SetFlags(ActivityFlags.NewTask), null, -1));
        }

        /// <summary>Follows a link from another app (a VIEW intent in a new task).</summary>
        public void Open(string url)
        {
            this.Run(() =>
            {
                try
                {
                    this.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(url)).SetFlags(ActivityFlags.NewTask), null, -1);
                }
                catch (ActivityNotFoundException)
                {
                    throw new DeviceException("No app can open " + url + ".");
                }
            });
        }

        public void Tap(string target)
        {
            this.Run(() => this.Touch(target, false));
        }

        public void Hold(string target)
        {
            this.Run(() => this.Touch(target, true));
        }

        public void Type(string id, string text)
        {
            this.Run(() =>
            {
                if (!(this.FindView(id) is Android.Widget.EditText edit))
                {
                    throw new DeviceException("No text field " + id + " on screen.");
                }

                edit.Text = text;
            });
        }

        /// <summary>Picks an item of the top activity's options menu.</summary>
        public void Menu(string item)
        {
            this.Run(() =>
            {
                Activity activity = this.TopActivity ?? throw new DeviceException("No app screen on top.");
                IMenuItem found = Match(activity.OptionsMenu().Items.Where(i => i.Visible), i => new[] { this.App.NameOf(i.ItemId), i.Title }, item)
                    ?? throw new DeviceException("No menu item " + item + ".");
                activity.OnOptionsItemSelected(found);
            });
        }

        /// <summary>Back, or Up where the action bar shows it.</summary>
        public void Back()
        {
            this.Run(() =>
            {
                if (this.Prompt != null)
                {
                    this.AnswerPrompt(this.Prompt, false);
                    return;
                }

                if (this.ContextMenu != null)
                {
                    this.ContextMenu = null;
                    return;
                }

                Dialog dialog = this.VisibleDialogs().LastOrDefault();
                if (dialog != null)
                {
                    if (dialog.Cancelable)
                    {
                        dialog.Cancel();
                    }

                    return;
                }

                Record top = this.Top;
                if (top == null || this.background)
                {
                    return;
                }

                // The activity's OnBackPressed is never called here. A phone calls it, and its
                // default finishes the activity. Here the activity is finished directly or, when
                // Up is shown, gets the Home item as if Up had been tapped.
                if (top.Activity == null)
                {
                    this.Remove(top, Android.App.Result.Canceled);
                }
                else if (top.Activity is Android.Support.V7.App.AppCompatActivity compat && compat.ActionBarOrNull?.HomeAsUp == true)
                {
                    compat.OnOptionsItemSelected(new Android.Views.MenuItem(Android.Resource.Id.Home, "Up"));
                }
                else
                {
                    this.Finish(top.Activity);
                }
            });
        }

        /// <summary>Home: every app screen stops and the app goes to the background.</summary>
        public void Home()
        {
            this.Run(() =>
            {
                foreach (Record record in this.stack.AsEnumerable().Reverse().ToList())
                {
                    this.Cover(record);
                }

                this.background = true;
            });
        }

        public void Allow()
        {
            this.Run(() => this.AnswerPrompt(this.Prompt ?? throw new DeviceException("No permission prompt."), true));
        }

        public void Deny()
        {
            this.Run(() => this.AnswerPrompt(this.Prompt ?? throw new DeviceException("No permission prompt."), false));
        }

        /// <summary>Answers the external screen that waits for a result.</summary>
        public void Result(bool ok)
        {
            this.Run(() =>
            {
                Record top = this.Top;
                if (top == null || top.Activity != null || top.RequestCode < 0)
                {
                    throw new DeviceException("No screen waits for a result.");
                }

                if (ok)
                {
                    this.Accept(top);
                }

                this.Remove(top, ok ? Android.App.Result.Ok : Android.App.Result.Canceled);
            });
        }

        /// <summary>What a system screen does when the user goes through with it.</summary>
        private void Accept(Record screen)
        {
            switch (screen.Screen)
            {
                case "Device admin activation":
                    var admin = (ComponentName)screen.Intent.Extras.Get(Android.App.Admin.DevicePolicyManager.ExtraDeviceAdmin);
                    this.State.Admins[admin.ClassName] = new AdminPolicy();
                    this.SaveState();
                    this.Event(admin.ClassName + " is device administrator");
                    ((Android.App.Admin.DeviceAdminReceiver)Activator.CreateInstance(admin.Type)).OnEnabled(this.BaseContext, new Intent(Android.App.Admin.DeviceAdminReceiver.ActionDeviceAdminEnabled));
                    break;
                case "Start encryption":
                    this.State.EncryptionActive = true;
                    this.SaveState();
                    this.Event("storage encrypted");
                    break;
                case "Confirm screen lock":
                    this.State.LastAuthentication = DateTime.UtcNow;
                    this.SaveState();
                    break;
                case "Certificate installer":
                    this.Event("certificate \"" + screen.Intent.GetStringExtra("name") + "\" installed");
                    break;
            }
        }

        /// <summary>Sets (or, with no password, removes) the screen lock in the phone's settings.</summary>
        public void Lock(string password)
        {
            this.Run(() => this.SetLock(password));
        }

        internal void SetLock(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                if (this.State.LockPassword != null)
                {
                    this.State.LockEpoch++;
                }

                this.State.LockPassword = null;
                this.Event("screen lock removed");
            }
            else
            {
                this.State.LockPassword = password;
                this.State.LastAuthentication = DateTime.UtcNow;
                this.Event("screen lock set");
            }

            this.SaveState();
        }

        /// <summary>A failed unlock attempt: device admins that watch logins get OnPasswordFailed.</summary>
        public void WrongPin()
        {
            this.Run(() =>
            {
                if (this.State.LockPassword == null)
                {
                    throw new DeviceException("The phone has no screen lock.");
                }

                foreach (Type receiver in this.App.Receivers.Where(r => this.State.Admins.ContainsKey(r.FullName) && this.AdminPolicies(r).Contains("watch-login")))
                {
                    ((Android.App.Admin.DeviceAdminReceiver)Activator.CreateInstance(receiver)).OnPasswordFailed(this.BaseContext, new Intent("android.app.action.ACTION_PASSWORD_FAILED"));
                }
            });
        }

        /// <summary>The policies a receiver's device-admin xml declares.</summary>
        internal List<string> AdminPolicies(Type receiver)
        {
            MetaDataAttribute meta = receiver.GetCustomAttribute<MetaDataAttribute>();
            return this.App.Xml(this.App.IdOf(meta.Resource)).Element("uses-policies").Elements().Select(e => e.Name.LocalName).ToList();
        }

        /// <summary>FCM gives a new token: OnNewToken and OnTokenRefresh, off the main thread as Firebase runs them.</summary>
        public void Token(string token)
        {
            this.Run(() =>
            {
                this.State.FcmToken = token;
                this.SaveState();
                Task.Run(() =>
                {
                    (this.CreateService("com.google.firebase.MESSAGING_EVENT") as Firebase.Messaging.FirebaseMessagingService)?.OnNewToken(token);
                    (this.CreateService("com.google.firebase.INSTANCE_ID_EVENT") as Firebase.Iid.FirebaseInstanceIdService)?.OnTokenRefresh();
                });
            });
        }

        /// <summary>
        /// FCM delivers a message: one with a notification part goes to the tray while the app is
        /// in the background; otherwise the messaging service gets it.
        /// </summary>
        public void Push(IDictionary<string, string> values)
        {
            this.Run(() =>
            {
                values.TryGetValue("body", out string body);
                values.TryGetValue("title", out string title);
                var data = values.Where(v => v.Key != "body" && v.Key != "title").ToDictionary(v => v.Key, v => v.Value);
                string id = "0:" + DateTime.UtcNow.Ticks + "%" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
                if ((body != null || title != null) && !this.IsForeground)
                {
                    var extras = new Android.OS.Bundle();
                    foreach (var pair in data)
                    {
                        extras.PutString(pair.Key, pair.Value);
                    }

                    extras.PutString("google.message_id", id);
                    Intent intent = new Intent(Intent.ActionMain).SetClass(this.BaseContext, this.App.LauncherActivity).SetFlags(ActivityFlags.NewTask);
                    intent.ReplaceExtras(extras);
                    this.Tray.Add(new TrayItem { Title = title ?? this.App.Label, Text = body, Intent = intent, AutoCancel = true });
                    return;
                }

                var message = new Firebase.Messaging.RemoteMessage(id, data, title, body);
                Task.Run(() => (this.CreateService("com.google.firebase.MESSAGING_EVENT") as Firebase.Messaging.FirebaseMessagingService)?.OnMessageReceived(message));
            });
        }

        public void Install(string package, string version, string scheme)
        {
            this.Run(() =>
            {
                this.State.Apps[package] = new InstalledApp { Version = version, Scheme = scheme };
                this.SaveState();
            });
        }

        /// <summary>Sets the app's MDM restrictions (replacing the previous ones).</summary>
        public void Restrict(IDictionary<string, string> values)
        {
            this.Run(() =>
            {
                this.State.Restrictions = new Dictionary<string, string>(values);
                this.SaveState();
            });
        }

        public void Wait(double seconds)
        {
            int busy = MainThread.BusyWorkers();
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
            this.Main.WaitIdle(busy);
        }

        private void Touch(string target, bool hold)
        {
            if (this.ContextMenu != null)
            {
                ContextMenuRecord menu = this.ContextMenu;
                IMenuItem item = Match(menu.Menu.Items.Where(i => i.Visible), i => new[] { this.App.NameOf(i.ItemId), i.Title }, target)
                    ?? throw new DeviceException("No item " + target + " in the open menu.");
                this.ContextMenu = null;
                menu.Owner.OnContextItemSelected(item);
                return;
            }

            foreach (Dialog dialog in this.VisibleDialogs().Reverse())
            {
                var button = Match(dialog.Buttons, b => new[] { b.Text }, target);
                if (button != null)
                {
                    dialog.Click(button);
                    return;
                }

                View view = dialog.ContentView == null ? null : Match(Visible(dialog.ContentView), v => this.Names(v), target);
                if (view != null)
                {
                    this.TouchView(view, hold);
                    return;
                }
            }

            Activity activity = this.TopActivity;
            if (activity != null)
            {
                var bar = (activity as Android.Support.V7.App.AppCompatActivity)?.ActionBarOrNull;
                var tab = bar == null || !bar.TabsShown ? null : Match(bar.Tabs, t => new[] { t.Text }, target);
                if (tab != null)
                {
                    bar.SelectTab(tab);
                    return;
                }

                View view = activity.ContentView == null ? null : Match(Visible(activity.ContentView), v => this.Names(v), target);
                if (view != null)
                {
                    this.TouchView(view, hold);
                    return;
                }
            }

            TrayItem notification = Match(this.Tray, t => new[] { t.Title, t.Text }, target);
            if (notification != null)
            {
                if (notification.AutoCancel)
                {
                    this.Tray.Remove(notification);
                }

                Intent intent = notification.Intent ?? notification.Pending.Intent;
                intent.AddFlags(ActivityFlags.NewTask);
                this.StartActivity(intent, null, -1);
                return;
            }

            throw new DeviceException("Nothing named " + target + " on screen.");
        }

        /// <summary>A touch goes to the view, or to the nearest parent that takes clicks.</summary>
        private void TouchView(View view, bool hold)
        {
            for (View v = view; v != null; v = v.Parent)
            {
                // A disabled view throws here. On a phone, a disabled view takes the touch and
                // nothing happens.
                if (!v.Enabled)
                {
                    throw new DeviceException("The view is disabled.");
                }

                if (hold ? v.PerformLongClick() : v.PerformClick())
                {
                    return;
                }
            }
        }

        internal View FindView(string name)
        {
            var roots = this.VisibleDialogs().Where(d => d.ContentView != null).Select(d => d.ContentView).ToList();
            if (this.TopActivity?.ContentView != null)
            {
                roots.Add(this.TopActivity.ContentView);
            }

            return Match(roots.SelectMany(Visible), v => this.Names(v), name);
        }

        private string[] Names(View view)
        {
            return new[] { this.App.NameOf(view.Id), view.ScreenText };
        }

        internal IEnumerable<Dialog> VisibleDialogs()
        {
            Activity top = this.TopActivity;
            return this.Dialogs.Where(d => d.IsShowing && (d.Owner == top || d.Owner == null) && top != null).ToList();
        }

        internal static IEnumerable<View> Visible(View root)
        {
            if (root.Visibility != ViewStates.Visible)
            {
                yield break;
            }

            yield return root;
            if (root is ViewGroup group)
            {
                foreach (View child in group.Children.ToList())
                {
                    foreach (View view in Visible(child))
                    {
                        yield return view;
                    }
                }
            }
        }

        /// <summary>The first item named exactly (ignoring case), else the first whose name contains the text.</summary>
        internal static T Match<T>(IEnumerable<T> items, Func<T, string[]> names, string target) where T : class
        {
            List<T> list = items.ToList();
            return list.FirstOrDefault(i => names(i).Any(n => string.Equals(n, target, StringComparison.OrdinalIgnoreCase)))
                ?? list.FirstOrDefault(i => names(i).Any(n => n != null && n.IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0));
        }
    }
}
