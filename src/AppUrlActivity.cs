namespace BelvoVik.Tac.TacMobile
{
    using Android.App;
    using Android.Content;
    using Android.Content.PM;
    using Android.OS;
    using Android.Webkit;

    /// <summary>
    /// JavaScript out-of-process invocation.
    /// </summary>
    [Activity(Theme = "@style/Theme.Splash", NoHistory = true, ScreenOrientation = ScreenOrientation.Portrait)]
    public class AppUrlActivity : Activity
    {
    }
}
