/*
 * Runs the app end to end through World and Device and checks what it leaves behind: screen text,
 * the device output log, files in the phone's folder, the server's data folder, tracks the server
 * received, and the app's database read through World.Query. Each test builds its own World and
 * may start several devices in it one after another, so most tests check what carries over from
 * one start to the next, such as a saved sign-in, an unfinished track or a stored catalog. Phone
 * steps are passed to Send as command strings: taps, typing, gps fixes, waits, back, yes, no, kill
 * and quit.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MELNOFEN.Tests
{
	public class AppTests
	{
		/// <summary>
		/// Three gps fixes a short step apart; the third field rises 18, 20, 22, and the offline
		/// ride test shows that the largest third field comes back as maxspeed.
		/// </summary>
		const string fix1 = "44.4949 11.3426 18 54", fix2 = "44.4960 11.3440 20 55", fix3 = "44.4972 11.3452 22 56";

		[Fact]
		public void StartBindsServiceRequestsGpsAndShowsLogin()
		{
			using (World _world = new World())
			using (Device _device = _world.Start())
			{
				Assert.Contains("activity SplashActivity created", _device.Output.ToString());
				Assert.Contains("service MelnoFenService bound by com.xamarin.MelnoFenService for LocationServiceConnection: binder LocationServiceBinder", _device.Output.ToString());
				Assert.Contains("gps updates requested from gps by MelnoFenService", _device.Output.ToString());
				Assert.Contains("entry userName", _device.Screen);
				Assert.Contains("entry password", _device.Screen);

				// Each start binds anew, so each stop lets its connection go.
				_device.Send("home", "open");
				// The log reports 0 connections left, so closing the app does not leave a second
				// binding behind for the next open.
				Assert.Contains("service connection LocationServiceConnection unbound, 0 left", _device.Output.ToString());
				Assert.Contains("entry userName", _device.Screen);
			}
		}

		[Fact]
		public void SignInThenAutologinAtNextStart()
		{
			using (World _world = new World())
			{
				using (Device _device = _world.Start())
				{
					_device.SignIn();
					Assert.Contains("image button: record", _device.Screen);
					_device.Send("quit");
				}
				// A successful sign-in saves the user's id and name in EccData.dat in the phone's
				// folder, and the second start below reaches the record screen without ever
				// showing the login entries.
				JObject _saved = JObject.Parse(File.ReadAllText(Path.Combine(_world.PhoneFiles, "EccData.dat")));
				Assert.Equal("1", (string)_saved["userID"]);
				Assert.Equal("rider", (string)_saved["userName"]);

				using (Device _device = _world.Start())
				{
					Assert.Contains("image button: record", _device.Screen);
					Assert.DoesNotContain("entry userName", _device.Output.ToString());
				}
			}
		}

		[Fact]
		public void SignInRefusedOrWithEmptyFieldStaysOnLogin()
		{
			using (World _world = new World())
			{
				using (Device _device = _world.Start())
				{
					_device.SignIn("rider", "wrong");
					Assert.Contains("error: Sign-in refused", _device.Output.ToString());
					_device.Send("type password ", "tap login");
					Assert.Contains("error: Both fields are needed", _device.Screen);
					Assert.Contains("entry userName", _device.Screen);
					// Neither a sign-in the server refuses nor one with an empty field writes
					// EccData.dat.
					Assert.False(File.Exists(Path.Combine(_world.PhoneFiles, "EccData.dat")));

					// Saved credentials that the server now refuses are dropped.
					_device.SignIn();
					_device.Send("quit");
				}
				// Emptying users.json makes the server refuse the name and password saved by the
				// sign-in above, so the next start must delete EccData.dat and show the login
				// screen again.
				File.WriteAllText(Path.Combine(_world.ServerData, "users.json"), "[]");
				using (Device _device = _world.Start())
				{
					Assert.Contains("entry userName", _device.Screen);
					Assert.False(File.Exists(Path.Combine(_world.PhoneFiles, "EccData.dat")));
				}
			}
		}

		[Fact]
		public void RideIsRecordedPausedResumedAndClosedOffline()
		{
			// West and south of Greenwich, so every coordinate is negative.
			const string west1 = "-34.6037 -58.3816 18 25", west2 = "-34.6048 -58.3830 20 25", west3 = "-34.6060 -58.3842 22 26";
			using (World _world = new World())
			{
				using (Device _device = _world.Start())
					_device.SignIn();
				// Signed in again from the cfg file while offline: no survey, the track stays.
				using (Device _device = _world.Start("--net", "off"))
				{
					_device.Send("tap record", "gps " + west1, "wait 1.5", "gps " + west2, "wait 1.5");
					Assert.Contains("label: Riding", _device.Screen);
					Assert.DoesNotContain("Ridden 0.00 km", _device.Screen);
					_device.Send("tap pause");
					Assert.Contains("image button: resume", _device.Screen);
					_device.Send("wait 1.5", "tap resume", "gps " + west3, "wait 1.5", "tap stop");
					Assert.Contains("label: Ready to ride", _device.Screen);
					Assert.Contains("dialog Message: Ride kept for later", _device.Screen);
				}

				// An offline stop keeps exactly one row in Tracks, and its end is no longer "0",
				// so the ride was closed.
				Tracks _track = _world.Query(_db => _db.Table<Tracks>().Single());
				Assert.NotEqual("0", _track.end);
				// The stored extrainfo text lacks its opening brace, so one is added before it is
				// parsed.
				JObject _extra = JObject.Parse("{" + _track.extrainfo);
				Assert.InRange((double)_extra["extrainfo"]["totaldistance"], 0.2, 0.5);
				Assert.Equal(22.0, (double)_extra["extrainfo"]["maxspeed"], 1);
				// mapcenter lists longitude first and latitude second, both inside the span of the
				// three fixes.
				Assert.InRange((double)_extra["extrainfo"]["mapcenter"][0], -58.39, -58.38);
				Assert.InRange((double)_extra["extrainfo"]["mapcenter"][1], -34.61, -34.60);
				Points[] _points = _world.Query(_db => _db.Table<Points>().ToArray());
				Assert.All(_points, _p => Assert.Equal(_track.id, _p.trackid));
				// Pausing and resuming mark exactly one point, and every point belongs to the one
				// track.
				Assert.Single(_points, _p => _p.resumedfrompause == 1);
			}
		}

		[Fact]
		public void KilledRideGoesOnInTheSameTrack()
		{
			using (World _world = new World())
			{
				using (Device _device = _world.Start())
				{
					_device.SignIn();
					_device.Send("tap record", "gps " + fix1, "wait 1.5", "kill");
					Assert.True(_device.Ended());
				}
				// The points counted here were written before the kill; after the restart the
				// count must rise while Tracks still holds one row, so the restart continued the
				// same track rather than opening a new one.
				int _before = _world.Query(_db => _db.Table<Points>().Count());
				using (Device _device = _world.Start())
				{
					Assert.Contains("label: Riding", _device.Screen);
					_device.Send("gps " + fix2, "wait 1.5");
					Assert.Contains("Ridden 0.00 km", _device.Screen);
					Assert.Single(_world.Query(_db => _db.Table<Tracks>().ToArray()));
					Assert.True(_world.Query(_db => _db.Table<Points>().Count()) > _before);
					_device.Stop();
				}
				// Closed with the start that the killed run gave it.
				Assert.Equal(System.DateTime.Now.Year, (int)JObject.Parse(_world.ReceivedTracks().Single())["extrainfo"]["start_year"]);
			}
		}

		[Fact]
		public void RefusedTrackIsKeptAndGoesUpWithTheNextStop()
		{
			using (World _world = new World())
			{
				using (Device _device = _world.Start())
				{
					_device.SignIn();
					// The server forgets the token: the upload is refused.
					File.Delete(Path.Combine(_world.ServerData, "tokens.txt"));
					_device.Ride(fix1, fix2);
					Assert.Contains("dialog Message: Ride kept for later", _device.Screen);
					Assert.Empty(_world.ReceivedTracks());
					_device.Send("quit");
				}
				int _kept = _world.Query(_db => _db.Table<Points>().Count());
				using (Device _device = _world.Start())
				{
					_device.Ride(fix2, fix3);
					Assert.Contains("loading: Uploading your ride", _device.Output.ToString());
					Assert.Contains("loading hidden", _device.Output.ToString());
					Assert.Contains("dialog Message: Ride uploaded", _device.Screen);
				}
				// Two uploads arrive after the second stop, and one of them has exactly the number
				// of points that were kept from the refused ride; afterwards Tracks is empty.
				int[] _received = _world.ReceivedTracks().Select(_t => ((JArray)JObject.Parse(_t)["trackData_points"]).Count).ToArray();
				Assert.Equal(2, _received.Length);
				Assert.Contains(_kept, _received);
				Assert.Equal(0, _world.Query(_db => _db.Table<Tracks>().Count()));
			}
		}

		[Fact]
		public void UnclosedTrackGoesUpIncompleteAndShortTrackIsDropped()
		{
			using (World _world = new World())
			{
				using (Device _device = _world.Start())
				{
					_device.SignIn();
					// Leaving with back and yes in the middle of a ride leaves the track unclosed
					// in the database.
					_device.Send("tap record", "gps " + fix1, "wait 1", "gps " + fix2, "wait 1.5", "back", "yes");
					Assert.True(_device.Ended());
				}
				// A ride of another year: its own start and place go up, and no answers of the next ride.
				_world.Query(_db => _db.Execute("UPDATE Tracks SET start = ?", "1700000000"));
				using (Device _device = _world.Start())
				{
					Assert.Contains("image button: record", _device.Screen);
					_device.Send("tap record");
					// This second ride gets no gps fix before it is stopped; only one track
					// reaches the server, so the short ride is dropped and not uploaded.
					_device.Stop();
				}
				JObject _track = JObject.Parse(_world.ReceivedTracks().Single());
				Assert.Equal(1, (int)_track["extrainfo"]["incomplete"]);
				Assert.Equal(2023, (int)_track["extrainfo"]["start_year"]);
				// The latitude in mapcenter matches fix1 and fix2, so the unclosed track keeps its
				// own place, and it carries no answers from the survey of the ride that sent it
				// up.
				Assert.InRange((double)_track["extrainfo"]["mapcenter"][1], 44.49, 44.50);
				Assert.Null(_track["extrainfo"]["answers"]);
				Assert.Equal(0, _world.Query(_db => _db.Table<Tracks>().Count()));
			}
		}

		[Fact]
		public void SurveyAnswersGoUpWithTheTrack()
		{
			using (World _world = new World())
			using (Device _device = _world.Start())
			{
				_device.SignIn();
				_device.Send("tap record", "gps " + fix1, "wait 1", "gps " + fix2, "wait 1", "tap stop");
				Assert.Contains("How was the traffic?", _device.Screen);
				_device.Send("tap Heavy");
				// The image name for Maybe, answer_2_22.png, matches the pair ["2","22"] that is
				// asserted below for it.
				Assert.Contains("image button: answer_2_22.png | Maybe", _device.Screen);
				_device.Send("tap Maybe");
				JObject _track = JObject.Parse(_world.ReceivedTracks().Single());
				// Answers go up as one pair per tapped answer, in the order they were tapped,
				// compared here as compact JSON text.
				Assert.Equal(new[] { "[\"1\",\"12\"]", "[\"2\",\"22\"]" }, _track["extrainfo"]["answers"].Select(_a => _a.ToString(Newtonsoft.Json.Formatting.None)));
			}
		}

		[Fact]
		public void ServerCatalogReplacesAssetTextsWhenOnline()
		{
			using (World _world = new World())
			{
				using (Device _device = _world.Start())
					Assert.Contains("button: Sign in", _device.Screen);
				// The catalog fetched while online is saved to ecclang.dat as "key,text" lines.
				Assert.Contains("strLogin,Sign in", File.ReadAllLines(Path.Combine(_world.PhoneFiles, "ecclang.dat")));

				// Deleting the phone's data removes that saved catalog, so an offline start falls
				// back to the asset text "Login".
				Directory.Delete(_world.PhoneData, true);
				using (Device _device = _world.Start("--net", "off"))
					Assert.Contains("button: Login", _device.Screen);
			}
		}

		[Fact]
		public void BackAsksBeforeExit()
		{
			using (World _world = new World())
			using (Device _device = _world.Start())
			{
				_device.SignIn();
				_device.Send("back", "no");
				Assert.Contains("image button: record", _device.Screen);
				// ecclock.dat stays in place while the app runs, here after a refused exit, and is
				// gone once the app has really exited.
				Assert.True(File.Exists(Path.Combine(_world.PhoneFiles, "ecclock.dat")));

				_device.Send("back", "yes");
				Assert.True(_device.Ended());
				Assert.Contains("service MelnoFenService stopped", _device.Output.ToString());
				Assert.Contains("activity MainActivity finished", _device.Output.ToString());
				Assert.False(File.Exists(Path.Combine(_world.PhoneFiles, "ecclock.dat")));
			}
		}
	}
}
