using System;
using Android.App;
using Android.Runtime;
using Android.Util;
using Java.Interop;
using Android.Arch.Lifecycle;

namespace BelvoVik.Tac.TacMobile.Core
{
    /// <summary>
    /// TAC Mobile Custom Application Class
    /// </summary>
    [Application]
    public class TacApp : Application, ILifecycleObserver
    {
        /// <summary>
        /// Determines whether this instance was stopped.
        /// </summary>
        private static bool _wasStopped = true;

        /// <summary>
        /// Determines whether this instance was stopped.
        /// </summary>
        public static bool WasStopped
        {
            // This starts true, so a fresh launch reads as stopped before any OnStop.
            get => _wasStopped;
        }

        /// <summary>
        /// Determines whether this instance is in foreground.
        /// </summary>
        private static bool _isForeground = false;

        /// <summary>
        /// Determines whether this instance is in foreground.
        /// </summary>
        public static bool IsForeground
        {
            // This stays false from launch until the first OnStart event.
            get => _isForeground;
        }

        /// <summary>
        /// Resets the stopped state.
        /// </summary>
        public static void ResetStoppedState()
        {
            // Nothing else clears the stopped flag, so call this once the return from background
            // has been handled.
            _wasStopped = false;
        }

        public TacApp(IntPtr handle, JniHandleOwnership ownerShip)
            : base(handle, ownerShip) { }

        /// <summary>
        /// Called when an app first starts (most important event is to subscribe to Android 
        /// App Lifecycle events).
        /// </summary>
        public override void OnCreate()
        {
            // Needs to be first
            base.OnCreate();

            // If registration fails, the error is only logged and neither handler ever runs, so
            // IsForeground stays false and WasStopped stays true.
            try
            {
                // We need to determine when the app is running in background,
                // which will be dertermined when all of the app's activities (only one Activity 
                // in this app) are in stopped state.
                Android.Arch.Lifecycle.ProcessLifecycleOwner.Get().Lifecycle.AddObserver(this);
            }
            catch (Exception ex)
            {
                Log.Error("TacMobile", $"TacApp.OnCreate(). Error: {ex}");
            }
        }

        /// <summary>
        /// Called when the app is stopped and goes to background (all of the app's activities
        /// are stopped).
        /// </summary>
        [Lifecycle.Event.OnStop]
        [Export]
        public void Stopped()
        {
            if (Tracer.IsVerbose)
            {
                Log.Debug("TacMobile", $"TacApp.Stopped(). App entered background state.");
            }

            // Only ResetStoppedState clears this flag. Started leaves it set, so WasStopped stays
            // true after a return to foreground until a caller resets it.
            _wasStopped = true;
            _isForeground = false;
        }

        /// <summary>
        /// Called whenever an app is activated and is in foreground (at least one app activity
        /// becomes active)
        /// </summary>
        [Lifecycle.Event.OnStart]
        [Export]
        public void Started()
        {
            if (Tracer.IsVerbose)
            {
                Log.Debug("TacMobile", $"TacApp.Started(). App entered foreground state.");
            }

            _isForeground = true;
        }
    }
}
