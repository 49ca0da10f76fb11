// Stand-in for the WideOrbit play-out system, a host this machine lacks. It speaks the XML that
// GARVEVEX.WideOrbit.WO sends (requests POSTed to /ras/<category>, notifications fetched from
// /ras/notifications/PlaylistNotificationTopic), computes every answer from its data folder and
// records what it receives. Run: mono WideOrbit.exe <port> <dataDir>; tests: Server.Start/Stop.
//
// Data folder (<dataDir>), read on every request. Fields are separated by '|' (blanks around them
// are ignored); blank lines and lines starting with # are skipped.
//   station.txt    first line: the station name (wideorbit.xml StationId); then one category a
//                  line: name | mediaType (song, spot, ...).
//   inventory.txt  one cart a line: category | cart | title | artist | length in seconds.
//   playlists/<yyyy-MM-dd>.txt  that date's playlist, one entry a line in play order:
//                  id | HH:mm:ss | status | play | category | cart   a playable entry (title, artist
//                                                                    and length from the inventory)
//                  id | HH:mm:ss | status | memo | note1             a memo entry; note1 is the command
//                  Prev/next ids are those of the neighbouring lines; the playlist id is the date
//                  as yyyyMMdd. Deletes, inserts and plays rewrite the file (comments are not kept).
// Written by the stand-in:
//   received/requests.log  one line a request: "time | verb | url | body on one line"; a
//                  notification poll is recorded only when it hands out a notification (shown as body).
//
// Requests (root element names as WO sends them):
//   POST /ras/configuration getAllRadioStationsRequest -> getAllRadioStationsReply.
//   POST /ras/playlist getScheduleByDateRequest (radioStationName, date) -> getScheduleByDateReply.
//        deleteSequentialEntryRequest / insertSequentialEntryRequest (playlistId, beforeEntryId =
//        the entry before, afterEntryId = the entry after, entriesToDelete/entryId or
//        entriesToInsert/playableEntry with category and cart) -> <...Reply><status>: Success, and a
//        deletePlaylistEntryNotification / insertSequentialEntryNotification is queued; another
//        status when the ids do not line up or a cart is not in the inventory. Inserted entries get
//        new ids, status Scheduled, and the time of the entry before plus its length.
//   POST /ras/inventory getMediaAssetRequest (category, cartName) -> getMediaAssetReply with status
//        Success when the cart is in the inventory (case-insensitive), else AssetNotFound.
//   GET  /ras/notifications/PlaylistNotificationTopic -> the next queued notification, or an empty
//        body after one second.
//   POST /control/play?id=<entryId>[&date=yyyy-MM-dd]  the entry becomes Playing (one playing before
//        becomes Played) and an entryStatusNotification (newStatus Started) is queued.
//   POST /control/notify?type=<name>Notification[&date=yyyy-MM-dd][&id=<entryId>,...]  queues that
//        playlist notification for the date, as WideOrbit does after the log was edited (edit the
//        playlist file first); the given entries go in affectedEntries.
// Dates default to today.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace WideOrbitStub
{
    public static class Server
    {
        static HttpListener listener;
        static string data;
        static uint lastId;
        static readonly object sync = new object();
        static readonly Queue<string> notifications = new Queue<string>();

        class Entry
        {
            public uint Id, Time;
            public string Status, Kind, Category = "", Cart = "", Note1 = "";
        }

        public static void Start(int port, string dataDir)
        {
            data = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(Path.Combine(data, "received"));
            lock (notifications) notifications.Clear();
            lastId = 0;
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            listener.BeginGetContext(Accept, listener);
        }

        static void Accept(IAsyncResult ar)
        {
            var own = (HttpListener)ar.AsyncState;
            HttpListenerContext c;
            try { c = own.EndGetContext(ar); own.BeginGetContext(Accept, own); }
            catch (Exception) { return; }
            Handle(c);
        }

        public static void Stop()
        {
            if (listener == null) return;
            listener.Close();
            listener = null;
            lock (notifications) { notifications.Clear(); Monitor.PulseAll(notifications); }
        }

        static void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            int status = 200;
            string answer;
            try
            {
                string body;
                using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                string path = req.Url.AbsolutePath.TrimEnd('/');
                var query = System.Web.HttpUtility.ParseQueryString(req.Url.Query);
                if (path == "/ras/notifications/PlaylistNotificationTopic")
                {
                    answer = NextNotification();
                    if (answer != "") Record(req, answer);
                }
                else
                {
                    Record(req, body);
                    lock (sync)
                    {
                        if (path.StartsWith("/control/")) answer = Control(path.Substring(9), query);
                        else answer = Ras(path, XElement.Parse(body));
                    }
                }
                if (answer == null) { status = 404; answer = "not found"; }
            }
            catch (Exception e)
            {
                status = 500;
                answer = e.ToString();
            }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "text/xml; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception) { }
        }

        static string Ras(string path, XElement req)
        {
            string name = req.Name.LocalName;
            string[] station = Lines("station.txt").FirstOrDefault() ?? new[] { "" };
            XElement reply;
            if (path == "/ras/configuration" && name == "getAllRadioStationsRequest")
            {
                reply = new XElement("getAllRadioStationsReply", new XElement("radioStations", new XElement("radioStation",
                    new XElement("stationName", station[0]),
                    new XElement("categories", Lines("station.txt").Skip(1).Select(c =>
                        new XElement("category", new XElement("name", c[0]), new XElement("mediaType", c[1])))))));
            }
            else if (path == "/ras/inventory" && name == "getMediaAssetRequest")
            {
                bool found = Cart((string)req.Element("category"), (string)req.Element("cartName")) != null;
                reply = new XElement("getMediaAssetReply", new XElement("status", found ? "Success" : "AssetNotFound"));
            }
            else if (path == "/ras/playlist" && name == "getScheduleByDateRequest")
            {
                string date = ((string)req.Element("date")).Trim();
                List<Entry> list = ((string)req.Element("radioStationName")).Trim() == station[0] ? Load(date) : null;
                if (list == null) return Status("getScheduleByDateReply", "ScheduleNotFound");
                reply = new XElement("getScheduleByDateReply", new XElement("schedule", new XElement("date", date),
                    new XElement("sequentialEntries", list.Select(e => EntryXml(list, e, date)))));
            }
            else if (path == "/ras/playlist" && name == "deleteSequentialEntryRequest")
            {
                string date = DateOf(req);
                List<Entry> list = Load(date);
                var ids = req.Element("entriesToDelete").Elements("entryId").Select(x => (uint)int.Parse(x.Value)).ToList();
                int at = list == null || ids.Count == 0 ? -1 : list.FindIndex(e => e.Id == ids[0]);
                if (at < 0 || at + ids.Count > list.Count || ids.Where((id, k) => list[at + k].Id != id).Any()
                    || !Anchors(list, at, at + ids.Count, req)) return Status("deleteSequentialEntryReply", "EntriesNotSequential");
                list.RemoveRange(at, ids.Count);
                Save(date, list);
                Notify("deletePlaylistEntryNotification", date);
                return Status("deleteSequentialEntryReply", "Success");
            }
            else if (path == "/ras/playlist" && name == "insertSequentialEntryRequest")
            {
                string date = DateOf(req);
                List<Entry> list = Load(date);
                uint before = uint.Parse(((string)req.Element("beforeEntryId")).Trim());
                int at = list == null ? -1 : before == 0 ? 0 : list.FindIndex(e => e.Id == before) + 1;
                if (at < 0 || (before != 0 && at == 0) || !Anchors(list, at, at, req)) return Status("insertSequentialEntryReply", "EntriesNotSequential");
                var added = new List<Entry>();
                foreach (XElement p in req.Element("entriesToInsert").Elements("playableEntry"))
                {
                    string[] c = Cart((string)p.Element("category"), (string)p.Element("cart"));
                    if (c == null) return Status("insertSequentialEntryReply", "AssetNotFound");
                    Entry prev = added.LastOrDefault() ?? (at > 0 ? list[at - 1] : null);
                    uint time = prev == null ? (at < list.Count ? list[at].Time : 0) : prev.Time + Length(prev);
                    added.Add(new Entry { Id = ++lastId, Time = time, Status = "Scheduled", Kind = "play", Category = c[0], Cart = c[1] });
                }
                list.InsertRange(at, added);
                Save(date, list);
                Notify("insertSequentialEntryNotification", date);
                return Status("insertSequentialEntryReply", "Success");
            }
            else return null;
            return Xml(reply);
        }

        static string Control(string verb, System.Collections.Specialized.NameValueCollection q)
        {
            string date = q["date"] ?? DateTime.Today.ToString("yyyy-MM-dd");
            List<Entry> list = Load(date);
            if (list == null) return null;
            if (verb == "play")
            {
                Entry e = list.FirstOrDefault(x => x.Id.ToString() == q["id"]);
                if (e == null) return null;
                string old = e.Status;
                foreach (Entry x in list.Where(x => x.Status == "Playing")) x.Status = "Played";
                e.Status = "Playing";
                Save(date, list);
                Notify("entryStatusNotification", date, new XElement("playlistEntryId", e.Id), new XElement("oldStatus", old),
                    new XElement("newStatus", "Started"), new XElement("millisPlayed", 0),
                    new XElement("categoryName", e.Category), new XElement("cartName", e.Cart));
                return Line(e);
            }
            string type = q["type"] ?? "";
            if (verb != "notify" || !type.EndsWith("Notification")) return null;
            var ids = (q["id"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            return Notify(type, date, q["id"] == null ? null : new XElement("affectedEntries",
                list.Where(e => ids.Contains(e.Id.ToString())).Select(e => EntryXml(list, e, date))));
        }

        /// <summary>The entries just before and just after the range [from, to) must be those named.</summary>
        static bool Anchors(List<Entry> list, int from, int to, XElement req)
        {
            uint before = uint.Parse(((string)req.Element("beforeEntryId")).Trim());
            uint after = uint.Parse(((string)req.Element("afterEntryId")).Trim());
            return before == (from > 0 ? list[from - 1].Id : 0) && after == (to < list.Count ? list[to].Id : 0);
        }

        static XElement EntryXml(List<Entry> list, Entry e, string date)
        {
            int i = list.IndexOf(e);
            var x = new XElement(e.Kind == "memo" ? "memoEntry" : "playableEntry",
                new XElement("id", e.Id), new XElement("playlistId", PlaylistId(date)),
                new XElement("time", new XElement("value", e.Time), new XElement("hours", e.Time / 3600000),
                    new XElement("minutes", e.Time / 60000 % 60), new XElement("seconds", e.Time / 1000 % 60), new XElement("millis", e.Time % 1000)),
                new XElement("status", e.Status), new XElement("deleted", "false"),
                new XElement("prevEntryId", i > 0 ? list[i - 1].Id : 0), new XElement("nextEntryId", i + 1 < list.Count ? list[i + 1].Id : 0),
                new XElement("scheduledLength", Length(e)));
            if (e.Kind == "memo")
            {
                x.Add(new XElement("note1", e.Note1), new XElement("note2", ""));
                return x;
            }
            string[] c = Cart(e.Category, e.Cart) ?? new[] { e.Category, e.Cart, "", "", "0" };
            x.Add(new XElement("playableLength", Length(e)), new XElement("category", e.Category), new XElement("cart", e.Cart),
                new XElement("title", c[2]), new XElement("artist", c[3]));
            return x;
        }

        static string Notify(string type, string date, params XElement[] more)
        {
            bool byName = type == "copyScheduleNotification" || type == "newScheduleNotification";
            string station = (Lines("station.txt").FirstOrDefault() ?? new[] { "" })[0];
            string xml = Xml(new XElement(type, new XElement("playlistId", PlaylistId(date)), new XElement("date", date),
                new XElement(byName ? "stationName" : "radioStation", station), more));
            lock (notifications) { notifications.Enqueue(xml); Monitor.PulseAll(notifications); }
            return xml;
        }

        static string NextNotification()
        {
            lock (notifications)
            {
                if (notifications.Count == 0) Monitor.Wait(notifications, 1000);
                return notifications.Count > 0 ? notifications.Dequeue() : "";
            }
        }

        static List<Entry> Load(string date)
        {
            string file = Path.Combine(data, "playlists", date + ".txt");
            if (!File.Exists(file)) return null;
            var list = Lines(Path.Combine("playlists", date + ".txt")).Select(f => new Entry
            {
                Id = uint.Parse(f[0]), Time = (uint)TimeSpan.Parse(f[1], CultureInfo.InvariantCulture).TotalMilliseconds, Status = f[2],
                Kind = f[3].ToLowerInvariant(), Note1 = f[3].ToLowerInvariant() == "memo" ? f[4] : "",
                Category = f[3].ToLowerInvariant() == "memo" ? "" : f[4], Cart = f[3].ToLowerInvariant() == "memo" ? "" : f[5]
            }).ToList();
            foreach (Entry e in list) lastId = Math.Max(lastId, e.Id);
            return list;
        }

        static void Save(string date, List<Entry> list)
        {
            File.WriteAllLines(Path.Combine(data, "playlists", date + ".txt"), list.Select(Line));
        }

        static string Line(Entry e)
        {
            string time = TimeSpan.FromMilliseconds(e.Time).ToString(@"hh\:mm\:ss");
            return string.Join(" | ", e.Kind == "memo" ? new[] { e.Id.ToString(), time, e.Status, "memo", e.Note1 }
                : new[] { e.Id.ToString(), time, e.Status, "play", e.Category, e.Cart });
        }

        static string[] Cart(string category, string cart)
        {
            return Lines("inventory.txt").FirstOrDefault(c => string.Equals(c[0], (category ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals(c[1], (cart ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }

        static uint Length(Entry e)
        {
            string[] c = e.Kind == "memo" ? null : Cart(e.Category, e.Cart);
            return c == null ? 0 : (uint)(double.Parse(c[4], CultureInfo.InvariantCulture) * 1000);
        }

        static string DateOf(XElement req)
        {
            return DateTime.ParseExact(((string)req.Element("playlistId")).Trim(), "yyyyMMdd", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd");
        }

        static string PlaylistId(string date)
        {
            return date.Replace("-", "");
        }

        static List<string[]> Lines(string name)
        {
            string file = Path.Combine(data, name);
            if (!File.Exists(file)) return new List<string[]>();
            return File.ReadAllLines(file).Where(l => l.Trim() != "" && !l.TrimStart().StartsWith("#"))
                .Select(l => l.Split('|').Select(f => f.Trim()).ToArray()).ToList();
        }

        static string Status(string reply, string status)
        {
            return Xml(new XElement(reply, new XElement("status", status)));
        }

        static string Xml(XElement x)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + x.ToString();
        }

        static void Record(HttpListenerRequest req, string body)
        {
            lock (sync)
                File.AppendAllText(Path.Combine(data, "received", "requests.log"), string.Join(" | ", DateTime.Now.ToString("o"),
                    req.HttpMethod, req.Url.ToString(), Regex.Replace(body, @"\s*[\r\n]+\s*", " ").Trim()) + "\n");
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: mono WideOrbit.exe <port> <dataDir>");
                return 2;
            }
            Server.Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("WideOrbit stand-in on http://127.0.0.1:{0}/ over {1}", args[0], Path.GetFullPath(args[1]));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
