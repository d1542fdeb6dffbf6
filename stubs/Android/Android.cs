// Stand-in for Mono.Android: only the types and members that src/ uses, run by the device
// stand-in (Phone.cs) instead of a real phone.
using System;
using System.IO;
using Android.Content;
using Android.OS;
using DeviceStandIn;

namespace Java.Lang
{
	public class Object
	{
	}
}

namespace Android.Runtime
{
	// Imported only.
	public static class JNIEnv
	{
	}
}

namespace Android.Views
{
	// Imported only.
	public static class ViewGroup
	{
	}
}

namespace Android.Widget
{
	// Imported only.
	public static class LinearLayout
	{
	}
}

namespace Android.Webkit
{
	// Imported only.
	public static class WebChromeClient
	{
	}
}

namespace Android.Util
{
	public static class Log
	{
		public static void Debug(string _tag, string _message)
		{
			Phone.Print("log " + _tag + ": " + _message);
		}
	}
}

namespace Android.OS
{
	public class Bundle : Java.Lang.Object
	{
	}

	public interface IBinder
	{
	}

	public class Binder : Java.Lang.Object, IBinder
	{
	}
}

namespace Android.Net
{
	public class NetworkInfo : Java.Lang.Object
	{
		public bool IsConnected => Phone.Online;
	}

	public class ConnectivityManager : Java.Lang.Object
	{
		// No active network while the phone is offline.
		public NetworkInfo ActiveNetworkInfo => Phone.Online ? new NetworkInfo() : null;
	}
}

namespace Android.Locations
{
	public class Location : Java.Lang.Object
	{
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		public double Altitude { get; set; }
		// Metres per second, as Android gives it.
		public float Speed { get; set; }
	}

	public interface ILocationListener
	{
		void OnLocationChanged(Location _location);
	}

	public class LocationManager : Java.Lang.Object
	{
		public const string GpsProvider = "gps";

		/// <summary>
		/// _minTime and _minDistance are ignored: every fix the gps command sends reaches the
		/// listener, where Android would throttle fixes by them.
		/// </summary>
		public void RequestLocationUpdates(string _provider, long _minTime, float _minDistance, ILocationListener _listener)
		{
			Phone.AddGpsListener(_listener, _provider);
		}

		public void RemoveUpdates(ILocationListener _listener)
		{
			Phone.RemoveGpsListener(_listener);
		}
	}
}

namespace Android.Content.PM
{
	public enum ScreenOrientation { Unspecified, Portrait }

	[Flags]
	public enum ConfigChanges { Orientation = 128, ScreenSize = 1024 }
}

namespace Android.Content.Res
{
	public class AssetManager : Java.Lang.Object
	{
		public Stream Open(string _fileName)
		{
			return File.OpenRead(Path.Combine(Phone.AppFolder, "Assets", _fileName));
		}
	}
}

namespace Android.Content
{
	public enum Bind { AutoCreate = 1 }

	public class ComponentName : Java.Lang.Object
	{
		public ComponentName(string _className)
		{
			ClassName = _className;
		}

		public string ClassName { get; }
	}

	public interface IServiceConnection
	{
		void OnServiceConnected(ComponentName _name, IBinder _service);
		void OnServiceDisconnected(ComponentName _name);
	}

	public class Intent : Java.Lang.Object
	{
		public Intent(string _action)
		{
			Action = _action;
		}

		/// <summary>
		/// The context is ignored and only the class is kept, where Android also takes the package
		/// from the context.
		/// </summary>
		public Intent(Context _context, Type _type)
		{
			Component = _type;
		}

		public string Action { get; }
		public Type Component { get; }
	}

	public class Context : Java.Lang.Object
	{
		public const string ConnectivityService = "connectivity";
		public const string LocationService = "location";

		public Res.AssetManager Assets { get; } = new Res.AssetManager();

		public Java.Lang.Object GetSystemService(string _name)
		{
			return Phone.GetSystemService(_name);
		}

		public void StartActivity(Type _type)
		{
			Phone.Post(() => Phone.Launch(_type));
		}

		public void StartService(Intent _service)
		{
			Phone.Post(() => Phone.StartService(_service));
		}

		public bool BindService(Intent _service, IServiceConnection _connection, Bind _flags)
		{
			// Gives true before any service is looked up, so an intent that matches none still
			// gives true, where Android gives false for a service it can't find.
			return Phone.BindService(_service, _connection);
		}

		public void UnbindService(IServiceConnection _connection)
		{
			Phone.UnbindService(_connection);
		}
	}
}

namespace Android.App
{
	public class Application : Context
	{
		public static Context Context { get; } = new Application();
	}

	public class Activity : Context
	{
		internal bool finishing;

		/// <summary>
		/// Always null, so unlike Android nothing kept across a configuration change comes back.
		/// </summary>
		public Java.Lang.Object LastNonConfigurationInstance => null;

		protected internal virtual void OnCreate(Bundle _savedInstanceState) { }
		protected internal virtual void OnStart() { }
		protected internal virtual void OnRestart() { }
		protected internal virtual void OnResume() { }
		protected internal virtual void OnPause() { }
		protected internal virtual void OnStop() { }
		protected internal virtual void OnDestroy() { }
		protected virtual void OnSaveInstanceState(Bundle _outState) { }
		protected virtual void OnRestoreInstanceState(Bundle _savedInstanceState) { }

		public virtual void OnBackPressed()
		{
			Finish();
		}

		public void Finish()
		{
			finishing = true;
			Phone.Post(() => Phone.Destroy(this));
		}

		public void RunOnUiThread(Action _action)
		{
			Phone.Post(_action);
		}
	}

	public enum StartCommandResult { NotSticky = 2, Sticky = 1 }

	[Flags]
	public enum StartCommandFlags { None = 0 }

	public abstract class Service : Context
	{
		public abstract IBinder OnBind(Intent _intent);

		public virtual void OnCreate() { }

		public virtual StartCommandResult OnStartCommand(Intent _intent, StartCommandFlags _flags, int _startId)
		{
			return StartCommandResult.Sticky;
		}

		public virtual void OnDestroy() { }

		// No notification is shown on the device stand-in.
		public void StopForeground(bool _removeNotification) { }

		public void StopSelf()
		{
			Phone.Post(() => Phone.StopService(this));
		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public string Theme { get; set; }
		public string Icon { get; set; }
		public bool MainLauncher { get; set; }
		public bool NoHistory { get; set; }
		public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
		public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class ServiceAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class IntentFilterAttribute : Attribute
	{
		public IntentFilterAttribute(string[] _actions)
		{
			Actions = _actions;
		}

		public string[] Actions { get; }
	}
}
