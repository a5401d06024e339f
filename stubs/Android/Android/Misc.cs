// Part of the Android stand-in: the small Android namespaces TAC Mobile calls — graphics, text,
// util, net, provider, security, keystore, the manifest and framework resource constants, and
// the Xamarin runtime glue.
using System;
using System.Text.RegularExpressions;
using StandIn;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
            public const string DisableKeyguard = "android.permission.DISABLE_KEYGUARD";
            public const string Internet = "android.permission.INTERNET";
            public const string ReceiveBootCompleted = "android.permission.RECEIVE_BOOT_COMPLETED";
            public const string WakeLock = "android.permission.WAKE_LOCK";
        }
    }

    public static class Resource
    {
        public static class Id
        {
            public const int Home = 16908332;
        }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    /// <summary>Names the app's Resource class, through which the phone maps resource ids to names.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName)
        {
            this.FullName = fullName;
        }

        public string FullName { get; }

        public bool IsApplication { get; set; }
    }

    public static class Extensions
    {
        public static T JavaCast<T>(this Java.Lang.Object instance) where T : class
        {
            // A plain CLR cast that throws InvalidCastException when the object's .NET type does
            // not implement T. Xamarin's JavaCast instead checks the underlying Java object and
            // can return a new peer wrapper for it.
            return (T)(object)instance;
        }
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        private readonly int argb;

        public Color(int argb)
        {
            this.argb = argb;
        }

        public static Color Gray => new Color(unchecked((int)0xFF888888));

        public static Color LightGray => new Color(unchecked((int)0xFFD3D3D3));

        public static Color DarkGray => new Color(unchecked((int)0xFF444444));

        public static Color White => new Color(unchecked((int)0xFFFFFFFF));

        public static Color Argb(int alpha, int red, int green, int blue)
        {
            return new Color((alpha << 24) | (red << 16) | (green << 8) | blue);
        }

        internal int ToArgb()
        {
            return this.argb;
        }
    }

    public enum TypefaceStyle
    {
        Normal = 0,
        Bold = 1,
    }

    public sealed class Typeface : Java.Lang.Object
    {
        private Typeface()
        {
        }

        /// <summary>Opens the font from the app's assets; a missing one throws.</summary>
        public static Typeface CreateFromAsset(Android.Content.Res.AssetManager mgr, string path)
        {
            try
            {
                // The asset is only opened and closed to prove it exists. The returned Typeface
                // holds no font data, unlike Android's, which loads the font file.
                mgr.Open(path).Dispose();
            }
            catch (Java.IO.IOException)
            {
                throw new Java.Lang.Exception("Font asset not found " + path);
            }

            return new Typeface();
        }
    }
}

namespace Android.Text
{
    public enum SpanTypes
    {
        ExclusiveExclusive = 33,
    }

    public interface ISpanned : Java.Lang.ICharSequence
    {
    }

    public class AfterTextChangedEventArgs : EventArgs
    {
    }

    public sealed class SpannableString : Java.Lang.Object, ISpanned
    {
        private readonly string text;

        public SpannableString(string text)
        {
            this.text = text;
        }

        /// <summary>Styles are not drawn; a span past the text's end throws, as on a phone.</summary>
        public void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags)
        {
            // The range is checked but the span is never stored, so nothing can read it back,
            // unlike Android, which keeps it. A bad range throws .NET's IndexOutOfRangeException,
            // not Java's IndexOutOfBoundsException.
            if (start < 0 || end > this.text.Length || start > end)
            {
                throw new IndexOutOfRangeException("setSpan (" + start + " ... " + end + ") ends beyond length " + this.text.Length);
            }
        }

        public override string ToString()
        {
            return this.text;
        }
    }

    public static class Html
    {
        private sealed class Spanned : Java.Lang.Object, ISpanned
        {
            public string Text;

            public override string ToString()
            {
                return this.Text;
            }
        }

        /// <summary>The text of the HTML: line breaks kept, other tags dropped.</summary>
        public static ISpanned FromHtml(string source)
        {
            string text = Regex.Replace(source, "<br\\s*/?>", "\n", RegexOptions.IgnoreCase);
            // For example, "a<br/>b&amp;c" becomes "a\nb&c". Tags such as <p> are dropped without
            // adding the paragraph breaks Android would insert.
            return new Spanned { Text = System.Net.WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", string.Empty)) };
        }
    }
}

namespace Android.Text.Style
{
    public sealed class RelativeSizeSpan : Java.Lang.Object
    {
        /// <summary>
        /// The proportion is ignored; Android's span keeps it.
        /// </summary>
        public RelativeSizeSpan(float proportion)
        {
        }
    }

    public sealed class StyleSpan : Java.Lang.Object
    {
        /// <summary>
        /// The style is ignored; Android's span keeps it.
        /// </summary>
        public StyleSpan(Android.Graphics.TypefaceStyle style)
        {
        }
    }

    public sealed class ForegroundColorSpan : Java.Lang.Object
    {
        /// <summary>
        /// The color is ignored; Android's span keeps it.
        /// </summary>
        public ForegroundColorSpan(Android.Graphics.Color color)
        {
        }
    }
}

namespace Android.Util
{
    public enum ComplexUnitType
    {
        Dip = 1,
    }

    public sealed class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels { get; set; }

        public int HeightPixels { get; set; }

