// Stand-ins for the packages that no registry serves: Acr.UserDialogs, PCLStorage, AndroidHUD,
// Plugin.DeviceInfo and Xamarin Insights. Called members only; dialogs show on the device stand-in.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DeviceStandIn;

namespace Acr.UserDialogs
{
	public enum MaskType { Black, Clear, Gradient, None }

	public class UserDialogs
	{
		static Func<Android.App.Activity> topActivity;

		public static UserDialogs Instance { get; } = new UserDialogs();

		public static void Init(Func<Android.App.Activity> _topActivity)
		{
			topActivity = _topActivity;
		}

		// Like the library, nothing shows before Init.
		static void CheckInit()
		{
			if (topActivity == null)
				throw new InvalidOperationException("UserDialogs.Init was not called");
		}

		public void ShowLoading(string _title, MaskType? _maskType)
		{
			CheckInit();
			Phone.SetLoading(_title ?? "Loading");
		}

		public void HideLoading()
		{
			Phone.SetLoading(null);
		}

		public void ShowError(string _message, int _timeoutMillis)
		{
			CheckInit();
			// The timeout is ignored; the message is printed once instead of being shown for that
			// long.
			Phone.Print("error: " + _message);
		}

		public void ShowSuccess(string _message, int _timeoutMillis)
		{
			CheckInit();
			Phone.Print("success: " + _message);
		}

		public Task<bool> ConfirmAsync(string _message, string _title, string _okText, string _cancelText)
		{
			CheckInit();
			TaskCompletionSource<bool> _result = new TaskCompletionSource<bool>();
			Phone.ShowDialog(_title, _message, _okText, _cancelText, _answer => _result.TrySetResult(_answer));
			return _result.Task;
		}
	}
}

namespace PCLStorage
{
	// Imported only.
	public static class FileSystem
	{
	}
}

namespace AndroidHUD
{
	// Imported only.
	public static class AndHUD
	{
	}
}

namespace Plugin.DeviceInfo
{
	public class DeviceInfo
	{
		/// <summary>
		/// Fixed values, unlike the plugin, which reads them from the device.
		/// </summary>
		public string Model => "Device stand-in";
		public string Id => Environment.MachineName;
		public string Platform => "Android";
		public string Version => "13";
		public Version VersionNumber => new Version(13, 0);
	}

	public static class CrossDeviceInfo
	{
		public static DeviceInfo Current { get; } = new DeviceInfo();
	}
}

namespace Xamarin
{
	// Analytics go to the device log.
	public static class Insights
	{
		public enum Severity { Warning, Error, Critical }

		public static void Track(string _event, string _key, string _value)
		{
			Phone.Print("insights track " + _event + " " + _key + "=" + _value);
		}

		public static void TrackTime(string _event, string _key, string _value)
		{
			Phone.Print("insights time " + _event + " " + _key + "=" + _value);
		}

		public static void Report(Exception _exception, Dictionary<string, string> _extra, Severity _severity)
		{
			Phone.Print("insights " + _severity + ": " + _exception.Message);
		}
	}
}
