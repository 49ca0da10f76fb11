/*
 * Listens for TCP connections from Zetta, handles each client on its own thread, and splits its
 * stream into documents ending in "</ZettaClipboard>". HandleNP selects the log events with status
 * "2" that contain an asset of type "1". It builds an SS32Event for each, with its length in m:ss,
 * and forwards it to NPServer. Two bounded static queues, the last 30 log event IDs and the last 3
 * asset IDs, suppress repeats across all clients, and access is serialized by locking
 * ParsedEvents. Server must run first, because it creates the queues.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Net;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using NLog;

using EchoLogging;

namespace Echo.Zetta
{
	class NowPlaying
	{
		static TcpListener tcpListener;
		static Thread listenThread;
		/// <summary>
		/// Holds up to the last 30 forwarded LogEventIDs.
		/// </summary>
		public static Queue ParsedEvents;
		/// <summary>
		/// Holds up to the last 3 forwarded AssetIDs.
		/// </summary>
		public static Queue SentNowPlaying;

		public static void Server()
		{
			try
			{
				// These capacities are only initial sizes; the limits of 30 and 3 are enforced by
				// the Dequeue checks in HandleNP.
				ParsedEvents = new Queue(30);
				SentNowPlaying = new Queue(3);

				tcpListener = new TcpListener(IPAddress.Parse(Program.mainStation.nowplaying.bindaddress), Program.mainStation.nowplaying.port);
				listenThread = new Thread(new ThreadStart(ListenForClients));
				listenThread.Start();
				Logging.Info("Listening on port {0} for now playing data from Zetta", Program.mainStation.nowplaying.port);
			}
			catch (Exception e)
			{
				Logging.Error("Couldn't listen for now playing data on port {0}:\n{1}", Program.mainStation.nowplaying.port, e.Message);
			}
		}

		public static void stop()
		{
			tcpListener.Stop();
			listenThread.Abort();
		}


		private static void ListenForClients()
		{
			try
			{
				tcpListener.Start();

				while (true)
				{
					//blocks until a client has connected to the server
					TcpClient client = tcpListener.AcceptTcpClient();

					//create a thread to handle communication with connected client
					Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
					clientThread.Start(client);
				}
			}
			catch (Exception e)
			{
				Logging.Error("Error listening for Now Playing information: {0}", e.ToString());
			}
		}

		private static void HandleClientComm(object client)
		{
			TcpClient tcpClient = null;
			try
			{
				tcpClient = (TcpClient)client;
				using (NetworkStream clientStream = tcpClient.GetStream())
				using (StreamReader reader = new StreamReader(clientStream, Encoding.UTF8))
				{
					string input = "";
					// EndOfStream blocks until more data arrives or the client closes.
					while (!reader.EndOfStream)
					{
						int character = reader.Read();
						if (character <= 0) continue;

						input += ((Char)character).ToString();
						if (input.EndsWith("</ZettaClipboard>"))
						{
							HandleNP(input);
							input = "";
						}
					}
				}
			}
			catch (Exception e)
			{
				Logging.Error("Error handling incoming NowPlaying data: {0}", e.Message);
			}

			if (tcpClient != null) tcpClient.Close();
		}

		private static void HandleNP(string xml)
		{
			try
			{
				using (StringReader stringReader = new StringReader(xml))
				{
					XmlReaderSettings settings = new XmlReaderSettings();
					// A document containing a DOCTYPE throws an XmlException, which the outer
					// catch logs, and no external resources are resolved.
					settings.DtdProcessing = DtdProcessing.Prohibit;
					settings.XmlResolver = null;

					using (XmlReader xmlReader = XmlReader.Create(stringReader, settings))
					{
						XPathDocument doc = new XPathDocument(xmlReader);
						XPathNavigator navigator = doc.CreateNavigator();

						// Selects each LogEvent with StatusCode "2" that has, at any depth, an
						// Asset with AssetTypeID "1"; ancestor-or-self climbs back up to that
						// LogEvent, and an event with several such assets is returned once.
						XPathNodeIterator logEvents = navigator.Select("ZettaClipboard/LogEvents/LogEvent[@StatusCode=\"2\"]//Asset[@AssetTypeID=\"1\"]/ancestor-or-self::node()[name()=\"LogEvent\"]");

						// The lock also covers HandleSS32Event, so different clients' events are
						// forwarded one at a time.
						lock (ParsedEvents) // client threads share the queues
						while (logEvents.MoveNext())
						{
							try
							{
								string eventId = logEvents.Current.GetAttribute("LogEventID", "");

								if (ParsedEvents.Contains(eventId)) continue; // I don't know if this would be bad or not, but we don't need to send another event... right?

								// If the AssetID, title, artist or length is missing, .Value
								// throws; the inner catch then skips the event without recording
								// it.
								string assetId = logEvents.Current.SelectSingleNode(".//Asset/@AssetID").Value;

								string title = logEvents.Current.SelectSingleNode(".//Asset/@Title").Value;
								string artist = logEvents.Current.SelectSingleNode(".//Artist/@Name").Value;


								// A repeated asset is skipped and is not recorded in ParsedEvents.
								if (SentNowPlaying.Contains(assetId))
								{
									Logging.Warn("Got now playing entry ({2}) {0} - {1} a second time, which should not have happened", artist, title, assetId);
									NLog.LogManager.GetCurrentClassLogger().Debug(xml);
									continue;
								}

								string cartLength = logEvents.Current.SelectSingleNode(".//Resource/@Length").Value;
								// Drops the fractional seconds, so "215.37" becomes "215".
								if (cartLength.Contains(".")) cartLength = cartLength.Substring(0, cartLength.IndexOf('.'));

								SS32Event evt = new SS32Event();
								evt.CatId = "";
								evt.CutId = assetId;
								evt.Title = title;
								evt.Artist = artist;
								evt.Type = "SONG";
								// On success, 215 gives Floor(3.58) = 3 and 215 % 60 = 35, so the
								// result is "3:35", and 65 gives "1:05"; on failure, the fallback
								// is "3:30".
								int cartLengthSecs = 210;
								if (int.TryParse(cartLength, out cartLengthSecs))
								{
									cartLength = string.Format("{0}:{1:00}", Math.Floor(cartLengthSecs / 60.0), cartLengthSecs % 60);
								}
								else
								{
									cartLength = "3:30";
								}

								evt.Len = cartLength;
								NPServer.HandleSS32Event(evt);
								
								// Drops the oldest entry before adding, keeping at most 30
								// entries.
								if(ParsedEvents.Count == 30) ParsedEvents.Dequeue();
								ParsedEvents.Enqueue(eventId);

								if (SentNowPlaying.Count == 3) SentNowPlaying.Dequeue();
								SentNowPlaying.Enqueue(assetId);

								
							}
							catch (Exception e)
							{
								Logging.Error("Error parsing NowPlaying event: {0}", e.ToString());
								LogManager.GetCurrentClassLogger().Debug("Error XML: {0}", xml);
							}

						}
					}
				}
			}
			catch (Exception e)
			{
				Logging.Error("Error parsing NowPlaying XML: {0}", e.ToString());
			}


		}		
	}
}
