using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using SQLite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MELNOFEN.Tests
{
	// A phone's data folder and a track server stand-in on its own copy of the data files.
	public sealed class World : IDisposable
	{
		/// <summary>
		/// A fresh GUID-named folder keeps runs apart, and Dispose deletes it recursively.
		/// </summary>
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "melnofen-" + Guid.NewGuid().ToString("N"));
		public string PhoneData => Path.Combine(Folder, "phone");
		public string PhoneFiles => Path.Combine(PhoneData, "Documents");
		public string ServerData => Path.Combine(Folder, "server");
		readonly WebApplication server;

		public World()
		{
			foreach (string _file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data"), "*", SearchOption.AllDirectories))
			{
				// Copies keep their paths relative to the data folder, so the server sees the same
				// layout.
				string _copy = Path.Combine(ServerData, Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "data"), _file));
				Directory.CreateDirectory(Path.GetDirectoryName(_copy));
				File.Copy(_file, _copy);
			}
			// Port 0 lets the system pick a free port, and Url reads the address that was actually
			// bound once the server has started.
			server = TrackServerStandIn.TrackServer.Create(new[] { "--urls", "http://127.0.0.1:0", "--data", ServerData });
			server.StartAsync().Wait();
		}

		public string Url => server.Urls.First();

		public Device Start(params string[] _args)
		{
			return new Device(this, _args);
		}

		// The tracks that the server stored, as JSON text.
		public List<string> ReceivedTracks()
		{
			return Directory.GetFiles(Path.Combine(ServerData, "tracks")).Select(File.ReadAllText).ToList();
		}

		public T Query<T>(Func<SQLiteConnection, T> _query)
		{
			// Opens the phone's database for this one query and closes it afterwards.
			using (SQLiteConnection _db = new SQLiteConnection(Path.Combine(PhoneFiles, "ECCDatabase2.db")))
				return _query(_db);
		}

		public void Dispose()
		{
			server.StopAsync().Wait();
			Directory.Delete(Folder, true);
		}
	}

	// The device stand-in as the start command runs it: typed commands in, screens out.
	public sealed class Device : IDisposable
	{
		readonly Process process;
		readonly BlockingCollection<string> lines = new BlockingCollection<string>();
		public readonly StringBuilder Output = new StringBuilder();
		public string Screen;

		public Device(World _world, string[] _args)
		{
			ProcessStartInfo _info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
			foreach (string _arg in new[] { Path.Combine(AppContext.BaseDirectory, "Device.dll"), "--data", _world.PhoneData, "--service-url", _world.Url }.Concat(_args))
				_info.ArgumentList.Add(_arg);
			process = Process.Start(_info);
			process.OutputDataReceived += (_sender, _e) =>
			{
				// Null data marks the end of output, and CompleteAdding lets Read return what
				// remains instead of blocking.
				if (_e.Data == null)
					lines.CompleteAdding();
				else
					lines.Add(_e.Data);
			};
			process.BeginOutputReadLine();
			// The constructor waits for the first screen before returning.
			Screen = Read();
		}

		// What the device printed up to the end of its next screen, or to its end.
		string Read()
		{
			StringBuilder _text = new StringBuilder();
			// If no separator arrives within 60 seconds, the enumeration throws
			// OperationCanceledException.
			foreach (string _line in lines.GetConsumingEnumerable(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token))
			{
				_text.AppendLine(_line);
				if (_line == "------------------")
					break;
			}
			Output.Append(_text);
			return _text.ToString();
		}

		public string Send(params string[] _commands)
		{
			foreach (string _command in _commands)
			{
				process.StandardInput.WriteLine(_command);
				Screen = Read();
			}
			return Screen;
		}

		public void SignIn(string _user = "rider", string _password = "pedal")
		{
			Send("type userName " + _user, "type password " + _password, "tap login");
		}

		// Stops the ride and gives the survey's first answers.
		public void Stop()
		{
			Send("tap stop");
			string _answer;
			// Taps the second " | " field of the first answer button until a screen shows none, so
			// "image button: answer_1 | yes" sends "tap yes".
			while ((_answer = Screen.Split('\n').FirstOrDefault(_l => _l.Contains("image button: answer_"))) != null)
				Send("tap " + _answer.Split(" | ")[1].Trim());
		}

		// A short ride from record to stop, with a fix every second.
		public void Ride(params string[] _fixes)
		{
			Send("tap record");
			foreach (string _fix in _fixes)
				Send("gps " + _fix, "wait 1");
			Stop();
		}

		public bool Ended()
		{
			// Returns false if the process is still running after 20 seconds.
			return process.WaitForExit(20000);
		}

		public void Dispose()
		{
			if (!process.HasExited)
				process.Kill(true);
		}
	}
}
