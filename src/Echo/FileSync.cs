/*
 * Copies files from configured source folders to output folders and keeps the destinations up to
 * date. setupFromStationConfig turns each configured directory into FileSyncerOptions and a
 * FileSyncer, which runs CopyFiles once on a new thread and again on every timer tick. CopyFiles
 * gets its list from a source folder scan or, when an RCS dump is set, from the dump's songs;
 * those songs are also written to the local songs table and passed to SongSync. Each entry is a
 * FileSyncFile that works out its destination and copies itself, and the static processing and
 * last_process fields are shared by all syncers so one pass copies at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using System.Threading;
using System.Text.RegularExpressions;
using EchoLogging;
using Echo.RCSXml;
using System.Data.SQLite;

namespace Echo
{
    class FileSync
    {
        /// <summary>
        /// True while a CopyFiles pass runs; tested and set under a lock on Syncers, and cleared at
        /// the end of a pass that completes or fails.
        /// </summary>
        public static bool processing = false;
        /// <summary>
        /// When the running pass started or last finished a file; a pass that has not moved it for
        /// five minutes can be taken over.
        /// </summary>
        public static DateTime last_process;

        /// <summary>
        /// Every syncer created, and also the lock object for the two fields above.
        /// </summary>
        public static List<FileSyncer> Syncers = new List<FileSyncer>();

        public static FileSyncer create(FileSyncerOptions options)
        {
            FileSyncer syncer = new FileSyncer(options);

            Syncers.Add(syncer);

            return syncer;
        }

        /// <summary>
        /// Matches the ParameterizedThreadStart signature; an argument that is not
        /// FileSyncerOptions throws InvalidCastException.
        /// </summary>
        public static void create(object obj)
        {
            FileSyncerOptions options = (FileSyncerOptions)obj;
            create(options);
        }

        /// <summary>
        /// Does nothing when file sync is missing or lists no directories; an error in one
        /// directory is logged and the remaining ones are still set up.
        /// </summary>
        public static void setupFromStationConfig()
        {
            try
            {
                // make sure file sync is enabled and that we have directories to sync
                if (Program.mainStation.filesync == null || Program.mainStation.filesync.directories.Length < 1)
                {
                    return;
                }

                // enumerate filesync directories
                foreach (StationConfigFileSyncDirectory syncDir in Program.mainStation.filesync.directories)
                {
                    try
                    {
                        // create sync directory
                        FileSyncerOptions syncOptions = new FileSyncerOptions();
                        syncOptions.SourceDirectory     = syncDir.input;
                        syncOptions.SourceExtension     = syncDir.input_extension;
                        syncOptions.OutputDirectory     = syncDir.output;
                        syncOptions.OutputExtension     = syncDir.output_extension;
                        // These flags are strings in the config, and only "1" turns them on.
                        syncOptions.Recursive           = syncDir.recursive == "1";
                        syncOptions.RiffParsing         = syncDir.riff_parsing == "1";

                        // Intervals of 30 seconds or less keep the default WatchRate of 10, so 20
                        // gives 10 seconds while 45 gives 45.
                        if(syncDir.interval > 30)
                        {
                            syncOptions.WatchRate       = syncDir.interval;
                        }

                        syncOptions.RCSDump = syncDir.rcs_dump;
                        // Lower-cased because the RCS code compares it with "gselector40".
                        syncOptions.RCSVersion = syncDir.rcs_version.ToLower();

                        create(syncOptions);
                    }
                    catch(Exception ex)
                    {
                        Logging.Error("Error setting up File Sync from config: {0}", ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Error setting up File Sync from config: {0}", ex.ToString());
            }
        }
    }

    class FileSyncerOptions
    {
        public string SourceDirectory;
        /// <summary>
        /// The default * gives the search pattern *.*.
        /// </summary>
        public string SourceExtension = "*";
        public string OutputDirectory;
        public string OutputExtension;
        public bool Recursive;
        public bool RiffParsing;
        /// <summary>
        /// Seconds between timer passes.
        /// </summary>
        public int WatchRate = 10;

        /// <summary>
        /// A non-empty value switches file discovery to the RCS dump, which is passed as given to
        /// GetSongs.
        /// </summary>
        public string RCSDump = "";
        public string RCSVersion = "";
    }

    class FileSyncer
    {
        public FileSyncerOptions Options;
        /// <summary>
        /// Starts a repeating timer and an immediate first pass, then logs the setup. WatchRate 10
        /// gives a tick every 10000 ms. Both run CopyFiles on other threads, so the first pass and
        /// an early tick can overlap, and the processing flag keeps them apart.
        /// </summary>
        public FileSyncer(FileSyncerOptions options)
        {
            try
            {
                Options = options;

                System.Timers.Timer timer = new System.Timers.Timer(Options.WatchRate * 1000);
                timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
                timer.Start();

                Thread thread = new Thread(new ParameterizedThreadStart(thread_copy));
                thread.Start(this);

                Logging.Info("Syncing files ({0})\n From: {1}\n   To: {2}",
                    (Options.Recursive ? "Recursive" : "Non-Recursive"),
                    Options.SourceDirectory + "\\*." + Options.SourceExtension,
                    Options.OutputDirectory + "\\*." + Options.OutputExtension
                );
            }
            catch (Exception ex)
            {
                Logging.Error("Error creating File Syncer: {0}", ex.ToString());
            }
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            CopyFiles();
        }

        public static void thread_copy(object o)
        {
            FileSyncer syncer = (FileSyncer)o;

            syncer.CopyFiles();
        }

        /// <summary>
        /// Returns at once while another pass holds the processing flag and has moved last_process
        /// within five minutes. Otherwise it claims the flag, copies each listed file through
        /// FileOps.sync and clears the flag at the end.
        /// </summary>
        public void CopyFiles()
        {
            try
            {
                DateTime startTime;
                lock (FileSync.Syncers)
                {
                    if (FileSync.processing)
                    {
                        if (DateTime.Now.Subtract(FileSync.last_process).TotalMinutes < 5)
                        {
                            // Returning here skips the final reset, so the flag stays with the
                            // pass that owns it.
                            return;
                        }
                    }

                    // This also takes over a pass that has stalled five minutes or more; the older
                    // pass sees last_process change and stops after its current file.
                    startTime = FileSync.last_process = DateTime.Now;
                    FileSync.processing = true;
                }

                Logging.Info("Getting list of files to sync");

                List<FileSyncFile> filesToCopy = GetFilesToCopy();

                foreach (FileSyncFile file in filesToCopy)
                {
                    try
                    {
                        // Up to 20 attempts 500 ms apart. A failed copy throws so sync tries
                        // again, and with no handler the failures show only in copy's own log. The
                        // false result after the last try is ignored and the loop moves on.
                        FileOps.sync(500, 20, (object o) =>
                        {
                            FileSyncFile syncFile = (FileSyncFile)o;

                            if (syncFile.destination_writeable())
                            {
                                if (syncFile.copy())
                                {
                                    Logging.Info("File copied from: {0}\n to: {1}", syncFile.Source, syncFile.Destination);
                                }
                                else
                                {
                                    throw new Exception("");
                                }
                            }
                        }, file, null);

                        // A changed last_process means another pass took over, so this one leaves
                        // without touching the flag, which now belongs to that pass.
                        if (startTime != FileSync.last_process)
                        {
                            return;
                        }

                        // Refreshed after each file so a long pass that keeps making progress is
                        // not taken over.
                        startTime = FileSync.last_process = DateTime.Now;
                    }
                    catch (Exception ex)
                    {
                        Logging.Error("Error syncing file: {0}", ex.ToString());
                    }
                }
            }
            catch(Exception ex)
            {
                Logging.Error("Error copying files for sync: {0}", ex.ToString());
            }

            Logging.Info("Done syncing list of files");
            // Reached after a full run or an exception, but not after either early return.
            FileSync.processing = false;
        }

        /// <summary>
        /// The result holds only files whose destination is missing or stale; after a scan error
        /// the list built so far is returned.
        /// </summary>
        public List<FileSyncFile> GetFilesToCopy()
        {
            if (Options.RCSDump != "")
            {
                return GetRCSFilesToCopy();
            }
            else
            {
                List<FileSyncFile> files = new List<FileSyncFile>();

                try
                {
                    // get list of source filenames to copy
                    String[] filenames = GetFilenamesToCopy();

                    foreach (String filename in filenames)
                    {
                        // build file object
                        FileSyncFile file = new FileSyncFile(this, filename);

                        // add file object to list of files to copy if destination needs updated
                        if (file.destination_needs_update())
                        {
                            files.Add(file);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.Error("Error retrieving files to sync: {0}", ex.ToString());
                }

                return files;
            }
        }

        public String[] GetFilenamesToCopy()
        {
            // Extension mp3 gives *.mp3. A missing folder throws, and GetFilesToCopy logs it.
            return Directory.GetFiles(Options.SourceDirectory, "*." + Options.SourceExtension, (Options.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));
        }

        /// <summary>
        /// Reads songs from the RCS dump and records them in the songs table, collecting new or
        /// changed songs for SongSync. It then maps each song's ID pair to a source file and keeps
        /// the files whose destination needs an update. Any error is logged and the files gathered
        /// so far are returned.
        /// </summary>
        public List<FileSyncFile> GetRCSFilesToCopy()
        {
            List<FileSyncFile> files = new List<FileSyncFile>();

            try
            {
                List<Song> songs;
                // use correct selector constructor
                if (Options.RCSVersion == "gselector40")
                {
                    // Only the exact lower-cased value gselector40 picks this reader; any other
                    // value uses the default one.
                    songs = Echo.RCS.GSelector40.Selector.GetSongs(Options.RCSDump);
                }
                else
                {
                    songs = Echo.RCS.Selector.GetSongs(Options.RCSDump);
                }

                List<Song> songsToUpdate = new List<Song>();
                // build database objects
                DB database = new DB();
                SQLiteCommand insertCommand = database.db.CreateCommand();
                // All inserts and updates share one transaction, committed only after every song
                // has been processed; an error rolls it back and the connection is closed.
                SQLiteTransaction transaction = database.db.BeginTransaction();

                // insert statement for new songs
                insertCommand.CommandText = "INSERT OR IGNORE INTO songs (cut, artist, title, guid, length) VALUES (@cut, @artist, @title, @guid, @length)";
                // Parameters are created once with placeholder values and refilled for each song,
                // so both commands are reused for the whole loop.
                insertCommand.Parameters.AddWithValue("@cut", "");
                insertCommand.Parameters.AddWithValue("@artist", "");
                insertCommand.Parameters.AddWithValue("@title", "");
                insertCommand.Parameters.AddWithValue("@guid", "");
                insertCommand.Parameters.AddWithValue("@length", "");

                // update statement for old songs with changed properties
                SQLiteCommand updateCommand = database.db.CreateCommand();
                // Only a changed title, artist or guid updates a row; a changed length alone
                // leaves both the row and songsToUpdate as they are.
                updateCommand.CommandText = "UPDATE songs SET artist = @artist, title = @title, guid = @guid, length = @length WHERE cut = @cut AND (title != @title OR artist != @artist OR guid != @guid)";
                updateCommand.Parameters.AddWithValue("@cut", "");
                updateCommand.Parameters.AddWithValue("@artist", "");
                updateCommand.Parameters.AddWithValue("@title", "");
                updateCommand.Parameters.AddWithValue("@guid", "");
                updateCommand.Parameters.AddWithValue("@length", "");

                try
                {
                    // enumerate RCS songs
                    foreach (Song song in songs)
                    {
                        insertCommand.Parameters["@cut"].Value = song.ID.Trim();
                        insertCommand.Parameters["@artist"].Value = song.Artist.Trim();
                        insertCommand.Parameters["@title"].Value = song.title.Trim();
                        insertCommand.Parameters["@guid"].Value = song.guid.Trim();
                        // Length in hundredths, truncated: a totalTime of 215.378 gives 21537.
                        insertCommand.Parameters["@length"].Value = (int)(song.totalTime * 100);

                        // insert this new song
                        int results = insertCommand.ExecuteNonQuery();

                        // if there were 0 rows affected, try updating
                        if (results < 1)
                        {
                            // Reached when INSERT OR IGNORE changed no row because a constraint
                            // rejected it; the update then runs with the same values.
                            updateCommand.Parameters["@cut"].Value = song.ID.Trim();
                            updateCommand.Parameters["@artist"].Value = song.Artist.Trim();
                            updateCommand.Parameters["@title"].Value = song.title.Trim();
                            updateCommand.Parameters["@guid"].Value = song.guid.Trim();
                            updateCommand.Parameters["@length"].Value = (int)(song.totalTime * 100);

                            int updateResults = updateCommand.ExecuteNonQuery();

                            if (updateResults > 0)
                            {
                                songsToUpdate.Add(song);
                            }
                        }
                        else
                        {
                            // A freshly inserted song is also passed on to SongSync.
                            songsToUpdate.Add(song);
                        }
                    }

                    // Songs reach SongSync only after this commit; an exception in the loop skips
                    // the commit, the SongSync call and the file list, and lands in the outer
                    // catch.
                    transaction.Commit();
                }
                finally
                {
                    insertCommand.Dispose();
                    updateCommand.Dispose();
                    transaction.Dispose();

                    // Closes the connection DB opened, on success and on failure.
                    database.close();
                }

                if (songsToUpdate.Count > 0)
                {
                    SongSync.updateSongs(songsToUpdate);
                }

                // get list of RCS song filenames to copy
                List<KeyValuePair<string, string>> ids = Echo.RCS.Selector.GetIDPairs(songs);

                // enumerate song idspairs and generate FileSyncFile objects, then add them to the files list
                foreach (KeyValuePair<string, string> idPair in ids)
                {
                    // Pairs come from Echo.RCS.Selector for both versions. The key is the output
                    // name and the value the source, either a full path for gselector40 or a base
                    // name joined as SourceDirectory\value.SourceExtension.
                    string filename;

                    if (Options.RCSVersion == "gselector40")
                    {
                        filename = idPair.Value;
                    }
                    else
                    {
                        filename = Options.SourceDirectory + "\\" + idPair.Value + "." + Options.SourceExtension;
                    }

                    // make sure file exists
                    if (!File.Exists(filename))
                    {
                        // Songs with no file in the source are skipped.
                        continue;
                    }

                    // build file object
                    FileSyncFile file = new FileSyncFile(this, filename);

                    // set output file
                    file.OutputFile = idPair.Key;
                    // Recomputed because the constructor built Destination before OutputFile was
                    // set.
                    file.Destination = file.get_destination();

                    // add file object to list of files to copy if destination needs updated
                    if (file.destination_needs_update())
                    {
                        files.Add(file);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Error retrieving files to sync: {0}", ex.ToString());
            }

            return files;
        }
    }

    /// <summary>
    /// One source file and its target path; Destination is worked out in the constructor and is
    /// empty when no target can be found.
    /// </summary>
    class FileSyncFile
    {
        private FileSyncer Syncer;
        public String Source;
        public String Destination;
        /// <summary>
        /// When set, names the output file in place of the source's own name.
        /// </summary>
        public String OutputFile = "";

        public FileSyncFile(FileSyncer Syncer, String Source)
        {
            this.Syncer = Syncer;

            this.Source = Source;
            this.Destination = get_destination();
        }

        public bool destination_exists()
        {
            return (File.Exists(Destination));
        }

        /// <summary>
        /// A missing source or an empty Destination means no copy, and a missing destination means
        /// copy. When both files exist the source must be newer and differ in size, so a newer
        /// source of the same 1000 bytes is not copied. Errors are logged and count as no update.
        /// </summary>
        public bool destination_needs_update()
        {
            try
            {
                if(Destination == "")
                {
                    return false;
                }

                if (!File.Exists(Source))
                {
                    return false;
                }

                if (!destination_exists())
                {
                    return true;
                }

                FileInfo src = new FileInfo(Source);
                FileInfo dst = new FileInfo(Destination);

                return src.LastWriteTime.CompareTo(dst.LastWriteTime) > 0 && !(src.Length == dst.Length);
            }
            catch(Exception ex)
            {
                Logging.Error("Error determining if sync file needs updated: {0}", ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Always true, so the copy step in CopyFiles always runs.
        /// </summary>
        public bool destination_writeable()
        {
            return true;
        }

        /// <summary>
        /// Returns false if the source is gone or any step throws. The exception is logged, and
        /// the retry loop sees only false.
        /// </summary>
        public bool copy()
        {
            try
            {
                if (!File.Exists(Source))
                {
                    return false;
                }

                // mkdir
                String destination_directory = get_destination_directory();
                if (!Directory.Exists(destination_directory))
                {
                    // The folder comes from the source's relative folder under OutputDirectory, as
                    // get_destination_directory builds it.
                    Directory.CreateDirectory(destination_directory);
                }

                // wait for file to be readable and copy
                using (File.OpenRead(Source))
                {
                }
                // Opening and closing the source first makes a file still locked by its writer
                // throw, so copy returns false and FileOps.sync retries. The copy overwrites an
                // existing destination.
                File.Copy(Source, Destination, true);

                // wait for file to be readable after copying
                using (File.OpenRead(Source))
                {
                }

                return true;
            }
            catch (Exception ex)
            {
                Logging.Error("Error copying sync file: {0}\n to: {1}\n{2}", Source, Destination, ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Picks the target in one of three ways: OutputFile if set, the cart cut if RiffParsing is
        /// on, or else the source's relative path with the new extension. Any error, including a
        /// file RiffParser rejects, gives "" and so no copy.
        /// </summary>
        public String get_destination()
        {
            try
            {
                String source_directory = Syncer.Options.SourceDirectory;

                // generate destination filename
                String rel_path = Source.Replace(source_directory, "");// relative path to source file

                // use provided output file if we have one
                if (OutputFile != "")
                {
                    // For example, output folder X:\out\ with OutputFile 1234 and extension wav
                    // gives X:\out\1234.wav. The Replace collapses a doubled backslash, but not the
                    // leading pair of a network share path such as \\server\share.
                    return Regex.Replace(Syncer.Options.OutputDirectory + "\\" + OutputFile + "." + Syncer.Options.OutputExtension, @"(?<!^)\\\\", @"\");
                }
                // do riff parsing if needed
                else if (Syncer.Options.RiffParsing)
                {
                    // parse riff header with help from RiffParser class
                    RiffParserResult riff = RiffParser.RENRONORParse(Source);

                    // A WAV without a cut in its cart chunk gets no destination.
                    if (riff.cut == "")
                    {
                        return "";
                    }

                    // Files land directly in OutputDirectory named by their cut, so the source's
                    // subfolder is dropped.
                    return Regex.Replace(Syncer.Options.OutputDirectory + "\\" + riff.cut + "." + Syncer.Options.OutputExtension, @"(?<!^)\\\\", @"\");
                }
                // just replace the extension
                else
                {
                    // Keeps the relative subfolder and swaps the extension, or adds it to a file
                    // without one. For example, source X:\in with X:\in\a\song.mp3 and extension
                    // wav gives OutputDirectory\a\song.wav.
                    return Regex.Replace(Syncer.Options.OutputDirectory + "\\" + Path.ChangeExtension(rel_path, Syncer.Options.OutputExtension), @"(?<!^)\\\\", @"\");
                }
            }
            catch (Exception ex)
            {
            }

            return "";
        }

        /// <summary>
        /// With source folder X:\in, X:\in\a\song.mp3 gives \a\song.mp3, cut at the last backslash
        /// to \a, and then OutputDirectory\a. A file directly in the source folder gives
        /// OutputDirectory followed by a backslash. A relative path with no backslash makes Remove
        /// throw, and the result is "".
        /// </summary>
        public String get_destination_directory()
        {
            try
            {
                String source_directory = Syncer.Options.SourceDirectory;

                // generate destination filename
                String file_rel = Source.Replace(source_directory,"");
                return Regex.Replace(Syncer.Options.OutputDirectory + "\\" + file_rel.Remove(file_rel.LastIndexOf('\\')), @"(?<!^)\\\\", @"\");
            }
            catch (Exception ex)
            {
            }

            return "";
        }
    }
}
