/*
 * Hosts the Xamarin.Forms app on Android and starts it with a flag saying whether a recording or
 * paused session was saved, then starts a background service. The activity binds a
 * LocationServiceConnection each time it becomes visible and unbinds it when it stops.
 * TerminateAllAndExit reaches through that connection's binder to halt location updates and the
 * timer worker before finishing. The other lifecycle overrides only log and defer to the base
 * class.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using Xamarin.Forms.Platform.Android;

using static PCLStorage.FileSystem;

using System.Timers;
using Acr.UserDialogs;

namespace MELNOFEN.Droid
{
    [Activity
        (Label = "Cycling365", Theme = "@android:style/Theme.Holo.Light"
		, Icon = "@drawable/icon"
        , MainLauncher = false
        , ScreenOrientation = ScreenOrientation.Portrait
        , ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize
        )]
    public class MainActivity : FormsApplicationActivity
    {
        public bool isBound;

        public App myApp;
        public bool answerExit = false;

        public LocationServiceConnection locationServiceConnection;

        protected override void OnCreate(Bundle bundle)
        {
			// The lambda itself is passed, not its result, so Forms.Context is read only when the
			// dialog library invokes it.
			UserDialogs.Init(() => Xamarin.Forms.Forms.Context as Activity);

			MELNOFEN.EVIL.Tools.DebugInfo("MainActivity OnCreate");

			base.OnCreate(bundle);

            Xamarin.Forms.Forms.Init(this, bundle);

            // This is null when nothing was retained or the retained object is another type;
            // OnStart overwrites the field with a fresh connection either way.
            locationServiceConnection = LastNonConfigurationInstance as LocationServiceConnection;
            MELNOFEN.EVIL.Tools.setContext(Android.App.Application.Context, this);
            // True for either saved state; for example, a status saved as PAUSED gives true, and
            // any other saved status gives false.
            bool continueRecording = FileSystemManager.Instance.SavedStatusWas(AppData.recordingStatusEnum.RECORDING) || FileSystemManager.Instance.SavedStatusWas(AppData.recordingStatusEnum.PAUSED);
            myApp = new App(continueRecording);
            LoadApplication(myApp);

            // A started service keeps running after the activity unbinds, which is why
            // TerminateAllAndExit calls StopSelf explicitly.
            StartService(new Intent(Android.App.Application.Context, typeof(MelnoFenService)));
        }

        public override async void OnBackPressed()
        {
            // The base method is not called, so back does not finish the activity by itself; App
            // decides.
            myApp.AskForExit();
        }


        protected override void OnStart()
        {
            MELNOFEN.EVIL.Tools.DebugInfo("MainActivity OnStart");
			base.OnStart();
           
            // Bind to LocationService.
            Intent gpsServiceintent = new Intent("com.xamarin.MelnoFenService");
            locationServiceConnection = new LocationServiceConnection(this);
            // Bind.AutoCreate creates the service if it is not already running when binding.
            BindService(gpsServiceintent, locationServiceConnection, Bind.AutoCreate);

        }


        /// <summary>
        /// The connection's Binder must already be set; the calls below dereference it without a
        /// check.
        /// </summary>
        public void TerminateAllAndExit()
        {
            FileSystemManager.Instance.DeleteLockfile();

            locationServiceConnection.Binder.Service.StopLocationUpdates();
            locationServiceConnection.Binder.Service.StopTimerWorker();

            // Passing true also removes the foreground notification before StopSelf ends the
            // started service.
            locationServiceConnection.Binder.Service.StopForeground(true);
            locationServiceConnection.Binder.Service.StopSelf();

            Finish();

        }


        protected override void OnDestroy()
        {
            MELNOFEN.EVIL.Tools.DebugInfo("MainActivity OnDestroy + unbindservice");

		
			base.OnDestroy();



		}

		protected override void OnResume()
        {
            MELNOFEN.EVIL.Tools.DebugInfo("MainActivity OnResume");
			base.OnResume();

		}
        protected override void OnRestart()
        {
            MELNOFEN.EVIL.Tools.DebugInfo("MainActivity OnRestart");
            base.OnRestart();

		}
        protected override void OnPause()
        {
            MELNOFEN.EVIL.Tools.DebugInfo("MainActivity OnPause");
            base.OnPause();

            
		}
        protected override void OnStop()
        {
            MELNOFEN.EVIL.Tools.DebugInfo("MainActivity OnStop");
            base.OnStop();
            // OnStart binds a new connection each time, so the one it bound is let go here.
            UnbindService(locationServiceConnection);

		}

		public async void AskForExit()
        {
            // Once Yes has been chosen, later calls skip the dialog entirely.
            if (answerExit == false)
            {
                answerExit = await myApp.MainPage.DisplayAlert("ALERT", "Do you really want to exit?", "Yes", "No");
            }
        }


        protected override void OnSaveInstanceState(Bundle outState)
        {
            MELNOFEN.EVIL.Tools.DebugInfo("MainActivity OnSaveInstanceState");
            base.OnSaveInstanceState(outState);
        }

        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            MELNOFEN.EVIL.Tools.DebugInfo("MainActivity OnRestoreInstanceState");
            base.OnRestoreInstanceState(savedInstanceState);
        }
    }
}
