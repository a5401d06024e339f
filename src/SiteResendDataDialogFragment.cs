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
        private readonly SiteEntry _site;

        public static string LastErrorMessage;

        /// <summary>
        /// LastErrorMessage is static and cleared here. It then holds what
        /// SendDeviceInformationToSite returned, or null when sending threw.
        /// </summary>
        internal SiteResendDataDialogFragment(SiteEntry _site)
        {
            this._site = _site;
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
            }
            finally
            {
                // The finally block dismisses the dialog and reports Result.Ok even when sending
                // threw. The target tells success apart only through LastErrorMessage.
                Activity.RunOnUiThread(new Action(() =>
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
