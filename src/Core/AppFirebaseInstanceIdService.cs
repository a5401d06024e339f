/*
 * Reacts to Firebase instance-ID token refresh events. The Android service is registered through
 * the intent filter below, reads the current token, logs it, and passes it to DeviceInformation,
 * which first stores it and then resends it.
 */
using Android.App;
using Firebase.Iid;

namespace BelvoVik.Tac.TacMobile.Core
{
    [Service]
    [IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
    public class AppFirebaseInstanceIdService: FirebaseInstanceIdService
    {
        public override void OnTokenRefresh()
        {
            var refreshedToken = FirebaseInstanceId.Instance.Token;
            Tracer.WriteLine("AppFirebaseInstanceIdService.OnTokenRefresh(). refreshedToken: \"" + refreshedToken + "\".", TraceLevel.Info);
            SendRegistrationToServer(refreshedToken);
        }

        private void SendRegistrationToServer(string token)
        {
            DeviceInformation.SetNotificationTokenId(BaseContext, token);
            DeviceInformation.ResendToken(BaseContext, false);
        }
    }
}
