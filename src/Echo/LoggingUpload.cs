/*
 * Every configured number of minutes, gzips each .txt log in the current day's logs folder. It
 * then uploads every resulting .txt.gz to the echologs URL with the nowplaying user, password and
 * date as query parameters. begin starts the timer, and timer_Elapsed does both steps with each
 * file handled on its own, so one failure does not stop the rest. The logFiles overloads list the
 * files.
 */
using System;
using System.Timers;
using System.Web;
using System.Net;
using System.IO;
using System.IO.Compression;

namespace Echo
{
    class LoggingUpload
    {
        public static Timer timer;
        private static readonly object uploading = new object();

        public static void begin()
        {
            try
            {
                // The config interval is in minutes, so 5 gives 300000 ms. A value of zero or less
                // makes the Timer constructor throw, which is logged and leaves uploading off.
                timer = new Timer(60000 * Program.mainStation.echologs.interval);
                timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
                timer.Start();
            }
            catch(Exception ex)
            {
                EchoLogging.Logging.Error("Error trying to start Echo log uploading timer: {0}", ex.ToString());
            }
        }

        private static void timer_Elapsed(object sender, ElapsedEventArgs args)
        {
            // A tick that comes while the last one still compresses or uploads waits for it, so
            // two ticks never rewrite or send the same .gz at once.
            lock (uploading)
            try
            {
                foreach (String file in logFiles())
                {
                    try
                    {
                        compressFile(file);
                    }
                    catch (Exception ex)
                    {
                        EchoLogging.Logging.Error("Error trying to compress Echo log files: {0}", ex.ToString());
                    }
                }

                // Runs after all compression, so a log that failed to compress this time is still
                // sent with its earlier .gz if there is one.
                foreach (String file in compressedLogFiles())
                {
                    try
                    {
                        using (WebClient client = new WebClient())
                        {
                            // No proxy is used for the upload.
                            client.Proxy = null;
                            // UploadFile sends the file in an HTTP POST; the response is decoded
                            // but not used. A failing request throws and is logged for that file
                            // only.
                            String result = System.Text.Encoding.UTF8.GetString(client.UploadFile
                            (
                                String.Format("{0}?username={1}&password={2}&date={3}",
                                Program.mainStation.echologs.url, 
                                HttpUtility.UrlEncode(Program.mainStation.nowplaying.user), 
                                HttpUtility.UrlEncode(Program.mainStation.nowplaying.pass),
                                HttpUtility.UrlEncode(date())
                                ), file));
                        }

                        EchoLogging.Logging.Info("Sent Echo logs to RENRONOR: {0}", file);
                    }
                    catch (Exception ex)
                    {
                        EchoLogging.Logging.Error("Error trying to send Echo log files to RENRONOR: {0}", ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                EchoLogging.Logging.Error("Error dealing with Echo log files to RENRONOR: {0}", ex.ToString());
            }
        }

        public static void compressFile(String file)
        {
            try
            {
                // The log is opened first, read-only and shared with the logger that may still
                // write it, so a log that cannot be opened leaves an earlier .gz as it was.
                // FileMode.Create replaces an earlier .gz. The nested usings dispose the
                // GZipStream before outfs, so the gzip trailer is written before the file closes.
                using (FileStream inputfs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (FileStream outfs = new FileStream(file + ".gz", FileMode.Create))
                    {
                        using (GZipStream zipStream = new GZipStream(outfs, CompressionMode.Compress))
                        {
                            byte[] buffer = new byte[inputfs.Length];
                            inputfs.Read(buffer, 0, buffer.Length);
                            zipStream.Write(buffer, 0, buffer.Length);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                EchoLogging.Logging.Error("Error trying to compress file: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Shifted 15 minutes back so ticks just after midnight still finish the previous day: at
        /// 00:10 this returns the previous date, and at 00:20 the current one.
        /// </summary>
        public static String date()
        {
            DateTime date = DateTime.Now;
            date = date.AddMinutes(-15);
            return date.ToString("yyyy-MM-dd");
        }

        public static String[] logFiles(String date)
        {
            return logFiles(date, "*.txt");
        }

        /// <summary>
        /// Looks in logs\&lt;date&gt;\ relative to the working directory; a missing folder or an
        /// error gives an empty array.
        /// </summary>
        public static String[] logFiles(String date, String wildcard)
        {
            try
            {
                String folder = "logs\\" + date + "\\";

                if (!Directory.Exists(folder))
                {
                    return new String[0];
                }

                return Directory.GetFiles(folder, wildcard);
            }
            catch (Exception ex)
            {
                EchoLogging.Logging.Error("Error getting list of log files to upload: {0}", ex.ToString());
            }

            return new String[0];
        }

        public static String[] logFiles()
        {
            return logFiles(date());
        }
        /// <summary>
        /// Picks only the compressed copies that compressFile writes beside each log.
        /// </summary>
        public static String[] compressedLogFiles()
        {
            return logFiles(date(), "*.txt.gz");
        }
    }
}
