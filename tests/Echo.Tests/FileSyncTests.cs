using System;
using System.IO;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Echo.Tests
{
    /// <summary>
    /// File sync as FileSync.setupFromStationConfig starts it. Paths are Windows-style strings, as the
    /// code joins them with backslashes; on Linux each is one literal file name in the working folder.
    /// </summary>
    public class FileSyncTests
    {
        /// <summary>
        /// Installs a station whose file sync has this one directory and returns the syncer built
        /// for it. Single() fails if setup made none or more than one. The user and pass hold a
        /// space and an ampersand so SyncWithStandIn can check that they reach the query escaped.
        /// </summary>
        private static FileSyncer Start(StationConfigFileSyncDirectory dir)
        {
            dir.interval = 3600; // only the immediate first pass runs during a test
            Program.mainStation = new Station
            {
                filesync = new StationConfigFileSync { directories = new[] { dir } },
                nowplaying = new StationConfigNowPlaying { user = "station one", pass = "p&w" },
            };
            // Both are static and outlive a test. Without this reset, state left by an earlier
            // test would be seen here.
            FileSync.processing = false;
            FileSync.Syncers.Clear();
            FileSync.setupFromStationConfig();
            return FileSync.Syncers.Single();
        }

        [Fact]
        public void PlainCopyKeepsSubfolderSwapsExtensionAndCopiesOnlyWhenNeeded()
        {
            using (new TempDir())
            {
                FileSyncer syncer = Start(new StationConfigFileSyncDirectory
                {
                    input = @"X:\in", output = @"X:\out", input_extension = "mp3", output_extension = "wav", recursive = "1",
                });
                var file = new FileSyncFile(syncer, @"X:\in\a\song.mp3");
                // Worked example: the X:\in prefix becomes X:\out, the a subfolder stays, and mp3
                // becomes wav.
                Assert.Equal(@"X:\out\a\song.wav", file.Destination);
                Assert.Equal(@"X:\out\a", file.get_destination_directory());
                Assert.False(file.destination_needs_update()); // no source

                // On Linux this backslash path is one file name, so no folder has to be created
                // first.
                File.WriteAllText(file.Source, "new audio");
                Assert.True(file.destination_needs_update()); // no destination
                Assert.True(file.copy());
                Assert.Equal("new audio", File.ReadAllText(file.Destination));

                // "old audio" has the same 9 bytes as "new audio", while "older audio" has 11.
                // With the destination dated an hour back, only the size decides. A destination
                // newer than the source never needs an update.
                File.WriteAllText(file.Destination, "old audio");
                File.SetLastWriteTime(file.Destination, DateTime.Now.AddHours(-1));
                Assert.False(file.destination_needs_update()); // older, same size
                File.WriteAllText(file.Destination, "older audio");
                File.SetLastWriteTime(file.Destination, DateTime.Now.AddHours(-1));
                Assert.True(file.destination_needs_update()); // older, other size
                File.SetLastWriteTime(file.Destination, DateTime.Now.AddHours(1));
                Assert.False(file.destination_needs_update()); // newer
            }
        }

        /// <summary>
        /// Both leading backslashes of a share path must survive, in the destination and in its
        /// folder.
        /// </summary>
        [Fact]
        public void NetworkShareOutputKeepsItsLeadingDoubleBackslash()
        {
            using (new TempDir())
            {
                FileSyncer syncer = Start(new StationConfigFileSyncDirectory
                {
                    input = @"X:\in", output = @"\\srv\share\out", input_extension = "mp3", output_extension = "wav", recursive = "1",
                });
                var file = new FileSyncFile(syncer, @"X:\in\a\song.mp3");
                Assert.Equal(@"\\srv\share\out\a\song.wav", file.Destination);
                Assert.Equal(@"\\srv\share\out\a", file.get_destination_directory());
            }
        }

        /// <summary>
        /// With riff_parsing the destination is the output folder, the cut and the output
        /// extension, so the a subfolder of one.wav is dropped.
        /// </summary>
        [Fact]
        public void RiffNamingUsesTheCartCutAndSkipsFilesWithoutOne()
        {
            using (new TempDir())
            {
                FileSyncer syncer = Start(new StationConfigFileSyncDirectory
                {
                    input = @"X:\in", output = @"X:\out", input_extension = "wav", output_extension = "wav", riff_parsing = "1",
                });
                File.WriteAllBytes(@"X:\in\a\one.wav", Wave.WithCart("Title One", "Artist One", "12345"));
                File.WriteAllBytes(@"X:\in\two.wav", Wave.WithCart(null, null, null));
                File.WriteAllText(@"X:\in\three.wav", "not a wave file");

                var one = new FileSyncFile(syncer, @"X:\in\a\one.wav");
                Assert.Equal(@"X:\out\12345.wav", one.Destination);
                Assert.True(one.destination_needs_update());
                // A wave without a cut and a file that is no wave both get an empty destination
                // and never need an update, so neither is copied.
                foreach (string skipped in new[] { @"X:\in\two.wav", @"X:\in\three.wav" })
                {
                    var file = new FileSyncFile(syncer, skipped);
                    Assert.Equal("", file.Destination);
                    Assert.False(file.destination_needs_update());
                }
            }
        }

        /// <summary>
        /// The table starts with 1002 under an older title and 1003 as the dump has it, while 1001
        /// is new. All three end up in the table, but only the new and the changed song go into the
        /// CSV and the upload.
        /// </summary>
        [Fact]
        public void RcsDumpFillsTheSongsTableUploadsNewAndChangedSongsAndCopiesMediaById()
        {
            using (var dir = new TempDir())
            {
                SongsDb(new[] { "1002", "Artist Two", "Old Title", "G2", "18000" }, new[] { "1003", "Artist Three", "Same", "G3", "9000" });
                // The declaration says utf-16 to match the bytes Utf16 writes.
                Utf16("rcs.xml", "<Selector xmlns=\"urn:SelectorSchema.xml\">"
                    + RcsSong("1001", "Say &quot;Hi&quot;", "Artist One", "G1", "215.7")
                    + RcsSong("1002", "New Title", "Artist Two", "G2", "180")
                    + RcsSong("1003", "Same", "Artist Three", "G3", "90") + "</Selector>");
                File.WriteAllText(@"in\G1.wav", "audio one"); // G2's and G3's media are missing

                JObject upload = SyncWithStandIn(dir.Path, new StationConfigFileSyncDirectory
                {
                    input = "in", output = "out", input_extension = "wav", output_extension = "mp3", rcs_dump = "rcs.xml",
                });

                // Length is totalTime times 100, so 215.7 gives 21570 and 180 gives 18000. 1003
                // keeps its 9000, and the &quot; entities come back as plain quotes.
                Assert.Equal(new[] { "1001|Artist One|Say \"Hi\"|G1|21570", "1002|Artist Two|New Title|G2|18000", "1003|Artist Three|Same|G3|9000" }, Songs());
                // Fields are quoted and inner quotes are doubled.
                Assert.Equal(new[] { "\"Artist One\",\"Say \"\"Hi\"\"\",\"1001\"", "\"Artist Two\",\"New Title\",\"1002\"" }, File.ReadAllLines("updated_songs.csv"));
                // The upload is the CSV itself, as the server stored it under renronor.
                Assert.Equal(File.ReadAllText("updated_songs.csv"), File.ReadAllText(Path.Combine(dir.Path, "renronor", (string)upload["files"][0])));
                // Media is found by guid and named by song ID, and the content is copied unchanged
                // though the extension becomes mp3. G2.wav does not exist, so 1002 gets no copy.
                Assert.Equal("audio one", File.ReadAllText(@"out\1001.mp3"));
                Assert.False(File.Exists(@"out\1002.mp3"));
            }
        }

        /// <summary>
        /// Songs without a Zetta reference or without media are left out. The guid column takes the
        /// media file name, and runtime is times 100, so 120 gives 12000.
        /// </summary>
        [Fact]
        public void GSelector40DumpNamesSongsByZettaReferenceAndCopiesFromTheMediaFileName()
        {
            using (var dir = new TempDir())
            {
                // No rows, so the songs table starts as the template has it.
                SongsDb();
                Utf16("gselector.xml", "<GSelector xmlns=\"GSelectorSchemaGS\">"
                    + GsSong("Z100", "Gs One", @"media\a.wav", "120")
                    + GsSong(null, "Not In Zetta", @"media\b.wav", "100")
                    + GsSong("Z150", "No Media", null, null)
                    + GsSong("Z200", "Gs Two", @"media\c.wav", "90") + "</GSelector>");
                File.WriteAllText(@"media\a.wav", "gs audio a");
                File.WriteAllText(@"media\b.wav", "gs audio b"); // media\c.wav is missing

                SyncWithStandIn(dir.Path, new StationConfigFileSyncDirectory
                {
                    input = "media", output = "out", input_extension = "wav", output_extension = "wav", rcs_dump = "gselector.xml", rcs_version = "GSelector40",
                });

                Assert.Equal(new[] { @"Z100|Gs Artist|Gs One|media\a.wav|12000", @"Z200|Gs Artist|Gs Two|media\c.wav|9000" }, Songs());
                Assert.Equal(new[] { "\"Gs Artist\",\"Gs One\",\"Z100\"", "\"Gs Artist\",\"Gs Two\",\"Z200\"" }, File.ReadAllLines("updated_songs.csv"));
                Assert.Equal("gs audio a", File.ReadAllText(@"out\Z100.wav"));
                // Each copy is one file named out\... in the working folder, so this lists every
                // copy. b.wav exists but its song has no reference, and c.wav does not exist, so
                // only Z100.wav is copied.
                Assert.Equal(new[] { @"out\Z100.wav" }, Directory.GetFiles(".", @"out\*").Select(Path.GetFileName));
            }
        }

        /// <summary>
        /// Starts the syncer with song_sync.php reaching the RENRONOR stand-in, waits for the first
        /// pass and the upload, and returns the upload as the stand-in recorded it. Requests to
        /// https://stations.example/ are created as plain http to the stand-in (the prefix stays
        /// registered for the process, so a late retry of the upload cannot leave this machine).
        /// </summary>
        private static JObject SyncWithStandIn(string folder, StationConfigFileSyncDirectory syncDir)
        {
            int port = Net.FreePort();
            // Uploads are stored under folder\renronor, where the CSV assert reads them back.
            Renronor.Server.Start(port, Path.Combine(folder, "renronor"));
            try
            {
                StandInRoute.Port = port;
                StandInRoute.Asked = null;
                // The registration stays for the process, so the route reads the port and the
                // asked URI from static fields that each call resets.
                WebRequest.RegisterPrefix("https://stations.example/", new StandInRoute());
                Start(syncDir);
                // SingleOrDefault throws on a second upload, so the first pass must upload exactly
                // once.
                Func<JObject> upload = () => Renronor.Server.Requests().SingleOrDefault(r => (string)r["path"] == "/ss32/song_sync.php");
                // Waiting for processing to end as well means the media copies are done before the
                // asserts run.
                Assert.True(Net.WaitFor(() => upload() != null && !FileSync.processing));
                // The credentials are form-encoded into the query, so the space becomes + and the
                // ampersand %26.
                Assert.Equal("https://stations.example/ss32/song_sync.php?username=station+one&password=p%26w", StandInRoute.Asked.AbsoluteUri);
                return upload();
            }
            finally
            {
                // The server stops even when an assert fails, freeing the port for the next test.
                Renronor.Server.Stop();
            }
        }

        private class StandInRoute : IWebRequestCreate
        {
            public static int Port;
            public static Uri Asked;

            public WebRequest Create(Uri uri)
            {
                Asked = uri;
                // PathAndQuery carries over path and query, so only scheme, host and port change.
                return WebRequest.Create("http://127.0.0.1:" + Port + uri.PathAndQuery);
            }
        }

        private static void SongsDb(params string[][] rows)
        {
            // A fresh copy of the db.s3db beside the assembly, so each test starts from the same
            // table. CodeBase is a URI, hence LocalPath.
            File.Copy(Path.Combine(Path.GetDirectoryName(new Uri(typeof(FileSync).Assembly.CodeBase).LocalPath), "db.s3db"), "db.s3db");
            using (var db = new SQLiteConnection("Data Source=db.s3db"))
            {
                db.Open();
                foreach (string[] row in rows)
                {
                    var insert = new SQLiteCommand("INSERT INTO songs (cut, artist, title, guid, length) VALUES (@0, @1, @2, @3, @4)", db);
                    for (int i = 0; i < row.Length; i++) insert.Parameters.AddWithValue("@" + i, row[i]);
                    insert.ExecuteNonQuery();
                }
            }
        }

        private static string[] Songs()
        {
            // Rows are joined with | and ordered by cut so whole rows can be compared.
            DataTable table = new DB().query("SELECT cut, artist, title, guid, length FROM songs ORDER BY cut");
            return table.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)).ToArray();
        }

        private static void Utf16(string path, string xml)
        {
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-16\"?>" + xml, Encoding.Unicode);
        }

        private static string RcsSong(string id, string title, string artist, string guid, string time)
        {
            // Values are inserted unescaped, so callers pass XML-escaped text such as &quot;.
            return "<Song ID=\"" + id + "\" title=\"" + title + "\" xmlns=\"urn:schemas-rcsworks-com:SongSchema\"><Artist name=\"" + artist
                + "\" /><Media totalTime=\"" + time + "\" ID=\"" + guid + "\" xmlns=\"urn:schemas-rcsworks-com:MediaSchema\" /></Song>";
        }

        private static string GsSong(string zetta, string title, string file, string time)
        {
            // A null zetta omits the reference. A null file omits the whole Media element, runtime
            // included.
            return "<Song ID=\"7\" internalID=\"70\" xmlns=\"SongSchemaGS\">"
                + (zetta == null ? "" : "<ThirdPartyReference type=\"Zetta\" value=\"" + zetta + "\" xmlns=\"PEContentSchemaGS\" />")
                + "<Title name=\"" + title + "\" /><Artist name=\"Gs Artist\" />"
                + (file == null ? "" : "<Media runtime=\"" + time + "\" ID=\"m\" fileName=\"" + file + "\" xmlns=\"PEContentSchemaGS\" />") + "</Song>";
        }
    }
}
