// Part of the Android stand-in: the installed app as the phone sees it — its manifest, its
// components found by their attributes, and its resources (ids through the committed Resource
// class, strings, layouts, menus, xml) read from the files beside the app assembly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Views;
using Android.Widget;

namespace StandIn
{
    public sealed class AppPackage
    {
        internal static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        private readonly Dictionary<int, (string Kind, string Name)> names = new Dictionary<int, (string, string)>();
        private readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public AppPackage(Assembly assembly)
        {
            this.Assembly = assembly;
            this.Folder = Path.GetDirectoryName(assembly.Location);

            XElement manifest = XDocument.Load(Path.Combine(this.Folder, "Properties", "AndroidManifest.xml")).Root;
            this.PackageName = (string)manifest.Attribute("package");
            this.VersionName = (string)manifest.Attribute(AndroidNs + "versionName");
            this.Permissions = manifest.Elements("uses-permission").Select(e => (string)e.Attribute(AndroidNs + "name")).ToList();
            XElement provider = manifest.Element("application")?.Element("provider");
            this.ProviderAuthority = (string)provider?.Attribute(AndroidNs + "authorities");
            this.ProviderPaths = (string)provider?.Element("meta-data")?.Attribute(AndroidNs + "resource");

            var designer = assembly.GetCustomAttribute<Android.Runtime.ResourceDesignerAttribute>();
            Type resource = assembly.GetType(designer.FullName, true);
            foreach (Type kind in resource.GetNestedTypes())
            {
                foreach (FieldInfo field in kind.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.IsLiteral))
                {
                    int id = (int)field.GetRawConstantValue();
                    string kindName = kind.Name.ToLowerInvariant();
                    this.names[id] = (kindName, field.Name);
                    this.ids[kindName + "/" + field.Name] = id;
                }
            }

            // Reads only the unqualified values folder, unlike Android, which also chooses folders
            // such as values-fr by locale.
            foreach (string file in Directory.GetFiles(Path.Combine(this.Folder, "Resources", "values"), "*.xml"))
            {
                foreach (XElement element in XDocument.Load(file).Root.Elements("string"))
                {
                    // Keeps the element's text as written, unlike Android's resource compiler,
                    // which also turns escapes such as \n and \' into the characters they stand
                    // for.
                    this.strings[(string)element.Attribute("name")] = element.Value;
                }
            }

            this.Label = this.Text((string)manifest.Element("application")?.Attribute(AndroidNs + "label"));

            Type[] types = assembly.GetTypes();
            this.ApplicationType = types.FirstOrDefault(t => t.GetCustomAttribute<ApplicationAttribute>() != null);
            this.Activities = types.Where(t => t.GetCustomAttribute<ActivityAttribute>() != null).ToList();
            this.Services = types.Where(t => t.GetCustomAttribute<ServiceAttribute>() != null).ToList();
            this.Receivers = types.Where(t => t.GetCustomAttribute<BroadcastReceiverAttribute>() != null).ToList();
            this.LauncherActivity = this.Activities.First(t => t.GetCustomAttribute<ActivityAttribute>().MainLauncher);
        }

        public Assembly Assembly { get; }

        public string Folder { get; }

        public string PackageName { get; }

        public string VersionName { get; }

        public string Label { get; }

        public List<string> Permissions { get; }

        public string ProviderAuthority { get; }

        public string ProviderPaths { get; }

        public Type ApplicationType { get; }

        public Type LauncherActivity { get; }

        public List<Type> Activities { get; }

        public List<Type> Services { get; }

        public List<Type> Receivers { get; }

        /// <summary>The resource name of an id, such as "approve"; null for an unknown id.</summary>
        public string NameOf(int id)
        {
            return this.names.TryGetValue(id, out var entry) ? entry.Name : null;
        }

        /// <summary>The id of a reference such as "@+id/approve" or "@xml/admin".</summary>
        public int IdOf(string reference)
        {
            string key = reference.TrimStart('@', '+');
            if (!this.ids.TryGetValue(key, out int id))
            {
                throw new Android.Content.Res.Resources.NotFoundException("Resource " + reference + " is not in the Resource class.");
            }

            return id;
        }

        /// <summary>Literal text, or the value of "@string/name".</summary>
        public string Text(string value)
        {
            if (value == null || !value.StartsWith("@string/", StringComparison.Ordinal))
            {
                return value;
            }

            string name = value.Substring(8);
            if (!this.strings.TryGetValue(name, out string text))
            {
                throw new Android.Content.Res.Resources.NotFoundException("String resource " + name + " not found.");
            }

            return text;
        }

        public string String(int id)
        {
            return this.Text("@string/" + this.NameOf(id));
        }

        /// <summary>Loads Resources/KIND/NAME.xml for a layout, menu or xml id; a missing file throws.</summary>
        public XElement Xml(int id)
        {
            if (!this.names.TryGetValue(id, out var entry))
            {
                throw new Android.Content.Res.Resources.NotFoundException("Resource ID #0x" + id.ToString("x"));
            }

            string path = Path.Combine(this.Folder, "Resources", entry.Kind, entry.Name + ".xml");
            if (!File.Exists(path))
            {
                throw new Android.Content.Res.Resources.NotFoundException("Resource file " + entry.Kind + "/" + entry.Name + ".xml not found.");
            }

            return XDocument.Load(path).Root;
        }

        /// <summary>Throws unless a drawable file of that id ships with the app.</summary>
        public void CheckDrawable(int id)
        {
            string name = this.NameOf(id);
            string folder = Path.Combine(this.Folder, "Resources", "drawable");
            if (name == null || !Directory.Exists(folder) || Directory.GetFiles(folder, name + ".*").Length == 0)
            {
                throw new Android.Content.Res.Resources.NotFoundException("Drawable resource ID #0x" + id.ToString("x"));
            }
        }

        /// <summary>Creates the views a layout names, with their id, text, visibility and enabled state.</summary>
        public View Inflate(int layoutId, Android.Content.Context context)
        {
            return this.CreateView(this.Xml(layoutId), context);
        }

        private View CreateView(XElement element, Android.Content.Context context)
        {
            View view;
            switch (element.Name.LocalName)
            {
                case "LinearLayout": view = new LinearLayout(context); break;
                case "FrameLayout": view = new FrameLayout(context); break;
                case "TableLayout": view = new TableLayout(context); break;
                case "TableRow": view = new TableRow(context); break;
                case "TextView": view = new TextView(context); break;
                case "Button": view = new Button(context); break;
                case "EditText": view = new EditText(context); break;
                // Only these seven tags build a view, unlike Android's LayoutInflater, which
                // builds any View class that a layout names.
                default: throw new InvalidOperationException("The stand-in has no view " + element.Name.LocalName + ".");
            }

            string id = (string)element.Attribute(AndroidNs + "id");
            if (id != null)
            {
                view.Id = this.IdOf(id);
            }

            if (view is TextView textView)
            {
                textView.Text = this.Text((string)element.Attribute(AndroidNs + "text")) ?? string.Empty;
            }

            switch ((string)element.Attribute(AndroidNs + "visibility"))
            {
                case "invisible": view.Visibility = ViewStates.Invisible; break;
                case "gone": view.Visibility = ViewStates.Gone; break;
            }

            // Reads only id, text, visibility and enabled from each element; size, padding and the
            // other attributes are ignored, unlike Android, which applies them.
            view.Enabled = (string)element.Attribute(AndroidNs + "enabled") != "false";
            foreach (XElement child in element.Elements())
            {
                ((ViewGroup)view).AddView(this.CreateView(child, context));
            }

            return view;
        }
    }
}
