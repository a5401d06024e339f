// Part of the Android stand-in: Firebase messaging and instance id, Play services' availability,
// the process lifecycle owner, and Xamarin's Android HTTP handler.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using StandIn;

namespace Firebase.Messaging
{
    public class FirebaseMessagingService : Service
    {
        public virtual void OnNewToken(string token)
        {
        }

        public virtual void OnMessageReceived(RemoteMessage message)
        {
        }
    }

    /// <summary>An FCM message: its data map (never null) and, when it has one, its notification part.</summary>
    public sealed class RemoteMessage : Java.Lang.Object
    {
        private readonly Notification notification;

        internal RemoteMessage(string messageId, IDictionary<string, string> data, string title, string body)
        {
            this.MessageId = messageId;
            this.Data = data;
            this.SentTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            this.notification = title == null && body == null ? null : new Notification { Title = title, Body = body };
        }

        /// <summary>
        /// A fixed sender for every message, where the real property gives the message's own
        /// sender.
        /// </summary>
        public string From => "stand-in-sender";

        public string To => null;

        public string MessageId { get; }

        public string MessageType => null;

        public int OriginalPriority => 1;

        public int Priority => 1;

        public long SentTime { get; }

        /// <summary>
        /// This is fixed for every message, unlike the real time to live, which is set when the
        /// message is sent.
        /// </summary>
        public int Ttl => 2419200;

        public IDictionary<string, string> Data { get; }

        public Notification GetNotification()
        {
            return this.notification;
        }

        public sealed class Notification : Java.Lang.Object
        {
            public string Title { get; internal set; }

            public string Body { get; internal set; }
        }
    }
}

namespace Firebase.Iid
{
    public class FirebaseInstanceIdService : Service
    {
        public virtual void OnTokenRefresh()
        {
        }
    }

    public sealed class FirebaseInstanceId : Java.Lang.Object
    {
        public static FirebaseInstanceId Instance => new FirebaseInstanceId();

        /// <summary>The phone's one FCM token.</summary>
        public string Token => Device.Current.State.FcmToken;
    }
}

namespace Android.Gms.Common
{
    public static class ConnectionResult
    {
        public const int Success = 0;
    }

    /// <summary>Play services are always there on the stand-in phone.</summary>
    public sealed class GoogleApiAvailability : Java.Lang.Object
    {
        public static GoogleApiAvailability Instance => new GoogleApiAvailability();

        public int IsGooglePlayServicesAvailable(Context context)
        {
            return ConnectionResult.Success;
        }

        public bool IsUserResolvableError(int errorCode)
        {
            // Any non-zero code counts as resolvable here, while Play services treat only some
            // codes so.
            return errorCode != ConnectionResult.Success;
        }

        public string GetErrorString(int errorCode)
        {
            return errorCode == ConnectionResult.Success ? "SUCCESS" : "UNKNOWN_ERROR_CODE(" + errorCode + ")";
        }

        public Dialog GetErrorDialog(Activity activity, int errorCode, int requestCode)
        {
            return new AlertDialog.Builder(activity).SetMessage(this.GetErrorString(errorCode)).Create();
        }
    }
}

namespace Android.Arch.Lifecycle
{
    public interface ILifecycleObserver
    {
    }

    public abstract class Lifecycle : Java.Lang.Object
    {
        public abstract void AddObserver(ILifecycleObserver observer);

        public sealed class Event
        {
            private Event()
            {
            }

            [AttributeUsage(AttributeTargets.Method)]
            public sealed class OnStartAttribute : Attribute
            {
            }

            [AttributeUsage(AttributeTargets.Method)]
            public sealed class OnStopAttribute : Attribute
            {
            }
        }
    }

    /// <summary>The app's process lifecycle: observers hear when the first activity starts and the last one stops.</summary>
    public sealed class ProcessLifecycleOwner : Java.Lang.Object
    {
        public Lifecycle Lifecycle => new ProcessLifecycle();

        public static ProcessLifecycleOwner Get()
        {
            return new ProcessLifecycleOwner();
        }

        private sealed class ProcessLifecycle : Lifecycle
        {
            public override void AddObserver(ILifecycleObserver observer)
            {
                // Here the observer is only added to the device's list, while the real lifecycle
                // registry at once brings a new observer up to the current state.
                Device.Current.LifecycleObservers.Add(observer);
            }
        }
    }
}

namespace Xamarin.Android.Net
{
    public enum AuthenticationScheme
    {
        None = 0,
        Basic = 1,
        Digest = 2,
    }

    /// <summary>The .NET HTTP handler does the work that the Android one does on a phone.</summary>
    public class AndroidClientHandler : System.Net.Http.HttpClientHandler
    {
    }
}
