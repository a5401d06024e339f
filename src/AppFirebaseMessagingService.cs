/*
 * Receives Firebase Cloud Messaging events for the app. A new registration token is stored and
 * then resent through DeviceInformation. Each incoming message is logged. If it carries a data
 * dictionary, a partial wake lock keeps the CPU running while DeviceInformation is initialized and
 * the payload is handled. A message with a notification body either opens SplashActivity on a URI
 * found under an appData key or shows a local notification; a message with no body has its LK
 * value passed to Core.NotificationData.Process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Support.V4.App;
using Newtonsoft.Json;
using Firebase.Messaging;

namespace BelvoVik.Tac.TacMobile
{
    [Service]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class AppFirebaseMessagingService : FirebaseMessagingService
    {
        // Stores the new token first, then asks DeviceInformation to resend; the resend call takes
        // only the context and a flag, not the token itself.
        public override void OnNewToken(string token)
        {
            base.OnNewToken(token);

            DeviceInformation.SetNotificationTokenId(BaseContext, token);

            DeviceInformation.ResendToken(BaseContext, true);
        }

        public override void OnMessageReceived(RemoteMessage message)
        {
            Tracer.WriteLine("AppFirebaseMessagingService.OnMessageReceived(). from: \"" + message?.From +
                             "\". To: \"" + message?.To +
                             "\". MessageId: \"" + message?.MessageId +
                             "\". MessageType: \"" + message?.MessageType +
                             "\". OriginalPriority: " + message?.OriginalPriority +
                             ". Priority: " + message?.Priority +
                             ". SentTime: " + message?.SentTime +
                             ". Ttl: " + message?.Ttl +
                             ". Body: \"" + message?.GetNotification()?.Body + "\". Data: " + message?.Data?.Count + ".",
                TraceLevel.Verbose);

            // Messages whose Data is null are only logged, so ProcessNotification is reached only
            // when a data dictionary exists, even if the message has a notification body.
            if (null != message?.Data)
            {
                // For long running data processing:
                var wakeLock = PowerManager.FromContext(BaseContext).NewWakeLock(WakeLockFlags.Partial,
                    "7da42cc9-4457-4a15-94a7-203005d51dbf");
                // The finally block releases the wake lock even when initialization or processing
                // throws, so this method does not leave it held.
                wakeLock.Acquire();

                try
                {
                    // DeviceInformation is initialized with this service's context before any
                    // payload handling uses it.
                    DeviceInformation.Initialize(BaseContext);

                    ProcessNotification(message.From, message.Data, message.GetNotification()?.Title,
                        message.GetNotification()?.Body);
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed, so a bad payload does not propagate out of
                    // the service callback.
                    Tracer.DumpException("AppFirebaseMessagingService().OnMessageReceived() Error.", ex);
                }
                finally
                {
                    wakeLock.Release();
                }
            }
        }

        // Expect one of: Android Notification ("body"), or data with "LK" object.
        private void ProcessNotification(string from, IDictionary<string, string> data, string title, string body)
        {
            Tracer.WriteLine("AppFirebaseMessagingService.ProcessNotification() from: \"" + from +
                             "\". title: \"" + title + "\". body: \"" + body + "\". data: " + data?.Count +
                             ".", TraceLevel.Verbose);
            // A non-empty body selects the display path; the LK path below runs only when body is
            // null or empty.
            if (!string.IsNullOrEmpty(body))
            {
                Tracer.WriteLine("AppFirebaseMessagingService.ProcessNotification() from: \"" + from +
                                 "\". body: \"" + body + "\".", TraceLevel.Verbose);

                // Check for appData first:
                if (null != data)
                {
                    // Keys match appData ignoring case, so AppData or APPDATA also count; a match
                    // with an empty value does not return, and the loop goes on to the remaining
                    // keys.
                    foreach (var key in data.Keys)
                        if (StringComparer.OrdinalIgnoreCase.Equals(key, "appData"))
                        {
                            Tracer.WriteLine("AppFirebaseMessagingService.ProcessNotification() Found appData: \"" +
                                             data[key] + "\".", TraceLevel.Verbose);
                            var urlOrTac = data[key];

                            if (!string.IsNullOrEmpty(urlOrTac))
                            {
                                var urlIntent = new Intent(this, typeof(SplashActivity));
                                // NewTask is needed because the start comes from a service
                                // context, not from an activity; ClearTop drops any activities
                                // above an existing SplashActivity.
                                urlIntent.AddFlags(ActivityFlags.NewTask | ActivityFlags.ClearTop);
                                urlIntent.SetData(Android.Net.Uri.Parse(urlOrTac));
                                BaseContext?.StartActivity(urlIntent);

                                // The link is opened directly and no notification is shown for
                                // this message.
                                return;
                            }
                        }
                }

                // Simply display notification:
                // Create an Intent for the activity you want to start
                var resultIntent = new Intent(this, typeof(SplashActivity));
                resultIntent.AddFlags(ActivityFlags.ClearTop);

                // With OneShot, the pending intent can be sent only once, so tapping opens
                // SplashActivity a single time.
                var resultPendingIntent = PendingIntent.GetActivity(this, 0, resultIntent, PendingIntentFlags.OneShot);

                // Posted on the Globals.LocalNotificationChannelId channel with id 0, so a new
                // notification replaces a previous one still shown; an empty title falls back to
                // TAC Mobile.
                var notificationBuilder = new NotificationCompat.Builder(this, Globals.LocalNotificationChannelId)
                    .SetSmallIcon(Resource.Drawable.notification_icon_background)
                    .SetContentTitle(string.IsNullOrEmpty(title) ? "TAC Mobile" : title)
                    .SetContentText(body)

                    .SetAutoCancel(true) // Autocancel the notification when clicked on
                    .SetContentIntent(resultPendingIntent); // Start 'result activity' when pressed

                (GetSystemService(NotificationService) as NotificationManager)?.Notify(0, notificationBuilder.Build());
                return;
            }

            {
                // Use "LK" for Link Access.
                string strLinkAccess = null;
                // When data is null, strLinkAccess stays null and the warning path below is taken.
                if (null != data)
                    data.TryGetValue("LK", out strLinkAccess);

                if (string.IsNullOrEmpty(strLinkAccess))
                {
                    Tracer.WriteLine(
                        "AppFirebaseMessagingService.ProcessNotification() from: \"" + from + "\". No LK data.",
                        TraceLevel.Warning);
                    return;
                }

                try
                {
                    // The raw LK string is passed unchanged; an exception from processing is
                    // logged, not rethrown.
                    Core.NotificationData.Process(strLinkAccess);

                    Tracer.WriteLine("AppFirebaseMessagingService.ProcessNotification(). After Process called.",
                        TraceLevel.Verbose);
                }
                catch (Exception ex)
                {
                    Tracer.DumpException("AppFirebaseMessagingService.ProcessNotification(). Error.", ex);
                }
            }
        }
    }
}
