using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Echo.Tests
{
    /// <summary>
    /// File sync as FileSync.setupFromStationConfig starts it. Paths are Windows-style strings, as the
    /// code joins them with backslashes; on Linux each is one literal file name in the working folder.
    /// </summary>
    public class FileSyncTests
    {
        private static FileSyncer Start(StationConfigFileSyncDirectory dir)
        {
            dir.interval = 3600; // only the immediate first pass runs during a test
            Program.mainStation = new Station
            {
                filesync = new StationConfigFileSync { directories = new[] { dir } },
                nowplaying = new StationConfigNowPlaying { user = "station one", pass = "p&w" },
            };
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
                Assert.Equal(@"X:\out\a\song.wav", file.Destination);
                Assert.Equal(@"X:\out\a", file.get_destination_directory());
                Assert.False(file.destination_needs_update()); // no source

                File.WriteAllText(file.Source, "new audio");
                Assert.True(file.destination_needs_update()); // no destination
                Assert.True(file.copy());
                Assert.Equal("new audio", File.ReadAllText(file.Destination));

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
                foreach (string skipped in new[] { @"X:\in\two.wav", @"X:\in\three.wav" })
                {
                    var file = new FileSyncFile(syncer, skipped);
                    Assert.Equal("", file.Destination);
                    Assert.False(file.destination_needs_update());
                }
            }
        }
    }
}
