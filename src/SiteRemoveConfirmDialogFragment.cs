/*
 * Asks the user to confirm removing a site and reports the answer to the fragment set as its
 * target. The answer goes through that fragment's OnActivityResult with the target request code.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;

namespace BelvoVik.Tac.TacMobile
{
    /// <summary>Confirmation for removing site.</summary>
    public class SiteRemoveConfirmDialogFragment : Android.Support.V4.App.DialogFragment
    {
        /// <summary>
        /// Builds a dialog that only its two buttons can close, since the fragment and the builder
        /// are both marked non-cancelable.
        /// </summary>
        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            // The builder's flag alone is overridden by the fragment's own.
            this.Cancelable = false;
            return new AlertDialog.Builder(Activity)
                            .SetMessage("Remove selected site?")
                            .SetTitle("TAC Mobile")
                            .SetNegativeButton("No", delegate (object sender, DialogClickEventArgs args)
                            {
                                // No answers with Result.Canceled and Yes with Result.Ok, and
                                // neither passes a data intent. Without a target fragment, a click
                                // only closes the dialog.
                                Android.Support.V4.App.Fragment fragment = this.TargetFragment;
                                if (fragment != null)
                                {
                                    fragment.OnActivityResult(TargetRequestCode, (int)Result.Canceled, null);
                                }
                            })
                            .SetPositiveButton("Yes", delegate (object sender, DialogClickEventArgs args)
                            {
                                // The target tells removal from refusal only by the result code.
                                Android.Support.V4.App.Fragment fragment = this.TargetFragment;
                                if (fragment != null)
                                {
                                    fragment.OnActivityResult(
                                                TargetRequestCode,
                                                (int)Result.Ok,
                                                null);
                                }
                            })
                            .SetCancelable(false)
                            .Create();
        }
    }
}
