/*
 * Starts a self-hosted Nancy HTTP listener on the address and port taken from the station's API
 * service config. URL reservations are created automatically when needed, and error traces are
 * enabled in responses. Any startup failure is logged rather than thrown.
 */
using System;
using System.Dynamic;
using Nancy;
using Nancy.Hosting.Self;

namespace EchoUI.WebAPI
{
    public class Server
    {
        public static void start()
        {
            try
            {
                var nancyHostConfiguration = new HostConfiguration();

                var urlReservations = new UrlReservations
                {
                    CreateAutomatically = true
                };

                nancyHostConfiguration
                .UrlReservations = urlReservations;

                StaticConfiguration.DisableErrorTraces = false;

                string bindaddress = global::Echo.Program.mainStation.api_service.bindaddress;
                string bindport = global::Echo.Program.mainStation.api_service.bindport;
                EchoLogging.Logging.Info("Starting API Service. Binding to host '{0}' on port '{1}'", bindaddress, bindport);

                // The URI joins the two config strings after the http scheme without checking
                // them, so a bad value throws and is logged below.
                var host = new NancyHost(nancyHostConfiguration, new Uri(string.Format("http://{0}:{1}", bindaddress, bindport)));

                host.Start();                        
            }
            catch (Exception e)
            {
                EchoLogging.Logging.Error("Error starting API Service: {0}", e.ToString());
            }
        }
    }
}
