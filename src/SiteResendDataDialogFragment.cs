using System;

using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Support.V4.App;

namespace BelvoVik.Tac.TacMobile
{
    /// <summary>Resends device data to a site.</summary>
    public class SiteResendDataDialogFragment : Android.Support.V4.App.DialogFragment
    {
        private SiteEntry _site;

        public static string LastErrorMessage;

        /// <summary>
        /// The one the system calls when it recreates the fragment; the site comes back from the
        /// arguments.
        /// </summary>
        public SiteResendDataDialogFragment()
        {
        }

        /// <summary>
        /// LastErrorMessage is static and cleared here. It then holds what
        /// SendDeviceInformationToSite returned, or the error when sending threw.
        /// </summary>
        internal SiteResendDataDialogFragment(SiteEntry site)
        {
            this._site = site;
            this.Arguments = new Bundle();
            this.Arguments.PutString("siteGuid", site?.Guid);
            SiteResendDataDialogFragment.LastErrorMessage = null;
        }

        private void AsynResendSiteData(object state)
        {
            if (_site == null)
            {
                return;
            }

            try
            {
                SiteResendDataDialogFragment.LastErrorMessage = DeviceInformation.SendDeviceInformationToSite(this.Context, _site.Guid);
            }
            catch(Exception ee)
            {
                Tracer.DumpException("SiteResendDataDialogFragment.AsynResendSiteData(). Error. Site: " + _site.Address + ".", ee);
                SiteResendDataDialogFragment.LastErrorMessage = ee.Message;
            }
            finally
            {
                // The finally block dismisses the dialog and reports Result.Ok even when sending
                // threw. The target tells success apart only through LastErrorMessage. A fragment
                // already detached from its activity has no dialog or target to report to.
                Activity?.RunOnUiThread(new Action(() =>
                {
                    ((AlertDialog)state).Dismiss();

                    Android.Support.V4.App.Fragment fragment = this.TargetFragment;
                    if (fragment != null)
                    {
                        fragment.OnActivityResult(
                                    TargetRequestCode,
                                    (int)Result.Ok,
                                    null);
                    }
                }));
            }
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            _site = _site ?? SiteDataManager.LoadByGuid(this.Arguments?.GetString("siteGuid"));
            // The builder's flag alone is overridden by the fragment's own.
            this.Cancelable = false;
            AlertDialog result = new AlertDialog.Builder(Activity)
                            .SetTitle("TAC Mobile")
                            .SetMessage("Sending device data...")
                            .SetCancelable(false)
                            .Create();

            // The send starts when the dialog is built. The dialog cannot be cancelled, so it
            // stays until the worker dismisses it.
            System.Threading.ThreadPool.QueueUserWorkItem(this.AsynResendSiteData, result);

            return result;
        }
    }
}
