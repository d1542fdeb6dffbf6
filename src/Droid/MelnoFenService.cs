using System;
using System.Collections.Generic;
using System.Timers;
using Android.App;
using Android.Content;
using Android.Locations;
using Android.OS;
using MELNOFEN.EVIL;

namespace MELNOFEN.Droid
{
	public class ServiceConnectedEventArgs : EventArgs
	{
	}

	// Keeps GPS and the recording timer going while the activity comes and goes.
	[Service]
	[IntentFilter(new String[] { "com.xamarin.MelnoFenService" })]
	public class MelnoFenService : Service, ILocationListener
	{
		public UserData userData = new UserData();
		// Survey answers: question id -> answer id.
		public Dictionary<string, string> answers = new Dictionary<string, string>();
		public bool isGpsOK = false;

		LocationManager locationManager;
		Timer timerWorker;
		bool pauseDetected = false;
		DateTime rideStart = DateTime.MinValue;
		DateTime? stoppedAt;
		TimeSpan pausedTime;

		public override void OnCreate()
		{
			base.OnCreate();
			timerWorker = new Timer(1000);
			timerWorker.Elapsed += OnTimerWorker;
		}

		public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
		{
			// Tells the next start that this run has not ended with a clean exit.
			FileSystemManager.Instance.CreateLockFile();
			return StartCommandResult.Sticky;
		}

		public override IBinder OnBind(Intent intent)
		{
			return new LocationServiceBinder(this);
		}

		public override void OnDestroy()
		{
			StopLocationUpdates();
			StopTimerWorker();
			base.OnDestroy();
		}

		public void InitializeGPS()
		{
			locationManager = (LocationManager)GetSystemService(LocationService);
			locationManager.RequestLocationUpdates(LocationManager.GpsProvider, 1000, 0, this);
		}

		public void StopLocationUpdates()
		{
			if (locationManager != null)
				locationManager.RemoveUpdates(this);
		}

		public void OnLocationChanged(Location _location)
		{
			// Android gives m/s; the track keeps km/h, as its average.
			Tools.setGPSCoordinates(_location.Latitude, _location.Longitude, _location.Speed * 3.6, _location.Altitude);
		}

		// One point a second while recording.
		void OnTimerWorker(object _sender, ElapsedEventArgs _e)
		{
			Tools.myRecordPoint(Tools.GetCurrentTimeStamp().ToString(), userData.trackID, pauseDetected);
			pauseDetected = false;
		}

		// A new ride starts its clock; otherwise the ride resumes after a pause.
		public void StartTimerWorker(bool _newRide)
		{
			if (_newRide)
			{
				rideStart = DateTime.Now;
				pausedTime = TimeSpan.Zero;
			}
			else if (stoppedAt != null)
			{
				pausedTime += DateTime.Now - stoppedAt.Value;
				pauseDetected = true;
			}
			stoppedAt = null;
			timerWorker.Start();
		}

		public void StopTimerWorker()
		{
			if (timerWorker.Enabled)
				stoppedAt = DateTime.Now;
			timerWorker.Stop();
		}

		// Whole seconds from the ride's start; without pauses, only the time spent recording.
		public TimeSpan GetCurrentDurationTime(bool _withPauses)
		{
			if (rideStart == DateTime.MinValue)
				return TimeSpan.Zero;
			TimeSpan _duration = (stoppedAt ?? DateTime.Now) - rideStart;
			if (!_withPauses)
				_duration -= pausedTime;
			return TimeSpan.FromSeconds(Math.Floor(_duration.TotalSeconds));
		}
	}
}
