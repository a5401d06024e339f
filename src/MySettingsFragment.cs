/*
 * Fills a support-library settings screen from the my_preferences XML resource, starting at the
 * root key the framework passes in.
 */
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.Preferences;
using Android.Views;
using Android.Widget;

namespace BelvoVik.Tac.TacMobile
{
    public class MySettingsFragment : PreferenceFragmentCompat
    {
        public override void OnCreatePreferences(Bundle savedInstanceState, string rootKey)
        {
            SetPreferencesFromResource(Resource.Xml.my_preferences, rootKey);
        }
    }
}
