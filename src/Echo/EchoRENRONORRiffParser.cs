using System;

namespace Echo
{
    /// <summary>
    /// Fields start empty; get_destination treats an empty cut as an unusable header and gives the
    /// file no destination.
    /// </summary>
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
