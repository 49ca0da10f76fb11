/*
 * Holds a four-character placeholder code as a two-digit hour and a two-digit sequence, and saves
 * it to last_placeholder.txt through FileOps.async. The string properties parse into the int
 * fields and format back out of them, so "0712" gives hour 7 and seq 12 and reads back as "0712".
 */
using System;
using System.IO;
using EchoLogging;

namespace Echo
{
    class LastPlaceholder
    {
        public int _hour;
        public int _seq;

        public static string filename = "last_placeholder.txt";

        public string hour
        {
            get
            {
                return _hour.ToString().PadLeft(2, '0');
            }
            set
            {
                _hour = Int32.Parse(value);
            }
        }
        public string seq
        {
            get
            {
                return _seq.ToString().PadLeft(2, '0');
            }
            set
            {
                _seq = Int32.Parse(value);
            }
        }

        public string placeholder
        {
            get
            {
                return hour + seq;
            }
            set
            {
                // The value needs at least four characters or Substring throws, and non-digit
                // pairs make Int32.Parse throw.
                hour = value.Substring(0, 2);
                seq = value.Substring(2, 2);
            }
        }

        public LastPlaceholder(string placeholder)
        {
            this.placeholder = placeholder;
        }

        public void SaveToFile()
        {
            FileOps.async(500, 20, delegate(object obj)
            {
                // An hour or seq above 99 gives a code longer than four characters, and such a
                // code is not written.
                if (placeholder.Length != 4)
                {
                    return;
                }
                using (StreamWriter sw = File.CreateText(filename))
                {
                    sw.Write(placeholder);
                }
            }, placeholder, null);
        }
    }
}
