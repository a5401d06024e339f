/*
 * Keeps the application context and its default shared preferences in static properties so other
 * code can reach them without holding a Context. Both stay null until Android calls OnCreate.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.OS;
using Android.Preferences;
using Android.Support.V4.App;

namespace BelvoVik.Tac.TacMobile
{
    class ApplicationContextProvider : Application
    {
        /*
        Use this to retrieve the application context. 
        */
        public static Context ProvidedContext { get; private set; }
        public static ISharedPreferences Preference { get; private set; }

        public ApplicationContextProvider(IntPtr handle, JniHandleOwnership transfer)
            : base(handle, transfer)
        {
        }
        public override void OnCreate()
        {
            base.OnCreate();
            ProvidedContext = this.ApplicationContext;
            // Relies on ProvidedContext being set on the line above, so these two assignments must
            // stay in this order.
            Preference = PreferenceManager.GetDefaultSharedPreferences(ProvidedContext);
        }
    }
}
