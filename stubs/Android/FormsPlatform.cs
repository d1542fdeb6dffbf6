// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init, Forms.Context and
// FormsApplicationActivity, with the platform services that Forms needs to run headless on the
// device stand-in.
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DeviceStandIn;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
	public static class Forms
	{
		public static global::Android.Content.Context Context { get; private set; }

		public static void Init(global::Android.Content.Context _activity, global::Android.OS.Bundle _bundle)
		{
			Context = _activity;
			// Unlike Forms.Init on Android, no renderers are set up; only platform services and
			// system resources are registered, so nothing is drawn.
			Device.PlatformServices = new PhonePlatformServices();
			DependencyService.Register<ISystemResourcesProvider, PhoneResources>();
		}
	}
}

namespace Xamarin.Forms.Platform.Android
{
	public class FormsApplicationActivity : global::Android.App.Activity
	{
		public void LoadApplication(Application _application)
		{
			// No renderer is made for the page; the page is only marked as shown.
			Phone.Show(_application);
		}
	}
}

namespace DeviceStandIn
{
	using Xamarin.Forms;

	public class PhoneResources : ISystemResourcesProvider
	{
		public IResourceDictionary GetSystemResources()
		{
			return new ResourceDictionary();
		}
	}

	// Animations run on the UI thread, a frame every 16 ms while any is running.
	class PhoneTicker : Ticker
	{
		Timer timer;
		public bool Running;

		protected override void EnableTimer()
		{
			Running = true;
			timer = new Timer(_ => Phone.Post(() => SendSignals(-1)), null, 16, 16);
		}

		protected override void DisableTimer()
		{
			Running = false;
			timer?.Dispose();
		}
	}

	class PhonePlatformServices : IPlatformServices
	{
		public bool IsInvokeRequired => !Phone.OnUiThread;
		public string RuntimePlatform => Device.Android;
		/// <summary>
		/// Always Light, where Forms on Android follows the system's dark mode setting.
		/// </summary>
		public OSAppTheme RequestedTheme => OSAppTheme.Light;

		public void BeginInvokeOnMainThread(Action _action)
		{
			Phone.Post(_action);
		}

		public Ticker CreateTicker()
		{
			return Phone.Ticker = new PhoneTicker();
		}

		public Assembly[] GetAssemblies()
		{
			return AppDomain.CurrentDomain.GetAssemblies();
		}

		public string GetHash(string _input)
		{
			return GetMD5Hash(_input);
		}

		public string GetMD5Hash(string _input)
		{
			return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(_input)));
		}

		public double GetNamedSize(NamedSize _size, Type _targetElementType, bool _useOldSizes)
		{
			return _size == NamedSize.Small ? 14 : _size == NamedSize.Large ? 22 : 18;
		}

		public Color GetNamedColor(string _name)
		{
			return Color.Default;
		}

		public Task<Stream> GetStreamAsync(Uri _uri, CancellationToken _cancellationToken)
		{
			throw new NotSupportedException("no image loading on the device stand-in");
		}

		public IIsolatedStorageFile GetUserStoreForApplication()
		{
			throw new NotSupportedException("no isolated storage on the device stand-in");
		}

		public void OpenUriAction(Uri _uri)
		{
			Phone.Print("open " + _uri);
		}

		public void StartTimer(TimeSpan _interval, Func<bool> _callback)
		{
			Phone.StartTimer(_interval, _callback);
		}

		public void QuitApplication()
		{
		}

		// Nothing is measured: there is no renderer.
		public SizeRequest GetNativeSize(VisualElement _view, double _widthConstraint, double _heightConstraint)
		{
			return new SizeRequest(new Size(48, 48));
		}
	}
}