        public float Density { get; set; }
    }

    /// <summary>Logcat: lines go to logcat.txt in the phone's data folder.</summary>
    public static class Log
    {
        private static readonly object Sync = new object();

        public static int Error(string tag, string msg)
        {
            return Write("E", tag, msg);
        }

        public static int Warn(string tag, string msg)
        {
            return Write("W", tag, msg);
        }

        public static int Info(string tag, string msg)
        {
            return Write("I", tag, msg);
        }

        public static int Debug(string tag, string msg)
        {
            return Write("D", tag, msg);
        }

        public static int Verbose(string tag, string msg)
        {
            return Write("V", tag, msg);
        }

        private static int Write(string level, string tag, string msg)
        {
            string line = DateTime.Now.ToString("MM-dd HH:mm:ss.fff") + " " + level + "/" + tag + ": " + msg + System.Environment.NewLine;
            lock (Sync)
            {
                System.IO.File.AppendAllText(System.IO.Path.Combine(Device.Current.DataFolder, "logcat.txt"), line);
            }

            return line.Length;
        }
    }
}

namespace Android.Net
{
    /// <summary>A parsed URI: the scheme is what stands before the first ':'; ToString gives back the text.</summary>
    public sealed class Uri : Java.Lang.Object
    {
        private readonly string text;
        private readonly System.Uri parsed;

        private Uri(string text)
        {
            this.text = text;
            int colon = text.IndexOf(':');
            this.Scheme = colon > 0 ? text.Substring(0, colon) : null;
            System.Uri.TryCreate("uri" + text.Substring(Math.Max(colon, 0)), UriKind.Absolute, out this.parsed);
        }

        public string Scheme { get; }

        public string Host => this.parsed?.Host;

        public int Port => this.parsed == null || this.parsed.IsDefaultPort ? -1 : this.parsed.Port;

        public string Path => this.parsed?.AbsolutePath;

        public static Uri Parse(string uriString)
        {
            return uriString == null ? null : new Uri(uriString);
        }

        public override string ToString()
        {
            return this.text;
        }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionIgnoreBatteryOptimizationSettings = "android.settings.IGNORE_BATTERY_OPTIMIZATION_SETTINGS";
    }
}

namespace Android.Security
{
    using Android.Content;

    public static class KeyChain
    {
        internal const string ActionInstall = "android.credentials.INSTALL";

        /// <summary>The certificate installer's intent; the caller adds the PKCS#12 and its name.</summary>
        public static Intent CreateInstallIntent()
        {
            return new Intent(ActionInstall);
        }
    }
}

namespace Android.Security.Keystore
{
    [Flags]
    public enum KeyStorePurpose
    {
        Encrypt = 1,
        Decrypt = 2,
    }

    public class UserNotAuthenticatedException : Java.Lang.Exception
    {
        public UserNotAuthenticatedException(string message) : base(message)
        {
        }
    }

    public class KeyPermanentlyInvalidatedException : Java.Lang.Exception
    {
        public KeyPermanentlyInvalidatedException(string message) : base(message)
        {
        }
    }

    public sealed class KeyGenParameterSpec : Java.Lang.Object, Java.Security.Spec.IAlgorithmParameterSpec
    {
        internal string Alias;
        internal bool UserAuthenticationRequired;
        internal int ValiditySeconds = -1;

        public sealed class Builder : Java.Lang.Object
        {
            private readonly KeyGenParameterSpec spec = new KeyGenParameterSpec();

            /// <summary>
            /// The purposes are ignored, unlike Android, which records them for the key.
            /// </summary>
            public Builder(string keystoreAlias, KeyStorePurpose purposes)
            {
                this.spec.Alias = keystoreAlias;
            }

            /// <summary>
            /// The block mode is ignored, and so is the padding in the next setter; Android records
            /// both in the spec.
            /// </summary>
            public Builder SetBlockModes(string blockMode)
            {
                return this;
            }

            public Builder SetEncryptionPaddings(string padding)
            {
                return this;
            }

            public Builder SetUserAuthenticationRequired(bool required)
            {
                this.spec.UserAuthenticationRequired = required;
                return this;
            }

            public Builder SetUserAuthenticationValidityDurationSeconds(int seconds)
            {
                this.spec.ValiditySeconds = seconds;
                return this;
            }

            /// <summary>
            /// Every call returns the same spec object, so a setter called after Build changes a
            /// spec already handed out. Android builds a new, immutable spec on each call.
            /// </summary>
            public KeyGenParameterSpec Build()
            {
                return this.spec;
            }
        }
    }
}

namespace Android.Hardware
{
    /// <summary>Namespace marker: TAC Mobile names this namespace in a using directive only.</summary>
    internal static class NamespaceMarker
    {
    }
}

namespace Android.Hardware.Fingerprints
{
    /// <summary>Namespace marker: TAC Mobile names this namespace in a using directive only.</summary>
    internal static class NamespaceMarker
    {
    }
}

namespace Android.Webkit
{
    /// <summary>Namespace marker: TAC Mobile names this namespace in a using directive only.</summary>
    internal static class NamespaceMarker
    {
    }
}

namespace Java.Net
{
    /// <summary>Namespace marker: TAC Mobile names this namespace in a using directive only.</summary>
    internal static class NamespaceMarker
    {
    }
}

namespace Java.Util
{
    /// <summary>Namespace marker: TAC Mobile names this namespace in a using directive only.</summary>
    internal static class NamespaceMarker
    {
    }
}

namespace Javax.Crypto.Spec
{
    /// <summary>Namespace marker: TAC Mobile names this namespace in a using directive only.</summary>
    internal static class NamespaceMarker
    {
    }
}

namespace Android.Support.V4.Widget
{
    /// <summary>Namespace marker: TAC Mobile names this namespace in a using directive only.</summary>
    internal static class NamespaceMarker
    {
    }
}

namespace Android.Support.V7.Widget
{
    /// <summary>Namespace marker: TAC Mobile names this namespace in a using directive only.</summary>
    internal static class NamespaceMarker
    {
    }
}
