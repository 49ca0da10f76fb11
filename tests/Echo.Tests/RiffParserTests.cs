/*
 * Builds small RIFF/WAVE files in memory and checks three cases of RiffParser.RENRONORParse: it
 * returns the cut, artist and title of a cart chunk; it throws RiffParserException for a file that
 * is not RIFF; and it returns an empty cut when the file has no cart chunk. Each file is written
 * into a TempDir, so the bare file names resolve against a fresh working folder.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Echo.Tests
{
    public class RiffParserTests
    {
        [Fact]
        public void ReadsCartChunkAndRejectsNonRiff()
        {
            using (var dir = new TempDir())
            {
                File.WriteAllBytes("song.wav", Wave.WithCart("Title One", "Artist One", "12345"));
                RiffParserResult r = RiffParser.RENRONORParse("song.wav");
                // The three fields are compared as one array so a failure shows them all at once;
                // the order here is cut, artist, title, which is the reverse of the order WithCart
                // writes them.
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
            // These are the 16 bytes of the fmt body in the standard WAVE layout: PCM format tag
            // 1, one channel, sample rate 8000, byte rate 8000, block align 1 and 8 bits per
            // sample.
            w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
            if (title != null)
            {
                // The declared size is 296 bytes: 4 for the version text, three 64-byte text
                // fields and the 100 zero bytes written after them.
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
            // The RIFF size is the length of everything after the size field, "WAVE" tag included,
            // so the 8-byte outer header is not counted.
            f.Write(Encoding.ASCII.GetBytes("RIFF")); f.Write((int)body.Length); f.Write(body.ToArray());
            return file.ToArray();
        }
    }
}
