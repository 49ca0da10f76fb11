// Stand-in for the Nancy web framework and Nancy.Hosting.Self, which no package registry serves.
// It holds only what EchoUI.WebAPI calls: modules with route tables by verb and path, a response
// with a content type and a body writer, and a self host that serves the routes of every
// NancyModule subclass of the loaded assemblies on the framework's HttpListener.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Nancy
{
    public static class StaticConfiguration
    {
        public static bool DisableErrorTraces { get; set; }
    }

    public class Response
    {
        public string ContentType { get; set; } = "text/html";
        public Action<Stream> Contents { get; set; } = s => { };
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;

        public static Response FromText(string text, string contentType)
        {
            byte[] body = Encoding.UTF8.GetBytes(text ?? "");
            return new Response { ContentType = contentType, Contents = s => s.Write(body, 0, body.Length) };
        }
    }

    public class ResponseFormatter
    {
        public Response AsJson(object model)
        {
            return Response.FromText(Newtonsoft.Json.JsonConvert.SerializeObject(model), "application/json");
        }

        public Response AsText(string text)
        {
            return Response.FromText(text, "text/plain");
        }
    }

    public class RouteBuilder
    {
        internal readonly Dictionary<string, Func<dynamic, object>> Routes = new Dictionary<string, Func<dynamic, object>>(StringComparer.OrdinalIgnoreCase);

        public Func<dynamic, object> this[string path]
        {
            get { Func<dynamic, object> action; return Routes.TryGetValue(path, out action) ? action : null; }
            set { Routes[path] = value; }
        }
    }

    public abstract class NancyModule
    {
        public RouteBuilder Get { get; } = new RouteBuilder();
        public RouteBuilder Post { get; } = new RouteBuilder();
        public RouteBuilder Put { get; } = new RouteBuilder();
        public RouteBuilder Delete { get; } = new RouteBuilder();
        public ResponseFormatter Response { get; } = new ResponseFormatter();

        internal RouteBuilder For(string method)
        {
            switch (method.ToUpperInvariant())
            {
                case "GET": return Get;
                case "POST": return Post;
                case "PUT": return Put;
                case "DELETE": return Delete;
                default: return null;
            }
        }
    }
}

namespace Nancy.Hosting.Self
{
    public class UrlReservations
    {
        public bool CreateAutomatically { get; set; }
    }

    public class HostConfiguration
    {
        public UrlReservations UrlReservations { get; set; } = new UrlReservations();
    }

    public class NancyHost
    {
        private readonly HttpListener listener = new HttpListener();
        private List<NancyModule> modules;

        public NancyHost(HostConfiguration configuration, Uri baseUri)
        {
            string prefix = baseUri.ToString();
            listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
        }

        public void Start()
        {
            modules = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (Exception) { return new Type[0]; } })
                .Where(t => t.IsSubclassOf(typeof(NancyModule)) && !t.IsAbstract)
                .Select(t => (NancyModule)Activator.CreateInstance(t))
                .ToList();
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            Response response;
            try
            {
                string path = context.Request.Url.AbsolutePath;
                Func<dynamic, object> action = modules
                    .Select(m => m.For(context.Request.HttpMethod))
                    .Where(r => r != null)
                    .Select(r => r[path])
                    .FirstOrDefault(a => a != null);
                if (action == null)
                {
                    response = Response.FromText("Not found", "text/plain");
                    response.StatusCode = HttpStatusCode.NotFound;
                }
                else
                {
                    object result = action(null);
                    response = result as Response ?? Response.FromText(Convert.ToString(result), "text/html");
                }
            }
            catch (Exception e)
            {
                response = Response.FromText(StaticConfiguration.DisableErrorTraces ? "Error" : e.ToString(), "text/plain");
                response.StatusCode = HttpStatusCode.InternalServerError;
            }
            try
            {
                context.Response.StatusCode = (int)response.StatusCode;
                context.Response.ContentType = response.ContentType;
                using (var body = new MemoryStream())
                {
                    response.Contents(body);
                    context.Response.ContentLength64 = body.Length;
                    body.Position = 0;
                    body.CopyTo(context.Response.OutputStream);
                }
                context.Response.Close();
            }
            catch (Exception) { }
        }
    }
}
