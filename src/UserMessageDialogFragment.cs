/*
 * Shows a single message in a dialog that only its OK button closes, then reports Result.Ok to its
 * target fragment.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Support.V4.App;

namespace BelvoVik.Tac.TacMobile
{
    /// <summary>Shows a message to the user.</summary>
    public class UserMessageDialogFragment : Android.Support.V4.App.DialogFragment
    {
        /// <summary>
        /// Set only by the message constructor. After the system recreates the fragment through the
        /// parameterless constructor, it is null and the message is read from Arguments.
        /// </summary>
        private readonly string _message;

        /// <summary>
        /// The one the system calls when it recreates the fragment; the message comes back from
        /// the arguments.
        /// </summary>
        public UserMessageDialogFragment()
        {
        }

        /// <summary>
        /// The message is also kept in Arguments, which the fragment framework saves and restores.
        /// </summary>
        public UserMessageDialogFragment(string message)
        {
            this._message = message;
            this.Arguments = new Bundle();
            this.Arguments.PutString("message", message);
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            // The builder's flag alone is overridden by the fragment's own.
            this.Cancelable = false;
            return new AlertDialog.Builder(Activity)
                            .SetTitle("TAC Mobile")
                            .SetMessage(_message ?? this.Arguments?.GetString("message"))
                            .SetCancelable(false)
                            .SetPositiveButton("OK", delegate (object sender, DialogClickEventArgs args)
                            {
                                // With a target fragment, the OK click passes TargetRequestCode,
                                // Result.Ok and no data intent to it; without one, the click only
                                // dismisses the dialog.
                                Android.Support.V4.App.Fragment fragment = this.TargetFragment;
                                if (fragment != null)
                                {
                                    fragment.OnActivityResult(
                                                TargetRequestCode,
                                                (int)Result.Ok,
                                                null);
                                }
                            })
                            .Create();
        }
    }
}
