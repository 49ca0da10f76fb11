/*
 * Exposes the takeover queue over HTTP through Nancy routes, and each route answers GET, POST, PUT
 * and DELETE alike. Both queue routes call Takeover.Update first, so a request may trigger a
 * refetch or an automatic rotation before the answer is built. The queue route returns the whole
 * queue as JSON. The winner routes wrap only the head song in an XML message built by the response
 * class below, and fall back to a plain-text error if anything throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Nancy;
using System.Xml.Serialization;
using System.Xml;
using System.IO;
using System.Text;

namespace EchoUI.WebAPI
{   
    /// <summary>
    /// Serializes to a root element named message carrying a type attribute, with the winner and
    /// its song nested as child elements.
    /// </summary>
    [XmlRoot("message")]
    public class NexgenTakeoverResponse
    {
        [XmlAttribute]
        public string type = "success";

        public Winner winner;

        /// <summary>
        /// XmlSerializer needs this parameterless constructor.
        /// </summary>
        public NexgenTakeoverResponse()
        {

        }

        public NexgenTakeoverResponse(FailsafeProxy.Takeover.Queue queue)
        {
            try
            {
                // Winner and song are created before the queue check, so an empty queue still
                // yields a song with single-space fields and reading winner.song.id does not fail.
                this.winner = new Winner();
                this.winner.song = new Winner.Song();

                if (queue != null && queue.Songs != null && queue.Songs.Count > 0)
                {
                    this.winner.song.id = queue.Songs[0].CutID;
                    this.winner.song.artist = queue.Songs[0].Artist;
                    this.winner.song.title = queue.Songs[0].Title;
                }
                else
                {
                    EchoLogging.Logging.Error("Takeover queue appeared to be empty when Nexgen requested a song");
                }
            }
            catch (Exception e)
            {
                EchoLogging.Logging.Error("Error preparing Nexgen Takeover Response: {0}", e.ToString());                
            }

        }


        

        public class Winner
        {
            public class Song
            {
                public string artist = " ";
                public string title = " ";
                public string id = " ";
            }

            public Song song;
        }

    }

    public class TakeoverModule : NancyModule
    {
        public TakeoverModule()
        {
            Get["/"] = Put["/"] = Post["/"] = Delete["/"] = _ =>
            {
                return "Echo Web Service reporting for duty.";
            };


            Get["/takeover_queue"] = Post["/takeover_queue"] = Put["/takeover_queue"] = Delete["/takeover_queue"] = _ =>
            {
                FailsafeProxy.Takeover.Update();

                // CurrentQueue may still be null if no fetch has succeeded yet; it is passed to
                // AsJson as is.
                return Response.AsJson(FailsafeProxy.Takeover.CurrentQueue);
            };

            // The same handler serves both the nested path and the php-style path.
            Get["/nexgen/takeover_winner"] = Post["/nexgen/takeover_winner"] = Put["/nexgen/takeover_winner"] = Delete["/nexgen/takeover_winner"] = Get["/takeover_winner.php"] = Post["/takeover_winner.php"] = Put["/takeover_winner.php"] = Delete["/takeover_winner.php"] = _ =>
            {
                try
                {
                    FailsafeProxy.Takeover.Update();

                    NexgenTakeoverResponse resp = new NexgenTakeoverResponse(FailsafeProxy.Takeover.CurrentQueue);
                    EchoLogging.Logging.Info("Nexgen Takeover Winner Request - Sending '{0}'", resp.winner.song.id);

                    Nancy.Response response = new Nancy.Response();
                    response.ContentType = "text/xml";

                    

                    try
                    {
                        XmlSerializer serializer = new XmlSerializer(resp.GetType());
                        XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
                        // Mapping the empty prefix to the empty namespace keeps the default xsi
                        // and xsd namespace declarations out of the output.
                        namespaces.Add("", "");

                        byte[] content = new byte[] { };
                        
                        using (var stream = new MemoryStream())
                        {
                            using (var writer = new StreamWriter(stream, Encoding.UTF8))
                            {
                                serializer.Serialize(writer, resp, namespaces);
                                // The bytes are copied out while still inside the usings, so the
                                // response delegate below reads a plain array rather than a
                                // disposed stream.
                                content = stream.ToArray();
                            }                            
                        }

                        string xml = System.Text.Encoding.UTF8.GetString(content);
                        EchoLogging.Logging.Debug("Xml for Nexgen:\n{0}", xml);

                        // Nancy runs this delegate later, when it writes the body; errors there
                        // are only logged.
                        response.Contents = (responseStream) =>
                        {
                            try
                            {
                                using (var memStream = new MemoryStream(content))
                                {
                                    memStream.CopyTo(responseStream);
                                }
                            }
                            catch (Exception e)
                            {
                                EchoLogging.Logging.Error("Error creating response stream for nexgen/takeover_winner: {0}", e.ToString());                                
                            }                            
                        };

                        return response;                        
                    }
                    catch (Exception e)
                    {
                        EchoLogging.Logging.Error("Error serializing and creating response stream for nexgen/takeover_winner: {0}", e.ToString());
                    }
                }
                catch (Exception e)
                {
                    EchoLogging.Logging.Error("Error serving nexgen/takeover_winner request: {0}", e.ToString());
                }

                // Reached only when building or serializing the XML throws.
                return Response.AsText("Error. See Echo Error logs");
            };

        }
    }
}
