// Stand-in for the RENRONOR web service (the maker's back end), which is not rebuilt. It answers
// the station program's requests from a data folder and records everything it receives.
//
// Data folder (<dataDir>), read on every request:
//   configs/<key>.xml     served at GET .../echo_configs/<key>.xml; 404 when missing.
//   songs/<key>.txt       the song update for .../update?key=<key>: one song a line,
//                         "placeholder category cut" (or "placeholder cut" for an empty category).
//   takeover/<key>.txt    while it exists, the update is code 300 with these songs: one a line,
//                         "category cut" (or "cut").
//   queue/<key>.txt       Station.Takeover.QueueAutomation: one cut id a line ("category/cart"); the
//                         first `count` lines (all when no count) are answered.
//   votes/<key>.txt       votes: "category/cart count" a line, summed per cut id. A vote cast with
//                         POST /control/vote?key=<key>&cut=<category/cart> appends "<cut> 1".
//   sessions/<key>.json   the last session posted by Station.VotingSession.Create (its json field,
//                         with "id" set to the previous session's id + 1).
//   Blank lines and lines starting with # are skipped; fields are separated by blanks.
// Written by the stand-in:
//   received/requests.log one JSON object a line per request:
//                         {"time","verb","url","path","query":{},"form":{},"files":[...]}
//   received/files/<n>-<name>  each uploaded file (multipart/form-data), n counting up.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Renronor
{
    public static class Server
    {
        static HttpListener listener;
        static string data;
        static readonly object sync = new object();

        public static void Start(int port, string dataDir)
        {
            data = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(Path.Combine(data, "received", "files"));
            listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + port + "/");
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
        }

        /// <summary>The entries of received/requests.log, oldest first.</summary>
        public static List<JObject> Requests()
        {
            lock (sync)
            {
                string log = Path.Combine(data, "received", "requests.log");
                if (!File.Exists(log)) return new List<JObject>();
                return File.ReadAllLines(log).Where(l => l.Trim() != "").Select(JObject.Parse).ToList();
            }
        }

        static void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            int status = 200;
            string type = "application/json";
            byte[] answer;
            try
            {
                byte[] body;
                using (var ms = new MemoryStream()) { req.InputStream.CopyTo(ms); body = ms.ToArray(); }
                JObject query = Pairs(req.Url.Query.TrimStart('?'));
                JObject form = new JObject();
                var files = new List<string>();
                var fileBodies = new List<byte[]>();
                string ct = req.ContentType ?? "";
                if (ct.StartsWith("multipart/form-data"))
                    Multipart(body, ct.Substring(ct.IndexOf("boundary=") + 9).Trim('"'), form, files, fileBodies);
                else if (ct.StartsWith("application/x-www-form-urlencoded"))
                    form = Pairs(Encoding.UTF8.GetString(body));

                string path = req.Url.AbsolutePath;
                var entry = new JObject
                {
                    ["time"] = DateTime.Now.ToString("o"), ["verb"] = req.HttpMethod, ["url"] = req.RawUrl.StartsWith("http") ? req.RawUrl : req.Url.ToString(),
                    ["path"] = path, ["query"] = query, ["form"] = form, ["files"] = new JArray(files)
                };
                lock (sync) File.AppendAllText(Path.Combine(data, "received", "requests.log"), entry.ToString(Formatting.None) + "\n");

                string key = (string)query["key"] ?? "";
                string last = Path.GetFileNameWithoutExtension(path.TrimEnd('/').Split('/').Last()).ToLowerInvariant();
                if (path.Contains("/echo_configs/"))
                {
                    string file = Path.Combine(data, "configs", Path.GetFileName(path));
                    type = "text/xml";
                    if (File.Exists(file)) answer = File.ReadAllBytes(file);
                    else { status = 404; answer = Encoding.UTF8.GetBytes("no configuration " + Path.GetFileName(path)); }
                }
                else if (query["method"] != null)
                {
                    answer = Json(Api((string)query["method"], key, query, form));
                }
                else if (last == "update")
                {
                    type = "text/xml";
                    answer = Encoding.UTF8.GetBytes(Update(key, query).ToString(SaveOptions.DisableFormatting));
                }
                else if (last.EndsWith("logexport") || last.EndsWith("log_export"))
                {
                    type = "text/plain";
                    answer = fileBodies.Count > 0 ? fileBodies[0] : body;
                }
                else if (path.TrimEnd('/') == "/control/vote")
                {
                    string cut = (string)query["cut"];
                    Append("votes", key + ".txt", cut + " 1");
                    answer = Json(new JObject { ["success"] = true, ["votes"] = Votes(key).TryGetValue(cut, out long n) ? n : 0 });
                }
                else
                {
                    answer = Json(new JObject { ["success"] = true });
                }
            }
            catch (Exception e)
            {
                status = 500;
                type = "text/plain";
                answer = Encoding.UTF8.GetBytes(e.ToString());
            }
            try
            {
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = type;
                ctx.Response.ContentLength64 = answer.Length;
                ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                ctx.Response.Close();
            }
            catch (Exception) { }
        }

        static XElement Update(string key, JObject query)
        {
            string takeover = Path.Combine(data, "takeover", key + ".txt");
            if (File.Exists(takeover))
            {
                var list = Lines(takeover).Select(f => Song(f.Length > 1 ? f[0] : "", f.Last(), null)).ToList();
                return new XElement("data", new XAttribute("code", 300), new XAttribute("message", "Takeover: " + list.Count + " songs"), list);
            }
            var songs = Lines(Path.Combine(data, "songs", key + ".txt"))
                .Select(f => Song(f.Length > 2 ? f[1] : "", f.Last(), f[0])).ToList();
            if (query["full"] != null)
                return new XElement("data", new XAttribute("code", 101), new XAttribute("message", "Full data update"),
                    new XAttribute("date", (string)query["date"] ?? ""), songs);
            return new XElement("data", new XAttribute("code", 200), new XAttribute("message", songs.Count + " songs for " + key), songs);
        }

        static XElement Song(string category, string cut, string placeholder)
        {
            var s = new XElement("song", new XAttribute("category", category), new XAttribute("cut", cut));
            if (placeholder != null) s.Add(new XAttribute("placeholder", placeholder));
            return s;
        }

        static JObject Api(string method, string key, JObject query, JObject form)
        {
            var reply = new JObject { ["success"] = true };
            string sessionFile = Path.Combine(data, "sessions", key + ".json");
            switch (method)
            {
                case "Station.HeartbeatEcho":
                    reply[method] = new JObject { ["server_up"] = true };
                    break;
                case "Station.Takeover.QueueAutomation":
                    int count = int.TryParse((string)form["count"] ?? (string)query["count"], out int c) ? c : 0;
                    var queue = Lines(Path.Combine(data, "queue", key + ".txt")).Select(f => f[0]);
                    reply[method] = new JArray(count > 0 ? queue.Take(count) : queue);
                    break;
                case "Station.VotingSession.Create":
                    JObject session = JObject.Parse((string)form["json"]);
                    session["id"] = File.Exists(sessionFile) ? (int)JObject.Parse(File.ReadAllText(sessionFile))["id"] + 1 : 1;
                    Directory.CreateDirectory(Path.GetDirectoryName(sessionFile));
                    File.WriteAllText(sessionFile, session.ToString());
                    break;
                case "Station.VotingSession.LastActive":
                    if (!File.Exists(sessionFile)) { reply["success"] = false; break; }
                    JObject last = JObject.Parse(File.ReadAllText(sessionFile));
                    Dictionary<string, long> votes = Votes(key);
                    var songs = new JArray();
                    int id = 0;
                    foreach (JObject s in last["songs"] ?? new JArray())
                    {
                        string cut = (string)s["cut_id"] ?? "";
                        songs.Add(new JObject
                        {
                            ["id"] = ++id, ["title"] = s["title"], ["artist"] = s["artist"], ["cut_id"] = cut,
                            ["votes"] = votes.TryGetValue(cut, out long n) ? n : 0
                        });
                    }
                    reply[method] = new JObject { ["start_time"] = last["start_time"], ["id"] = last["id"], ["songs"] = songs };
                    break;
            }
            return reply;
        }

        static Dictionary<string, long> Votes(string key)
        {
            var votes = new Dictionary<string, long>();
            foreach (string[] f in Lines(Path.Combine(data, "votes", key + ".txt")))
            {
                votes.TryGetValue(f[0], out long n);
                votes[f[0]] = n + (f.Length > 1 ? long.Parse(f[1]) : 1);
            }
            return votes;
        }

        static List<string[]> Lines(string file)
        {
            lock (sync)
            {
                if (!File.Exists(file)) return new List<string[]>();
                return File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l != "" && !l.StartsWith("#"))
                    .Select(l => l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)).ToList();
            }
        }

        static void Append(string folder, string name, string line)
        {
            lock (sync)
            {
                Directory.CreateDirectory(Path.Combine(data, folder));
                File.AppendAllText(Path.Combine(data, folder, name), line + "\n");
            }
        }

        static byte[] Json(JObject o)
        {
            return Encoding.UTF8.GetBytes(o.ToString(Formatting.None));
        }

        static JObject Pairs(string s)
        {
            var o = new JObject();
            foreach (string p in s.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = p.IndexOf('=');
                o[Decode(i < 0 ? p : p.Substring(0, i))] = i < 0 ? "" : Decode(p.Substring(i + 1));
            }
            return o;
        }

        static string Decode(string s)
        {
            return Uri.UnescapeDataString(s.Replace('+', ' '));
        }

        /// <summary>
        /// Splits a multipart/form-data body: file parts are saved under received/files/, other
        /// parts become form fields.
        /// </summary>
        static void Multipart(byte[] body, string boundary, JObject form, List<string> files, List<byte[]> fileBodies)
        {
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            int at = IndexOf(body, delimiter, 0);
            while (at >= 0)
            {
                int start = at + delimiter.Length;
                int next = IndexOf(body, delimiter, start);
                if (next < 0) break;
                int headEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                if (headEnd < 0 || headEnd > next) break;
                string head = Encoding.UTF8.GetString(body, start, headEnd - start);
                int from = headEnd + 4, length = next - 2 - from; // the part ends with CRLF before the delimiter
                byte[] content = new byte[Math.Max(0, length)];
                Array.Copy(body, from, content, 0, content.Length);
                string name = Attribute(head, "name"), filename = Attribute(head, "filename");
                if (filename != null)
                {
                    lock (sync)
                    {
                        string dir = Path.Combine(data, "received", "files");
                        string saved = (Directory.GetFiles(dir).Length + 1) + "-" + Path.GetFileName(filename.Replace('\\', '/'));
                        File.WriteAllBytes(Path.Combine(dir, saved), content);
                        files.Add("received/files/" + saved);
                    }
                    fileBodies.Add(content);
                }
                else if (name != null)
                {
                    form[name] = Encoding.UTF8.GetString(content);
                }
                at = next;
            }
        }

        static string Attribute(string head, string name)
        {
            int i = head.IndexOf("; " + name + "=\"");
            if (i < 0) return null;
            i += name.Length + 4;
            return head.Substring(i, head.IndexOf('"', i) - i);
        }

        static int IndexOf(byte[] hay, byte[] needle, int from)
        {
            for (int i = from; i <= hay.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }
}
