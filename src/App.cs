/*
 * Builds a Xamarin.Forms app in code: a login page and a ride page whose labels a one-second timer
 * refreshes from the Android service reached through Tools.myService. Sign-in posts the typed or
 * saved user to the web service. When the server does not refuse it, the user goes to the cfg file
 * and the ride page is shown. The record, pause and stop buttons drive the service's timer and go
 * through mySetRecordingState, which saves the status file and the user with its trackID, so a
 * killed run can pick the ride up at the next start. After stop, the downloaded survey questions
 * are shown one per page, and the track is then closed and sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Flurl.Http;
using MELNOFEN.Droid;
using MELNOFEN.EVIL;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace MELNOFEN
{
	public enum pagesEnum { PAGE1 };

	public class App : Application
	{
		public bool loginLaunched = false;
		public AppData appData = new AppData();

		// Set when the last run was killed mid-ride: the state that ride goes on in.
		AppData.recordingStatusEnum? continueStatus;
		/// <summary>
		/// Replaced only by a complete load in myLoadQuestions and empty until then, so a stop
		/// before any load closes the ride with no survey.
		/// </summary>
		List<Question> questions = new List<Question>();
		/// <summary>
		/// Taken when stop is tapped, so the time spent on the survey is not part of the track.
		/// </summary>
		string stopTime;

		ContentPage mainPage, loginPage;
		Entry userNameEntry, passwordEntry;
		Button loginButton;
		StackLayout ridePage;
		Label stateLabel, timeLabel, distanceLabel, speedLabel, gpsLabel;
		UCustomSquareImageButton recordButton, pauseButton, stopButton;

		/// <summary>
		/// A killed run goes on as PAUSED when the saved status was PAUSED, and as RECORDING for
		/// any other saved status. myResetRecordingState applies this only if the signed-in user
		/// still has a track; otherwise the status file is reset to STOPPED.
		/// </summary>
		public App(bool _continueRecording)
		{
			// A clean exit deletes the lock file first, so only a killed ride goes on.
			if (_continueRecording && FileSystemManager.Instance.LockfileExists())
				continueStatus = FileSystemManager.Instance.SavedStatusWas(AppData.recordingStatusEnum.PAUSED) ? AppData.recordingStatusEnum.PAUSED : AppData.recordingStatusEnum.RECORDING;
			else
				FileSystemManager.Instance.SetStatussFile(AppData.recordingStatusEnum.STOPPED);

			// The catalog must be loaded before ResetStaticControlsLanguage below reads strings
			// from it.
			Tools.LoadCatalog(this);
			Tools.myConnectToDB(false);

			// These AutomationIds are what the device's tap and type commands match, besides
			// button texts and placeholders.
			userNameEntry = new Entry { AutomationId = "userName" };
			passwordEntry = new Entry { AutomationId = "password", IsPassword = true };
			loginButton = new Button { AutomationId = "login" };
			loginButton.Clicked += (_sender, _e) => myLogin();
			loginPage = new ContentPage { Content = new StackLayout { Children = { userNameEntry, passwordEntry, loginButton } } };

			stateLabel = new Label();
			timeLabel = new Label();
			distanceLabel = new Label();
			speedLabel = new Label();
			gpsLabel = new Label();
			recordButton = new UCustomSquareImageButton("record", "", 0, "", myRecord);
			pauseButton = new UCustomSquareImageButton("pause", "resume", 0, "", myPauseOrResume);
			stopButton = new UCustomSquareImageButton("stop", "", 0, "", myStop);
			ridePage = new StackLayout
			{
				Children = { stateLabel, timeLabel, distanceLabel, speedLabel, gpsLabel,
					new StackLayout { Orientation = StackOrientation.Horizontal, Children = { recordButton, pauseButton, stopButton } } }
			};

			mainPage = new ContentPage();
			Tools.setMainPage(mainPage);
			MainPage = mainPage;
			ResetStaticControlsLanguage();

			// Returning true keeps the timer going for the app's life; it also runs before
			// sign-in, which is why myRefreshRidePage copes with a null service.
			Device.StartTimer(TimeSpan.FromSeconds(1), () =>
			{
				myRefreshRidePage();
				return true;
			});
		}

		public void ResetStaticControlsLanguage()
		{
			userNameEntry.Placeholder = Tools.Catalog("strUserName");
			passwordEntry.Placeholder = Tools.Catalog("strPassword");
			loginButton.Text = Tools.Catalog("strLogin");
			myRefreshRidePage();
		}

		public void mySwitchToMainPage()
		{
			MainPage = mainPage;
		}

		public void mySetNewPage(pagesEnum _page, bool _refresh)
		{
			mainPage.Content = ridePage;
			if (_refresh)
				myRefreshRidePage();
		}

		////////////////////////////////////////////////////////////////////////////////////////////
		// sign in
		////////////////////////////////////////////////////////////////////////////////////////////

		void myShowLoginPage()
		{
			loginLaunched = true;
			MainPage = loginPage;
		}

		// 1 signed in, 0 server not reached, -1 refused.
		async Task<int> mySignIn(UserData _user)
		{
			try
			{
				// Flurl posts the name and password form-encoded and parses the JSON reply; on
				// success the id and token are written into the given user object.
				Dictionary<string, string> _answer = await (Tools.ServiceUrl + "/services/user/login/")
					.PostUrlEncodedAsync(new { username = _user.userName, password = _user.userPassword })
					.ReceiveJson<Dictionary<string, string>>();
				_user.userID = _answer["userID"];
				_user.userToken = _answer["userToken"];
				return 1;
			}
			catch (FlurlHttpException ex)
			{
				// StatusCode is null when no HTTP response came, such as on a network error or
				// timeout, giving 0; any error status, for example 401 or 500, gives -1.
				return ex.StatusCode == null ? 0 : -1;
			}
		}

		async void myLogin()
		{
			// The user name is trimmed before the check but the password is not, so a name of
			// three spaces is rejected while a password of three spaces is sent.
			if (userNameEntry.Text?.Trim() is null or "" || passwordEntry.Text is null or "")
			{
				DialogManager.ShowError(Tools.Catalog("strEmptyField"));
				return;
			}
			UserData _user = new UserData { userName = userNameEntry.Text.Trim(), userPassword = passwordEntry.Text };
			int _outcome = await mySignIn(_user);
			if (_outcome == 1)
				mySignedIn(_user);
			else
				DialogManager.ShowError(Tools.Catalog(_outcome < 0 ? "strLoginRefused" : "strServerUnreachable"));
		}

		/// <summary>
		/// _showLoginPage matters only when there is no cfg file; a saved user whom the server
		/// refuses has the cfg deleted and gets the login page regardless.
		/// </summary>
		public async void myTryToAutologin(bool _showLoginPage)
		{
			UserData _saved = FileSystemManager.Instance.CfgFileExists() ? JsonConvert.DeserializeObject<UserData>(FileSystemManager.Instance.ReadCfgFile()) : null;
			if (_saved == null)
			{
				if (_showLoginPage)
					myShowLoginPage();
				return;
			}
			// Offline the saved user stays signed in, so a ride can be recorded and sent later.
			if (await mySignIn(_saved) >= 0)
			{
				// When the server was not reached, mySignIn left the id and token read from the
				// cfg file unchanged.
				mySignedIn(_saved);
				return;
			}
			FileSystemManager.Instance.DeleteCfgFile();
			myShowLoginPage();
		}

		// The signed-in user and the active track, kept in the cfg file.
		void mySaveUser(UserData _user)
		{
			// The whole user object is stored with its trackID, so an unfinished ride's track is
			// known after a restart.
			FileSystemManager.Instance.WriteCfgFile(JsonConvert.SerializeObject(_user));
		}

		/// <summary>
		/// The service's user must be set before myResetRecordingState, which reads its trackID to
		/// decide whether a killed ride goes on.
		/// </summary>
		void mySignedIn(UserData _user)
		{
			mySaveUser(_user);
			Tools.myService.userData = _user;
			mySwitchToMainPage();
			mySetNewPage(pagesEnum.PAGE1, true);
			myResetRecordingState();
			myLoadQuestions();
		}

		// The survey's questions and their answer images, when online.
		async void myLoadQuestions()
		{
			if (!Tools.online())
				return;
			try
			{
				List<Question> _questions = await (Tools.ServiceUrl + "/services/questions/app/" + Tools.GetRegionLanguage()).PostAsync().ReceiveJson<List<Question>>();
				foreach (Question _question in _questions)
					foreach (Answer _answer in _question.answers)
					{
						// Each image is saved in the Personal folder under its ids, so question 3,
						// answer 2 gives answer_3_2.png; downloads run one after another.
						_answer.imagePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "answer_" + _question.questionID + "_" + _answer.answerID + ".png");
						FileSystemManager.Instance.WriteAllBytes(_answer.imagePath, await _answer.imageURL.GetBytesAsync());
					}
				// Assigned only after every image is written, so a Flurl error part way leaves the
				// previous list in place, though the files already written stay on disk.
				questions = _questions;
			}
			catch (FlurlHttpException ex)
			{
				Tools.DebugEx("myLoadQuestions", ex);
			}
		}

		////////////////////////////////////////////////////////////////////////////////////////////
		// recording
		////////////////////////////////////////////////////////////////////////////////////////////

		public void myResetRecordingState()
		{
			// Applies continueStatus at most once, since it is cleared below, then matches the
			// buttons to appData.recordingStatus.
			MelnoFenService _service = Tools.myService;
			if (continueStatus != null && _service.userData.trackID != -1)
			{
				// The killed ride goes on in the same track, its statics started anew but for the
				// track's start and bounds.
				Tools.InitializeRecording();
				Tools.myLoadTrackStartAndBounds(_service.userData.trackID);
				// StartTimerWorker(true) resets the ride clock and pause total to now, so the time
				// shown counts from this start; for a PAUSED ride the timer is stopped straight
				// after, fixing the stop instant at now.
				_service.StartTimerWorker(true);
				if (continueStatus == AppData.recordingStatusEnum.PAUSED)
					_service.StopTimerWorker();
				appData.recordingStatus = continueStatus.Value;
			}
			continueStatus = null;

			// STOPPED shows only the record button; RECORDING and PAUSED show pause and stop, with
			// pause drawn pressed while PAUSED.
			recordButton.IsVisible = appData.recordingStatus == AppData.recordingStatusEnum.STOPPED;
			pauseButton.IsVisible = !recordButton.IsVisible;
			stopButton.IsVisible = !recordButton.IsVisible;
			pauseButton.isPressed = appData.recordingStatus == AppData.recordingStatusEnum.PAUSED;
			myRefreshRidePage();
		}

		void myRefreshRidePage()
		{
			MelnoFenService _service = Tools.myService;
			// The key is built from the enum name, so PAUSED looks up strPAUSED.
			stateLabel.Text = Tools.Catalog("str" + appData.recordingStatus);
			// Paused time is left out, in whole seconds: a ride 120 s long with 30 s paused gives
			// 90.
			timeLabel.Text = Tools.Catalog("strTime") + " " + Tools.DateTimeDurationHR(_service == null ? 0 : (int)_service.GetCurrentDurationTime(false).TotalSeconds);
			// Numbers follow the current culture, so 1.25 km reads 1,25 under a locale with a
			// decimal comma.
			distanceLabel.Text = Tools.Catalog("strDistance") + " " + Tools.FcurrentTotalDistance.ToString("0.00") + " km";
			speedLabel.Text = Tools.Catalog("strAverageSpeed") + " " + Tools.FcurrentAverageSpeed.ToString("0.0") + " km/h";
			gpsLabel.Text = Tools.Catalog("strGps") + " " + Tools.Catalog(_service != null && _service.isGpsOK ? "strGpsOk" : "strGpsNo");
		}

		// Each change of state is saved, with the active track in the cfg file.
		void mySetRecordingState(AppData.recordingStatusEnum _status)
		{
			// The status file is written on each change so a killed run can tell PAUSED from
			// RECORDING; the cfg write keeps the current trackID on disk.
			appData.recordingStatus = _status;
			FileSystemManager.Instance.SetStatussFile(_status);
			mySaveUser(Tools.myService.userData);
			myResetRecordingState();
		}

		void myRecord()
		{
			MelnoFenService _service = Tools.myService;
			_service.answers.Clear();
			// The new track id goes into the service's user, where the one-second worker reads it
			// for each point.
			_service.userData.trackID = Tools.myRecordNewEmptyTrack(_service.userData.userID, Tools.GetCurrentTimeStamp().ToString(), "0", "");
			Tools.InitializeRecording();
			_service.StartTimerWorker(true);
			mySetRecordingState(AppData.recordingStatusEnum.RECORDING);
		}

		void myPauseOrResume()
		{
			// Any status other than RECORDING resumes; the pause button is hidden while STOPPED.
			if (appData.recordingStatus == AppData.recordingStatusEnum.RECORDING)
			{
				Tools.myService.StopTimerWorker();
				mySetRecordingState(AppData.recordingStatusEnum.PAUSED);
			}
			else
			{
				// false keeps the ride clock, adds the paused span to the pause total and marks
				// the next point as following a pause.
				Tools.myService.StartTimerWorker(false);
				mySetRecordingState(AppData.recordingStatusEnum.RECORDING);
			}
		}

		void myStop()
		{
			Tools.myService.StopTimerWorker();
			stopTime = Tools.GetCurrentTimeStamp().ToString();
			mySetRecordingState(AppData.recordingStatusEnum.STOPPED);
			myShowQuestion(0);
		}

		// The survey: one question at a time, then the track is closed and sent.
		void myShowQuestion(int _index)
		{
			// With no questions loaded, the ride is closed right after stop.
			if (_index >= questions.Count)
			{
				myCloseRide();
				return;
			}
			Question _question = questions[_index];
			StackLayout _survey = new StackLayout { Children = { new Label { Text = _question.questionTitle } } };
			foreach (Answer _answer in _question.answers)
				_survey.Children.Add(new UCustomSquareImageButton(Path.ChangeExtension(_answer.imagePath, null), "", 0, _answer.answerLabel, () =>
				{
					// Each foreach pass has its own _question and _answer, so each button stores
					// its own pair of ids before moving on.
					Tools.myService.answers[_question.questionID] = _answer.answerID;
					myShowQuestion(_index + 1);
				}));
			mainPage.Content = _survey;
		}

		void myCloseRide()
		{
			UserData _user = Tools.myService.userData;
			Tools.myCloseOpenTrack(_user.trackID, stopTime, false);
			// -1 marks that no ride is open; saving it keeps a later start from resuming this
			// track.
			_user.trackID = -1;
			mySaveUser(_user);
			mySetNewPage(pagesEnum.PAGE1, true);
			Tools.myTryToSendAllTracks(appData, _user);
		}

		public void PrillaIlTracking(bool _on)
		{
			if (_on)
				DialogManager.ShowLoading(Tools.Catalog("strSendingTrack"));
			else
				DialogManager.HideLoading();
		}

		public async void AskForExit()
		{
			if (await DialogManager.ShowConfirm(Tools.Catalog("strExitTitle"), Tools.Catalog("strExitQuestion"), Tools.Catalog("strYes"), Tools.Catalog("strNo")))
				Tools.myMainActivity.TerminateAllAndExit();
		}
	}
}
