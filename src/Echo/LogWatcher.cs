/*
 * Finds log export files in the configured input folder, waits until each stops changing, then
 * uploads a temp copy and acts on the server's reply. executePoll compares each matching file's
 * last-write time with the previous poll and calls OnChange, which runs HandleFile under
 * lock(NewLogs) to start or restart that file's one-shot Timer. When the timer fires,
 * UploadLogExport copies and posts the file. Unless onlyupload is set, it treats an XML reply with
 * a code as an error, or else writes the reply to the output folder, backs up and deletes the
 * original, and may set Program.forceFull.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Text.RegularExpressions;
using EchoLogging;
using System.Net;
using System.Xml;
using System.Web;

namespace Echo
{
    /// <summary>
    /// Polls the export folder once a second on its own thread and uploads each matching file once
    /// its upload_delay timer fires with no further change; the watch thread and timer callbacks
    /// touch the dictionaries under a lock on NewLogs.
    /// </summary>
    class LogWatcher
    {
        /// <summary>
        /// Records when each upload began; HandleFile prunes entries older than two seconds and
        /// ignores change reports for a path still listed.
        /// </summary>
        public Dictionary<string, DateTime> UploadedLogs = new Dictionary<string, DateTime>();
        /// <summary>
        /// Holds pending one-shot upload timers by file path; an entry means an upload is scheduled
        /// and not yet started.
        /// </summary>
        public Dictionary<string, Timer> NewLogs = new Dictionary<string, Timer>();
        /// <summary>
        /// Holds the last-write times seen in the previous poll, and only the watch thread touches
        /// it. It is rebuilt each poll, so a file that vanishes drops out and counts as new if it
        /// returns.
        /// </summary>
        public Dictionary<string, DateTime> LastFileDict = new Dictionary<string, DateTime>();

        public static int DelaySeconds = 20;

        public LogWatcher()
        {
            watchThread = new Thread(watch);
            watchThread.Start();
        }

        /// <summary>
        /// Upper-cases the filter, escapes dots, turns * into .*, turns %DD and %MM into two-digit
        /// named groups and %YYYY and %YY into year groups, then appends $. "%MM%DD*.TXT" becomes
        /// "(?&lt;month&gt;([0-9]{2}))(?&lt;day&gt;([0-9]{2})).*\.TXT$". Dots are escaped before *
        /// is expanded so the inserted .* stays a wildcard, and %YYYY is replaced before %YY so it
        /// is not split. Returns an empty string on failure.
        /// </summary>
        public static string getRegexFromFilter()
        {
            try
            {
                string filter = Program.mainStation.logexport.filter;
                string regex = "";
                regex = filter.ToUpper().Replace(".", "\\.").Replace("*", ".*").Replace("%DD", "(?<day>([0-9]{2}))").Replace("%MM", "(?<month>([0-9]{2}))").Replace("%YYYY", "(?<year>([0-9]{4}))").Replace("%YY",
                    "(?<year>([0-9]{2}))");
                regex += "$";
                return regex;
            }
            catch (Exception ex)
            {
                Logging.Error("Error creating regex from log export filter: {0}", ex.ToString());
            }
            return "";
        }

        /// <summary>
        /// Returns a six-character date in yyMMdd, or MMddyy in maestro mode, or an empty string
        /// when parsing fails. With %DD in the filter, the month, day and year groups fill the
        /// format, and a four-digit year keeps its last two digits. Without %DD, the first six
        /// characters of the name are taken as they stand.
        /// </summary>
        public static string getDateFromFilename(string file)
        {
            try
            {
                string format = "yyMMdd";
                if (Program.mainStation.mode == "maestro")
                {
                    format = "MMddyy";
                }
                string filedate = "";
                if (Program.mainStation.logexport.filter.ToUpper().Contains("%DD"))
                {
                    string regex = getRegexFromFilter();
                    Regex reg = new Regex(regex, RegexOptions.IgnoreCase);
                    Match m = reg.Match(file);
                    if (m.Success)
                    {
                        string year = "";
                        if (m.Groups["year"].Success)
                        {
                            year = m.Groups["year"].Value.Substring(m.Groups["year"].Value.Length - 2, 2);
                        }
                        else
                        {
                            // With no year group, a January file seen from March onward is dated
                            // next year; any other month, or a January file seen in January or
                            // February, gets the current year.
                            int month = int.Parse(m.Groups["month"].Value);
                            int currmonth = DateTime.Now.Month;
                            if (month == 1 && currmonth > 2)
                            {
                                year = (DateTime.Now.Year + 1).ToString().Substring(2);
                            }
                            else
                            {
                                year = DateTime.Now.Year.ToString().Substring(2);
                            }
                        }
                        // MM, yy and dd are replaced in place, so the format string decides the
                        // output order.
                        filedate = format.Replace("MM", m.Groups["month"].Value).Replace("yy", year).Replace("dd", m.Groups["day"].Value);
                    }
                    else
                    {
                        Logging.Error("Error parsing date from file: {0} using Regex: '{1}'", file, regex);
                    }
                }
                else
                {
                    // A name shorter than six characters throws here, and the caller gets an empty
                    // string.
                    filedate = file.Substring(0, 6);
                }

                return filedate;
            }
            catch (Exception ex)
            {
                Logging.Error("Error parsing date from filename: {0}", ex.ToString());
            }
            return "";
        }

        /// <summary>
        /// Aborts only the watch thread; timers already in NewLogs can still fire and upload.
        /// </summary>
        public void stop()
        {
            watchThread.Abort();
        }

        /// <summary>
        /// Accepts a filter with both %DD and %MM or with neither, so "%DD*.LOG" counts one token
        /// and fails. The year tokens are not checked.
        /// </summary>
        bool valid_filter()
        {
            try
            {
                string filter = Program.mainStation.logexport.filter.ToUpper();
                string[] tokens = new string[] { "%DD", "%MM" };
                int found = 0;
                foreach (string token in tokens)
                {
                    if (filter.Contains(token))
                    {
                        found++;
                    }
                }
                return found == 0 || (found == tokens.Length);
            }
            catch (Exception ex)
            {
                Logging.Error("Problem checking validity of log export filter: {0}", ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// An invalid filter ends the thread before any poll. Otherwise it polls every second, and
        /// after a failed poll it waits 30 seconds before the next one.
        /// </summary>
        void watch()
        {
            try
            {
                if (!valid_filter())
                {
                    Logging.Error("Log export filter invalid. Must contain all 3 of DAY, MONTH, YEAR variables, or none at all");
                    return;
                }
                Logging.Info("Watching directory '" + Program.mainStation.logexport.input + "' with filter '{0}' for log exports..", getRegexFromFilter());
                while (true)
                {
                    try
                    {
                        executePoll();
                        Thread.Sleep(1000);
                    }
                    catch (Exception ex)
                    {
                        Logging.Error("Error polling: {0}, sleeping 30 seconds before retry.", ex.ToString());
                        Thread.Sleep(30000);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Error polling: {0}", ex.ToString());
            }
        }

        void executePoll()
        {
            // The regex is rebuilt each poll, so a changed filter takes effect on the next one. On
            // the first poll LastFileDict is empty, so every matching file already present is
            // treated as changed and scheduled.
            string[] files = Directory.GetFiles(Program.mainStation.logexport.input);
            string regex = getRegexFromFilter();
            Regex reg = new Regex(regex, RegexOptions.IgnoreCase);
            Dictionary<string, DateTime> newLastFileDict = new Dictionary<string, DateTime>();
            foreach (var file in files)
            {
                // GetFiles returns full paths and the regex has no start anchor, so it matches
                // against the end of the path.
                Match m = reg.Match(file);
                if (m.Success)
                {
                    DateTime lastWrite = File.GetLastWriteTime(file);
                    // A file still being written gets a new write time each poll, and each call
                    // restarts its timer, so the upload waits until upload_delay seconds pass with
                    // no change seen.
                    if (!LastFileDict.ContainsKey(file) || LastFileDict[file] != lastWrite)
                    {
                        OnChange(file);
                    }
                    newLastFileDict.Add(file, lastWrite);
                }
            }
            LastFileDict = new Dictionary<string, DateTime>(newLastFileDict);
        }

        /// <summary>
        /// Runs on a thread-pool thread when a timer fires, and the catch keeps errors from
        /// escaping the timer callback.
        /// </summary>
        void OnTimerForLogUpload(object filepathParameter)
        {
            try
            {
                string filepath = (string)filepathParameter;
                UploadLogExport(filepath);
            }
            catch (Exception ex)
            {
                Logging.Error("Error executing log upload timer: {0}", ex.ToString());
            }
        }
        
        /// <summary>
        /// Under the lock it records the upload time and disposes and removes the timer, so a later
        /// change schedules a fresh timer instead of resetting a disposed one. After that it clears
        /// the temp file, copies the export there, uploads the copy and handles the reply; the temp
        /// folder path is relative to the current directory.
        /// </summary>
        void UploadLogExport(string filepath)
        {
            try
            {
                lock (NewLogs)
                {
                    UploadedLogs[filepath] = DateTime.Now;
                    Timer timer;
                    if (NewLogs.TryGetValue(filepath, out timer)) timer.Dispose();
                    NewLogs.Remove(filepath);
                }

                if (!File.Exists(filepath))
                {
                    Logging.Warn("Newly created 'log export' was a folder or doesn't exist: {0}", filepath);
                    return;
                }
                Logging.Info("Attempting to upload log export: " + filepath);

                FileInfo exportFile = new FileInfo(filepath);

                WebClient client = new WebClient();
                client.Proxy = null;

                byte[] result = null;

                // This limit is shared by both retry loops. The copy sleeps 10 seconds between
                // tries, 590 seconds at most, and the upload sleeps 0.5 seconds, 29.5 seconds at
                // most.
                short MAX_TRIES = 60;
                short tries = 0;

                string filedate = getDateFromFilename(exportFile.Name);

                // With %DD in the filter, the temp name is the parsed date plus the original
                // extension, so two exports with the same date share it. An empty date leaves only
                // the extension.
                string temp_file = "temp\\" + exportFile.Name;
                if (Program.mainStation.logexport.filter.ToUpper().Contains("%DD"))
                {
                    temp_file = "temp\\" + filedate + exportFile.Extension;
                }
                Logging.Info("Temp file for log export: " + temp_file);

                try
                {
                    // Makes up to five delete attempts, each after a one-second sleep, and stops
                    // once the file is gone; 6 - tempRemoveCounter numbers the log lines #1 to #5.
                    for (short tempRemoveCounter = 5; File.Exists(temp_file) && tempRemoveCounter > 0; tempRemoveCounter--)
                    {
                        Thread.Sleep(1000);
                        File.Delete(temp_file);
                        Logging.Info("#{0} Attempted to remove temp file: {1}", 6 - tempRemoveCounter, temp_file);
                    }

                    if (File.Exists(temp_file))
                    {
                        Logging.Error("Unable to remove temp file: " + temp_file + " after 5 retires.");
                    }
                }
                catch (Exception ex)
                {
                    Logging.Error("Unable to remove temp log file: " + temp_file + " : " + ex.ToString());
                }

                while (true)
                {
                    try
                    {
                        Logging.Info("Attempt to read new log export #{0}", (tries + 1));
                        // File.Copy without overwrite throws if the temp file still exists, and
                        // that counts as a failed try like a locked source does.
                        File.Copy(filepath, temp_file);
                        break;
                    }
                    catch (Exception ex) //file not available
                    {
                        Logging.Error("Error on attempt to to read log export: {0}", ex.ToString());
                        tries++;
                        if (tries >= MAX_TRIES)
                        {
                            Logging.Error("Log file {0} was locked for too long. Stopped trying to read it.", filepath);
                            client.Dispose();
                            return;
                        }
                        Thread.Sleep(10000);
                    }
                }
                tries = 0;

                while (true)
                {
                    try
                    {
                        Logging.Info("Attempt to upload new log export #{0}", (tries + 1));
                        // Credentials and mode are URL-encoded into a query string appended to
                        // logexport.url after '?'. prefix carries placeholder_prefix only in
                        // maestro mode and is empty otherwise.
                        string url = string.Format("{0}?username={1}&password={2}&mode={3}&prefix={4}", Program.mainStation.logexport.url, HttpUtility.UrlEncode(Program.mainStation.nowplaying.user), HttpUtility.UrlEncode(Program.mainStation.nowplaying.pass), HttpUtility.UrlEncode(Program.mainStation.mode), Program.mainStation.mode == "maestro" ? HttpUtility.UrlEncode(Program.mainStation.placeholder_prefix) : "");
                        Logging.Info("File for uploading: {0}", temp_file);
                        // WebClient.UploadFile posts the file as multipart form data and returns
                        // the response body. The temp copy is deleted only after a successful
                        // upload, and a failure to delete it is ignored.
                        result = client.UploadFile(url, temp_file);
                        try
                        {
                            if (File.Exists(temp_file))
                            {
                                File.Delete(temp_file);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        break;
                    }
                    catch (Exception ex)
                    {
                        Logging.Error("Exception thrown during file '{0}' upload : {1}", filepath, ex.ToString());
                        tries++;
                        if (tries >= MAX_TRIES)
                        {
                            Logging.Error("Log file '{0}' could not be uploaded Max tries exceeded.", filepath);
                            break;
                        }
                        Thread.Sleep(500);
                    }
                }
                client.Dispose();

                // With onlyupload, the original stays in the input folder, and in maestro mode the
                // reply is not logged. Because the file's write time is already in LastFileDict,
                // it is uploaded again only if it changes.
                if (Program.mainStation.logexport.onlyupload)
                {
                    if (Program.mainStation.mode != "maestro")
                    {
                        NLog.LogManager.GetCurrentClassLogger().Debug(System.Text.Encoding.UTF8.GetString(result));
                    }
                    return; //proceed no further with deleting logs and turning on placeholder generation
                }
                // A null result, left when every upload attempt failed, skips all reply handling
                // and leaves the original in place.
                if (result != null)
                {
                    try
                    {
                        string res = System.Text.Encoding.UTF8.GetString(result);
                        // A reply containing "<data code=" is an error: the message attribute of
                        // the root data element is logged and the original file is kept.
                        if (res.Contains("<data code="))
                        {
                            try
                            {
                                XmlDocument doc = new XmlDocument();
                                doc.LoadXml(res);
                                string message = doc.SelectSingleNode("/data/@message").Value;
                                Logging.Error("Error uploading/parsing log: {0}", message);
                            }
                            catch (Exception ex)
                            {
                                Logging.Error("Error reading error XML from server: {0}", ex.ToString());
                            }
                        }
                        else
                        {
                            string format = "yyMMdd";
                            if (Program.mainStation.mode == "maestro")
                            {
                                format = "MMddyy";
                            }
                            // Any other reply counts as success. Program.forceFull is set when the
                            // parsed date equals today's in the same format, or, with audiovault
                            // configured, when the path ends in ".0" plus today's two-digit day,
                            // such as ".007" on the seventh.
                            if (filedate.Equals(DateTime.Now.ToString(format)))
                            {
                                Logging.Info("Log file was for today. Doing a full placeholder update on the next update.");
                                Program.forceFull = true;
                            }
                            else if (Program.mainStation.audiovault != null)
                            {
                                if (filepath.EndsWith(".0" + DateTime.Today.ToString("dd")))
                                {
                                    Logging.Info("Log file was for today. Doing a full placeholder update on the next update.");
                                    Program.forceFull = true;
                                }
                            }

                            // The server's reply bytes, not the original file, are written under
                            // the original name; a trailing backslash is added and the folder is
                            // created when missing.
                            string output = Program.mainStation.logexport.output;
                            if (output != null && output != "")
                            {
                                if (!output.EndsWith("\\"))
                                {
                                    output += "\\";
                                }
                                if (!Directory.Exists(output))
                                {
                                    Directory.CreateDirectory(output);
                                }
                                output += exportFile.Name;
                                File.WriteAllBytes(output, result);

                                Logging.Info("Wrote the new log export to {0}", output);
                            }

                            //We don't want it anymore. Move it to backup directory
                            string backup = Program.mainStation.logexport.backup;
                            // With no backup setting (null or empty) the original is deleted
                            // without a backup.
                            if (!string.IsNullOrEmpty(backup))
                            {
                                Logging.Info("Start of write log to backup {0}", backup);
                                if (!backup.EndsWith("\\"))
                                {
                                    backup += "\\";
                                }
                                if (!Directory.Exists(backup))
                                {
                                    Logging.Info("Back up directory does not exist attempting to create. {0}", backup);
                                    Directory.CreateDirectory(backup);
                                }
                                backup += exportFile.Name;

                                Logging.Info("Attemting to write log {0} to backup {1}", filepath, backup);
                                // Overwrites any existing backup with the same name. If this
                                // throws, the catch below skips the delete and the original stays.
                                File.Copy(filepath, backup, true);
                                Logging.Info("Backed up the old log export to {0}", backup);
                            }

                            Logging.Info("Attempting to delete old log file {0}", filepath);
                            File.Delete(filepath);
                            Logging.Info("Deleted {0}", filepath);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Error("Error trying to write new log file: " + ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Error uploading log export: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Only HandleFile calls this, under lock(NewLogs). An existing timer is pushed back to
        /// upload_delay seconds from now; otherwise a new one-shot timer is created with the path
        /// as its state. With upload_delay 20 and a write seen every 5 seconds, the upload starts
        /// about 20 seconds after the last write seen.
        /// </summary>
        void CreateTimerForLogUpload(string filepath)
        {
            try
            {
                Timer t;
                if (NewLogs.TryGetValue(filepath, out t))
                {
                    int timeToWait = Program.mainStation.logexport.upload_delay * 1000;
                    t.Change(timeToWait, Timeout.Infinite); //reset timer for this upload if it already exists
                    return;
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Error checking for existing timer for log export uploading: {0}", ex.ToString());
            }

            try
            {
                var timeToWait = Program.mainStation.logexport.upload_delay * 1000;
                var stateTimer = new Timer(OnTimerForLogUpload, filepath, timeToWait, Timeout.Infinite);
                NewLogs.Add(filepath, stateTimer);
            }
            catch (Exception ex)
            {
                Logging.Error("Error trying to create timer for log export uploading: {0}", ex.ToString());
            }
        }
        /// <summary>
        /// The pruning removes every entry at least two seconds old, so any entry left is younger
        /// than that and the later check always skips the file. The change text appears only in log
        /// messages.
        /// </summary>
        void HandleFile(string filename, string change)
        {
            try
            {
                List<string> keys = new List<string>(UploadedLogs.Keys);
                foreach (string k in keys)
                {
                    if (DateTime.Now.Subtract(UploadedLogs[k]).TotalSeconds >= 2)
                    {
                        UploadedLogs.Remove(k);
                    }
                }
            }
            catch (Exception)
            {
            }
            try
            {
                if (!File.Exists(filename))
                {
                    Logging.Warn("Newly created 'log export' was a folder or doesn't exist: {0}", filename);
                    return;
                }
                DateTime lastuploadtime;
                if (UploadedLogs.TryGetValue(filename, out lastuploadtime))
                {
                    if (DateTime.Now.Subtract(lastuploadtime).TotalSeconds < 2)
                    {
                        Logging.Info("Ignoring '{0}' for file {1} because it was just uploaded", change, filename);
                        return;
                    }
                }
                NLog.LogManager.GetCurrentClassLogger().Debug("{0} {1}", filename, change);
                if (Program.mainStation.logexport.upload_delay > 0)
                {
                    CreateTimerForLogUpload(filename);
                }
                else
                {
                    // A zero or negative upload_delay is overwritten with 2 in the station
                    // settings, so it stays 2 for later files too.
                    Program.mainStation.logexport.upload_delay = 2;
                    CreateTimerForLogUpload(filename);
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Error reading/watching for log exports: {0}", ex.ToString());
            }
        }
        void OnChange(string source)
        {
            try
            {
                string regex = getRegexFromFilter();
                Regex reg = new Regex(regex, RegexOptions.IgnoreCase);
                if (!reg.IsMatch(source))
                {
                    NLog.LogManager.GetCurrentClassLogger().Debug("Non-matching file: {0}", source);
                    return;
                }
                // HandleFile runs under the same lock that UploadLogExport takes, so scheduling a
                // timer and removing a fired one do not interleave.
                lock (NewLogs) HandleFile(source, "create");
            }
            catch (Exception ex)
            {
                Logging.Error("Error handling change event on log export watching: {0}", ex.ToString());
            }
        }

        Thread watchThread;
    }
}
