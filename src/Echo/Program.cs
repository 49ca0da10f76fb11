/*
 * Runs the station's background service. StartEchoThread loads the station configuration into
 * mainStation, starts whichever now-playing listener the configuration selects, and then polls the
 * update server on a timer. Each poll in OnTimedEvent fetches an XML list of songs and passes each
 * category, cut and placeholder to copyFile. copyFile finds the source audio through
 * get_song_file_directories, get_potential_song_file_paths and get_song_file_path, then copies it
 * over the placeholder's output file. The static fields mainStation, last, forceFull and
 * dailyCopiedPlaceholders are shared by all of these, so mainStation must be loaded before any
 * path helper runs, and last drives both the repeat check and the minimum gap between copies. Glob
 * and its helpers expand wildcard paths so that startup can log whether any input audio is
 * present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using System.Net;
using System.Timers;
using System.Diagnostics;
using Microsoft.Win32;
using System.Threading;
using System.Data.SQLite;

using EchoLogging;
using Nancy.Hosting.Self;

namespace Echo
{
    static class Program
    {
        /// <summary>
        /// Every path helper and copy method reads this, so it must be assigned before the first
        /// poll or path lookup.
        /// </summary>
        public static Station mainStation;
        /// <summary>
        /// When true, the next poll requests a full update. StartEchoThread sets it, and
        /// OnTimedEvent clears it as soon as it has built one full-update URL.
        /// </summary>
        public static bool forceFull = false;

        private static DateTime lastFileCopy = DateTime.Now.AddDays(-1);
        /// <summary>
        /// Most recent successful copy. copyFile compares against it to skip repeating the same
        /// song into the same placeholder and to enforce filecopyinterval, and OnTimedEvent uses
        /// its timestamp to delay a full update.
        /// </summary>
        public static LastUpdate last;

        /// <summary>
        /// Maps each placeholder to the day it was last copied. It is only consulted when
        /// copy_placeholders_once is set, and entries from earlier days simply stop matching; they
        /// are never removed.
        /// </summary>
        public static Dictionary<String, DateTime> dailyCopiedPlaceholders = new Dictionary<String, DateTime>();

        /// <summary>
        /// Created only when logexport is configured.
        /// </summary>
        private static LogWatcher logWatcher;

        /// <summary>
        /// Fallback play-info server, created only when no mode-specific now-playing listener
        /// matched.
        /// </summary>
        private static NPServer npServer;

        /// <summary>
        /// Runs the startup sequence on its own thread so the caller, such as the UI, returns
        /// immediately.
        /// </summary>
        public static void StartEcho()
        {
            Logging.Info("Starting Echo..");
            Thread mainThread = new Thread(new ThreadStart(StartEchoThread));
            mainThread.Start();
        }

        /// <summary>
        /// Registers the executable under the current user's Run key so Windows launches it at
        /// logon. The value name includes the old API key, so installs configured with different
        /// keys get separate entries. mainStation must already be loaded; otherwise the key lookup
        /// throws and lands in the catch like any registry failure.
        /// </summary>
        public static void RunOnStartup()
        {
            try
            {
                // https://msdn.microsoft.com/en-us/library/microsoft.win32.registrykey(v=vs.100).aspx
                RegistryKey rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                rk.SetValue("RENRONOR.Echo." + mainStation.get_old_api_key(), Application.ExecutablePath.ToString());

                Logging.Info("Echo set to boot on system start.");
                MessageBox.Show("Echo set to boot on system start.");
            }
            catch (Exception e)
            {
                // error handling here
                MessageBox.Show("Problem trying to set Echo to boot on system start. Check error log for exception details.");
                Logging.Error("Problem trying to set Echo to boot on system start: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Order matters here. The configuration is loaded first because everything after it reads
        /// mainStation. The startup check can stop the sequence before any timer or listener
        /// exists. The immediate poll comes after the listeners are set up. Any exception escaping
        /// this body is reported and ends the process with exit code -1.
        /// </summary>
        public static void StartEchoThread()
        {
            try
            {
                // Makes the first poll, the immediate call further down, request a full update
                // instead of only changes.
                Program.forceFull = true;
                Program.mainStation = GetStationConfig();

                try
                {
                    // The window title and tray tooltip show the key so several running instances
                    // can be told apart. Failures are ignored because the dialog may not exist
                    // yet.
                    EchoUI.Echo.SetControlPropertyThreadSafe(EchoUI.Echo.EchoDialog, "Text", "RENRONOR.Echo - " + mainStation.get_old_api_key());
                    EchoUI.Echo.EchoDialog.notifyIcon1.Text = "RENRONOR.Echo - " + mainStation.get_old_api_key();
                }
                catch (Exception e)
                {
                    // swallow
                }

                ConfigUpload.UploadConfigAsync();

                // A failed check returns before any timer or listener starts, so this thread ends
                // with nothing running.
                if (!StartUpCheck.Check())
                {
                    Logging.Error("Initial configuration checks didn't pass.");
                    return;
                }

                // The timer is created in every case, but it is only wired up and enabled when API
                // checking is on and GARVEVEX is off.
                System.Timers.Timer mainTimer = new System.Timers.Timer();

                if (mainStation.logexport != null)
                {
                    logWatcher = new LogWatcher();
                }

                Logging.Info("Main Station Mode: " + mainStation.mode);

                // When GARVEVEX is enabled it replaces API polling and the now-playing setup below.
                if (GARVEVEX.Main.Enabled())
                {
                    Logging.Info("GARVEVEX is enabled.");
                    GARVEVEX.Main.Start();
                }
                else
                {
                    if (!mainStation.disable_api_checking)
                    {
                        // add the event handler for the timer
                        mainTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);

                        // set the timer interval based on the update interval in the config
                        int interval = mainStation.updateinterval * 1000;
                        // Converts seconds to milliseconds with a 10 second floor. For example,
                        // updateinterval 30 gives 30000 ms, while 5 gives 5000, which is raised to
                        // 10000.
                        mainTimer.Interval = (interval < 10000 ? 10000: interval);

                        // enable the timer
                        mainTimer.Enabled = true;
                    }

                    // check configuration for a now playing server
                    if ((mainStation.audiovault != null) && (mainStation.audiovault.np_dir != null) && (mainStation.audiovault.np_dir != ""))
                    {
                        // This else-if chain starts at most one now-playing listener, the first
                        // whose condition matches. A non-empty audiovault np_dir therefore takes
                        // priority over every mode setting below.
                        AudiovaultNP.beginWatching();
                    }
                    else if ((mainStation.mode == "sps") && (mainStation.sps_now_playing == null))
                    {
                        // In sps mode the default listener is used only when no sps_now_playing
                        // binding is configured. When a binding is set, the bound server is
                        // started after this chain instead.
                        SPS.NowPlaying.NPServer();
                    }
                    else if (mainStation.mode == "csrds")
                    {
                        Logging.Info("Main station uses CSRDS");
                        CSRDS.NowPlaying.NPServer();
                    }
                    // check configuration for a now playing server
                    else if (mainStation.mode == "jump2go")
                    {
                        Logging.Info("Main station uses Jump2Go");
                        Jump2Go.NowPlaying npJ2G = new Jump2Go.NowPlaying();
                        npJ2G.begin_watching();
                    }
                    else if ((mainStation.nowplaying != null) && (mainStation.nowplaying.maestro))
                    {
                        // The connection type defaults to TCP and is upper-cased before comparing,
                        // so "udp" also selects the UDP client.
                        string connType = "TCP";
                        if (mainStation.connectiontype != null)
                        {
                            connType = mainStation.connectiontype.ToUpper();
                        }

                        if (connType == "UDP")
                        {
                            // A test UDP station....
                            Maestro.NowPlayingUDP np = new Maestro.NowPlayingUDP();
                            np.begin_watching();

                            if (mainStation.nowplaying.recycle_minutes > 0)
                            {
                                Logging.Info("Recycling Maestro connection every {0} minutes with {1} seconds of overlap",
                                    mainStation.nowplaying.recycle_minutes, mainStation.nowplaying.recycle_overlap_seconds);
                                // recycle_minutes is converted to seconds, so 15 becomes 900. The
                                // overlap value is only logged here.
                                np.start_recycling(mainStation.nowplaying.recycle_minutes * 60);
                            }
                        }
                        else
                        {
                            Maestro.NowPlaying np = new Maestro.NowPlaying();
                            np.begin_watching();

                            if (mainStation.nowplaying.recycle_minutes > 0)
                            {
                                Logging.Info("Recycling Maestro connection every {0} minutes with {1} seconds of overlap",
                                    mainStation.nowplaying.recycle_minutes, mainStation.nowplaying.recycle_overlap_seconds);
                                np.start_recycling(mainStation.nowplaying.recycle_minutes * 60);
                            }
                        }
                    }
                    else if ((mainStation.nowplaying != null) && (mainStation.nowplaying.zetta))
                    {
                        Zetta.NowPlaying.Server();
                    }
                    else if (mainStation.mode == "nexgen")
                    {
                        Nexgen.NowPlaying.NPServer();
                    }
                    else if ((mainStation.nowplaying != null) && (mainStation.nowplaying.bindaddress != "") && (mainStation.nowplaying.port != 0) && (mainStation.nowplaying.url != ""))
                    {
                        // not maestro but configuration for playinfo server is set
                        npServer = new NPServer();
                    }

                    // The listeners below do not depend on the chain above and can run alongside
                    // whichever listener it started.
                    if (mainStation.wafl != null)
                    { // dont care about np dir
                        WAFL.beginWatching();
                    }

                    if (mainStation.sps_now_playing != null)
                    {
                        SPS.NowPlaying.NPServer(mainStation.sps_now_playing.bindaddress, mainStation.sps_now_playing.port);
                    }

                    if (!mainStation.disable_api_checking)
                    {
                        NPServer.loadLastPlaceholder();
                    }
                }

                // These services start in both the GARVEVEX path and the polling path.
                LoggingUpload.begin();
                FileSync.setupFromStationConfig();

                Heartbeat.begin();

                // execute the timer event once now without waiting for the first execution
                if ( (!mainStation.disable_api_checking) && 
                     (!AudiovaultCC.IsCCMode()) &&
                     (!GARVEVEX.Main.Enabled())
                   )
                {
                    // The timer's first Elapsed event fires only after one full interval, so one
                    // poll runs now. Because forceFull is still set, this poll requests a full
                    // update. The immediate poll is skipped in CC mode and under GARVEVEX.
                    OnTimedEvent(null, null);

                    // Logs where a sample cut would be read from and a sample placeholder written
                    // to under the configured directories, so path settings can be checked in the
                    // log.
                    Logging.Info("Example input directory:\n*** {0}", input_example());
                    Logging.Info("Example output directory:\n*** {0}", output_example());

                    // Searches the input directories for any matching audio and only logs an error
                    // if none is found; startup continues either way.
                    test_for_input_file();
                }

                if (mainStation.nowplaying != null && mainStation.nowplaying.forwarding != null)
                {
                    new ForwardingServer();
                }

                // Persists the downloaded station.xml only when it was marked valid and is
                // non-empty. Otherwise the two warnings tell an invalid download apart from a
                // failed one, and nothing is logged when no key is set.
                if (EchoUI.Configuration.DownloadedValid && EchoUI.Configuration.DownloadedXML != "")
                {
                    EchoUI.Configuration.SaveDownloadedXML();
                }
                else if (EchoUI.Configuration.Downloaded)
                {
                    Logging.Warn("Downloaded station.xml from server but it is invalid");
                }
                else if (EchoUI.Configuration.key != null && EchoUI.Configuration.key != "")
                {
                    Logging.Warn("Couldn't load station.xml from server");
                }

                if (mainStation.api_service != null && mainStation.api_service.enabled )
                {
                    EchoUI.WebAPI.Server.start();
                }
            }
            catch (Exception exception)
            {
                Logging.Error("Error running application: {0}", exception.ToString());
                EchoUI.Program.report_exception(exception);
                Environment.Exit(-1);
            }
        }

        public static void LogTimer(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Builds a station with fixed sample settings and writes it to station.xml in the current
        /// working directory. A write failure is logged, and the station is still returned.
        /// </summary>
        public static Station SetupDefaultStation()
        {
            Station station = new Station();

            try
            {
                station.apikey = "test";
                station.updateurl = "http://stations.example/ss32/fake.php";
                station.audiodir = @"B:\audio\in\";
                station.outputdir = @"B:\audio\out\";
                station.updateinterval = 30;
                station.inboxpath = "renronor";
                // A copy interval of 0 means copyFile never holds back a copy for timing reasons.
                station.filecopyinterval = 0.0;

                SerializeToXML(station);
            }
            catch (Exception e)
            {
                Logging.Error("Error setting up default station: {0}", e.ToString());
            }

            return station;
        }

        /// <summary>
        /// Overwrites station.xml in the current working directory. Serialization and IO errors are
        /// logged rather than thrown.
        /// </summary>
        public static void SerializeToXML(Station station)
        {
            try
            {
                System.Xml.Serialization.XmlSerializer writer = new System.Xml.Serialization.XmlSerializer(typeof(Station));
                System.IO.TextWriter stationFile = new StreamWriter("station.xml");
                writer.Serialize(stationFile, station);
                stationFile.Close();
            }
            catch (Exception e)
            {
                Logging.Error("Error de-serializing station.xml: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Deserializes the station from the XML text held by EchoUI.Configuration, not from a file
        /// on disk. Any failure reports the exception and ends the process through
        /// Environment.Exit, so callers never receive the empty Station after it.
        /// </summary>
        public static Station GetStationConfig()
        {
            try
            {
                System.Xml.Serialization.XmlSerializer reader = new System.Xml.Serialization.XmlSerializer(typeof(Station));
                System.IO.StringReader stationFile = new System.IO.StringReader(EchoUI.Configuration.XML);

                Station station = (Station)reader.Deserialize(stationFile);
                stationFile.Close();
                return station;
            }
            catch (System.IO.FileNotFoundException e)
            {
                EchoUI.Program.report_exception(e);
                Environment.Exit(-1);
                return new Station();
            }
            catch (Exception e)
            {
                EchoUI.Program.report_exception(e);
                Environment.Exit(-1);
                return new Station();
            }
        }

        // this function is executed each time the timer fires, thus checking for new songs every 30s
        private static void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // the following functions will probably be pretty quick, no need to spawn threads

            // let's ensure that everything is set up alright first
            String date = DateTime.Now.ToString("MM/dd/yyyy");

            // check correct API configuration
            if (string.IsNullOrEmpty(mainStation.apikey) || string.IsNullOrEmpty(mainStation.updateurl))
            {
                // Without a key or update URL no request can be built. This tick is skipped, and
                // the check repeats on the next one.
                Logging.Error("Configuration file not read properly.\nEnsure station.xml exists and is properly configured.");
                return;
            }

            String url = "",
                   audiodir = mainStation.audiodir,
                   updateurl = mainStation.updateurl,
                   inboxpath = mainStation.inboxpath,
                   outputdir = mainStation.outputdir;

            // Trailing backslashes are normalized the same way as in copyFile, and an empty
            // outputdir falls back to the audio directory.
            if (!audiodir.EndsWith("\\")) { audiodir += "\\"; }
            inboxpath = inboxpath.TrimEnd('\\');
            if (String.IsNullOrEmpty(outputdir)) { outputdir = audiodir; }
            if (!outputdir.EndsWith("\\")) { outputdir += "\\"; }

            // A negative interval is treated as 0.
            double copyInterval = mainStation.filecopyinterval < 0.0 ? 0.0 : mainStation.filecopyinterval;

            // A full update is requested once after forceFull is set, and on any poll from 00:00
            // through 00:01. That window lasts two minutes, so with a 30 second interval about
            // four polls around midnight ask for full data.
            if (forceFull ||
                ((DateTime.Now.Hour == 0) && (DateTime.Now.Minute <= 1)))
            {
                url = String.Format("{0}?key={1}&full&date={2}", updateurl, mainStation.apikey, date);
                forceFull = false; // only do it once
            }
            else
            {
                url = String.Format("{0}?key={1}", updateurl, mainStation.apikey);
            }

            // CC mode always uses the plain URL and overrides a full-update URL built above.
            // forceFull has already been cleared in that case, so the full request is not retried.
            if (AudiovaultCC.IsCCMode())
            {
                url = String.Format("{0}?key={1}", updateurl, mainStation.apikey);
            }

            {
                XmlDocument doc = new XmlDocument();

                // Request the xml and load it into a document
                try
                {
                    WebRequest wr = WebRequest.Create(url);
                    // The timeout is one second less than the poll interval, with a 9 second
                    // floor. For example, updateinterval 30 gives 29000 ms, while 5 gives 4000,
                    // which is raised to 9000.
                    wr.Timeout = 1000 * mainStation.updateinterval - 1000;
                    wr.Timeout = Math.Max(wr.Timeout, 9 * 1000); // we're going to wait at least 9 seconds for the server
                    using (WebResponse response = wr.GetResponse()) { doc.Load(response.GetResponseStream()); }

                    int code = 200;
                    // A missing /data/@code attribute yields null, so TryParse fails and the code
                    // becomes 200, the response form that carries only a message.
                    if (!Int32.TryParse(doc.SelectSingleNode("/data/@code")?.Value, out code))
                    {
                        code = 200; // old api couldn't give it a code
                    }

                    // Any 3xx code hands the whole document to takeover handling and skips song
                    // copying. Every other code turns takeover off again.
                    if (code >= 300 && code < 400)
                    {
                        // in takeover mode
                        Takeover.Enable();
                        Takeover.HandleXml(doc);
                        return;
                    }
                    else
                    {
                        // not in takeover mode
                        Takeover.Disable();
                    }

                    String msg = "";
                    String fullUpdate = "";

                    // For code 101 the date attribute must be present. If it is missing, the null
                    // access throws and the catch below ends this poll before any song is copied.
                    if (code == 101) {
                        fullUpdate = doc.SelectSingleNode("/data/@date").Value;
                        msg = "Full data update";
                    }
                    else if (code == 102) {
                        msg = "Active voting session in progress";
                    }
                    else if (code == 103 || code == 200) { // old api
                        // Codes 103 and 200 require a message attribute. Any other code not
                        // handled above leaves the message empty.
                        msg = doc.SelectSingleNode("/data/@message").Value;
                    }

                    Logging.Info("\nDocument code: {0}\nMessage: {1}", code, msg);

                    XmlNodeList songs = doc.SelectNodes("/data/song");
                    String lastplaceholder = "";
                    int counter = 0;
                    // At most 500 songs are processed per poll; anything after that is ignored
                    // until the next response.
                    int maxCounter = 500;

                    if (last != null)
                    {
                        double secondsSinceLastUpdate = DateTime.Now.Subtract(last.timestamp).TotalSeconds;
                        // and finally if a fullupdate is happening its best to ensure there is enough time to process everything
                        // if we just pulled songs less than 'copyInterval' sec there could be a problem.
                        if (code == 101 && secondsSinceLastUpdate < copyInterval)
                        {
                            // A full update that arrives within copyInterval seconds of the last
                            // copy makes this poll thread sleep until one second past the
                            // interval. For example, with copyInterval 30 and a copy 10 seconds
                            // ago, it waits 30 + 1 - 10 = 21 seconds.
                            Logging.Info("Waiting " + (copyInterval + 1 - secondsSinceLastUpdate) + " to do a full update");
                            Thread.Sleep(TimeSpan.FromSeconds(copyInterval + 1 - secondsSinceLastUpdate));
                        }
                    }

                    foreach (XmlNode song in songs)
                    {
                        counter++;
                        if (counter > maxCounter) { break; }
                        // Each song needs category, cut and placeholder attributes. A missing one
                        // throws, and the catch below abandons the rest of this poll's songs.
                        String category = song.Attributes["category"].InnerText,
                               cut = song.Attributes["cut"].InnerText,
                               placeholder = song.Attributes["placeholder"].InnerText;

                        // Only the previous song's placeholder is compared. Consecutive entries
                        // for the same placeholder therefore pass only the first to copyFile,
                        // while a placeholder that recurs later in the list is passed again.
                        if (lastplaceholder != placeholder)
                        {
                            Logging.Info("Category {0}; Cut {1}; Placeholder {2}", category, cut, placeholder);

                            lastplaceholder = placeholder;

                            // During a full update (code 101) the copy interval is ignored so
                            // every placeholder can be written in one pass. last is updated after
                            // each successful copy.
                            copyFile(category, cut, placeholder, code == 101, false);
                        }
                    }
                }
                catch (Exception exception)
                {
                    Logging.Error("Update server could not be reached or is returning malformed XML.\nCheck configuration file or network connectivity.");
                    Logging.Error(exception.StackTrace);

                    // check if we're in Takeover mode and handle accordingly.
                    if (Takeover.enabled)
                    {
                        // When the server cannot be reached or its XML cannot be parsed while
                        // takeover is active, the takeover path falls back to ReadFromBackup.
                        Takeover.ReadFromBackup();
                    }
                }
            }
        }

        /// <summary>
        /// Convenience overload that respects filecopyinterval and records a successful copy in
        /// last.
        /// </summary>
        public static bool copyFile(string category, string cut, string placeholder)
        {
            return copyFile(category, cut, placeholder, 
                            false, // ignore the file copy interval?
                            false // don't update last?
                        );
        }

        /// <summary>
        /// Returns true only when the placeholder is recorded with today's date. Unknown
        /// placeholders and older dates return false.
        /// </summary>
        public static bool copiedPlaceholderToday(string placeholder)
        {
            try
            {
                DateTime copiedDate;
                if (dailyCopiedPlaceholders.TryGetValue(placeholder, out copiedDate))
                {
                    return copiedDate == DateTime.Today;
                }
            }
            catch (Exception ex)
            {
                // just swallow
                Logging.Error("Error checking if placeholder was already copied today: {0} - {1}", placeholder, ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// The entry is removed before Add so that an existing one is overwritten, because
        /// Dictionary.Add throws on a duplicate key.
        /// </summary>
        public static void setCopiedPlaceholderToday(string placeholder)
        {
            if (dailyCopiedPlaceholders.ContainsKey(placeholder))
            {
                dailyCopiedPlaceholders.Remove(placeholder);
            }

            dailyCopiedPlaceholders.Add(placeholder, DateTime.Today);
        }

        /// <summary>
        /// Copies the source audio for a category and cut over the output file for a placeholder,
        /// and returns true only when a file was actually copied. The checks run in a fixed order:
        /// the once-per-day placeholder rule, a repeat of the last copy, the CC-mode hand-off, the
        /// minimum interval since the last copy, and then path containment for both output and
        /// source. Every failure logs and returns false, and exceptions are caught, so callers only
        /// see the boolean.
        /// </summary>
        public static bool copyFile(string category, string cut, string placeholder, bool ignoreFileCopyInterval, bool dontUpdateLast)
        {
            try
            {
                // In maestro mode the category is cleared before anything else. Sources are then
                // looked up directly under the audio directory or its configured sub-directories,
                // and the repeat check compares against the cleared value.
                if (mainStation.mode == "maestro") { category = ""; }

                if (mainStation.copy_placeholders_once && copiedPlaceholderToday(placeholder))
                {
                    Logging.Warn("Tried to copy placeholder {0} but already copied today.. Skipping.", placeholder);
                    return false;
                }

                // An identical category, cut and placeholder to the last copy is skipped, even if
                // the source file has changed since.
                if (last != null && last.category == category && last.cut == cut && last.placeholder == placeholder)
                {
                    Logging.Info("Already copied this song into this placeholder. Skipping.");
                    return false;
                }

                if (AudiovaultCC.IsCCMode())
                {
                    // In CC mode no file is copied. The insertion is delegated and its result
                    // returned, and last is not updated.
                    return AudiovaultCC.InsertSong(category, cut, placeholder);
                }

                String format = "",
                       audiodir = mainStation.audiodir,
                       inboxpath = mainStation.inboxpath,
                       outputdir = mainStation.outputdir;

                if (!audiodir.EndsWith("\\")) { audiodir += "\\"; }
                inboxpath = inboxpath.TrimEnd('\\');
                if (String.IsNullOrEmpty(outputdir)) { outputdir = audiodir; }
                if (!outputdir.EndsWith("\\")) { outputdir += "\\"; }

                double copyInterval = mainStation.filecopyinterval < 0.0 ? 0.0 : mainStation.filecopyinterval;

                // this won't apply to playlist syncs, just copying files when a song changes
                if (!ignoreFileCopyInterval && last != null)
                {
                    double secondsSinceLastCopy = DateTime.Now.Subtract(last.timestamp).TotalSeconds;
                    // With filecopyinterval 30 and a last copy 12 seconds ago, this returns false,
                    // and a later poll tries again.
                    if (secondsSinceLastCopy < copyInterval)
                    {
                        Logging.Info("Need to write a file, but hasn't been long enough between file writes. Try again next update.");
                        return false;

                    }
                }

                {
                    String filepath = "",
                           outpath = "";

                    // now figure out and build outputdir path
                    format = (String.IsNullOrEmpty(inboxpath)) ? "{0}{2}{3}.{4}" : @"{0}{1}\{2}{3}.{4}";

                    // In sps mode the inbox sub-folder is replaced by the placeholder's first two
                    // characters, so placeholder 0101 writes into outputdir\01\. A placeholder
                    // shorter than two characters throws in Substring, and the copy fails through
                    // the catch.
                    if (mainStation.mode == "sps")
                    {
                        format = @"{0}" + placeholder.Substring(0, 2) + @"\{2}{3}.{4}";
                        string outdir = outputdir + placeholder.Substring(0, 2);
                        // The containment check runs before CreateDirectory. A prefix that
                        // resolves outside outputdir therefore returns false without creating any
                        // folder.
                        if (!IsInsideFolder(outputdir, outdir))
                        {
                            Logging.Error("Output directory is outside of the configured output directory: {0}", outdir);
                            return false;
                        }
                        if (!Directory.Exists(outdir))
                        {
                            Directory.CreateDirectory(outdir);
                        }
                    }

                    // The output path is outputdir, then inboxpath as a sub-folder when it is set,
                    // then prefix, the placeholder passed through maestro_cut, and the extension.
                    // For example, outputdir B:\audio\out\, inboxpath in, an empty prefix,
                    // placeholder 0101 outside maestro mode and extension wav give
                    // B:\audio\out\in\0101.wav.
                    outpath = String.Format(format, outputdir, inboxpath, mainStation.prefix, maestro_cut(placeholder), mainStation.extension);

                    // The composed path is resolved and must lie within outputdir, so a
                    // placeholder, prefix or inbox containing .. that escapes it is rejected.
                    if (!IsInsideFolder(outputdir, outpath))
                    {
                        Logging.Error("Output path is outside of the configured output directory: {0}", outpath);
                        return false;
                    }

                    if (songExists(category, cut, out filepath))
                    {
                        // The resolved source must also lie within audiodir, since a category
                        // containing .. could point the lookup elsewhere.
                        if (!IsInsideFolder(audiodir, filepath))
                        {
                            Logging.Error("Song path is outside of the configured audio directory: {0}", filepath);
                            return false;
                        }

                        // An existing output file is overwritten.
                        File.Copy(filepath, outpath, true);

                        Logging.Info("Copied {0} to {1}", filepath, outpath);

                        if (!dontUpdateLast)
                        {
                            // Replacing last changes what both the repeat check and the interval
                            // check compare against. Passing dontUpdateLast leaves them as they
                            // were.
                            last = new LastUpdate(category, cut, placeholder);
                        }

                        if (mainStation.copy_placeholders_once)
                        {
                            setCopiedPlaceholderToday(placeholder);
                        }

                        return true;
                    }
                    else
                    {
                        // input_example shows the first candidate path for this category and cut.
                        // filepath is null here when no candidate existed.
                        Logging.Error("File does not exist: {0}\n{1}",
                            input_example(category, cut),
                            filepath);
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Error("Unexpected error during file copy: " + e.ToString());
            }

            return false;
        }

        /// <summary>
        /// Both paths are resolved with Path.GetFullPath, so .. segments are collapsed before
        /// comparing. The base gets a trailing backslash so that B:\out does not accept
        /// B:\out2\file. The comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            string fullBase = Path.GetFullPath(baseDir);
            if (!fullBase.EndsWith("\\")) { fullBase += "\\"; }
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sets filepath to the first existing candidate. In CC mode it reports true with an empty
        /// path because no file is looked up.
        /// </summary>
        public static bool songExists(string category, string cut, out string filepath)
        {
            try
            {
                if (AudiovaultCC.IsCCMode())
                {
                    filepath = "";
                    return true;
                }

                filepath = get_song_file_path(category, cut);

                return filepath != null && File.Exists(filepath);
            }
            catch (Exception e)
            {
                Logging.Error("Error checking for existence of song: {0}/{1}: {2}", category, cut, e.ToString());
            }

            filepath = "";
            return false;
        }

        /// <summary>
        /// Same lookup as the overload above, without returning the path.
        /// </summary>
        public static bool songExists(string category, string cut)
        {
            try
            {
                if (AudiovaultCC.IsCCMode())
                {
                    // don't have the file path...
                    return true;
                }

                string filepath = get_song_file_path(category, cut);

                return filepath != null && File.Exists(filepath);
            }
            catch (Exception e)
            {
                Logging.Error("Error checking for existence of song: {0}/{1}: {2}", category, cut, e.ToString());
            }

            return false;
        }

        /// <summary>
        /// Builds one candidate per directory from get_song_file_directories, in the same order,
        /// without checking whether it exists. The default form is directory, prefix, cut and
        /// extension: B:\audio\in\cat\ with cut 9999, an empty prefix and extension wav gives
        /// B:\audio\in\cat\9999.wav. In sps mode a non-empty category is repeated before the
        /// prefix, giving B:\audio\in\cat\cat9999.wav.
        /// </summary>
        public static string[] get_potential_song_file_paths(string category, string cut)
        {
            try
            {
                string[] song_file_directories = get_song_file_directories(category, cut);
                string format = "{0}{1}{2}.{3}";
                if (mainStation.mode == "sps")
                {
                    format = (category == "") ? "{0}{1}{2}.{3}" : "{0}{4}{1}{2}.{3}";
                }
                string[] result = new string[song_file_directories.Length];
                for (int i = 0; i < song_file_directories.Length; i++)
                {
                    string filepath = String.Format(format, song_file_directories[i],
                                                     mainStation.prefix,
                                                     cut,
                                                     mainStation.extension,
                                                     category);
                    result[i] = filepath;
                }

                return result;
            }
            catch (Exception e)
            {
                Logging.Error("Error getting potential song file paths: {0}/{1}: {2}", category, cut, e.ToString());
            }

            return new string[] { };
        }

        /// <summary>
        /// Returns the first candidate that exists, so the directory order from
        /// get_song_file_directories sets precedence. Null means no candidate exists.
        /// </summary>
        public static string get_song_file_path(string category, string cut)
        {
            try
            {
                string[] paths = get_potential_song_file_paths(category, cut);

                foreach (string path in paths)
                {
                    if (System.IO.File.Exists(path))
                    {
                        return path;
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Error("Error getting song file path: {0}/{1}: {2}", category, cut, e.ToString());
            }

            return null;
        }

        /// <summary>
        /// Chooses which directories to search. With a category, only audiodir\category\ is
        /// searched. With an empty category, audiodir itself is searched unless audiosubdir is set.
        /// An audiosubdir of * lists every immediate sub-folder of audiodir; any other value is
        /// split on |, so a|b gives audiodir\a\ and audiodir\b\. Each returned directory ends in a
        /// backslash because the path formats append the prefix directly.
        /// </summary>
        public static string[] get_song_file_directories(string category, string cut)
        {
            try
            {
                String audiodir = mainStation.audiodir;
                if (!audiodir.EndsWith("\\")) { audiodir += "\\"; }

                String[] directories;

                String format = (category == "") ? "{0}" : "{0}{1}\\";
                String root_directory = String.Format(format, audiodir, category);

                if (category != "")
                {
                    directories = new String[] {
                        root_directory
                    };
                }
                else
                { // category is empty...
                    if (mainStation.audiosubdir == null || mainStation.audiosubdir == "")
                    { // no audio sub-directories configured
                        directories = new String[] {
                            root_directory
                        };
                    }
                    else
                    {
                        // When sub-folders are configured, a missing audiodir yields no candidates
                        // and a warning, for both the * form and the | form.
                        if (!Directory.Exists(root_directory))
                        {
                            Logging.Warn("Audio sub-directory configured, but root directory doesn't exist: {0}", root_directory);

                            return new string[] { };
                        }

                        if (mainStation.audiosubdir == "*")
                        { // configured to search every subdirectory
                            directories = Directory.GetDirectories(root_directory);
                            for (int i = 0; i < directories.Length; i++)
                            {
                                // Directory.GetDirectories returns full paths without a trailing
                                // separator, so one is added.
                                if (!directories[i].EndsWith("\\")) { directories[i] += "\\"; }
                            }
                            return directories;
                        }
                        else
                        {
                            // presumably the subdirectories will not end in a '\'
                            String[] subdirectories = mainStation.audiosubdir.Split(
                                new char[] { '|' },
                                StringSplitOptions.RemoveEmptyEntries);

                            for (int i = 0; i < subdirectories.Length; i++)
                            {
                                // Each configured name is joined under audiodir. Empty segments,
                                // such as from || or a trailing |, have already been dropped by
                                // RemoveEmptyEntries.
                                subdirectories[i] = root_directory + subdirectories[i] + "\\";
                            }
                            return subdirectories;
                        }
                    }
                }

                return directories;
            }
            catch (Exception e)
            {
                Logging.Error("Error getting song file directories: {0}", e.ToString());
            }

            return new string[] { };
        }

        /// <summary>
        /// Sample values used only for log output.
        /// </summary>
        public static string input_example()
        {
            string sampleCategory = "cat";
            string sampleCut = "9999";
            return input_example(sampleCategory, sampleCut);
        }

        /// <summary>
        /// Returns the first candidate path without checking that it exists, or an empty string
        /// when no directories were found.
        /// </summary>
        public static string input_example(string category, string cut)
        {
            string[] paths = get_potential_song_file_paths(category, cut);
            if (paths.Length == 0)
            {
                return "";
            }
            return paths[0];
        }

        public static string output_example()
        {
            string samplePlaceholder = "0101";
            return output_example(samplePlaceholder);
        }

        /// <summary>
        /// Builds the same output path as copyFile but skips the containment checks. In sps mode it
        /// also creates the two-character sub-folder as a side effect.
        /// </summary>
        public static string output_example(string placeholder)
        {
            String inboxpath = mainStation.inboxpath;
            inboxpath = inboxpath.TrimEnd('\\');

            String outputdir = mainStation.outputdir;
            if (!outputdir.EndsWith("\\")) { outputdir += "\\"; }

            String format = (String.IsNullOrEmpty(inboxpath)) ? "{0}{2}{3}.{4}" : @"{0}{1}\{2}{3}.{4}";
            if (mainStation.mode == "sps")
            {
                format = @"{0}" + placeholder.Substring(0, 2) + @"\{2}{3}.{4}";
                string outdir = outputdir + placeholder.Substring(0, 2);
                if (!Directory.Exists(outdir))
                {
                    Directory.CreateDirectory(outdir);
                }
            }

            string outpath = String.Format(format, outputdir, inboxpath, mainStation.prefix, maestro_cut(placeholder), mainStation.extension);

            return outpath;
        }

        /// <summary>
        /// Outside maestro mode the value is returned unchanged. In maestro mode the last two
        /// digits select a letter, 01 as A up to 26 as Z. The result is placeholder_prefix, then
        /// the first two characters, then that letter, so 0101 gives the prefix plus 01A and 0326
        /// gives the prefix plus 03Z. Input shorter than four characters, or with non-numeric last
        /// two characters, throws.
        /// </summary>
        public static string maestro_cut(string cut)
        {
            if (mainStation.mode != "maestro")
            {
                return cut;
            }

            // maestro A-Z 01-99

            char letterGroup = Convert.ToChar(Convert.ToInt32('A') + Int32.Parse(cut.Substring(2, 2)) - 1);
            return mainStation.placeholder_prefix + cut.Substring(0, 2) + letterGroup;
        }

        /// <summary>
        /// Uses * for category and cut to turn candidate paths into wildcard patterns, logs the
        /// first file any of them matches, and logs both searched patterns when none match. Glob
        /// enumerates lazily, so a missing directory surfaces as an exception inside these loops
        /// and is logged by the catch.
        /// </summary>
        public static void test_for_input_file()
        {
            try
            {
                bool success = false;

                string exampleWithCategory = "";

                if (mainStation.audiosubdir == null || mainStation.audiosubdir == "")
                {
                    exampleWithCategory = input_example("*", "*");
                    foreach (var file in Glob(exampleWithCategory))
                    {
                        Logging.Info("Found input file (with category): {0}", file);
                        success = true;
                        break;
                    }
                }
                else
                {
                    string[] paths = get_potential_song_file_paths("*", "*");
                    foreach (string pattern in paths)
                    {
                        exampleWithCategory = pattern;
                        foreach (var file in Glob(pattern))
                        {
                            Logging.Info("Found input file (with category): {0}", file);
                            success = true;
                            break;
                        }
                        if (success) { break; }
                    }
                }


                // The empty-category pattern is always tried as well, covering audio that sits
                // directly in the search directories.
                string exampleWithoutCategory = input_example("", "*");
                foreach (var file in Glob(exampleWithoutCategory))
                {
                    Logging.Info("Found input file: (without category) {0}", file);
                    success = true;
                    break;
                }

                if (success) { return; }

                Logging.Error("\nCouldn't find input files while searching:\n  {0}\n  {1}", exampleWithCategory, exampleWithoutCategory);
            }
            catch (Exception e)
            {
                Logging.Error("Error while testing for input files: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Expands a path with wildcards in any segment. For example, B:\audio\in\*\9999.wav starts
        /// from head B:, walks into audio and then in, visits each sub-folder matching *, and
        /// matches files against 9999.wav. Results are produced lazily as the caller enumerates.
        /// </summary>
        public static IEnumerable<string> Glob(string glob)
        {
            foreach (var path in Glob(PathHead(glob) + DirSep,
                                        PathTail(glob)))
                                             yield return path;
        }

        /// <summary>
        /// When tail has no separator left, it is the file pattern for Directory.GetFiles.
        /// Otherwise its first segment is matched against sub-folders and the rest of the tail is
        /// used in the recursion. GetDirectories returns full paths, so Path.Combine with head
        /// yields subdir itself.
        /// </summary>
        public static IEnumerable<string> Glob(string head, string tail)
        {
            if (PathTail(tail) == tail)
            {
                foreach (var path in Directory.GetFiles(head, tail))
                    yield return path;
            }

            else
            {
                foreach (var subdir in Directory.GetDirectories(head,
                                                                PathHead(tail)))
                    foreach (var path in Glob(Path.Combine(head, subdir),
                                              PathTail(tail)))
                        yield return path;
            }
        }

        private static char DirSep = Path.DirectorySeparatorChar;
        /// <summary>
        /// Returns the first segment of a path. For a UNC path starting with two separators it
        /// keeps the server and share together, so \\srv\share\x gives \\srv\share.
        /// </summary>
        private static string PathHead(string path)
        {
            if (path.StartsWith(DirSep.ToString() + DirSep.ToString()))
            {
                return path.Substring(0,2) + 
                       path.Substring(2).Split(DirSep)[0] + 
                       DirSep + 
                       path.Substring(2).Split(DirSep)[1];
            }

            return path.Split(DirSep)[0];
        }

        /// <summary>
        /// Returns everything after the head and its separator. A path with no separator is all
        /// tail, which is how Glob recognizes the final file pattern.
        /// </summary>
        private static string PathTail(string path)
        {
            if (!path.Contains(DirSep.ToString())) { return path; }
            return path.Substring(1 + PathHead(path).Length);
        }
    }
}
