using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Echo.Tests
{
    public class NPServerTests
    {
        [Fact]
        public void Ss32RecordOverLoopbackBecomesEventAndPlaceholderIsSaved()
        {
            using (new TempDir())
            {
                int port = Net.FreePort();
                Program.mainStation = new Station { inboxpath = "RN", nowplaying = new StationConfigNowPlaying { bindaddress = "127.0.0.1", port = port } };
                new NPServer();

                string record = ForwardingServer.get_message_from_song(new SS32Event { CatId = "REN", CutId = "0704", Title = "A Title", Artist = "An Artist", Len = "215" });
                string placeholder = ForwardingServer.get_message_from_song(new SS32Event { CatId = "rn", CutId = "0802", Title = "Slot", Artist = "Echo", Len = "180" });
                Assert.True(Net.WaitFor(() => { using (var c = new TcpClient("127.0.0.1", port)) { var b = Encoding.ASCII.GetBytes(record + placeholder); c.GetStream().Write(b, 0, b.Length); } return true; }));

                Assert.True(Net.WaitFor(() => File.Exists(LastPlaceholder.filename) && File.ReadAllText(LastPlaceholder.filename) == "0802"));
                Assert.Equal("rn", NPServer.lastSong.category);
                Assert.Equal("0802", NPServer.lastSong.cut);
                Assert.Equal(8, NPServer.lastPlaceholder._hour);
                Assert.Equal(2, NPServer.lastPlaceholder._seq);
            }
        }

        [Fact]
        public void ParseRecordTrimsEachFixedWidthField()
        {
            string record = ForwardingServer.get_message_from_song(new SS32Event { CatId = "REN", CutId = "0704", Title = "A Title", Artist = "An Artist", Len = "215" });
            SS32Event e = NPServer.ParseRecord(record.TrimEnd('\0', '\r'));
            Assert.Equal(new[] { "REN", "0704", "SONG", "A Title", "An Artist", "215" }, new[] { e.CatId, e.CutId, e.Type, e.Title, e.Artist, e.Len });
        }
    }

    public class RiffParserTests
    {
        [Fact]
        public void ReadsCartChunkAndRejectsNonRiff()
        {
            using (var dir = new TempDir())
            {
                File.WriteAllBytes("song.wav", Wave.WithCart("Title One", "Artist One", "12345"));
                RiffParserResult r = RiffParser.RENRONORParse("song.wav");
                Assert.Equal(new[] { "12345", "Artist One", "Title One" }, new[] { r.cut, r.artist, r.title });

                File.WriteAllText("plain.wav", "not a wave file at all");
                Assert.Throws<RiffParserException>(() => RiffParser.RENRONORParse("plain.wav"));

                File.WriteAllBytes("nocart.wav", Wave.WithCart(null, null, null));
                Assert.Equal("", RiffParser.RENRONORParse("nocart.wav").cut);
            }
        }
    }

    public static class Wave
    {
        /// <summary>
        /// A small RIFF/WAVE file with a fmt and data chunk, and a cart chunk when a title is given.
        /// </summary>
        public static byte[] WithCart(string title, string artist, string cut)
        {
            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            w.Write(Encoding.ASCII.GetBytes("WAVE"));
            w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16);
            w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
            if (title != null)
            {
                w.Write(Encoding.ASCII.GetBytes("cart")); w.Write(4 + 64 * 3 + 100);
                w.Write(Encoding.ASCII.GetBytes("0101"));
                foreach (string s in new[] { title, artist, cut })
                {
                    w.Write(Encoding.ASCII.GetBytes(s.PadRight(64, '\0')));
                }
                w.Write(new byte[100]);
            }
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(4); w.Write(new byte[4]);
            var file = new MemoryStream();
            var f = new BinaryWriter(file);
            f.Write(Encoding.ASCII.GetBytes("RIFF")); f.Write((int)body.Length); f.Write(body.ToArray());
            return file.ToArray();
        }
    }
}
