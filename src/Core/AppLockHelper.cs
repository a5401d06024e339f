/*
 * Gates the app behind the device's screen lock, with all state static and shared by every caller.
 * Init creates an AndroidKeyStore AES key that can only be used within 30 seconds of a user
 * authentication. RequestUnlockDevice decides whether to skip the lock: it skips when the app was
 * not stopped, when it was unlocked within the last 300 seconds, or when the key still works.
 * Otherwise it launches the system confirm-credentials screen with request code 5. The activity
 * must forward that screen's result to NotifyUnlock, which clears the busy flag and, on success,
 * records the unlock time and resets TacApp's stopped state.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Security.Keystore;
using Java.Security;
using Javax.Crypto;
using Java.Security.Spec;
using System;
using Android.Hardware.Fingerprints;
using Android.Views;
using Android.Widget;
using Javax.Crypto.Spec;
using Java.Util;
using Android.Hardware;
using Java.IO;
using Android.Runtime;
using Android.Support.V4.Content;

namespace BelvoVik.Tac.TacMobile.Core
{
    internal static class AppLockHelper
    {
        /// <summary>
        /// Grace window in seconds: an unlock 120 seconds ago gives 120 &lt; 300, so no prompt is
        /// shown; at 301 seconds the check falls through to the key test.
        /// </summary>
        private const int UnlockDelaySeconds = 300;
        private static readonly string KeyStoreKeyName = "tacmob_lock_key";
        /// <summary>
        /// Seconds after a device authentication during which the keystore key may be used;
        /// encrypting later than that raises UserNotAuthenticatedException, which is how a stale
        /// unlock is detected.
        /// </summary>
        private const int KeyStoreAuthDuration = 30;
        /// <summary>
        /// Fixed 16-byte payload that is encrypted only to probe whether the key is usable; the
        /// ciphertext is discarded.
        /// </summary>
        private static readonly byte[] KeyStoreByteData = Guid.Parse("0903B667-922B-4202-BC00-77180A83B918").ToByteArray();
        /// <summary>
        /// True while a confirm-credentials screen launched here awaits its result; set only after
        /// ShowPrompt succeeds and cleared only by NotifyUnlock.
        /// </summary>
        private static bool _isBusy = false;
        /// <summary>
        /// UTC time of the last successful unlock or key probe; MinValue makes the first
        /// elapsed-time check far exceed 300 seconds, so it never skips a prompt by itself.
        /// </summary>
        private static DateTime _lastUnlock = DateTime.MinValue;

        /// <summary>
        /// Request code given to StartActivityForResult; the activity's result handler must match
        /// it and forward the result to NotifyUnlock.
        /// </summary>
        public const int REQUEST_CODE_CONFIRM_DEVICE_CREDENTIALS = 5;

        /// <summary>
        /// Only Result.Ok counts as an unlock; a cancelled or failed prompt still clears the busy
        /// flag, so the next RequestUnlockDevice call runs the full checks again.
        /// </summary>
        public static void NotifyUnlock(Result activityResult)
        {
            if (Tracer.IsVerbose)
            {
                Tracer.WriteLine("AppLockHelper.NotifyUnlock(). Enter. _isBusy: " + _isBusy + ". activityResult: " + activityResult.ToString() + ".", TraceLevel.Verbose);
            }
            if (activityResult == Result.Ok)
            {
                TacApp.ResetStoppedState();
                _lastUnlock = DateTime.UtcNow;
            }
            _isBusy = false;
        }

        public static bool IsBusy => _isBusy;


        /// <summary>
        /// Creates the key only if none exists yet, and only on API 23+ with a secure lock screen;
        /// otherwise nothing happens.
        /// </summary>
        public static void Init(Activity parentActivity)
        {
            CreateKey(parentActivity, false);
        }

        /// <summary>
        /// Returns false when the keyguard manager supplies no intent, in which case nothing is
        /// started and the caller leaves _isBusy unchanged.
        /// </summary>
        private static bool ShowPrompt(Activity parentActivity, KeyguardManager keyguardManager)
        {
            var intent = keyguardManager.CreateConfirmDeviceCredentialIntent("Unlock your device to access TAC Mobile app", "Please use your device screen unlock to continue");
            if (intent != null)
            {
                if (Tracer.IsVerbose)
                {
                    Tracer.WriteLine("AppLockHelper.ShowPrompt(). Will start unlock intent.", TraceLevel.Verbose);
                }
                // Makes Android reuse an existing instance of the confirm screen at the top of the
                // task rather than stacking another one.
                intent.SetFlags(ActivityFlags.SingleTop | ActivityFlags.ClearTop);
                parentActivity.StartActivityForResult(intent, REQUEST_CODE_CONFIRM_DEVICE_CREDENTIALS);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when a confirm-credentials screen has been launched and the caller
        /// should wait for NotifyUnlock; false lets the app continue. It is always false below
        /// Lollipop or without a secure lock screen.
        /// </summary>
        public static bool RequestUnlockDevice(Activity activity)
        {
            if (Tracer.IsVerbose)
            {
                Tracer.WriteLine("AppLockHelper.RequestUnlockDevice(). Enter. _isBusy: " + _isBusy + ". App.WasStopped: " + TacApp.WasStopped + ".", TraceLevel.Verbose);
            }
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            /* IS LOLLIPOP */
            {
                var keyguardManager = (KeyguardManager)activity.GetSystemService(Context.KeyguardService);
                if (keyguardManager != null && keyguardManager.IsKeyguardSecure)
                {
                    // A prompt is already pending, so it is launched again and reported as in
                    // progress, ignoring ShowPrompt's result.
                    if (_isBusy)
                    {
                        ShowPrompt(activity, keyguardManager);
                        return true;
                    }
                    // Prompts are considered only after TacApp reports the app was stopped; a
                    // successful NotifyUnlock resets that state.
                    if (TacApp.WasStopped == false)
                    {
                        return false;
                    }
                    if (Tracer.IsVerbose)
                    {
                        Tracer.WriteLine("AppLockHelper.RequestUnlockDevice(). KG is secure.", TraceLevel.Verbose);
                    }
                    // Elapsed seconds since the last unlock; a value under 300 means no prompt and
                    // no key probe.
                    if ((DateTime.UtcNow.Subtract(_lastUnlock).TotalSeconds < UnlockDelaySeconds))
                    {
                        if (Tracer.IsVerbose)
                        {
                            Tracer.WriteLine("AppLockHelper.RequestUnlockDevice(). Not required. _lastUnlock: \"" + _lastUnlock.ToString() + "\". Now: \"" + DateTime.UtcNow + "\". Diff: \"" + DateTime.UtcNow.Subtract(_lastUnlock).TotalSeconds + "\".", TraceLevel.Verbose);
                        }
                        return false;
                    }
                    // On API 23+ a successful encrypt with the authentication-bound key proves the
                    // user authenticated within the last 30 seconds, so the prompt is skipped and
                    // the unlock time is refreshed.
                    if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
                    /* IS MARSHMALLOW OR UPPER */
                    {
                        if (Tracer.IsVerbose)
                        {
                            Tracer.WriteLine("AppLockHelper.RequestUnlockDevice(). Will check app key.", TraceLevel.Verbose);
                        }
                        try
                        {
                            KeyStore keyStore = KeyStore.GetInstance("AndroidKeyStore");
                            keyStore.Load(null);
                            IKey key = keyStore.GetKey(KeyStoreKeyName, null);
                            Cipher cipher = Cipher.GetInstance("AES/CBC/PKCS7Padding");
                            cipher.Init(CipherMode.EncryptMode, key);
                            // The output is unused; only whether this call throws matters.
                            cipher.DoFinal(KeyStoreByteData);
                            if (Tracer.IsVerbose)
                            {
                                Tracer.WriteLine("AppLockHelper.RequestUnlockDevice(). App key is valid.", TraceLevel.Verbose);
                            }
                            _lastUnlock = DateTime.UtcNow;
                            return false;
                        }
                        catch (UserNotAuthenticatedException userAuth)
                        {
                            // Expected once more than 30 seconds have passed since the last
                            // authentication; nothing changes and control falls through to the
                            // prompt.
                            if (Tracer.IsVerbose)
                            {
                                Tracer.WriteLine("AppLockHelper.RequestUnlockDevice(). App key got UserNotAuthenticatedException: " + userAuth, TraceLevel.Verbose);
                            }
                        }
                        catch (KeyPermanentlyInvalidatedException userAuth)
                        {
                            if (Tracer.IsVerbose)
                            {
                                Tracer.WriteLine("AppLockHelper.RequestUnlockDevice(). Got KeyPermanentlyInvalidatedException: " + userAuth, TraceLevel.Verbose);
                            }
                            // The keystore reports the key permanently unusable, so a new key is
                            // generated under the same alias before falling through to the prompt.
                            CreateKey(activity, true);
                        }
                        catch (Exception ex)
                        {
                            if (Tracer.IsVerbose)
                            {
                                Tracer.WriteLine("AppLockHelper.RequestUnlockDevice(). Generic error: " + ex, TraceLevel.Verbose);
                            }
                            // Any other failure also regenerates the key with force and then falls
                            // through to the prompt.
                            CreateKey(activity, true);
                        }
                    }
                    // This code path goes for L-M to request unlock first time
                    // But if M or greater and case above fails we also land here
                    try
                    {
                        // _isBusy is set only when the intent was actually started.
                        if (ShowPrompt(activity, keyguardManager))
                        {
                            _isBusy = true;
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while launching the prompt is logged and treated as no prompt,
                        // so the app continues.
                        Tracer.DumpException("AppLockHelper.RequestUnlockDevice(). Intent create error.", ex);
                        return false;
                    }
                }
                else
                {
                    if (Tracer.IsVerbose)
                    {
                        Tracer.WriteLine("AppLockHelper.RequestUnlockDevice(). KG not secure.", TraceLevel.Verbose);
                    }
                }
            }
            // Also reached when ShowPrompt finds no intent.
            return false;
        }

        /// <summary>
        /// With force, generates a new key under the same alias even if one exists. The key uses
        /// CBC with PKCS7 padding and requires user authentication within 30 seconds. Errors are
        /// only logged.
        /// </summary>
        private static void CreateKey(Activity activity, bool force)
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                try /* API 23 */
                {
                    if (Tracer.IsVerbose)
                    {
                        Tracer.WriteLine("AppLockHelper.CreateKey(). force: " + force + ".", TraceLevel.Verbose);
                    }
                    var keyguardManager = (KeyguardManager)activity.GetSystemService(Context.KeyguardService);
                    // A null manager counts as not secure; an authentication-bound key cannot be
                    // created without a secure lock screen, hence the gate.
                    var wasSecure = keyguardManager?.IsKeyguardSecure ?? false;
                    if (wasSecure)
                    {
                        KeyStore keyStore = KeyStore.GetInstance("AndroidKeyStore");
                        keyStore.Load(null);
                        IKey key = keyStore.GetKey(KeyStoreKeyName, null);
                        if (key != null && force == false)
                        {
                            if (Tracer.IsVerbose)
                            {
                                Tracer.WriteLine("AppLockHelper.CreateKey(). Key already found.", TraceLevel.Verbose);
                            }
                            return;
                        }
                        KeyGenerator keyGenerator = KeyGenerator.GetInstance("AES", "AndroidKeyStore");
                        keyGenerator.Init(new KeyGenParameterSpec.Builder(KeyStoreKeyName, KeyStorePurpose.Encrypt | KeyStorePurpose.Decrypt).SetBlockModes("CBC").
                            SetUserAuthenticationRequired(true).SetUserAuthenticationValidityDurationSeconds(KeyStoreAuthDuration).SetEncryptionPaddings("PKCS7Padding").Build());
                        keyGenerator.GenerateKey();
                    }
                    else
                    {
                        if (Tracer.IsVerbose)
                        {
                            Tracer.WriteLine("AppLockHelper.CreateKey(). KG not secure.", TraceLevel.Verbose);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (Tracer.IsVerbose)
                    {
                        Tracer.DumpException("Generic error.", ex);
                    }
                }
            }
        }
    }

}
