/*
 * Binds an activity to an Android service and reacts when the binding completes. The binder
 * carries the service instance, so OnServiceConnected can cast the received IBinder back and reach
 * the service directly. On success the connection stores the binder on itself and on the
 * activity's connection, and marks the activity bound. It then goes to the main page or tries
 * autologin, depending on whether a user ID is set, and finally starts GPS. Disconnection only
 * clears the bound flag.
 */
using System;
using Android.App;
using Android.Runtime;
using Android.OS;
using Android.Content;
using Java.Lang;

namespace MELNOFEN.Droid
{
    // Binder class
    public class LocationServiceBinder : Binder
    {
        protected MelnoFenService service;
        public MelnoFenService Service {
            get { return this.service; }
        }

        public bool IsBound { get; set; }

        public LocationServiceBinder(MelnoFenService service)
        {
            this.service = service;
        }
    }

    // Service connection class
    public class LocationServiceConnection : Java.Lang.Object, IServiceConnection
    {
        LocationServiceBinder binder;
        MainActivity activity;

        public LocationServiceBinder Binder
        {
            get {
                return this.binder;
            }
            set {
                this.binder = value;
            }
        }

        /// <summary>
        /// Starts with an empty delegate so the event is never null when raised.
        /// </summary>
        public event EventHandler<ServiceConnectedEventArgs> ServiceConnected = delegate { };

        public LocationServiceConnection(MainActivity activity)
        {
            this.activity = activity;
        }

        public void OnServiceConnected(ComponentName name, IBinder service)
        {
            EVIL.Tools.DebugInfo("ServiceConnection OnServiceConnected", true);
            // The cast yields null for any other binder type, and then nothing in this method
            // runs.
            LocationServiceBinder serviceBinder = service as LocationServiceBinder;
            if (serviceBinder != null)
            {
                EVIL.Tools.DebugInfo("ServiceConnection OnServiceConnected: serviceBinder != null", true);

                activity.locationServiceConnection.Binder = serviceBinder;
                activity.isBound = true;
                this.binder = serviceBinder;

                // A user ID that is empty or only whitespace counts as not logged in.
                if (binder.Service.userData.userID.Trim() != "")
                {
                    activity.myApp.mySwitchToMainPage();
                    activity.myApp.mySetNewPage(pagesEnum.PAGE1, true);
                    activity.myApp.myResetRecordingState();
                }
                else if (!activity.myApp.loginLaunched) 
                {
                    // Autologin runs only if no login has been launched yet; otherwise neither
                    // branch acts.
                    activity.myApp.myTryToAutologin (true);
                }

                // GPS is initialized on every successful bind, whichever branch ran.
                binder.Service.InitializeGPS();
            }
        }

        public void OnServiceDisconnected(ComponentName name)
        {
            // The stored binder is kept; only the flag is reset.
            activity.isBound = false;
            EVIL.Tools.DebugInfo ("ServiceConnection OnServiceDisconnected", true);
        }
    }
}
