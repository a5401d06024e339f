/*
 * Carries out one setup step named by the launching intent's "Message" extra, then returns to
 * MainTabWidget. The steps are installing a PKCS#12 certificate, enabling device administration,
 * enforcing a PIN policy or turning on storage encryption. The optional "DevicePolicy" extra is
 * parsed into _currentPolicy, which HandlePinChange and HandleStoreEncChange read. Steps that need
 * a system screen start it for a result, and OnActivityResult continues the chain: admin enabled
 * leads to the PIN step, a password set leads to the encryption step, and any other result goes to
 * MainTabWidget. Each path to MainTabWidget finishes this activity.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Provider;
using Android.Security;
using Android.App.Admin;

using Newtonsoft.Json;

namespace BelvoVik.Tac.TacMobile
{
    /// <summary>
    /// NoHistory is off, so the activity stays on the stack while the system screens it started for
    /// a result are shown, and it receives their results. It finishes itself when it moves on.
    /// </summary>
    [Activity(Theme = "@style/Theme.Splash", NoHistory=false, ScreenOrientation=ScreenOrientation.Portrait)]
    public class ProcessingActivity : Activity
    {
        #region Data
        /// <summary>
        /// Request codes matched in OnActivityResult. Only ENABLE_ADMIN and SET_PASSWORD continue
        /// the chain; INSTALL_CERT and SET_ENCRYPTION results fall to the branch that opens
        /// MainTabWidget.
        /// </summary>
        public const int REQUEST_CODE_ENABLE_ADMIN = 10;
        public const int REQUEST_CODE_SET_PASSWORD = 11;
        public const int REQUEST_CODE_INSTALL_CERT = 12;
        public const int REQUEST_CODE_SET_ENCRYPTION = 14;
        /// <summary>
        /// Values of the "Message" extra, compared case-insensitively with ordinal rules in
        /// PerformProcessing.
        /// </summary>
        public const string RequireAdminSetup = "REQUIRE_ADMIN";
        public const string RequirePinSetup = "REQUIRE_PIN";
        public const string RequireStoreEncSetup = "REQUIRE_STORENC";
        public const string InstallCert = "INSTALL_CERT";
        /// <summary>
        /// Null when the "DevicePolicy" extra is missing, empty or fails to parse. Both handlers
        /// then treat PIN and encryption as not required.
        /// </summary>
        private DevicePolicy _currentPolicy;
        #endregion

        #region Overrides
        /// <summary>
        /// All the work happens in PerformProcessing; OnStart only traces.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            // called once, at app start; after animation splash
            Tracer.WriteLine("ProcessingActivity.OnCreate(). Enter.", TraceLevel.Verbose);
            base.OnCreate(savedInstanceState);

            PerformProcessing();
        }

        protected override void OnStart()
        {
            Tracer.WriteLine("ProcessingActivity.OnStart(). Enter.", TraceLevel.Verbose);
            base.OnStart();
        }
        #endregion

        #region Internal Logic
        private void PerformProcessing()
        {
            Tracer.WriteLine("ProcessingActivity.PerformProcessing(). Enter.", TraceLevel.Verbose);

            // A missing extra gives null, which matches none of the constants and takes the final
            // branch to MainTabWidget.
            string message = Intent.GetStringExtra("Message");
            Tracer.WriteLine("ProcessingActivity.PerformProcessing(). msg: " + message, TraceLevel.Verbose);

            string policyString = Intent.GetStringExtra("DevicePolicy");
            if (!string.IsNullOrEmpty(policyString))
            {
                try
                {
                    // A parse failure is logged with the raw policy text and leaves _currentPolicy
                    // null, and processing continues.
                    this._currentPolicy = JsonConvert.DeserializeObject<DevicePolicy>(policyString);
                }
                catch(Exception ex)
                {
                    Tracer.DumpException("ProcessingActivity.PerformProcessing(). Failed to deserialize PIN policy. Src: \"" + policyString + "\".", ex);
                }
            }

            if (StringComparer.OrdinalIgnoreCase.Equals(message, InstallCert))
            {
                // CertData must be base64 PKCS#12 bytes. A missing or malformed value throws here,
                // outside any catch.
                byte[] data = System.Convert.FromBase64String(Intent.GetStringExtra("CertData"));
                // "PKCS12" and "name" are the extra keys the KeyChain install screen reads for the
                // certificate bytes and its suggested alias.
                Intent installIntent = KeyChain.CreateInstallIntent();
                installIntent.PutExtra("PKCS12", data);
                installIntent.PutExtra("name", "TAC-Mobile");
                this.StartActivityForResult(installIntent, REQUEST_CODE_INSTALL_CERT);
            }
            else if (StringComparer.OrdinalIgnoreCase.Equals(message, RequireAdminSetup))
            {
                // The dialog can't be cancelled, so only its buttons close it. Cancel goes
                // straight to MainTabWidget. Confirm asks the system to activate the receiver from
                // GetAdminReceiverName and reports back with REQUEST_CODE_ENABLE_ADMIN.
                RunOnUiThread(new Action(() =>
                {
                    Tracer.WriteLine("ProcessingActivity.PerformProcessing(). Before Admin confirm.", TraceLevel.Verbose);
                    View view = LayoutInflater.From(this).Inflate(Resource.Layout.set_device_administrator, null);

                    new AlertDialog.Builder(this)
                            .SetView(view)
                            .SetTitle("TAC Mobile")
                            .SetNegativeButton("Cancel", delegate (object sender, DialogClickEventArgs args)
                            {
                                Tracer.WriteLine("ProcessingActivity.PerformProcessing(). Admin confirm cancel.", TraceLevel.Verbose);
                                this.StartActivity(new Intent(this, typeof(MainTabWidget)));
                                Finish();
                            })
                            .SetPositiveButton("Confirm", delegate (object sender, DialogClickEventArgs args)
                            {
                                Tracer.WriteLine("ProcessingActivity.PerformProcessing(). Admin confirm - OK.", TraceLevel.Verbose);
                                ComponentName cn = Utils.GetAdminReceiverName(BaseContext);

                                Intent intent = new Intent(DevicePolicyManager.ActionAddDeviceAdmin);
                                intent.PutExtra(DevicePolicyManager.ExtraDeviceAdmin, cn);

                                this.StartActivityForResult(intent, REQUEST_CODE_ENABLE_ADMIN);
                            })
                            .SetCancelable(false)
                            .Show();
                }));
            }
            else if (StringComparer.OrdinalIgnoreCase.Equals(message, RequirePinSetup))
            {
                // A false result means no system screen was started. With isFromAdmin false the
                // handlers leave navigation to the caller, so this branch must open MainTabWidget
                // itself.
                if (!this.HandlePinChange(
                        false
                        ))
                {
                    if (Tracer.IsVerbose)
                    {
                        Tracer.WriteLine("Call MainTabWidget. #7843", TraceLevel.Verbose);
                    }

                    Intent main = new Intent(this, typeof(MainTabWidget));
                    this.StartActivity(main);
                    Finish();
                }
            }
            else if (StringComparer.OrdinalIgnoreCase.Equals(message, RequireStoreEncSetup))
            {
                if (!this.HandleStoreEncChange(
                        false
                        ))
                {
                    if (Tracer.IsVerbose)
                    {
                        Tracer.WriteLine("Call MainTabWidget. #7844", TraceLevel.Verbose);
                    }

                    Intent main = new Intent(this, typeof(MainTabWidget));
                    this.StartActivity(main);
                    Finish();
                }
            }
            else
            {
                Tracer.WriteLine("ProcessingActivity.PerformProcessing(). Generic exit.", TraceLevel.Verbose);

                if (Tracer.IsVerbose)
                {
                    Tracer.WriteLine("Call MainTabWidget. #7845", TraceLevel.Verbose);
                }

                Intent main = new Intent(this, typeof(MainTabWidget));
                this.StartActivity(main);
                Finish();
            }
        }

        /// <summary>
        /// Returns true only when it has started the system encryption screen for a result.
        /// Encryption is requested only when the policy asks for it and the app is an active admin.
        /// Otherwise it returns false. When isFromAdmin is true it has already opened MainTabWidget
        /// and finished by then, because the OnActivityResult caller ignores the return value.
        /// </summary>
        private bool HandleStoreEncChange(
            bool isFromAdmin
            )
        {
            Tracer.WriteLine("ProcessingActivity.HandleStoreEncChange(). isFromAdmin: " + isFromAdmin.ToString() + ".", TraceLevel.Verbose);
            if (this._currentPolicy != null && this._currentPolicy.StorageEnc)
            {
                DevicePolicyManager dpm = (DevicePolicyManager)this.BaseContext.GetSystemService(Context.DevicePolicyService);
                ComponentName adminName = Utils.GetAdminReceiverName(BaseContext);

                if (!dpm.IsAdminActive(adminName))
                {
                    Tracer.WriteLine("ProcessingActivity.HandleStoreEncChange(). App is not admin.", TraceLevel.Warning);
                }
                else
                {
                    Tracer.WriteLine("ProcessingActivity.HandleStoreEncChange(). Status: " + dpm.StorageEncryptionStatus.ToString() + ". Falg: " + dpm.GetStorageEncryption(adminName).ToString() + ".", TraceLevel.Verbose);

                    // Only inactive encryption can be started; unsupported or already activating
                    // storage has no step to take.
                    if (dpm.StorageEncryptionStatus == EncryptionStatus.Inactive)
                    {
                        Tracer.WriteLine("ProcessingActivity.HandleStoreEncChange(). Encr NOT enabled.", TraceLevel.Verbose);

                        // The admin's encryption flag is set before the system encryption screen
                        // is started for REQUEST_CODE_SET_ENCRYPTION. That screen's result sends
                        // OnActivityResult to MainTabWidget.
                        dpm.SetStorageEncryption(adminName, true);
                        Tracer.WriteLine("ProcessingActivity.HandleStoreEncChange(). Flag set.", TraceLevel.Verbose);

                        Intent intent = new Intent(DevicePolicyManager.ActionStartEncryption);
                        this.StartActivityForResult(intent, REQUEST_CODE_SET_ENCRYPTION);
                        return true;
                    }
                    else if (isFromAdmin)
                    {
                        if (Tracer.IsVerbose)
                        {
                            Tracer.WriteLine("Call MainTabWidget. #7847", TraceLevel.Verbose);
                        }

                        Intent main = new Intent(this, typeof(MainTabWidget));
                        this.StartActivity(main);
                        Finish();
                        return false;
                    }
                }
            }

            if (isFromAdmin)
            {
                if (Tracer.IsVerbose)
                {
                    Tracer.WriteLine("Call MainTabWidget. #7848", TraceLevel.Verbose);
                }

                Intent main = new Intent(this, typeof(MainTabWidget));
                this.StartActivity(main);
                Finish();
                return false;
            }

            return false;
            
        }


        /// <summary>
        /// Applies the PIN policy when it is required and the app is an active admin, and returns
        /// true only if it started the system new-password screen. When the current password
        /// already meets the policy, it hands on to HandleStoreEncChange with the same isFromAdmin.
        /// If the app is not an active admin, it logs a warning and returns false without starting
        /// or opening anything.
        /// </summary>
        private bool HandlePinChange(
            bool isFromAdmin
            )
        {
            Tracer.WriteLine("ProcessingActivity.HandlePinChange().", TraceLevel.Verbose);
            if (this._currentPolicy != null && this._currentPolicy.PinRequired)
            {
                DevicePolicyManager dpm = (DevicePolicyManager)this.BaseContext.GetSystemService(Context.DevicePolicyService);
                ComponentName adminName = Utils.GetAdminReceiverName(BaseContext);

                if (!dpm.IsAdminActive(adminName))
                {
                    Tracer.WriteLine("ProcessingActivity.HandlePinChange(). App is not admin.", TraceLevel.Warning);
                }
                else
                {
                    // PinRequired is always true at this point, so only the alpha/simple pair
                    // picks the quality. The minimum length is set separately below.
                    Utils.ConfigurePasswordPolicy(
                        dpm,
                        adminName,
                        _currentPolicy.PinAlpha,
                        _currentPolicy.PinSimple,
                        _currentPolicy.PinRequired
                        );

                    // Zero or more is used as given; a negative value such as -1 becomes 0,
                    // meaning no minimum length.
                    if (this._currentPolicy.MinPwdLength > -1)
                    {
                        dpm.SetPasswordMinimumLength(adminName, this._currentPolicy.MinPwdLength);
                    }
                    else
                    {
                        dpm.SetPasswordMinimumLength(adminName, 0);
                    }

                    // Checked after quality and length are set, so the current password is judged
                    // against the new requirements. The new-password screen reports back with
                    // REQUEST_CODE_SET_PASSWORD.
                    if (!dpm.IsActivePasswordSufficient)
                    {
                        Tracer.WriteLine("ProcessingActivity.HandlePinChange(). Password not sufficient.", TraceLevel.Warning);

                        Intent intent = new Intent(DevicePolicyManager.ActionSetNewPassword);
                        this.StartActivityForResult(intent, REQUEST_CODE_SET_PASSWORD);
                        return true;
                    }
                    else
                    {
                        return this.HandleStoreEncChange(isFromAdmin);
                    }
                }
            }
            else
            {
                return this.HandleStoreEncChange(isFromAdmin);
            }

            return false;
        }

        /// <summary>
        /// The handlers' return values are ignored here. They are called with isFromAdmin true, so
        /// HandleStoreEncChange opens MainTabWidget itself when no further screen is started.
        /// </summary>
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            Tracer.WriteLine("ProcessingActivity.OnActivityResult(). requestCode: " + requestCode.ToString() + ". resultCode: " + resultCode.ToString(), TraceLevel.Verbose);

            // Result.FirstUser is accepted alongside Ok. A cancelled password screen falls to the
            // final branch and skips the encryption step.
            if (requestCode == REQUEST_CODE_SET_PASSWORD && (resultCode == Result.Ok || resultCode == Result.FirstUser))
            {
                this.HandleStoreEncChange(
                        true
                        );
            }
            else if (requestCode == REQUEST_CODE_ENABLE_ADMIN)
            {
                // Admin activation leads to the PIN step and, through it, to the encryption step;
                // a refusal goes straight to MainTabWidget.
                if (resultCode == Result.Ok)
                {
                    this.HandlePinChange(
                            true
                            );
                }
                else
                {
                    if (Tracer.IsVerbose)
                    {
                        Tracer.WriteLine("Call MainTabWidget. #7850", TraceLevel.Verbose);
                    }

                    Intent main = new Intent(this, typeof(MainTabWidget));
                    this.StartActivity(main);
                    Finish();
                }
            }
            else
            {
                if (Tracer.IsVerbose)
                {
                    Tracer.WriteLine("Call MainTabWidget. #7849", TraceLevel.Verbose);
                }

                Intent main = new Intent(this, typeof(MainTabWidget));
                this.StartActivity(main);
                Finish();
            }
        }

        #endregion
    }

    /// <summary>Custom device policy to be serialized/deserialize as JSON.</summary>
    [Serializable]
    public class DevicePolicy
    {
        /// <summary>
        /// Json.NET fills these public fields by name. Members absent from the JSON keep these
        /// defaults, which leave every requirement off.
        /// </summary>
        public bool PinRequired = false;
        public bool PinAlpha = false;
        public bool PinSimple = false;
        public int MinPwdLength = 0;
        public bool PinReset = false;
        public bool StorageEnc = false;

        /// <summary>
        /// Puts every field back to the same defaults as a new instance.
        /// </summary>
        public void Reset()
        {
            this.PinRequired = false;
            this.PinAlpha = false;
            this.PinSimple = false;
            this.MinPwdLength = 0;
            this.PinReset = false;
            this.StorageEnc = false;
        }
    }
}
