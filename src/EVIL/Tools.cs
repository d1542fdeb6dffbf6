using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MELNOFEN;
using Xamarin.Forms;
using System.Net.Http;
using System.Reflection;
using System.Diagnostics;
using PCLStorage;
using AndroidHUD;
using MELNOFEN.Droid;
using Plugin.DeviceInfo;
using Android.Net;
using Android.Views;
using Android.Webkit;
using Android.OS;
using System.Net.NetworkInformation;
using SQLite;
using System.IO;
using Acr.UserDialogs;
using Android.Content;
using Android.Content.PM;
using System.Globalization;
using Flurl.Http;
using Xamarin;

namespace MELNOFEN.EVIL {
    public class Tools {

        //define varie caratteristiche
        public static bool debug = false;
        static bool generateFakePoints = false;
        public static bool useAnalytics = false;
        /// <summary>
        /// When generateFakePoints is on, the suffix marks the build so rides recorded with
        /// injected points can be told apart on the server.
        /// </summary>
        public static string appVersion = "1.4.6" + (generateFakePoints ? " DEBUGGPS!!" : "");
        public static string cfgFilename = "EccData.dat";
        public static string lockFilename = "ecclock.dat";
        public static string statusFilename = "eccstatus.dat";
        public static string languageFilename = "ecclang.dat";
        public static string ServiceUrl = "https://api.tracksync.example";
        public static string WebViewUrl = "http://webview.tracksync.example";

        //puntatore a pagina principale
        public static App myAppIosWin;

        static private Tools instance = null;
        static private SQLiteConnection conn;


        public static ContentPage myMainPage;

        public static Context myContext;
        static Android.Net.ConnectivityManager connectivityManager;
        public static MainActivity myMainActivity;
        static LocationServiceBinder myBinder;

        //usato x parsing gps
        static double gpscounter = 0;

        //stat
        public static int goodPoints = 0, badPoints = 0, pointsRecorded = 0;

        public static bool terminateService=false;

        static Dictionary<string, string> catalogDic;

        static int FcurrentJsonTrackID = 0;
        static string FcurrentJson;
        static string jsonPoints;
        static string jsonDetails;
        static string jsonExtra;
        static string FcurrentTrackStart;
        static string FcurrentTrackEnd;
        static string FcurrentTrackExtraInfo;
        static string FcurrentTrackDurationS;
        static string FcurrentTrackDurationHR;
        static string FcurrentTrackEndHR;
        static string FcurrentTrackStartHR;


        static float FcurrentSpeed = 0, FcurrentAltitude = 0, FcurrentLatitude = 0, FcurrentLongitude = 0;
        public static float FcurrentAverageSpeed = 0, FtrackAccuracy = 0, FcurrentTotalDistance = 0;
        static float FlastLongitude = 0, FlastLatitude = 0;
        static float FMaxSpeed = 0, FMaxLatitude = 0, FMaxLongitude = 0, FMinLatitude, FMinLongitude;
        static bool Ffirstposition;

        static Points tmpPoint = new Points();

        public static bool trackOpenedForRecording = false;

        /// <summary>
        /// Null until MainActivity is set and its service connection has a binder; callers such as
        /// myRecordPoint and calculateAverageSpeed dereference it without checking.
        /// </summary>
        public static MelnoFenService myService
        {
            get
            {
                if (myMainActivity == null) return null;
                if (myMainActivity.locationServiceConnection == null) return null;
                if (myMainActivity.locationServiceConnection.Binder != null)
                    return myMainActivity.locationServiceConnection.Binder.Service;

                return null;
            }
        }


