/*
 * Starts the desktop application as a single instance and reports unhandled exceptions to a remote
 * crash endpoint. Main registers the crash handler first and moves the working directory to the
 * executable's folder. It then takes named mutexes keyed on the executable path and on the
 * station's old API key before running the main form. report_exception gathers the exception,
 * version, working directory, config files and a file listing into a form post. Each optional
 * piece is guarded, so one failure does not stop the upload.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.IO;

namespace EchoUI
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            try
            {
                // Relative file names read later, such as station.xml and NLog.config in
                // report_exception, resolve against this folder.
                Directory.SetCurrentDirectory(Path.GetDirectoryName(Application.ExecutablePath));                                                
            }
            catch (Exception e)
            {
                try
                {
                    EchoLogging.Logging.Error("Couldn't set working directory: {0}", e.ToString());
                }
                catch (Exception) { }
            }

            

            bool createdNew;

            // Backslashes are replaced because Windows reads a backslash in a mutex name as a
            // namespace prefix separator.
            Mutex pathMutex = new Mutex(true, "RENRONOR.Echo:" + Application.ExecutablePath.Replace("\\", "_"), out createdNew);
            Mutex keyMutex = null;

            if (createdNew)
            {
                try
                {
                    global::Echo.Station station = global::Echo.Program.GetStationConfig();

                    string key = station.get_old_api_key();
                    if (key != null && key != "")
                    {
                        // This overwrites createdNew, so a second copy installed in another folder
                        // but using the same key is also refused; with no key or a config error,
                        // only the path mutex decides.
                        keyMutex = new Mutex(true, "RENRONOR.Echo:" + key, out createdNew);
                    }
                }
                catch (Exception) { }
            }


            if (!createdNew)
            {
                MessageBox.Show("Another instance of RENRONOR.Echo is already running!\n\n"
                    + "You must quit that instance before running another.", "RENRONOR.Echo already running");
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Echo());

            // Keeps both mutexes reachable until the form closes, so they are not collected and
            // released while the app runs.
            GC.KeepAlive(pathMutex);
            if (keyMutex != null)
            {
                GC.KeepAlive(keyMutex);
            }
        }

        public static void report_exception(Exception e)
        {
            try
            {
                MessageBox.Show("Unhandled exception. Sending to RENRONOR: \n\n" + e.ToString());

                System.Collections.Specialized.NameValueCollection data = new System.Collections.Specialized.NameValueCollection();
                System.Net.WebClient client = new System.Net.WebClient();
                // A null proxy sends the report directly, bypassing any system proxy setting.
                client.Proxy = null;

                data.Add("client", "Echo");
                data.Add("exception", e.ToString());
                data.Add("version", Application.ProductVersion);
                data.Add("working_dir", Environment.CurrentDirectory);

                

                // Read from the working directory that Main set, so these files are found beside
                // the executable.
                if (File.Exists("station.xml"))
                {
                    try
                    {
                        data.Add("config_station", System.IO.File.ReadAllText("station.xml"));
                    }
                    catch (Exception)
                    {

                    }

                }

                if (File.Exists("NLog.config"))
                {
                    try
                    {
                        data.Add("config_nlog", System.IO.File.ReadAllText("NLog.config"));
                    }
                    catch (Exception)
                    {

                    }
                   

                }

                try
                {
                    if (Configuration.DownloadedXML != null && Configuration.DownloadedXML != "")
                    {
                        data.Add("downloaded_xml", Configuration.DownloadedXML);
                    }
                }
                catch (Exception)
                {

                }

                try
                {
                    string filelist = "";
                    string[] files = Directory.GetFiles(Environment.CurrentDirectory);

                    foreach (string file in files)
                    {
                        filelist += file + "\n";
                    }

                    data.Add("working_files", filelist);
                }
                catch (Exception) { }

                // The outer catch swallows upload and dialog failures, so the exception handler
                // itself does not throw.
                client.UploadValues("https://crash-reports.example/ss32/crash.php", data);
            }
            catch (Exception)
            {
            }
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            report_exception((Exception)e.ExceptionObject);
        }
    }
}
