/*
 * Holds app-wide constants and flags, and passes the foreground state through from TacApp.
 */
using Android.OS;
using Android.Content.PM;
using BelvoVik.Tac.TacMobile.Core;

namespace BelvoVik.Tac.TacMobile
{
    internal static class Globals
    {
        #region Public Constants
        /// <summary>Application Package ID.</summary>
        public const string AppPackageId = "com.belvovik.android.tacmobile";
        #endregion

        #region Public Static Properties
        public static bool IsForeground
        {
            get
            {
                return TacApp.IsForeground;
            }
        }

        /// <summary>
        /// Returns true regardless of settings or state.
        /// </summary>
        public static bool UseAppLock
        {
            get
            {
                return true;
            }
        }
        #endregion

        #region Public Fields
        /// <summary>
        /// Calls ToString on an integral decimal literal, which gives its plain digits as the
        /// channel id string.
        /// </summary>
        internal static readonly string LocalNotificationChannelId = 110611801323m.ToString();
        internal static readonly string LocalNotificationChannelName = "TAC Notifications";
        #endregion
    }
}
