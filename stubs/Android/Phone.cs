// The device stand-in: plays the phone for the app. It launches the activity marked
// MainLauncher, runs activity and service lifecycles on one UI thread, binds services by intent
// action, feeds typed GPS fixes, switches the network, shows the current page as text and takes
// the typed commands that the README lists.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Locations;
using Flurl.Http;
using Flurl.Http.Configuration;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace DeviceStandIn
{
	public static class Phone
	{
		class Dialog
		{
			public string Title, Message, Accept, Cancel;
			public Action<bool> Answer;
		}

		static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
		static readonly List<Activity> activities = new List<Activity>();
		static readonly Dictionary<Type, Service> services = new Dictionary<Type, Service>();
		static readonly HashSet<Service> startedServices = new HashSet<Service>();
		static readonly List<IServiceConnection> connections = new List<IServiceConnection>();
		static readonly List<ILocationListener> gpsListeners = new List<ILocationListener>();
		static readonly List<Dialog> dialogs = new List<Dialog>();
		static readonly List<Timer> timers = new List<Timer>();
		static readonly object printLock = new object();
		static Thread uiThread;
		static Assembly app;
		static string loading;
		static int busy;
		static DateTime lastBusy = DateTime.Now;
		internal static PhoneTicker Ticker;

		public static volatile bool Online = true;
		public static string AppFolder => AppContext.BaseDirectory;
		public static bool OnUiThread => Thread.CurrentThread == uiThread;

		public static int Run(Assembly _app, string[] _args)
		{
			app = _app;
			// The app's files live in the device's data folder, its HOME: Personal and
			// ApplicationData are both DATA/Documents, as both are the files folder on Android.
			string _data = Path.GetFullPath(Arg(_args, "--data") ?? ".device");
			Directory.CreateDirectory(Path.Combine(_data, "Documents"));
			Environment.SetEnvironmentVariable("HOME", _data);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_data, "Documents"));
			// The phone's language.
			CultureInfo _locale = new CultureInfo(Arg(_args, "--locale") ?? "en-US");
			CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentCulture = _locale;
			Online = Arg(_args, "--net") != "off";
			FlurlHttp.Configure(_settings => _settings.HttpClientFactory = new PhoneNetworkFactory());
			MessagingCenter.Subscribe<Page, AlertArguments>(queue, Page.AlertSignalName, (_page, _alert) => ShowDialog(_alert.Title, _alert.Message, _alert.Accept, _alert.Cancel, _alert.SetResult));

			uiThread = new Thread(Loop) { IsBackground = true, CurrentCulture = _locale, CurrentUICulture = _locale };
			uiThread.Start();
			Type _launcher = app.GetTypes().FirstOrDefault(_t => _t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
			if (_launcher == null)
			{
				Print("no activity with MainLauncher = true");
				return 1;
			}
			Print("device on, data in " + _data + ", locale " + _locale.Name);
			Post(() => Launch(_launcher));
			Settle();
			PrintScreen();

			string _line;
			while ((_line = Console.ReadLine()) != null && Command(_line.Trim()))
			{
			}
			Invoke(PowerOff);
			return 0;
		}

		static string Arg(string[] _args, string _name)
		{
			int _i = Array.IndexOf(_args, _name);
			return _i >= 0 && _i + 1 < _args.Length ? _args[_i + 1] : null;
		}

		////////////////////////////////////////////////////////////////////////////////////////////
		// UI thread
		////////////////////////////////////////////////////////////////////////////////////////////

		class UiContext : SynchronizationContext
		{
			public override void Post(SendOrPostCallback _callback, object _state)
			{
				Phone.Post(() => _callback(_state));
			}

			public override void Send(SendOrPostCallback _callback, object _state)
			{
				Invoke(() => _callback(_state));
			}

			public override SynchronizationContext CreateCopy()
			{
				return this;
			}
		}

		static void Loop()
		{
			SynchronizationContext.SetSynchronizationContext(new UiContext());
			foreach (Action _action in queue.GetConsumingEnumerable())
			{
				try
				{
					_action();
				}
				catch (Exception _ex)
				{
					// As on Android, an exception on the UI thread ends the app.
					Print("app crashed: " + _ex);
					Environment.Exit(1);
				}
				lastBusy = DateTime.Now;
				Interlocked.Decrement(ref busy);
			}
		}

		public static void Post(Action _action)
		{
			Interlocked.Increment(ref busy);
			queue.Add(_action);
		}

		static void Invoke(Action _action)
		{
			if (OnUiThread)
			{
				_action();
				return;
			}
			using (ManualResetEventSlim _done = new ManualResetEventSlim())
			{
				Post(() =>
				{
					try
					{
						_action();
					}
					finally
					{
						_done.Set();
					}
				});
				_done.Wait();
			}
		}

		public static void StartTimer(TimeSpan _interval, Func<bool> _callback)
		{
			Timer _timer = null;
			_timer = new Timer(_ => Post(() =>
			{
				if (timers.Contains(_timer) && !_callback())
				{
					timers.Remove(_timer);
					_timer.Dispose();
				}
			}));
			Post(() => timers.Add(_timer));
			_timer.Change(_interval, _interval);
		}

		// Waits until the UI thread, the animations and the network have been quiet for a while.
		static void Settle()
		{
			DateTime _limit = DateTime.Now.AddSeconds(15);
			while (DateTime.Now < _limit && (busy > 0 || (Ticker != null && Ticker.Running) || DateTime.Now - lastBusy < TimeSpan.FromMilliseconds(300)))
				Thread.Sleep(20);
		}

		public static void Print(string _text)
		{
			lock (printLock)
				Console.WriteLine(_text);
		}

		////////////////////////////////////////////////////////////////////////////////////////////
		// Activities, services, system services
		////////////////////////////////////////////////////////////////////////////////////////////

		internal static void Launch(Type _type)
		{
			ActivityAttribute _attribute = _type.GetCustomAttribute<ActivityAttribute>();
			// A missing icon file stops the launch with an exception, while Android checks this
			// resource when the app is built, not at launch.
			string _icon = Path.Combine(AppFolder, "Resources", "drawable", _attribute.Icon.Replace("@drawable/", "") + ".png");
			if (!File.Exists(_icon))
				throw new FileNotFoundException("no resource " + _attribute.Icon, _icon);
			Activity _activity = (Activity)Activator.CreateInstance(_type);
			activities.Add(_activity);
			Print("activity " + _type.Name + " created (" + _attribute.Label + ")");
			// OnCreate gets a null bundle and OnSaveInstanceState is never called, so unlike
			// Android no saved state reaches a recreated activity.
			_activity.OnCreate(null);
			if (_activity.finishing)
				return;
			_activity.OnStart();
			_activity.OnResume();
		}

		internal static void Destroy(Activity _activity)
		{
			if (!activities.Remove(_activity))
				return;
			_activity.OnPause();
			_activity.OnStop();
			_activity.OnDestroy();
			Print("activity " + _activity.GetType().Name + " finished");
			EndProcessIfDone();
		}

		static Service Create(Intent _intent)
		{
			// An intent with only an action finds its service through the intent filters; Android
			// 5 and later reject such implicit intents for services.
			Type _type = _intent.Component ?? app.GetTypes().FirstOrDefault(_t => _t.GetCustomAttribute<ServiceAttribute>() != null
				&& _t.GetCustomAttributes<IntentFilterAttribute>().Any(_f => _f.Actions.Contains(_intent.Action)));
			if (_type == null)
				throw new InvalidOperationException("no service for " + _intent.Action);
			if (!services.TryGetValue(_type, out Service _service))
			{
				_service = (Service)Activator.CreateInstance(_type);
				services[_type] = _service;
				Print("service " + _type.Name + " created");
				_service.OnCreate();
			}
			return _service;
		}

		internal static void StartService(Intent _intent)
		{
			Service _service = Create(_intent);
			startedServices.Add(_service);
			// Android gives each start request a new, increasing startId; here it is the number of
			// started services, so a second start of the same service repeats the first id.
			_service.OnStartCommand(_intent, StartCommandFlags.None, startedServices.Count);
			Print("service " + _service.GetType().Name + " started");
		}

		internal static bool BindService(Intent _intent, IServiceConnection _connection)
		{
			connections.Add(_connection);
			Post(() =>
			{
				Service _service = Create(_intent);
				// OnBind runs on every bind, whereas Android calls onBind once per distinct intent
				// and hands its cached binder to later clients.
				Android.OS.IBinder _binder = _service.OnBind(_intent);
				Print("service " + _service.GetType().Name + " bound by " + (_intent.Action ?? _intent.Component.Name) + " for " + _connection.GetType().Name + ": binder " + _binder?.GetType().Name);
				_connection.OnServiceConnected(new ComponentName(_service.GetType().FullName), _binder);
			});
			return true;
		}

		// As on Android, a connection that is not bound can't be unbound.
		internal static void UnbindService(IServiceConnection _connection)
		{
			if (!connections.Remove(_connection))
				throw new ArgumentException("Service not registered: " + _connection.GetType().Name);
			// Unlike Android, dropping the last connection never destroys the service, even one
			// that was only bound and never started.
			Print("service connection " + _connection.GetType().Name + " unbound, " + connections.Count + " left");
		}

		// The home key sends the front activity to the background; open brings it back.
		static void Home(bool _open)
		{
			Activity _activity = activities.LastOrDefault();
			if (_activity == null)
				return;
			if (_open)
			{
				_activity.OnRestart();
				_activity.OnStart();
				_activity.OnResume();
			}
			else
			{
				_activity.OnPause();
				_activity.OnStop();
			}
			Print("activity " + _activity.GetType().Name + (_open ? " in front" : " in background"));
		}

		internal static void StopService(Service _service)
		{
			startedServices.Remove(_service);
			if (services.Remove(_service.GetType()))
			{
				_service.OnDestroy();
				Print("service " + _service.GetType().Name + " stopped");
			}
			EndProcessIfDone();
		}

		// The app's process ends when no activity and no started service is left.
		static void EndProcessIfDone()
		{
			// Android keeps an emptied process cached for later, while this one exits at once.
			if (activities.Count > 0 || startedServices.Count > 0)
				return;
			Print("app process ended");
			Environment.Exit(0);
		}

		static void PowerOff()
		{
			foreach (Activity _activity in activities.ToArray())
				Destroy(_activity);
		}

		internal static Java.Lang.Object GetSystemService(string _name)
		{
			if (_name == Context.ConnectivityService)
				return new Android.Net.ConnectivityManager();
			if (_name == Context.LocationService)
				return new LocationManager();
			return null;
		}

		internal static void AddGpsListener(ILocationListener _listener, string _provider)
		{
			if (!gpsListeners.Contains(_listener))
				gpsListeners.Add(_listener);
			Print("gps updates requested from " + _provider + " by " + _listener.GetType().Name);
		}

		internal static void RemoveGpsListener(ILocationListener _listener)
		{
			if (gpsListeners.Remove(_listener))
				Print("gps updates removed");
		}

		// Sends GPS fixes and HTTP requests through the phone's network switch.
		class PhoneNetworkFactory : DefaultHttpClientFactory
		{
			public override HttpMessageHandler CreateMessageHandler()
			{
				return new PhoneNetwork(base.CreateMessageHandler());
			}
		}

		class PhoneNetwork : DelegatingHandler
		{
			public PhoneNetwork(HttpMessageHandler _inner) : base(_inner)
			{
			}

			protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage _request, CancellationToken _cancellationToken)
			{
				if (!Online)
					throw new HttpRequestException("network is off");
				Interlocked.Increment(ref busy);
				try
				{
					return await base.SendAsync(_request, _cancellationToken);
				}
				finally
				{
					lastBusy = DateTime.Now;
					Interlocked.Decrement(ref busy);
				}
			}
		}

		////////////////////////////////////////////////////////////////////////////////////////////
		// Screen and dialogs
		////////////////////////////////////////////////////////////////////////////////////////////

		public static void Show(Xamarin.Forms.Application _application)
		{
			// Forms shows alerts and runs page actions only on pages that a platform shows.
			_application.PropertyChanged += (_sender, _e) =>
			{
				if (_e.PropertyName == nameof(_application.MainPage))
					_application.MainPage.IsPlatformEnabled = true;
			};
			if (_application.MainPage != null)
				_application.MainPage.IsPlatformEnabled = true;
		}

		public static void ShowDialog(string _title, string _message, string _accept, string _cancel, Action<bool> _answer)
		{
			Invoke(() => dialogs.Add(new Dialog { Title = _title, Message = _message, Accept = _accept, Cancel = _cancel, Answer = _answer }));
			Print("dialog: " + _title + ": " + _message);
		}

		public static void SetLoading(string _text)
		{
			loading = _text;
			Print(_text == null ? "loading hidden" : "loading: " + _text);
		}

		static void PrintScreen()
		{
			StringBuilder _screen = new StringBuilder("----- screen -----\n");
			Invoke(() =>
			{
				Page _page = Xamarin.Forms.Application.Current?.MainPage;
				if (_page != null)
					Render(_page, _screen, 0);
				foreach (Dialog _dialog in dialogs)
					_screen.AppendLine("dialog " + _dialog.Title + ": " + _dialog.Message + " [" + _dialog.Accept + "] [" + _dialog.Cancel + "]");
				if (loading != null)
					_screen.AppendLine("loading: " + loading);
			});
			Print(_screen.Append("------------------").ToString());
		}

		static IEnumerable<Element> Visible(Element _element)
		{
			if (_element is VisualElement _visual && !_visual.IsVisible)
				yield break;
			yield return _element;
			foreach (Element _child in ((IElementController)_element).LogicalChildren.ToArray())
				foreach (Element _element2 in Visible(_child))
					yield return _element2;
		}

		static TapGestureRecognizer Tapper(Element _element)
		{
			return (_element as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
		}

		// The images and captions inside an element.
		static IEnumerable<string> Texts(Element _element)
		{
			foreach (Element _part in Visible(_element))
			{
				if (_part is Image _image && _image.Source is FileImageSource _file)
					yield return Path.GetFileName(_file.File);
				if (_part is Label _label)
					yield return _label.Text;
			}
		}

		static void Render(Element _element, StringBuilder _screen, int _depth)
		{
			if (_element is VisualElement _visual && !_visual.IsVisible)
				return;
			string _line = _element switch
			{
				Page _page => "page " + _page.GetType().Name,
				Label _label => "label: " + _label.Text,
				Entry _entry => "entry " + _entry.AutomationId + ": " + (_entry.IsPassword ? new string('*', (_entry.Text ?? "").Length) : _entry.Text) + " (" + _entry.Placeholder + ")",
				Button _button => "button: " + _button.Text,
				_ when Tapper(_element) != null => "image button: " + string.Join(" | ", Texts(_element)),
				_ => null
			};
			if (_line != null)
				_screen.Append(' ', 2 * _depth).AppendLine(_line);
			if (Tapper(_element) == null)
				foreach (Element _child in ((IElementController)_element).LogicalChildren.ToArray())
					Render(_child, _screen, _depth + 1);
		}

		static IEnumerable<Element> OnScreen()
		{
			return Xamarin.Forms.Application.Current?.MainPage == null ? new Element[0] : Visible(Xamarin.Forms.Application.Current.MainPage);
		}

		static void Tap(string _target)
		{
			foreach (Element _element in OnScreen())
			{
				if (_element is Button _button && (_button.Text == _target || _button.AutomationId == _target))
				{
					((IButtonController)_button).SendClicked();
					return;
				}
				TapGestureRecognizer _tapper = Tapper(_element);
				if (_tapper != null && (((View)_element).AutomationId == _target || Texts(_element).Any(_text => _text == _target || Path.GetFileNameWithoutExtension(_text ?? "") == _target)))
				{
					_tapper.SendTapped((View)_element);
					return;
				}
			}
			Print("nothing to tap: " + _target);
		}

		static void Type(string _fieldAndText)
		{
			string[] _parts = _fieldAndText.Split(' ', 2);
			Entry _entry = OnScreen().OfType<Entry>().FirstOrDefault(_e => _e.AutomationId == _parts[0] || _e.Placeholder == _parts[0]);
			if (_entry == null)
				Print("no field " + _parts[0]);
			else
				_entry.Text = _parts.Length > 1 ? _parts[1] : "";
		}

		static void Answer(string _command)
		{
			Dialog _dialog = dialogs.LastOrDefault();
			if (_dialog == null)
			{
				Print("no dialog open");
				return;
			}
			dialogs.Remove(_dialog);
			_dialog.Answer(_command == "yes" || (_command == "ok" && _dialog.Accept != null));
		}

		static void Gps(string _values)
		{
			double[] _v = _values.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(_s => double.Parse(_s, CultureInfo.InvariantCulture)).ToArray();
			// Typed speed in km/h; Android gives m/s.
			Location _fix = new Location { Latitude = _v[0], Longitude = _v[1], Speed = (float)(_v[2] / 3.6), Altitude = _v[3] };
			Invoke(() =>
			{
				foreach (ILocationListener _listener in gpsListeners.ToArray())
					_listener.OnLocationChanged(_fix);
			});
		}

		static bool Command(string _line)
		{
			string[] _words = _line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
			string _command = _words.Length > 0 ? _words[0] : "";
			string _rest = _words.Length > 1 ? _words[1].Trim() : "";
			switch (_command)
			{
				case "":
				case "screen":
					break;
				case "tap":
					Invoke(() => Tap(_rest));
					break;
				case "type":
					Invoke(() => Type(_rest));
					break;
				case "gps":
					Gps(_rest);
					break;
				case "net":
					Online = _rest == "on";
					Print("network " + (Online ? "on" : "off"));
					break;
				case "back":
					Invoke(() => activities.LastOrDefault()?.OnBackPressed());
					break;
				case "home":
				case "open":
					Invoke(() => Home(_command == "open"));
					break;
				case "yes":
				case "no":
				case "ok":
					Invoke(() => Answer(_command));
					break;
				case "wait":
					Thread.Sleep(TimeSpan.FromSeconds(double.Parse(_rest, CultureInfo.InvariantCulture)));
					break;
				case "kill":
					Print("app process killed");
					// No OnDestroy runs, as with a killed process, but unlike Android a Sticky
					// service is not restarted afterwards.
					Environment.Exit(137);
					break;
				case "quit":
					return false;
				default:
					Print("unknown command: " + _command);
					break;
			}
			Settle();
			PrintScreen();
			return true;
		}
	}
}
