/*
 * Opens a file and checks the 12-byte RIFF/WAVE header. It then steps chunk by chunk until it
 * finds a cart chunk large enough for the three text fields. The fields come back in a
 * RiffParserResult, which stays empty when no such chunk exists. A file that fails the header
 * check raises RiffParserException, and I/O errors from opening or reading pass to the caller.
 */
using System;
using System.IO;
using System.Text;

namespace Echo
{
    /// <summary>
    /// Reads cut, artist and title from the broadcast cart chunk ("cart", AES46) of a RIFF/WAVE
    /// file: version 4 bytes, then title 64, artist 64 and cut id 64, ASCII.
    /// </summary>
    public class RiffParser
    {
        public static RiffParserResult RENRONORParse(string path)
        {
            RiffParserResult result = new RiffParserResult();
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path), Encoding.ASCII))
            {
                // The length test comes first so the short-circuited reads never run past the end
                // of a tiny file.
                if (reader.BaseStream.Length < 12
                    || new string(reader.ReadChars(4)) != "RIFF"
                    || reader.ReadInt32() < 4
                    || new string(reader.ReadChars(4)) != "WAVE")
                {
                    throw new RiffParserException("Not a RIFF/WAVE file: " + path);
                }

                // Stops when fewer than 8 bytes remain for a chunk header, and also when a skip
                // has moved Position past the end, since the difference is then negative.
                while (reader.BaseStream.Length - reader.BaseStream.Position >= 8)
                {
                    string id = new string(reader.ReadChars(4));
                    long size = reader.ReadUInt32();
                    // Chunk data is padded to an even length, so an odd size skips one more byte:
                    // size 5 read with Position at 20 gives next 26.
                    long next = reader.BaseStream.Position + size + (size % 2);
                    if (id == "cart" && size >= 4 + 64 * 3)
                    {
                        // Skips the 4-byte version field.
                        reader.ReadBytes(4);
                        result.title = cartText(reader.ReadBytes(64));
                        result.artist = cartText(reader.ReadBytes(64));
                        result.cut = cartText(reader.ReadBytes(64));
                        break;
                    }
                    reader.BaseStream.Position = next;
                }
            }
            return result;
        }

        private static string cartText(byte[] field)
        {
            // Strips NUL padding and spaces from both ends of each fixed 64-byte field.
            return Encoding.ASCII.GetString(field).Trim('\0', ' ');
        }
    }

    public class RiffParserResult
    {
        public string cut = "";
        public string artist = "";
        public string title = "";
    }

    public class RiffParserException : System.ApplicationException
    {
        public RiffParserException()
        {
        }

        public RiffParserException(string message)
            : base(message)
        {
        }

        public RiffParserException(string message, Exception inner)
            : base(message, inner)
        {
        }

        public RiffParserException(System.Runtime.Serialization.SerializationInfo info, 
            System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