        /// <summary>
        /// Only stores the latest fix and counts it; nothing is written until the next
        /// myRecordPoint call, so fixes arriving between two calls overwrite each other.
        /// </summary>
        public static void setGPSCoordinates(double _latitude,double _longitude,double _speed,double _altitude)
        {
            goodPoints++;
            FcurrentLatitude = (float)_latitude;
            FcurrentLongitude = (float)_longitude;
            FcurrentAltitude = (float)_altitude;
            FcurrentSpeed = (float)_speed;
            gpscounter++;
        }

       
        //singleton
        public static Tools Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Tools();
                }
                return instance;
            }
        }

        public static double getGPScounter()
        {
            return gpscounter;
        }


        /// <summary>
        /// Does nothing at all, not even local logging, while debug is false; analytics also needs
        /// useAnalytics and _toAnalytics.
        /// </summary>
        public static void DebugInfo(string _message,string _key,string _value,bool _toAnalytics)
        {
            if (!debug) return;
            if (useAnalytics&&_toAnalytics)
            {
                Insights.Track(_message, "prova", "123");
                Insights.TrackTime(_message, _key, _value);
            }


            Android.Util.Log.Debug("MELNOFEN", "> " + _message);
        }

        public static void DebugInfo(string _message, bool _toAnalytics = false)
        {
            if (!debug) return;
            if (useAnalytics&&_toAnalytics)
            {
                Insights.Track(_message, "prova", "123");
                Insights.TrackTime(_message, "prova", "123");
            }

            string key = "MELNOFEN";
            Android.Util.Log.Debug(key, "> " + _message);
            Console.WriteLine(key+">" + _message);
        }


            //carica catalogo linguistico
        public static void LoadCatalog(App _myApp)
        {
            // Needs setContext to have run first, because the asset copy reads myContext and the
            // download later posts to myMainActivity.
            myAppIosWin = _myApp;

            string internalFilename = Tools.languageFilename;
            string fullFilename = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), internalFilename);


            DebugInfo("Locatalog",false);
            // On first run the catalog bundled in the assets is copied to the personal folder, so
            // a catalog is available before any download succeeds.
            if (!File.Exists(fullFilename))
            {
                //non ho ancora il database IN LOCALE, lo copio dalla sezione assets

                Tools.DebugInfo("copio il catalog: " +fullFilename,true);
                using (var binaryReader = new BinaryReader(myContext.Assets.Open(internalFilename)))
                {
                    using (var binaryWriter = new BinaryWriter(new FileStream(fullFilename, FileMode.Create)))
                    {
                        byte[] buffer = new byte[2048];

                        int length = 0;
                        while ((length = binaryReader.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            binaryWriter.Write(buffer, 0, length);
                        }
                    }
                }
             }




            //carica il catalogo dal file!

            FileSystemManager.Instance.SetCatalogFullFilename(fullFilename);
            catalogDic = FileSystemManager.Instance.LoadCatalogFromFile();

            DebugInfo("Loaded catalog",true);
            // Not awaited: LoadCatalog returns with the local catalog while the server copy loads
            // in the background.
            myDownloadAndSaveCatalog();

        }

        //get current language (TwoLetterISOLanguageName)
        public static string GetRegionLanguage()
        {
            return CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLower();

        }

        //download catalog from server (if possible)
        public static async void myDownloadAndSaveCatalog()
        {
            
            // Stays -1 on any failure, so an offline start keeps the stored catalog untouched.
            int outcome = -1;
            string langResult = "";
            string region=GetRegionLanguage();
            // An empty language name falls back to "en" so the URL never ends in an empty segment.
            if (region.Trim() == "") region = "en";

            try
            {
                langResult = await (ServiceUrl + "/services/localization/app/" + region).PostAsync().ReceiveString();
                outcome = 1;
            }
            catch (Flurl.Http.FlurlHttpTimeoutException ex)
            {
                Console.WriteLine(ex.ToString());
                outcome = -1;
            }
            catch (Flurl.Http.FlurlHttpException e)
            {
                Console.WriteLine(e.ToString());
                outcome = -1;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                outcome = -1;
            }

            if (outcome == 1)
            {
                Dictionary<string, string> tmpCatalog = new Dictionary<string, string>();
                try
                {

                    tmpCatalog = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(langResult);
                }
                catch (Exception e)
                {
                    DebugEx("Language deserialize error! "+region,e);
                }

                // A catalog is saved only when it has more than 10 entries; a failed parse leaves
                // tmpCatalog empty, so the stored file is kept. The language refresh on the UI
                // thread runs either way.
                if (tmpCatalog.Count > 10)
                {
                    FileSystemManager.Instance.SaveCatalogToFile(tmpCatalog);
                    catalogDic = FileSystemManager.Instance.LoadCatalogFromFile();

                }

                myMainActivity.RunOnUiThread(() =>
               {
                    myMainActivity.myApp.ResetStaticControlsLanguage();
               });



               

            }
        }


        //return catalog string
        public static string Catalog(string _key)
        {
            // Needs LoadCatalog to have filled catalogDic. A missing or empty entry returns the
            // key itself, so untranslated texts show their key.
            string tmpReturn;
            catalogDic.TryGetValue(_key, out tmpReturn);
            if (tmpReturn == null || tmpReturn == "") return _key;
            return tmpReturn;
        }

        /// <summary>
        /// Same lookup, but a missing or empty entry returns the caller's fallback instead of the
        /// key.
        /// </summary>
        public static string Catalog(string _key,string _fallBackIfNotFound)
        {
            string tmpReturn;
            catalogDic.TryGetValue(_key, out tmpReturn);

            if (tmpReturn == null || tmpReturn == "")
                return _fallBackIfNotFound;
            else
                return tmpReturn;
        }



        public static void DebugEx(string _message,Exception _ex)
        {

            if (!debug) return;

            if (useAnalytics)
            {
                Dictionary<string, string> info = new Dictionary<string, string>();
                info.Add("msg", _message);
                Insights.Report(_ex, info, Insights.Severity.Error);
            }

            Android.Util.Log.Debug("ECC", "> " + _message +" "+_ex.ToString());
        }


        /// <summary>
        /// Shows a modal alert on myMainPage, so setMainPage must have been called first.
        /// </summary>
        public static void Toast(string _message)
        {

            myMainPage.DisplayAlert("Message", _message, "OK");
        }

        //imposta pagina attiva x ricezione gps
        public static void setMainPage(ContentPage _mainpage)
        {
            myMainPage = _mainpage;
        }

        // imposta il context usato x la geolocalizzazione
        public static void setContext(Context _context, MainActivity _MainActivity)
        {
            myContext = _context;

            connectivityManager = (ConnectivityManager)myContext.GetSystemService(Context.ConnectivityService);

            myMainActivity = _MainActivity;


        }

        /// <summary>
        /// Needs setContext first; no active network counts as offline.
        /// </summary>
        public static bool online()
        {
            NetworkInfo netInfo = connectivityManager.ActiveNetworkInfo;
            if (netInfo != null && netInfo.IsConnected)
            {
                return true;

            }
            return false;
        }

       


        /// <summary>
        /// Returns the new track id, or -1 if the insert or lookup throws.
        /// </summary>
        public static int myRecordNewEmptyTrack(string _user,string _starttime,string _endtime,string _extra)
        {
            try
            {
                pointsRecorded = 0;
                FcurrentTrackStart = _starttime;
                //create new empty track
                Tracks newTrack = new Tracks();
                newTrack.user = _user;
                newTrack.start = _starttime;
                newTrack.end = _endtime;
                // The stored extrainfo text always ends with one extra brace, which closes the
                // whole upload document built in myCreateAndSendJsonForTrack.
                newTrack.extrainfo = "\"extrainfo\":{}}"; 
                // SQLite-net Insert returns the number of rows added rather than the id, so the id
                // is read back by user, start and end.
                int tID = conn.Insert(newTrack);

                List<Tracks> result = conn.Query<Tracks>("SELECT id FROM tracks WHERE user = ? AND start = ? AND end = ?", _user, _starttime, _endtime);
                if (result.Count > 0)
                {
                    tID = result[0].id;
                }




                return tID;

            }
            catch (Exception)
            {
                return -1;
            }

        }


        /// <summary>
        /// Returns the number of track rows deleted, or -1 when no track matched or something
        /// threw.
        /// </summary>
        public static int myDeleteTrack(int _tID)
        {
            DebugInfo("DeleteTrack: " + _tID,true);

            try
            {

                int tmpCount = -1;

                string tmpUserID = myMainActivity.locationServiceConnection.Binder.Service.userData.userID;
                List<Tracks> result = conn.Query<Tracks>("SELECT * FROM tracks WHERE user = ? AND id = ?", tmpUserID, _tID.ToString());
                if (result.Count > 0)
                {
                    tmpCount = conn.Delete<Tracks>(_tID);
                }

                // Points are removed by track id even when no track row matched the user.
                List<Points> result2 = conn.Query<Points>("SELECT * FROM points WHERE trackid = \"" + _tID.ToString() + "\"");
                for (int i = 0; i < result2.Count; i++)
                {
                    conn.Delete<Points>(result2[i].pointid);
                }

                if (debug)
                {
                    DebugInfo("Track " + _tID + " deleted, with " + result2.Count + " points",true);

                }


                return tmpCount;

            }
            catch (Exception ex)
            {

            }


            return -1;
        }

        
        /// <summary>
        /// Start and bounds of a stored track that an earlier session recorded, for myCloseOpenTrack:
        /// the statics only hold what this session recorded.
        /// </summary>
        public static void myLoadTrackStartAndBounds(int _trackID)
        {
            FcurrentTrackStart = conn.Find<Tracks>(_trackID)?.start;
            FMaxLatitude = FMaxLongitude = -10000000;
            FMinLatitude = FMinLongitude = 10000000;
            foreach (Points pnt in conn.Query<Points>("SELECT * FROM points WHERE trackid = ?", _trackID))
            {
                // Stored with the culture's decimal separator, as in the upload.
                float latitude = float.Parse(pnt.latitude.Replace(',', '.'), CultureInfo.InvariantCulture);
                float longitude = float.Parse(pnt.longitude.Replace(',', '.'), CultureInfo.InvariantCulture);
                FMaxLatitude = Math.Max(FMaxLatitude, latitude);
                FMaxLongitude = Math.Max(FMaxLongitude, longitude);
                FMinLatitude = Math.Min(FMinLatitude, latitude);
                FMinLongitude = Math.Min(FMinLongitude, longitude);
            }
        }

        /// <summary>
        /// Must run before each new recording, since distance, speed and bounds are static and
        /// would otherwise carry over.
        /// </summary>
        public static void InitializeRecording()
        {
            //reinizializza dati recording

            Ffirstposition = true;
            FcurrentSpeed = 0;
            FcurrentAltitude = 0;
            FcurrentLatitude = 0;
            FcurrentLongitude = 0;
            FcurrentAverageSpeed = 0;
            FcurrentTotalDistance = 0;
            FlastLongitude=0;
            FlastLatitude = 0;

            FMaxSpeed = 0;
            // Bounds start far outside any coordinate so the first recorded fix replaces them.
            FMaxLatitude = -10000000;
            FMaxLongitude = -10000000;
            FMinLatitude = 10000000;
            FMinLongitude = 10000000;


        }

        /// <summary>
        /// Builds the upload JSON for one stored track and hands it to the async upload; returns
        /// before the upload finishes.
        /// </summary>
        public static void myCreateAndSendJsonForTrack(int _trackID,string _userID,string _token)
        {
            DebugInfo("CreateAndSendJsonOnTrack tID: " + _trackID + " uID: " + _userID, true);

            FcurrentJsonTrackID = _trackID;
            FcurrentJson = "";
            jsonPoints = "";
            jsonDetails = "";

                  


            bool trackIsBroken = false;

            List<Tracks> tracksResult = conn.Query<Tracks>("SELECT * FROM tracks WHERE user = ? AND id = ?", _userID, _trackID.ToString());
            DebugInfo("CreateTrackDetail " + tracksResult.Count.ToString() + "tracks for uid " + _userID+" tid "+_trackID.ToString(), true);

            //recupera dati del track
            if (tracksResult.Count > 0)
            {
                //determina la fine della traccia se la traccia è corrotta (!)
                if (tracksResult[0].end.Trim() == "0")
                {
                    // An end of "0" means the track was never closed. It is closed now with the
                    // current time and an incomplete mark, while the upload uses the last point's
                    // timestamp as its end.
                    trackIsBroken = true;
                    DebugInfo("Traccia rotta", true);
                    //leggi ultimo valore del tempo del punto

                    List<Points> resultsX = conn.Query<Points>("SELECT timestamp FROM points WHERE trackid = \"" + _trackID.ToString() + "\" ORDER BY pointid DESC");
                    if (resultsX.Count > 0)
                    {
                        DebugInfo("Traccia OK", true);

                        FcurrentTrackEnd = resultsX[0].timestamp;
                        myLoadTrackStartAndBounds(_trackID);
                        myCloseOpenTrack(_trackID, GetCurrentTimeStamp().ToString(), true);
                    }

                }
                else
                {
                    FcurrentTrackEnd = tracksResult[0].end;
                }
                
                FcurrentTrackStart = tracksResult[0].start;
                FcurrentTrackExtraInfo = tracksResult[0].extrainfo;

                //calcola durata del track
                if (trackIsBroken)
                {
                    // A broken track has no duration, because the service's running time no longer
                    // belongs to it.
                    FcurrentTrackDurationS = "";
                    FcurrentTrackDurationHR = "";
                }
                else
                {
                    FcurrentTrackDurationS = myService.GetCurrentDurationTime(true).TotalSeconds.ToString();
                    // TotalSeconds.ToString() follows the current culture; its decimal comma or
                    // dot is cut, "3725,4" or "3725.4" to "3725", before the integer conversion.
                    int comma= FcurrentTrackDurationS.LastIndexOfAny(new char[] { ',', '.' });
                    if (comma > 0) FcurrentTrackDurationS = FcurrentTrackDurationS.Remove(comma, FcurrentTrackDurationS.Length - comma);


                    FcurrentTrackDurationHR = DateTimeDurationHR(Convert.ToInt32(FcurrentTrackDurationS));
                }

                

                // Start and end must hold unix seconds as text; Convert.ToInt64 throws on anything
                // else.
                FcurrentTrackStartHR = UnixTimeStampToDateTime(Convert.ToInt64(FcurrentTrackStart)).ToString("yyyy-MM-dd HH:mm:ss");
                FcurrentTrackEndHR = UnixTimeStampToDateTime(Convert.ToInt64(FcurrentTrackEnd)).ToString("yyyy-MM-dd HH:mm:ss");

                
                DebugInfo("FcurrentTrackStart: "+FcurrentTrackStart, true);
                DebugInfo("FcurrentTrackEnd: " + FcurrentTrackEnd, true);
                DebugInfo("FcurrentTrackExtraInfo: " + FcurrentTrackExtraInfo, true);
                DebugInfo("FcurrentTrackDurationS: " + FcurrentTrackDurationS, true);
                DebugInfo("FcurrentTrackDurationHR: " + FcurrentTrackDurationHR, true);
                DebugInfo("FcurrentTrackStartHR: " + FcurrentTrackStartHR, true);
                DebugInfo("FcurrentTrackEndHR: " + FcurrentTrackEndHR, true);


            }

            //realizza testata track
            jsonPoints = "{    " +
                "\"token\":\"" + _token + "\"," +
            "    \"trackStart\":\"" + FcurrentTrackStart + "\"," +
            "    \"trackEnd\":\"" + FcurrentTrackEnd + "\"," +
            "    \"trackDuration_s\":\"" + FcurrentTrackDurationS + "\"," +
            "    \"trackDuration_hr\":\"" + FcurrentTrackDurationHR + "\"," +
            "    \"trackStart_hr\":\"" + FcurrentTrackStartHR + "\"," +
            "    \"trackEnd_hr\":\"" + FcurrentTrackEndHR + "\"," +
            "    \"version\":\"" + Tools.appVersion + "\"," +
            "    \"source\":\"cy-android\"," +
            "    \"trackData_points\": [";               

            DebugInfo("myCreateJsonTrackAndSend tid "+_trackID+" token "+_token, true);

            
           


            //individua gli altri punti del percorso con relativi dati
            jsonDetails = "\"trackData_info\": [";

            
            // Tracks with fewer than two points are deleted locally and never uploaded.
            List<Points> allPointsResult = conn.Query<Points>("SELECT * FROM points WHERE trackid = \"" + _trackID + "\"");
            DebugInfo("Points: " + allPointsResult.Count, true);

            if (allPointsResult.Count < 2)
            {
                myDeleteTrack(_trackID);
                DebugInfo("Non ci sono punti nella traccia: " + _trackID + " sego ed esco",true);


                return;
            }
            


            for (int i = 0; i < allPointsResult.Count; i++)
            {

                Points pnt = allPointsResult[i];

                if (i > 0)
                {
                    jsonPoints = jsonPoints + ",";
                    jsonDetails = jsonDetails + ",";

                }

                

                // Values were stored with the culture's decimal separator; commas become dots so
                // they are valid JSON numbers.
                jsonPoints = jsonPoints + "[" + pnt.longitude.Replace(',', '.') + "," + pnt.latitude.Replace(',', '.') + "]";
                jsonDetails = jsonDetails + "{" +
                    "   \"time\":\"" + pnt.timestamp + "\"," +
                    "    \"altitude\":\"" + pnt.altitude.Replace(',', '.') + "\"," +
                    "    \"speed\":\"" + pnt.speed.Replace(',', '.') + "\"," +
                    "    \"resumed\":\"" + pnt.resumedfrompause + "\"" +
                    "}";

                
                
            }

            // Both arrays end in a comma, so the three parts can be joined without separators.
            jsonPoints = jsonPoints + "],";
            jsonDetails = jsonDetails + "],";


            //individua il json con i parametri dell'extrainfo
            List<Tracks> tracksResult2 = conn.Query<Tracks>("SELECT * FROM Tracks");

            // extrainfo is read again because myCloseOpenTrack may have replaced it after
            // tracksResult was read.
            foreach (Tracks item in tracksResult2)
            {
                if (item.id == _trackID)
                {
                    FcurrentTrackExtraInfo = item.extrainfo;
                }
            }

            // The parts form one object only because jsonPoints opens the brace and extrainfo ends
            // with the extra closing brace.
            jsonExtra = FcurrentTrackExtraInfo;

            //unisci parti + extra
            FcurrentJson = jsonPoints + jsonDetails + jsonExtra;


            //invia alla funzione di invio
            DebugInfo("Final json: " + FcurrentJson, true);
            myPostJsonTrackAndDeleteIfOk(FcurrentJson, _trackID);


        }

        //restituisce la durata del track in formato HR
        public static string DateTimeDurationHR(int timestamp)
        {

            

            // Splits seconds into h:mm:ss; hours are not padded. Example: 3725 gives 5 s, 62 min
            // mod 60 = 2, 1 h, so "1:02:05".
            int hours = 0;
            int minutes = 0;
            int seconds = 0;

            // Retrieving seconds
            seconds = timestamp % 60;

            // Retrieving minutes
            minutes = (timestamp - seconds) / 60;
            minutes = minutes % 60;

            // Retrieving hours
            hours = ((timestamp - seconds) / 60 - minutes) / 60;

            return hours.ToString() + ":" + minutes.ToString("D2") + ":" + seconds.ToString("D2");
            
        }


        // restituisce data/ora locale a partire da timestamp in formato unix
        public static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
        {
            // Unix timestamp is seconds past epoch
            System.DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
            dtDateTime = dtDateTime.AddSeconds(unixTimeStamp).ToLocalTime();
            return dtDateTime;
        }

        //restituisce tiempo unix da formato DateTime



        public static double DateTimeToUnixTimestamp(DateTime dateTime)
        {
            return (dateTime - new DateTime(1970, 1, 1).ToLocalTime()).TotalSeconds;
        }


        public static void myCreateJsonTrackAndSend(int _trackID, string _token)
        {


        }


        public static void PrillaIlTracking(bool _en)
        {

            myMainActivity.RunOnUiThread(() =>
            {
                myMainActivity.myApp.PrillaIlTracking(_en);


            });
        }

        //posta traccia gps e cancella se ok
        private static async void myPostJsonTrackAndDeleteIfOk(string _json,int _tID)
        {


            // PrillaIlTracking is switched on for the request and off after it on every path,
            // including failures.
            PrillaIlTracking(true);
            bool sent = true;
            
            string url = Tools.ServiceUrl + "/services/track/send/";

            var fc = new Flurl.Http.FlurlClient(url);

            try
            {
                var contentJson = new Flurl.Http.Content.CapturedStringContent(_json, "application/json");

                var response = await fc.HttpClient.PostAsync(fc.BaseUrl, contentJson);

                if (!response.IsSuccessStatusCode) sent = false;


            }
            catch (Flurl.Http.FlurlHttpTimeoutException ex)
            {
                sent = false;
                DebugInfo("Track not sent! " + ex.ToString(),true);


            }
            catch (Flurl.Http.FlurlHttpException e)
            {
                sent = false;
                DebugInfo("Track not sent! " + e.ToString(), true);

            }
            catch (Exception e)
            {
                sent = false;
                DebugInfo("Track not sent! " + e.ToString(), true);
            }

            DebugInfo("myPostJsonTrackAndDeleteIfOk tid: "+_tID, true);

            PrillaIlTracking(false);
            // The track is deleted only after a success status; otherwise it stays in the database
            // for myTryToSendAllTracks to retry.
            if (sent)
            {
                Toast(Tools.Catalog("strTrackSent"));

                DebugInfo("SENT!", true);

                myDeleteTrack(_tID);
            }
            else
            {
                Toast(Tools.Catalog("strTrackSaved"));


            }

            fc.Dispose();
            



        }

        /// <summary>
        /// Records one point per call from the latest fix held in the static fields.
        /// </summary>
        public static void myRecordPoint(string _currentTimeStamp,int _trackID,bool _pauseDetected)
        {
            // GPS counts as working if at least one fix arrived since the previous call; the
            // counter is reset each time.
            if (goodPoints >= 1)
            {
                myService.isGpsOK = true;
            }
            else
            {
                myService.isGpsOK = false;

            }
            goodPoints = 0;

            // Latitude and altitude are both zero only while no fix has come in since
            // InitializeRecording, so no point is stored yet.
            if (generateFakePoints)
                setGPSCoordinates(44.29000091552734, 11.199999809265137, 1, 1);
            else
                if (FcurrentLatitude == 0 && FcurrentAltitude == 0) return;

            //incrementa count punti registrati
            pointsRecorded++;


            // Bounds track the area covered; myCloseOpenTrack uses them for the map center.
            if (FcurrentLongitude >= FMaxLongitude) FMaxLongitude = FcurrentLongitude;
            if (FcurrentLatitude >= FMaxLatitude) FMaxLatitude = FcurrentLatitude;

            if (FcurrentLongitude < FMinLongitude) FMinLongitude = FcurrentLongitude;
            if (FcurrentLatitude < FMinLatitude) FMinLatitude = FcurrentLatitude;



            try
            {
                // Average speed is skipped on a pause point, so the pause does not lower it.
                if (!_pauseDetected)
                {
                    calculateAverageSpeed();

                }
                else
                {
                    System.Console.WriteLine("Skip average speed calculation");

                }

                // The average above uses the distance up to the previous point, because
                // calculateTotalDistance runs only after the insert.
                tmpPoint.timestamp = _currentTimeStamp;
                tmpPoint.trackid = _trackID;
                tmpPoint.latitude = FcurrentLatitude.ToString();
                tmpPoint.longitude = FcurrentLongitude.ToString();
                tmpPoint.altitude = FcurrentAltitude.ToString();
                tmpPoint.speed = FcurrentSpeed.ToString();
                tmpPoint.resumedfrompause = _pauseDetected? 1:0;

                conn.Insert(tmpPoint);


                // Runs after the insert, so a failed insert also skips the distance and top speed
                // update for this point.
                calculateTotalDistance();

                if (FcurrentSpeed > FMaxSpeed)
                {
                    FMaxSpeed = FcurrentSpeed;
                }
                DebugInfo("myRecordPoint ts:"+_currentTimeStamp+" tid:"+_trackID+" lo:" + FcurrentLongitude + " la:" + FcurrentLatitude + " al:" + FcurrentAltitude + " sp:" + FcurrentSpeed+" pau: "+ (_pauseDetected?1:0), false);

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }

        }


        public static long GetCurrentTimeStamp()
        {

            // works ONLY by year 2038                        
            return (Int32)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;

            

        }

        /// <summary>
        /// Average speed in km/h: distance in km divided by recorded hours. Example: 5 km over 1800
        /// s is 0.5 h, so 10 km/h.
        /// </summary>
        public static void calculateAverageSpeed()
        {

            double tDiff=myService.GetCurrentDurationTime(false).TotalSeconds;
            double rTDiff= tDiff/ 3600;

            // At zero duration the previous average is kept instead of dividing by zero.
            if (rTDiff != 0)
            { 
                FcurrentAverageSpeed = (float)(FcurrentTotalDistance/ rTDiff);
            }

            DebugInfo("Tdiff: " + tDiff + " totdist: " + FcurrentTotalDistance + " ff: " + rTDiff.ToString() + " avgsp: " + FcurrentAverageSpeed, false);
        }

        public static void calculateTotalDistance()
        {
            // The first point only sets the starting position; it adds no distance.
            if (Ffirstposition)
            {
                FlastLongitude = FcurrentLongitude;
                FlastLatitude = FcurrentLatitude;
                Ffirstposition = false;
                return;

            }


            // Distance is added only when the position changed, so repeated identical fixes add
            // nothing.
            if (FcurrentLatitude != FlastLatitude || FcurrentLongitude != FlastLongitude)
            {
                FcurrentTotalDistance+= calcDeltaDistance(FlastLongitude, FcurrentLongitude, FlastLatitude, FcurrentLatitude);

                FlastLongitude = FcurrentLongitude;
                FlastLatitude = FcurrentLatitude;

            }


        }

        public static float DegreeToRadian(float angle)
        {
            return (float)(Math.PI * angle / 180.0);
        }

        public static float RadianToDegree(float angle)
        {
            return (float)(angle * (180.0 / Math.PI));
        }

        /// <summary>
        /// Great-circle distance in km on a sphere of radius 6371. Example: 0.01 degrees of
        /// latitude is about 1.11 km.
        /// </summary>
        public static float calcDeltaDistance(float _flastlongitude, float _fcurrentlongitude, float _flastlatitude, float _fcurrentlatitude)
        {
            float R = 6371; // Radius of the earth in km
            float dLat = DegreeToRadian(_fcurrentlatitude - _flastlatitude);
            float dLon = DegreeToRadian(_fcurrentlongitude - _flastlongitude);
            float a =
                (float)(Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                Math.Cos(DegreeToRadian(_flastlatitude)) * Math.Cos(DegreeToRadian(_fcurrentlatitude)) *
                Math.Sin(dLon/2) * Math.Sin(dLon/2));

            float c = (float)(2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a)));
            float d = R * c; // Distance in km

            return d;
        }

       
        //provo ad inviare tutte le traccie eventualmente in sospeso
        public static int myTryToSendAllTracks(AppData _appData, UserData _userData)
        {
            try
            {
                // Ids are collected first because a successful upload deletes its track row while
                // the loop is still running.
                List<int> allTracks = new List<int>();
                int sentOk = 0;

                List<Tracks> result = conn.Query<Tracks>("SELECT * FROM tracks WHERE user = ?", _userData.userID);
                for (int i = 0; i < result.Count; i++)
                {
                    allTracks.Add(result[i].id);
                }

                Tools.DebugInfo("Tracks disponibili: " + result.Count.ToString(),true);

                // The offline message is shown once per call, not once per track.
                bool alerted = false;
                foreach (int item in allTracks)
                {
                    if (Tools.online())
                    {
                        Tools.DebugInfo("Invio traccia: " + item, true);

                        myCreateAndSendJsonForTrack(item, _userData.userID, _userData.userToken);
                        // Counts tracks handed to the async upload, not confirmed uploads.
                        sentOk++;

                    }
                    else
                    {
                        if (!alerted) Tools.Toast(Tools.Catalog("strTrackSaved"));
                        alerted = true;
                        Tools.DebugInfo("Traccia non ivata perchè non online: " + item,true);
                    }
                }

                Tools.DebugInfo("Tracks inviate al server: " + sentOk, true);

                return sentOk;
            }
            catch (Exception ex)
            {

            }
            // Returned when reading the tracks or starting an upload throws.
            return -1;

        }

        public static void myCloseOpenTrack(int _trackID, string _endTime, bool _markIncomplete)
        {


            DebugInfo("myCloseOpenTrack: " + _trackID + " " + _endTime,true);
            // The map center is the midpoint of the recorded bounds; latitudes 44.0 to 44.2 give
            // 44.1.
            float mapCenterX = FMinLongitude + (FMaxLongitude - FMinLongitude) / 2;
            float mapCenterY = FMinLatitude + (FMaxLatitude - FMinLatitude) / 2;

            DateTime startTimeDate = UnixTimeStampToDateTime(Convert.ToInt64(Tools.FcurrentTrackStart));
             
            // Survey answers become an array of [key, value] pairs; the trailing comma is removed
            // before the array is closed.
            // An incomplete track never had its survey: the answers belong to the ride just stopped.
            string answersTxt = "";
            if (!_markIncomplete && myService.answers.Count > 0)
            {

                    //aggiunge anche i dati dell'eventuale abbandono
                    answersTxt = ",\"answers\": [";
                //aggiunge le risposte eventuali
               foreach (var item in myService.answers)
                {
                    answersTxt +="[\"" + item.Key + "\",\"" + item.Value+"\"],";
                }
                if (answersTxt[answersTxt.Length - 1] == ',') answersTxt = answersTxt.Remove(answersTxt.Length - 1);  
                answersTxt = answersTxt + "]";
                

            }


            //scrive i dati di fine traccia
            string endTextExtraInfo = "\"extrainfo\": { " +
                "\"totaldistance\": " + string.Format("{0:0.00}", Tools.FcurrentTotalDistance).Replace(',', '.') + "," +
            "\"averagespeed\": " + string.Format("{0:0.00}", Tools.FcurrentAverageSpeed).Replace(',', '.') + "," +
            "\"maxspeed\": " + string.Format("{0:0.00}", Tools.FMaxSpeed).Replace(',', '.') + "," +
            "\"mapcenter\": [" + string.Format("{0:0.00}", mapCenterX).Replace(',', '.') + "," + string.Format("{0:0.00}", mapCenterY).Replace(',', '.') + "]," +
            "\"start_year\": " + startTimeDate.Year + "," +
            "\"start_month\": " + startTimeDate.Month + "," +
            "\"start_day\": " + startTimeDate.Day + "," +
            "\"device_model\": \""+CrossDeviceInfo.Current.Model + "\"," +
            "\"device_id\": \"" + CrossDeviceInfo.Current.Id + "\"," +
            "\"device_platform\": \"" + CrossDeviceInfo.Current.Platform + "\"," +
            "\"device_version\": \"" + CrossDeviceInfo.Current.Version + "\"," +
            "\"device_versionnumber\": \"" + CrossDeviceInfo.Current.VersionNumber + "\"" +
                answersTxt+(_markIncomplete? ",\"incomplete\": 1":"")+
            "}}";

            // Values use two decimals with a dot. The extrainfo text ends in "}}", the second
            // brace closing the upload document it is appended to.
            List<Tracks> tracksResult2 = conn.Query<Tracks>("SELECT * FROM Tracks");

            foreach (Tracks item in tracksResult2)
            {
                if (item.id == _trackID)
                {
                    item.end = _endTime;
                    item.extrainfo = endTextExtraInfo;

                    conn.Update(item);
                }
            }

            

        }

        /// <summary>
        /// Returns true when a connection object exists after the call.
        /// </summary>
        public static bool myConnectToDB(bool _deleteDB)
        {
            string fileName = "ECCDatabase2.db";
            string fullFilename = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), fileName);
            
            // On first run the database bundled in the assets is copied to the personal folder,
            // which needs setContext to have run first.
            if (!File.Exists(fullFilename))
            {
                //non ho ancora il database IN LOCALE, lo copio dalla sezione assets

                Tools.DebugInfo("copio il db: " + fullFilename, true);
                using (var binaryReader = new BinaryReader(myContext.Assets.Open(fileName)))
                {
                    using (var binaryWriter = new BinaryWriter(new FileStream(fullFilename, FileMode.Create)))
                    {
                        byte[] buffer = new byte[2048];

                        int length = 0;
                        while ((length = binaryReader.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            binaryWriter.Write(buffer, 0, length);
                        }
                    }
                }
             }

            try
            {
                bool exists = File.Exists(fullFilename);
                
                conn = new SQLiteConnection(fullFilename, false);
                // The queries here quote values in double quotes, which this SQLite refuses unless asked.
                SQLitePCL.raw.sqlite3_db_config(conn.Handle, SQLitePCL.raw.SQLITE_DBCONFIG_DQS_DML, 1, out int dqs);

            }
            catch (Exception ex)  {
                Console.WriteLine(ex.ToString());
            }

            // A failed open is only logged, and the method then returns false when no connection
            // has been created.
            if (conn != null)
            {
                return true;

            }

            return false;
        }





    }
}
